using ChiikawaCompany;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;

/// <summary>
/// The host's part, as the game would do it: a level, the local player, scrap, blank placeholder
/// plush items, one spawned creature, and the player's play, one frame at a time.
/// </summary>
public sealed class Scene {
    public const float FrameTime = 0.02f;
    public readonly PlayerControllerB player;
    public readonly ChiikawaAI enemy;
    /// <summary>
    /// Two pieces on the floor and the most valuable one on the raised island.
    /// </summary>
    public readonly GrabbableObject[] scrap;
    float inReachSince = -1f;

    public Scene(ChiikawaAI.Character character) {
        Engine.Reset();
        // The floor's top is at height 0; the raised island stands 2 m above it, out of the
        // floor's reach.
        Box("Floor", new Vector3(0f, -0.5f, 0f), new Vector3(30f, 1f, 30f));
        Box("Raised island", new Vector3(8f, 1f, 8f), new Vector3(4f, 2f, 4f));
        player = new GameObject("Player").AddComponent<PlayerControllerB>();
        player.gameplayCamera = new GameObject("Camera").AddComponent<Camera>();
        player.gameplayCamera.transform.parent = player.transform;
        player.gameplayCamera.transform.localPosition = Vector3.up * 1.6f;
        StartOfRound.Instance = new StartOfRound { allPlayerScripts = new[] { player } };
        GameNetworkManager.Instance = new GameNetworkManager { localPlayerController = player };
        scrap = new[] { Scrap("Brass bell", 40, new Vector3(-3f, 0f, 4f)), Scrap("Gold bar", 90, new Vector3(3f, 0f, 5f)), Scrap("Fancy lamp", 150, new Vector3(8f, 2f, 8f)) };
        // One plush a variant, in Character order.
        ChiikawaAI.PlushDrops = new[] { Plush("Chiikawa plush"), Plush("Hachiware plush"), Plush("Usagi plush") };
        ChiikawaAI.HachiwareVisibleToEveryone = true;
        ChiikawaAI.HappySoundOverride = null;

        var body = new GameObject(character.ToString());
        body.transform.position = new Vector3(0f, 0f, 3f);
        body.transform.rotation = Quaternion.Euler(0f, 180f, 0f);
        body.AddComponent<NetworkObject>();
        body.AddComponent<UnityEngine.AI.NavMeshAgent>();
        body.AddComponent<Renderer>();
        body.AddComponent<Collider>();
        enemy = body.AddComponent<ChiikawaAI>();
        enemy.character = character;
        enemy.enemyType = new EnemyType { canDie = true };
        enemy.enemyHP = 2;
        enemy.creatureAnimator = body.AddComponent<Animator>();
        enemy.creatureVoice = body.AddComponent<AudioSource>();
        enemy.creatureSFX = body.AddComponent<AudioSource>();
        body.GetComponent<NetworkObject>().Spawn();
    }

    static void Box(string name, Vector3 center, Vector3 size) {
        var box = new GameObject(name).AddComponent<BoxCollider>();
        box.center = center; box.size = size; box.walkable = true;
    }
    static GrabbableObject Scrap(string name, int value, Vector3 position) {
        var item = new GameObject(name).AddComponent<GrabbableObject>();
        item.transform.position = position;
        item.itemProperties = new Item { itemName = name, isScrap = true };
        item.SetScrapValue(value);
        return item;
    }
    /// <summary>
    /// A blank placeholder: the prefab is an inactive object that holds only what a plush needs.
    /// </summary>
    static Item Plush(string name) {
        var item = new Item { itemName = name, isScrap = true, minValue = 30, maxValue = 60, spawnPrefab = new GameObject(name) };
        item.spawnPrefab.AddComponent<PlushItem>().itemProperties = item;
        item.spawnPrefab.AddComponent<NetworkObject>();
        item.spawnPrefab.SetActive(false);
        return item;
    }

    /// <summary>
    /// One frame of play. While the creature shows, the player faces it, keeps near Chiikawa
    /// (3 m for its first 12 s of guiding, then closing in) and strikes it once it has been within
    /// reach for a second.
    /// </summary>
    public void Play() {
        Engine.Step(FrameTime);
        if(enemy.isEnemyDead || !enemy.gameObject.activeInHierarchy || player.isPlayerDead || !enemy.GetComponent<Renderer>().enabled) { inReachSince = -1f; return; }
        Vector3 toEnemy = enemy.transform.position - player.transform.position; toEnemy.y = 0f;
        player.transform.rotation = Quaternion.LookRotation(toEnemy);
        float keep = Time.time < 12f ? 3f : 1f;
        if(enemy.character == ChiikawaAI.Character.Chiikawa && toEnemy.magnitude > keep) player.transform.position += toEnemy.normalized * Mathf.Min(2f * FrameTime, toEnemy.magnitude - keep);
        if(toEnemy.magnitude > 2f || !enemy.GetComponent<Collider>().enabled) inReachSince = -1f;
        else if(inReachSince < 0f) inReachSince = Time.time;
        else if(Time.time - inReachSince >= 1f) { inReachSince = -1f; enemy.HitEnemy(1, player, true); }
    }
}
