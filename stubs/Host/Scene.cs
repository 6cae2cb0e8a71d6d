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
        var hud = new GameObject("HUDManager").AddComponent<HUDManager>();
        Child(hud.gameObject, "PlayerCursor CrossHair", Vector3.zero).AddComponent<TMPro.TextMeshProUGUI>().text = "+";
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
        var ragdoll = Prefab("PlayerRagdoll");
        ragdoll.AddComponent<DeadBodyInfo>();
        PlayerRig.Build(ragdoll.transform, "RagdollBody");
        round.playerRagdolls.Add(ragdoll);
        round.unlockablesList = ScriptableObject.CreateInstance<UnlockablesList>();
        round.unlockablesList.unlockables.Add(new UnlockableItem { unlockableName = "Orange suit" });
        var map = new GameObject("MapScreen").AddComponent<ManualCameraRenderer>();
        map.mapCamera = Child(map.gameObject, "MapCamera", new Vector3(0, 50, 0)).AddComponent<Camera>();
        map.mapCamera.cullingMask = 1 << LayerMask.NameToLayer("MapRadar");
        round.mapScreen = map;
        var menu = new GameObject("QuickMenu").AddComponent<QuickMenuManager>();
        menu.testAllEnemiesLevel = ScriptableObject.CreateInstance<SelectableLevel>();
        round.allItemsList.itemsList.AddRange(VanillaItems());
        BuildFloweyParts(Level, menu, round);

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
        player.thisPlayerModel = PlayerRig.Build(model.transform, "LOD1");
        player.thisPlayerModelLOD1 = PlayerRig.Build(model.transform, "LOD2");
        player.thisPlayerModelLOD2 = PlayerRig.Build(model.transform, "LOD3");
        player.thisPlayerModelArms = PlayerRig.Arms(camera.transform);
        player.thisController = body.AddComponent<CharacterController>();
        player.usernameCanvas = Child(body, "PlayerNameCanvas", new Vector3(0, 2.2f, 0)).AddComponent<Canvas>();
        player.usernameAlpha = player.usernameCanvas.gameObject.AddComponent<CanvasGroup>();
        player.usernameBillboard = Child(player.usernameCanvas.gameObject, "usernameBillboard", Vector3.zero).transform;
        player.usernameBillboardText = player.usernameBillboard.gameObject.AddComponent<TMPro.TextMeshProUGUI>();
        player.usernameBillboardText.text = player.playerUsername;
        player.playerBadgeMesh = Child(model, "LevelSticker", new Vector3(0.1f, 1.3f, 0.1f)).AddComponent<MeshFilter>();
        player.playerBadgeMesh.gameObject.AddComponent<MeshRenderer>();
        player.playerBetaBadgeMesh = Child(model, "BetaBadge", new Vector3(-0.1f, 1.3f, 0.1f)).AddComponent<MeshRenderer>();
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
        // Real prefabs are assets outside the scene, but these are scene objects under an inactive
        // root; in Unity an Instantiate copy made with no parent is a root object, so the copy is
        // active though its original is not.
        if (prefabs == null) { prefabs = new GameObject("Game prefabs"); prefabs.SetActive(false); }
        var go = new GameObject(name);
        go.transform.SetParent(prefabs.transform, false);
        return go;
    }

    // The game's own items that the program's jobs take in hand.
    static IEnumerable<Item> VanillaItems()
    {
        var box = Vanilla<BoomboxItem>("Boombox", false);
        box.boomboxAudio = box.gameObject.AddComponent<AudioSource>();
        box.boomboxAudio.playOnAwake = false;
        box.musicAudios = new[] { AudioClip.Create("BoomboxMusic", 8000 * 30, 1, 8000, false) };
        yield return box.itemProperties;
        var shovel = Vanilla<Shovel>("Shovel", false).itemProperties;
        shovel.isConductiveMetal = true;
        yield return shovel;
        yield return Vanilla<GrabbableObject>("Jetpack", true).itemProperties;
        yield return Vanilla<BeltBagItem>("Belt bag", false).itemProperties;
        yield return Vanilla<GrabbableObject>("Large axle", true).itemProperties;
        var radar = Vanilla<RadarBoosterItem>("Radar booster", false);
        var dot = Child(radar.gameObject, "RadarBoosterDot", new Vector3(0, 0.5f, 0));
        dot.layer = LayerMask.NameToLayer("MapRadar");
        dot.AddComponent<MeshFilter>().sharedMesh = radar.mainObjectRenderer.GetComponent<MeshFilter>().sharedMesh;
        dot.AddComponent<MeshRenderer>().sharedMaterial = new Material(Shader.Find("HDRP/Unlit")) { name = "RadarDotMaterial" };
        radar.radarIcon = dot.transform;
        yield return radar.itemProperties;
    }

    // An item prefab: the item's component, a model renderer and a scan node.
    static T Vanilla<T>(string name, bool twoHanded) where T : GrabbableObject
    {
        var item = ScriptableObject.CreateInstance<Item>();
        item.name = item.itemName = name;
        item.twoHanded = twoHanded;
        item.spawnPrefab = Prefab(name.Replace(" ", "") + "Item");
        item.spawnPrefab.tag = "PhysicsProp";
        item.spawnPrefab.layer = LayerMask.NameToLayer("Props");
        item.spawnPrefab.AddComponent<NetworkObject>();
        var grabbable = item.spawnPrefab.AddComponent<T>();
        grabbable.itemProperties = item;
        var model = Child(item.spawnPrefab, name + " model", Vector3.zero);
        model.AddComponent<MeshFilter>().sharedMesh = new Mesh
        {
            name = name, vertices = new[] { new Vector3(-0.1f, 0, 0), new Vector3(0.1f, 0, 0), new Vector3(0, 0.3f, 0) }, triangles = new[] { 0, 1, 2 },
        };
        model.GetComponent<MeshFilter>().sharedMesh.RecalculateBounds();
        grabbable.mainObjectRenderer = model.AddComponent<MeshRenderer>();
        grabbable.mainObjectRenderer.sharedMaterial = new Material(Shader.Find("HDRP/Lit")) { name = name };
        var scan = Child(item.spawnPrefab, "ScanNode", Vector3.zero).AddComponent<ScanNodeProperties>();
        scan.gameObject.layer = LayerMask.NameToLayer("ScanNode");
        scan.headerText = name;
        scan.maxRange = 13;
        return grabbable;
    }

    // The game's own shovel, which hits enemies.

    static GameObject Child(GameObject parent, string name, Vector3 local)
    {
        var go = new GameObject(name);
        go.transform.SetParent(parent.transform, false);
        go.transform.localPosition = local;
        return go;
    }
}
