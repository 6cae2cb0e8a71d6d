// The host's part: the game's scene, as the host game would build it before plug-ins load: the ship,
// one level with a floor and AI nodes, and the players (the local one and, on a guest, the host's).
using System.Collections.Generic;
using System.Linq;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;

static partial class Scene
{
    public static PlayerControllerB LocalPlayer;
    public static SelectableLevel Level;
    // The facility's interior, around the level's AI nodes: a player there is inside the factory.
    public static readonly Bounds Interior = new Bounds(new Vector3(35, 0, 35), new Vector3(40, 20, 40));

    public static void Build(NetworkManager net)
    {
        var floor = new GameObject("Floor") { layer = LayerMask.NameToLayer("Room") };
        var box = floor.AddComponent<BoxCollider>();
        box.center = new Vector3(0, -0.5f, 0);
        box.size = new Vector3(400, 1, 400);

        // The facility's walls around its interior.
        foreach (var (center, size) in new[] { (new Vector3(15, 2, 35), new Vector3(0.5f, 4, 40)), (new Vector3(55, 2, 35), new Vector3(0.5f, 4, 40)),
            (new Vector3(35, 2, 15), new Vector3(40, 4, 0.5f)), (new Vector3(35, 2, 55), new Vector3(40, 4, 0.5f)) })
        {
            var wall = new GameObject("FacilityWall") { layer = LayerMask.NameToLayer("Room") };
            wall.transform.position = center;
            wall.AddComponent<BoxCollider>().size = size;
        }

        var round = new GameObject("StartOfRound").AddComponent<StartOfRound>();
        var manager = new GameObject("RoundManager").AddComponent<RoundManager>();
        new GameObject("HUDManager").AddComponent<HUDManager>();
        var gnm = new GameObject("GameNetworkManager").AddComponent<GameNetworkManager>();

        var ship = new GameObject("HangarShip");
        round.elevatorTransform = ship.transform;
        var shipBounds = ship.AddComponent<BoxCollider>();
        shipBounds.isTrigger = true;
        shipBounds.center = new Vector3(0, 1.5f, 0);
        shipBounds.size = new Vector3(4, 3, 8);
        round.shipBounds = shipBounds;
        manager.spawnedScrapContainer = new GameObject("Environment").transform;
        round.allItemsList = ScriptableObject.CreateInstance<AllItemsList>();
        round.currentLevel = Level = ScriptableObject.CreateInstance<SelectableLevel>();
        Level.name = "ExperimentationLevel";
        manager.insideAINodes = new[] { new Vector3(30, 0, 30), new Vector3(40, 0, 25), new Vector3(35, 0, 45) }
            .Select(p => new GameObject("AINode") { tag = "AINode", transform = { position = p } }).ToArray();
        manager.outsideAINodes = new[] { new Vector3(-20, 0, 10), new Vector3(-25, 0, -15) }
            .Select(p => new GameObject("OutsideAINode") { tag = "OutsideAINode", transform = { position = p } }).ToArray();
        round.playerRagdolls.Add(Prefab("PlayerRagdoll"));
        var menu = new GameObject("QuickMenu").AddComponent<QuickMenuManager>();
        menu.testAllEnemiesLevel = ScriptableObject.CreateInstance<SelectableLevel>();
        round.allItemsList.itemsList.Add(Boombox());
        round.allItemsList.itemsList.Add(Shovel());

        var players = new List<PlayerControllerB>();
        for (ulong id = 0; id <= net.LocalClientId; id++) players.Add(AddPlayer(round, id, new Vector3(0, 0, 3f * id)));
        LocalPlayer = players[(int)net.LocalClientId];
        round.localPlayerController = gnm.localPlayerController = LocalPlayer;
    }

