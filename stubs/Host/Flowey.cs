// The host's part for FLOWEY (002) and its parts: the game's own Cadaver Bloom enemy, the HUD's font,
// and the commands `save` and `hit`.
using System;
using System.Collections.Generic;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AI;

static partial class Scene
{
    // The game's Cadaver Bloom (in the level's enemies with rarity 0, and in the debug menu's list),
    // and the HUD's ASCII font.
    static void BuildFloweyParts(SelectableLevel level, QuickMenuManager menu, StartOfRound round)
    {
        HUDManager.Instance.hudFont = TMPro.TMP_FontAsset.Ascii("HUD SDF");
        var bloomType = ScriptableObject.CreateInstance<EnemyType>();
        bloomType.name = "CadaverBloom";
        bloomType.enemyName = "Cadaver Bloom";
        bloomType.enemyPrefab = CadaverBloom(bloomType);
        level.Enemies.Add(new SpawnableEnemyWithRarity(bloomType, 0));
        menu.testAllEnemiesLevel.Enemies.Add(new SpawnableEnemyWithRarity(bloomType, 0));

    }

    static GameObject CadaverBloom(EnemyType type)
    {
        var root = Prefab("CadaverBloom");
        root.AddComponent<NetworkObject>();
        var agent = root.AddComponent<NavMeshAgent>();
        agent.speed = 4f;
        var animator = root.AddComponent<Animator>();
        // Unity's RuntimeAnimatorController has no states list; here the controller carries just
        // these four state names.
        animator.runtimeAnimatorController = new RuntimeAnimatorController { name = "CadaverBloomAnimator", states = { "UnburstedIdle", "Burst", "Walk", "Attack" } };
        var ai = root.AddComponent<CadaverBloomAI>();
        ai.enemyType = type;
        ai.agent = agent;
        ai.creatureAnimator = animator;
        var bones = new List<Transform>();
        for (Transform parent = root.transform; bones.Count < 3; parent = bones[bones.Count - 1])
            bones.Add(Child(parent.gameObject, "BloomBone" + bones.Count, new Vector3(0, 0.6f, 0)).transform);
        var body = Child(root, "BloomBody", Vector3.zero).AddComponent<SkinnedMeshRenderer>();
        body.sharedMesh = new Mesh { name = "CadaverBloomBody" };
        body.bones = bones.ToArray();
        body.sharedMaterial = new Material(Shader.Find("HDRP/Lit")) { name = "CadaverBloomSkin" };
        ai.thisSkinnedRenderer = body;
        var collision = Child(root, "Collision", new Vector3(0, 1f, 0));
        collision.layer = LayerMask.NameToLayer("Enemies");
        collision.tag = "Enemy";
        var box = collision.AddComponent<BoxCollider>();
        box.isTrigger = true;
        box.size = new Vector3(1f, 2f, 1f);
        collision.AddComponent<EnemyAICollisionDetect>().mainScript = ai;
        var scan = Child(root, "ScanNode", new Vector3(0, 1.5f, 0));
        scan.layer = LayerMask.NameToLayer("ScanNode");
        var node = scan.AddComponent<ScanNodeProperties>();
        node.headerText = "Cadaver Bloom";
        node.subText = "";
        node.nodeType = 1;
        node.minRange = 1;
        node.maxRange = 18;
        return root;
    }
}

partial class Commands
{
    static void Save() => GameNetworkManager.Instance.SaveGame();

    static void Hit()
    {
        if (!(Held is Shovel shovel)) { Console.WriteLine("not holding a shovel"); return; }
        shovel.HitShovel();
        Frames(1);
    }
}
