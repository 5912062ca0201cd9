/*
 * Stand-in for the host game's classes that src/ builds on: the enemy base, players, the round,
 * scrap and item definitions. Written from what src/ calls; the game itself is not rebuilt.
 */
using System.Collections;
using System.Linq;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AI;

public class EnemyType : ScriptableObject {
    public bool canDie;
}

public class Item : ScriptableObject {
    public string itemName;
    public bool isScrap;
    public GameObject spawnPrefab;
    public int minValue, maxValue;
}

public class AISearchRoutine { }

public class GameNetworkManager {
    public static GameNetworkManager Instance;
    public PlayerControllerB localPlayerController;
}

public class StartOfRound {
    public static StartOfRound Instance;
    public PlayerControllerB[] allPlayerScripts = System.Array.Empty<PlayerControllerB>();
    public bool inShipPhase;
    public int collidersAndRoomMaskAndDefault;
    public bool allPlayersDead => allPlayerScripts.All(p => !p.isPlayerControlled || p.isPlayerDead);
}

public class GrabbableObject : NetworkBehaviour {
    public Item itemProperties;
    public int scrapValue;
    public bool isInFactory = true, isInShipRoom, isInElevator, isHeld, isHeldByEnemy, deactivated;
    public void SetScrapValue(int setValueTo) => scrapValue = setValueTo;
}

public abstract class EnemyAI : NetworkBehaviour {
    public EnemyType enemyType;
    public int enemyHP = 3;
    public bool isEnemyDead, isOutside;
    public int currentBehaviourStateIndex;
    /// <summary>
    /// Counts down in seconds; stunnedIndefinitely stays until the game clears it.
    /// </summary>
    public float stunNormalizedTimer;
    public int stunnedIndefinitely;
    public Animator creatureAnimator;
    public AudioSource creatureVoice, creatureSFX;
    public NavMeshAgent agent;
    public PlayerControllerB targetPlayer;
    public bool movingTowardsTargetPlayer, moveTowardsDestination;
    public Vector3 destination;
    public Coroutine searchCoroutine;
    public AISearchRoutine currentSearch;
    const float AIIntervalTime = 0.2f;
    float nextInterval;
    /// <summary>
    /// Height of the eye above the feet, for the enemy's line of sight.
    /// </summary>
    const float EyeHeight = 0.6f;

    public override void Start() => agent = GetComponent<NavMeshAgent>();
    public override void Update() {
        if(isEnemyDead) return;
        if(stunNormalizedTimer > 0f) stunNormalizedTimer = Mathf.Max(0f, stunNormalizedTimer - Time.deltaTime);
        if(moveTowardsDestination) agent.SetDestination(destination);
        // Only the owner runs the AI; other clients follow the state it syncs.
        if(Time.time >= nextInterval) {
            nextInterval = Time.time + AIIntervalTime;
            if(IsOwner) DoAIInterval();
        }
    }
    public virtual void DoAIInterval() { }
    public virtual void HitEnemy(int force = 1, PlayerControllerB playerWhoHit = null, bool playHitSFX = false, int hitID = -1) { }
    public void SwitchToBehaviourState(int stateIndex) => currentBehaviourStateIndex = stateIndex;
    public void SetDestinationToPosition(Vector3 position) {
        movingTowardsTargetPlayer = false; moveTowardsDestination = true; destination = position;
    }
    public bool PlayerIsTargetable(PlayerControllerB playerScript) => playerScript.isPlayerControlled && !playerScript.isPlayerDead && (isOutside || playerScript.isInsideFactory);
    public bool CheckLineOfSightForPosition(Vector3 position, float width, int range) => Physics.Sees(transform.position + Vector3.up * EyeHeight, transform.forward, position, width, range);
    /// <summary>
    /// Targets the closest targetable player, seen within viewWidth when asked, or none. The
    /// current target stays unless another is closer by more than the buffer.
    /// </summary>
    public void TargetClosestPlayer(float bufferDistance, bool requireLineOfSight, float viewWidth) {
        float Distance(PlayerControllerB player) => Vector3.Distance(transform.position, player.transform.position);
        var candidates = StartOfRound.Instance.allPlayerScripts.Where(p => PlayerIsTargetable(p) && (!requireLineOfSight || CheckLineOfSightForPosition(p.gameplayCamera.transform.position, viewWidth, 60))).OrderBy(Distance).ToList();
        if(targetPlayer == null || !candidates.Contains(targetPlayer) || Distance(targetPlayer) - Distance(candidates[0]) > bufferDistance) targetPlayer = candidates.FirstOrDefault();
    }

    public void StartSearch(Vector3 startOfSearch) {
        StopSearch(currentSearch);
        currentSearch = new AISearchRoutine();
        searchCoroutine = StartCoroutine(Wander(startOfSearch));
    }
    public void StopSearch(AISearchRoutine search) {
        if(searchCoroutine != null) StopCoroutine(searchCoroutine);
        searchCoroutine = null; currentSearch = null;
    }
    /// <summary>
    /// Walks to random navmesh points within 10 m of the start, giving each at most 6 s.
    /// </summary>
    IEnumerator Wander(Vector3 start) {
        while(true) {
            yield return null;
            Vector3 offset = Quaternion.Euler(0f, Random.Range(0f, 360f), 0f) * Vector3.forward * Random.Range(2f, 10f);
            if(!NavMesh.SamplePosition(start + offset, out NavMeshHit hit, 3f, NavMesh.AllAreas)) continue;
            SetDestinationToPosition(hit.position);
            float giveUp = Time.time + 6f;
            while(Time.time < giveUp && Vector3.Distance(transform.position, hit.position) > 0.5f) yield return null;
        }
    }

    public void KillEnemyOnOwnerClient() => KillEnemy();
    /// <summary>
    /// Destroying despawns the enemy; otherwise it dies where it stands if its type can die.
    /// </summary>
    public virtual void KillEnemy(bool destroy = false) {
        if(destroy) {
            if(IsServer && IsSpawned) NetworkObject.Despawn(true);
            return;
        }
        if(!enemyType.canDie) return;
        isEnemyDead = true;
        StopSearch(currentSearch);
        moveTowardsDestination = false; agent.ResetPath();
    }
    public void ChangeOwnershipOfEnemy(ulong newOwnerClientId) => NetworkObject.ChangeOwnership(newOwnerClientId);
    /// <summary>
    /// Remote clients are not simulated, so there is nothing to send.
    /// </summary>
    public void SyncPositionToClients() { }
}

namespace GameNetcodeStuff {
    public class PlayerControllerB : NetworkBehaviour {
        public ulong actualClientId;
        /// <summary>
        /// At head height, looking where the player looks.
        /// </summary>
        public Camera gameplayCamera;
        public bool isPlayerControlled = true, isPlayerDead, isInsideFactory = true;
        public int health = 100;
        public void DamagePlayer(int damageNumber) {
            health = System.Math.Max(0, health - damageNumber);
            if(health == 0) isPlayerDead = true;
        }
        public bool HasLineOfSightToPosition(Vector3 pos, float width, int range) => Physics.Sees(gameplayCamera.transform.position, gameplayCamera.transform.forward, pos, width, range);
    }
}