    // A player body with its camera, models and item holders.
    public static PlayerControllerB AddPlayer(StartOfRound round, ulong id, Vector3 position)
    {
        var body = new GameObject("Player #" + id) { layer = LayerMask.NameToLayer("Player"), tag = "Player" };
        body.AddComponent<NetworkObject>();
        var player = body.AddComponent<PlayerControllerB>();
        player.transform.position = position;
        player.playerClientId = player.actualClientId = id;
        player.playerUsername = "Player #" + id;

        var camera = new GameObject("PlayerCamera") { tag = "MainCamera" };
        camera.transform.SetParent(body.transform, false);
        camera.transform.localPosition = new Vector3(0, 1.6f, 0);
        player.gameplayCamera = camera.AddComponent<Camera>();
        player.gameplayCamera.enabled = id == NetworkManager.Singleton.LocalClientId;
        player.localItemHolder = Child(camera, "LocalItemHolder", new Vector3(0.3f, -0.3f, 0.5f)).transform;
        var model = Child(body, "ScavengerModel", Vector3.zero);
        player.thisPlayerModel = Child(model, "LOD0", Vector3.zero).AddComponent<SkinnedMeshRenderer>();
        player.thisPlayerModelLOD1 = Child(model, "LOD1", Vector3.zero).AddComponent<SkinnedMeshRenderer>();
        player.thisPlayerModelLOD2 = Child(model, "LOD2", Vector3.zero).AddComponent<SkinnedMeshRenderer>();
        player.thisPlayerModelArms = Child(camera, "ScavengerModelArms", Vector3.zero).AddComponent<SkinnedMeshRenderer>();
        player.localArmsTransform = player.thisPlayerModelArms.transform;
        player.serverItemHolder = Child(model, "ServerItemHolder", new Vector3(0.3f, 1.1f, 0.4f)).transform;
        player.headCostumeContainer = Child(model, "HeadCostumeContainer", new Vector3(0, 1.7f, 0)).transform;
        player.headCostumeContainerLocal = Child(camera, "HeadCostumeContainerLocal", Vector3.zero).transform;
        player.lowerTorsoCostumeContainer = Child(model, "LowerTorsoCostumeContainer", new Vector3(0, 0.9f, 0)).transform;

        body.GetComponent<NetworkObject>().SpawnWithOwnership(id);
        round.ClientPlayerList[id] = round.allPlayerScripts.Length;
        var all = new List<PlayerControllerB>(round.allPlayerScripts) { player };
        round.allPlayerScripts = all.ToArray();
        return player;
    }

    static GameObject prefabs;

    // A prefab lives under an inactive container, so it never runs until instantiated.
    static GameObject Prefab(string name)
    {
        if (prefabs == null) { prefabs = new GameObject("Game prefabs"); prefabs.SetActive(false); }
        var go = new GameObject(name);
        go.transform.SetParent(prefabs.transform, false);
        return go;
    }

    // The game's own boombox item, whose music the program listens for.
    static Item Boombox()
    {
        var item = ScriptableObject.CreateInstance<Item>();
        item.name = item.itemName = "Boombox";
        item.minValue = item.maxValue = 0;
        item.spawnPrefab = Prefab("BoomboxItem");
        item.spawnPrefab.tag = "PhysicsProp";
        item.spawnPrefab.AddComponent<NetworkObject>();
        var box = item.spawnPrefab.AddComponent<BoomboxItem>();
        box.boomboxAudio = item.spawnPrefab.AddComponent<AudioSource>();
        box.boomboxAudio.playOnAwake = false;
        var music = AudioClip.Create("BoomboxMusic", 8000 * 30, 1, 8000, false);
        box.musicAudios = new[] { music };
        return item;
    }

    // The game's own shovel, which hits enemies.
    static Item Shovel()
    {
        var item = ScriptableObject.CreateInstance<Item>();
        item.name = item.itemName = "Shovel";
        item.spawnPrefab = Prefab("ShovelItem");
        item.spawnPrefab.tag = "PhysicsProp";
        item.spawnPrefab.AddComponent<NetworkObject>();
        item.spawnPrefab.AddComponent<Shovel>();
        return item;
    }

    static GameObject Child(GameObject parent, string name, Vector3 local)
    {
        var go = new GameObject(name);
        go.transform.SetParent(parent.transform, false);
        go.transform.localPosition = local;
        return go;
    }
}
