/*
 * Stand-in for Unity Netcode for GameObjects, written from what src/ calls. One process is the
 * server and the local client 0; other client ids stand for remote players, whose machines are
 * not simulated.
 */
using UnityEngine;

namespace Unity.Netcode {
    public sealed class NetworkObject : Component {
        public const ulong LocalClientId = 0;
        public ulong OwnerClientId { get; private set; }
        public bool IsSpawned { get; private set; }
        public void Spawn() => IsSpawned = true;
        public void Despawn(bool destroy = true) {
            IsSpawned = false;
            if(destroy) Object.Destroy(gameObject);
        }
        public void ChangeOwnership(ulong newOwnerClientId) => OwnerClientId = newOwnerClientId;
    }

    public class NetworkBehaviour : MonoBehaviour {
        public NetworkObject NetworkObject => GetComponent<NetworkObject>();
        public ulong OwnerClientId => NetworkObject?.OwnerClientId ?? NetworkObject.LocalClientId;
        public bool IsServer => true;
        public bool IsOwner => OwnerClientId == NetworkObject.LocalClientId;
        public bool IsSpawned => NetworkObject != null && NetworkObject.IsSpawned;
    }
}
