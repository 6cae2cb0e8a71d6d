// Plain stand-in for the host game's round: the ship lands on one level with a floor, AI nodes and a
// ship area; the round spawns scrap chosen by rarity; the HUD and the network manager.
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;

public partial class SpawnableItemWithRarity
{
    public Item spawnableItem;
    public int rarity;
}

public partial class SelectableLevel : ScriptableObject
{
    public string PlanetName = "Experimentation";
    public int levelID;
    public List<SpawnableItemWithRarity> spawnableScrap = new List<SpawnableItemWithRarity>();
    public List<SpawnableEnemyWithRarity> Enemies = new List<SpawnableEnemyWithRarity>();
    public List<SpawnableEnemyWithRarity> OutsideEnemies = new List<SpawnableEnemyWithRarity>();
    public List<SpawnableEnemyWithRarity> DaytimeEnemies = new List<SpawnableEnemyWithRarity>();
    public int minScrap = 6, maxScrap = 10;
}

public partial class AllItemsList : ScriptableObject
{
    public List<Item> itemsList = new List<Item>();
}

public partial class StartOfRound : NetworkBehaviour
{
    public static StartOfRound Instance { get; private set; }
    public PlayerControllerB[] allPlayerScripts = new PlayerControllerB[0];
    public PlayerControllerB localPlayerController;
    public Dictionary<ulong, int> ClientPlayerList = new Dictionary<ulong, int>();
    public bool shipHasLanded, shipIsLeaving, inShipPhase = true;
    public List<GameObject> playerRagdolls = new List<GameObject>();
    public Camera spectateCamera;
    public SelectableLevel currentLevel;
    public AllItemsList allItemsList;
    public Transform elevatorTransform;

    void Awake() => Instance = this;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void LateUpdate() { }
}

public partial class RoundManager : NetworkBehaviour
{
    public static RoundManager Instance { get; private set; }
    public SelectableLevel currentLevel;
    public GameObject[] insideAINodes = new GameObject[0];
    public GameObject[] outsideAINodes = new GameObject[0];

    void Awake() => Instance = this;

    /// <summary>
    /// This stub ignores randomSeed and generates no interior from it. Scrap spawning and enemy
    /// spawning start at once, where the game waits for the level to finish generating.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void LoadNewLevel(int randomSeed, SelectableLevel newLevel)
    {
        currentLevel = newLevel;
        if (!IsServer) return;
        SpawnScrapInLevel();
        ResetEnemySpawningVariables();
        BeginEnemySpawning();
    }

    // One inside enemy picked by rarity, if any has a rarity above 0 (host only).
    public void SpawnEnemyInLevel()
    {
        var pool = currentLevel.Enemies.Where(e => e.rarity > 0 && e.enemyType?.enemyPrefab != null).ToList();
        int total = pool.Sum(e => e.rarity);
        if (total == 0) return;
        int roll = Random.Range(0, total);
        var pick = pool.First(e => (roll -= e.rarity) < 0);
        var node = insideAINodes[Random.Range(0, insideAINodes.Length)].transform.position;
        SpawnEnemyGameObject(node, 0f, -1, pick.enemyType);
    }

    /// <summary>
    /// Here enemyNumber is ignored and a null enemyType throws. When no type is given, the game's
    /// method spawns the current level's enemy at that index instead.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public NetworkObjectReference SpawnEnemyGameObject(Vector3 spawnPosition, float yRot, int enemyNumber, EnemyType enemyType = null)
    {
        var go = Instantiate(enemyType.enemyPrefab, spawnPosition, Quaternion.Euler(0f, yRot, 0f));
        var net = go.GetComponentInChildren<NetworkObject>();
        net.Spawn(true);
        Debug.Log($"[game] spawned enemy {enemyType.enemyName} at {spawnPosition}");
        return new NetworkObjectReference(net);
    }

    // Spawns scrap picked by rarity on the level's floor (host only).
    public void SpawnScrapInLevel()
    {
        var pool = currentLevel.spawnableScrap.Where(s => s.rarity > 0 && s.spawnableItem?.spawnPrefab != null).ToList();
        int count = Random.Range(currentLevel.minScrap, currentLevel.maxScrap + 1);
        int total = pool.Sum(s => s.rarity);
        for (int n = 0; n < count && total > 0; n++)
        {
            int roll = Random.Range(0, total);
            var pick = pool.First(s => (roll -= s.rarity) < 0);
            var node = insideAINodes[Random.Range(0, insideAINodes.Length)].transform.position;
            SpawnItem(pick.spawnableItem, node + new Vector3(Random.Range(-2f, 2f), 0f, Random.Range(-2f, 2f)), true);
        }
    }

    // The round's end (host only): the items left outside the ship, and not held, are despawned.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DespawnPropsAtEndOfRound()
    {
        if (!IsServer) return;
        Bounds ship = StartOfRound.Instance.shipBounds.bounds;
        foreach (var item in FindObjectsOfType<GrabbableObject>())
            if (item.IsSpawned && !item.isHeld && !item.isPocketed && !item.isInShipRoom && !item.isInElevator && !ship.Contains(item.transform.position))
                item.NetworkObject.Despawn();
    }

    public static GrabbableObject SpawnItem(Item item, Vector3 position, bool inFactory)
    {
        var go = Instantiate(item.spawnPrefab, position, Quaternion.identity);
        var grabbable = go.GetComponent<GrabbableObject>();
        grabbable.itemProperties = item;
        grabbable.isInFactory = inFactory;
        go.GetComponent<NetworkObject>()?.Spawn();
        grabbable.SetScrapValue(Random.Range(item.minValue, item.maxValue + 1));
        return grabbable;
    }
}

public partial class HUDManager : NetworkBehaviour
{
    public static HUDManager Instance { get; private set; }
    void Awake() => Instance = this;
}

public partial class GameNetworkManager : MonoBehaviour
{
    public static GameNetworkManager Instance { get; private set; }
    public PlayerControllerB localPlayerController;
    void Awake() => Instance = this;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Update() { }
}

// The game's pause menu, whose debug panel spawns any enemy of its test level.
public partial class QuickMenuManager : MonoBehaviour
{
    public SelectableLevel testAllEnemiesLevel;
    public List<string> enemyDropdownOptions = new List<string>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Start() { }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Update() { }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Debug_SetEnemyDropdownOptions()
    {
        enemyDropdownOptions = testAllEnemiesLevel.Enemies.Concat(testAllEnemiesLevel.OutsideEnemies).Concat(testAllEnemiesLevel.DaytimeEnemies)
            .Select(e => e.enemyType.enemyName).Distinct().ToList();
    }

    // The debug panel's spawn button: the chosen enemy in front of the local player (host only).
    public void Debug_SpawnEnemy(string enemyName)
    {
        Debug_SetEnemyDropdownOptions();
        var type = testAllEnemiesLevel.Enemies.Concat(testAllEnemiesLevel.OutsideEnemies).Concat(testAllEnemiesLevel.DaytimeEnemies)
            .Select(e => e.enemyType).FirstOrDefault(t => string.Equals(t.enemyName, enemyName, System.StringComparison.OrdinalIgnoreCase));
        if (type == null) { Debug.Log("[game] no enemy named " + enemyName + " in the debug list: " + string.Join(", ", enemyDropdownOptions)); return; }
        var player = GameNetworkManager.Instance.localPlayerController.transform;
        RoundManager.Instance.SpawnEnemyGameObject(player.position + player.forward * 5f, player.eulerAngles.y + 180f, -1, type);
    }
}
