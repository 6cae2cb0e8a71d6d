/*
 * Builds the Muffet enemy and two scrap items at runtime from files in an Assets folder beside the
 * plugin DLL, and registers them with LethalLib. Register is the single entry point. It checks the
 * three GLBs, assembles the networked enemy prefab and its EnemyType and bestiary entry, then
 * builds the donut and tea through CreateSpiderDonut and CreateItem. The results go into
 * MuffetPlugin's static EnemyItem, DonutItem and TeaItem fields, so Register must run before any
 * code reads them. A missing file throws and stops the rest of the registration.
 */
using BepInEx;
using BepInEx.Configuration;
using System;
using System.IO;
using HarmonyLib;
using LethalLib.Modules;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.InputSystem;

namespace MuffetMod;

/// <summary>
/// Builds the Muffet enemy, the spider donut and the tea prefabs at runtime from the
/// bundled GLB files and registers them with LethalLib.
/// </summary>
internal static class RuntimePrefabs
{
    internal static void Register(MuffetPlugin mod)
    {
        // Assets are resolved from the directory that holds the plugin DLL (mod.Info.Location),
        // not from the working directory.
        string assets = Path.Combine(Path.GetDirectoryName(mod.Info.Location), "Assets");
        string muffetGlb = Path.Combine(assets, "MUFFET_07.glb");
        string teaGlb = Path.Combine(assets, "TEA_50.glb");
        string sourceTransformedGlb = Path.Combine(assets, "Muffet_Transformed.glb");
        // All three files are checked before any prefab exists, so a missing file fails before any
        // enemy or item prefab has been created.
        foreach (var f in new[] { muffetGlb, teaGlb, sourceTransformedGlb })
            if (!File.Exists(f)) throw new FileNotFoundException("Required GLB not found next to plugin DLL", f);

        // LethalLib creates the prefab as a network prefab under this id; the name set afterwards
        // only affects how the object appears in the hierarchy.
        var muffetPrefab = NetworkPrefabs.CreateNetworkPrefab("raldabex.MuffetEnemy");
        muffetPrefab.name = "MuffetEnemy";
        var agent = muffetPrefab.AddComponent<NavMeshAgent>();
        // With speed and angularSpeed at 0 the agent never moves or turns on its own; radius and
        // height still set its footprint on the NavMesh.
        agent.speed = 0f; agent.angularSpeed = 0f; agent.radius = 0.36f; agent.height = 2f; agent.stoppingDistance = 0f;
        var body = muffetPrefab.AddComponent<CapsuleCollider>();
        // A center at y=1 with height 2.1 makes the body span about y=-0.05 to 2.05 above the
        // root.
        body.radius = 0.4f; body.height = 2.1f; body.center = Vector3.up;
        var ai = muffetPrefab.AddComponent<MuffetEnemyAI>();
        muffetPrefab.AddComponent<MuffetChaseAudio>();
        var animator = muffetPrefab.AddComponent<Animator>();
        // The agent and animator are added here rather than looked up, so they are assigned to the
        // AI directly.
        ai.agent = agent; ai.creatureAnimator = animator;

        // The hitbox is a separate child so it can take the Enemies layer and tag without changing
        // the root object.
        var rageHitCollider = new GameObject("Muffet_ShovelHitbox");
        rageHitCollider.transform.SetParent(muffetPrefab.transform, false);
        int enemyLayer = LayerMask.NameToLayer("Enemies");
        // NameToLayer returns -1 for an unknown name; the guard then keeps the default layer.
        if (enemyLayer >= 0) rageHitCollider.layer = enemyLayer;
        // Assigning an undefined tag throws UnityException; catching it lets registration continue
        // without the tag.
        try { rageHitCollider.tag = "Enemy"; } catch (UnityException) { }
        var rageBox = rageHitCollider.AddComponent<BoxCollider>();
        rageBox.isTrigger = true;
        // A box 2.25 high centered at 1.12 covers about y=0 to 2.245, and at 1.65 wide it is wider
        // than the 0.8 body capsule.
        rageBox.size = new Vector3(1.65f, 2.25f, 1.65f);
        rageBox.center = Vector3.up * 1.12f;
        // Unity reports trigger contacts only when a Rigidbody is involved; kinematic and without
        // gravity, the hitbox follows its parent without physics pushing it.
        var rageRb = rageHitCollider.AddComponent<Rigidbody>();
        rageRb.isKinematic = true;
        rageRb.useGravity = false;
        // Setting mainScript to the AI sends contacts on this box to MuffetEnemyAI.
        var contactBridge = rageHitCollider.AddComponent<EnemyAICollisionDetect>();
        contactBridge.mainScript = ai;

        ai.rageHitbox = rageBox;
        // Two separate AudioSources let effects and voice play at the same time.
        ai.creatureSFX = muffetPrefab.AddComponent<AudioSource>();
        ai.creatureVoice = muffetPrefab.AddComponent<AudioSource>();

        // Original animated/moving variant.
        MuffetGltfAnimator transformedRuntime;
        // The animator from this import is discarded. The model is lifted 2 units and scaled to
        // 0.32, and it gets the eye blink component.
        var visual = GltfRuntime.Import(muffetGlb, out MuffetGltfAnimator _);
        visual.transform.SetParent(muffetPrefab.transform, false);
        visual.transform.localPosition = new Vector3(0f, 2f, 0f);
        visual.transform.localScale = Vector3.one * 0.32f;
        visual.AddComponent<MuffetEyeBlink>();

        // The second GLB keeps its animator in transformedRuntime. It sits slightly higher at 2.12
        // and starts inactive, while the AI receives both visuals and that animator.
        var transformedVisual = GltfRuntime.Import(sourceTransformedGlb, out transformedRuntime);
        transformedVisual.name = "MUFFET_TRANSFORMED_ORIGINAL_GLB";
        transformedVisual.transform.SetParent(muffetPrefab.transform, false);
        transformedVisual.transform.localPosition = new Vector3(0f, 2.12f, 0f);
        transformedVisual.transform.localScale = Vector3.one * 0.32f;
        transformedVisual.SetActive(false);
        ai.originalVisual = visual;
        ai.transformedVisual = transformedVisual;
        ai.transformedAnimator = transformedRuntime;
        // Whether each of the Chase, Attack and Death clips exists is only logged; a missing clip
        // does not stop registration.
        MuffetPlugin.Log.LogInfo("[MuffetRage53] Exact uploaded transformed GLB imported; Chase=" + transformedRuntime.HasClip("Chase") + " Attack=" + transformedRuntime.HasClip("Attack") + " Death=" + transformedRuntime.HasClip("Death"));

        // The trade trigger sits at y=1.25 with a 0.83 trigger sphere, on the InteractableObject
        // layer when that layer exists.
        var tradeTrigger = new GameObject("Muffet_Trade_E");
        tradeTrigger.transform.SetParent(muffetPrefab.transform, false);
        tradeTrigger.transform.localPosition = new Vector3(0f, 1.25f, 0f);
        int tradeLayer = LayerMask.NameToLayer("InteractableObject");
        if (tradeLayer >= 0) tradeTrigger.layer = tradeLayer;
        // A missing tag is logged as a warning here, unlike the silent catches for the hitbox and
        // scan node.
        try { tradeTrigger.tag = "InteractTrigger"; }
        catch (UnityException tag) { MuffetPlugin.Log.LogWarning("InteractTrigger tag not found: " + tag.Message); }
        var tradeCollider = tradeTrigger.AddComponent<SphereCollider>();
        tradeCollider.radius = 0.83f;
        tradeCollider.isTrigger = true;
        tradeCollider.enabled = true;
        var muffetInteract = tradeTrigger.AddComponent<InteractTrigger>();
        // Each event gets a new empty instance, so the trigger starts with non-null events that
        // have no listeners.
        muffetInteract.onInteractEarly = new InteractEvent();
        muffetInteract.onInteract = new InteractEvent();
        muffetInteract.onCancelAnimation = new InteractEvent();
        muffetInteract.onStopInteract = new InteractEvent();
        muffetInteract.holdingInteractEvent = new InteractEventFloat();
        muffetInteract.holdInteraction = false;
        muffetInteract.interactable = true;
        muffetInteract.hoverTip = MuffetText.T("머펫에게 아이템 주기");
        muffetInteract.disabledHoverTip = "";
        // The AI keeps the trigger reference.
        ai.tradeTrigger = muffetInteract;

        // This scan node uses type 1 and a range of 1 to 20. Both item scan nodes below use type 2
        // and a range of 1 to 13.
        var enemyScanNode = new GameObject("Muffet_EnemyScanNode");
        enemyScanNode.transform.SetParent(muffetPrefab.transform, false);
        enemyScanNode.transform.localPosition = new Vector3(0f, 1.15f, 0f);
        int scanLayer = LayerMask.NameToLayer("ScanNode");
        if (scanLayer >= 0) enemyScanNode.layer = scanLayer;
        try { enemyScanNode.tag = "DoNotSet"; } catch (UnityException) { }
        var enemyScan = enemyScanNode.AddComponent<ScanNodeProperties>();
        enemyScan.headerText = MuffetText.T("머펫");
        enemyScan.subText = "Muffet";
        enemyScan.nodeType = 1;
        enemyScan.creatureScanID = -1;
        enemyScan.minRange = 1;
        enemyScan.maxRange = 20;
        enemyScan.requiresLineOfSight = true;
        var scanCollider = enemyScanNode.AddComponent<BoxCollider>();
        scanCollider.isTrigger = true;
        scanCollider.size = new Vector3(1.45f, 2.3f, 1.45f);
        scanCollider.center = Vector3.zero;

        var muffetType = ScriptableObject.CreateInstance<EnemyType>();
        muffetType.name = "MuffetEnemyType";
        muffetType.enemyName = "Muffet";
        muffetType.enemyPrefab = muffetPrefab;
        // MaxCount 1 limits the type to a single Muffet. Stunning is off, and destroyOnDeath is
        // false.
        muffetType.MaxCount = 1;
        muffetType.PowerLevel = 1f;
        muffetType.isOutsideEnemy = false;
        muffetType.isDaytimeEnemy = false;
        muffetType.canDie = true;
        muffetType.canBeStunned = false;
        muffetType.destroyOnDeath = false;
        // probabilityCurve stays at 1 across 0 to 1. numberSpawnedFalloff falls linearly from 1 to
        // 0, so it reads 0.5 at 0.5.
        muffetType.probabilityCurve = AnimationCurve.Linear(0, 1, 1, 1);
        muffetType.numberSpawnedFalloff = AnimationCurve.Linear(0, 1, 1, 0);
        ai.enemyType = muffetType;
        // The EnemyType is stored on MuffetPlugin.EnemyItem so other code can reach it.
        MuffetPlugin.EnemyItem = muffetType;

        var bestiaryNode = ScriptableObject.CreateInstance<TerminalNode>();
        bestiaryNode.name = "MuffetBestiary";
        bestiaryNode.creatureName = MuffetText.T("머펫");
        // MuffetText.English only chooses the heading line; the description below it is English in
        // both cases.
        bestiaryNode.displayText =
            (MuffetText.English ? "Muffet\n" : "머펫 (Muffet)\n") + "\nSpider webs surround this creature. It accepts a spider donut or two expensive items. Avoid striking it with a shovel.\n";
        var bestiaryKeyword = ScriptableObject.CreateInstance<TerminalKeyword>();
        bestiaryKeyword.name = "MuffetBestiaryKeyword";
        bestiaryKeyword.word = "muffet";

        // SpawnWeight.Value is read once here, so later changes to the config entry do not change
        // this registration. LevelTypes.All adds the enemy to every level type.
        Enemies.RegisterEnemy(muffetType, MuffetPlugin.SpawnWeight.Value, LethalLib.Modules.Levels.LevelTypes.All, bestiaryNode, bestiaryKeyword);
        MuffetPlugin.Log.LogInfo("Muffet registered as an indoor EnemyType (GLB loaded at runtime).");

        // The donut comes from the SpiderDonut subfolder, and both items are registered with a
        // rarity of 0 for all level types.
        MuffetPlugin.DonutItem = CreateSpiderDonut(Path.Combine(assets, "SpiderDonut"));
        Items.RegisterScrap(MuffetPlugin.DonutItem, 0, LethalLib.Modules.Levels.LevelTypes.All);
        // The tea is built from TEA_50.glb with a carry weight of 1.03.
        MuffetPlugin.TeaItem = CreateItem(teaGlb, "Muffet's Hot Tea", drinkable: true, 1.03f);
        Items.RegisterScrap(MuffetPlugin.TeaItem, 0, LethalLib.Modules.Levels.LevelTypes.All);
        MuffetPlugin.Log.LogInfo("[MuffetDonut57] Supplied spider_donut_flies_color_fixed(2).glb is the actual donor scrap (rarity=0; 1 spawned per Muffet). Tea unchanged.");
    }

    /// <summary>
    /// Checks the bundled files, builds a networked PhysicsProp with the imported GLB, a solid box,
    /// audio and a scan node, and returns the Item whose spawnPrefab is that prefab.
    /// </summary>
    static Item CreateSpiderDonut(string folder)
    {
        string meshbin = Path.Combine(folder, "spider_donut.meshbin");
        string donutTexture = Path.Combine(folder, "donut_texture.png");
        string iconPath = Path.Combine(folder, "spider_donut_icon.png");
        foreach (string file in new[] { meshbin, donutTexture, iconPath })
            if (!File.Exists(file)) throw new FileNotFoundException("Bundled Spider Donut 02 asset missing", file);

        var prefab = NetworkPrefabs.CreateNetworkPrefab("raldabex.MuffetSpiderDonut");
        prefab.name = "Muffet_SpiderDonutPickup";
        prefab.tag = "PhysicsProp";
        int propsLayer = LayerMask.NameToLayer("Props");
        // If the Props layer is missing, the prefab falls back to layer index 6.
        prefab.layer = propsLayer >= 0 ? propsLayer : 6;

        var item = ScriptableObject.CreateInstance<Item>();
        item.name = "SpiderDonutScrapItem";
        item.itemName = "Spider Donut";
        item.isScrap = true;
        item.twoHanded = false;
        item.twoHandedAnimation = false;
        item.grabAnim = string.Empty;
        item.canBeGrabbedBeforeGameStart = true;
        item.itemSpawnsOnGround = true;
        item.isConductiveMetal = false;
        item.requiresBattery = false;
        item.weight = 1.0666667f;
        // With minValue and maxValue both at 50, the donut's value is always 50, the same as
        // creditsWorth.
        item.minValue = 50; item.maxValue = 50; item.creditsWorth = 50;
        item.verticalOffset = 0.062f;
        item.restingRotation = Vector3.zero;
        item.positionOffset = new Vector3(0f, -0.045f, 0.08f);
        // When the DonutHeldRotation config entry is null, the held rotation falls back to 180
        // degrees about X.
        item.rotationOffset = MuffetPlugin.DonutHeldRotation != null ? MuffetPlugin.DonutHeldRotation.Value : new Vector3(180f, 0f, 0f);
        item.allowDroppingAheadOfPlayer = true;
        item.meshOffset = false;
        item.itemIcon = DonutModelLoader.LoadIcon(iconPath);

        item.spawnPrefab = prefab;

        string originalGlb = Path.Combine(folder, "SpiderDonut_Replacement.glb");
        // This GLB is checked separately because it is not in the list checked above.
        if (!File.Exists(originalGlb)) throw new FileNotFoundException("Required original animated Spider Donut GLB missing", originalGlb);
        // The model is scaled to 0.19 at the prefab origin, and the importer's animator goes to
        // MuffetDonutAnimation.
        var visual = GltfRuntime.Import(originalGlb, out var donutAnimation);
        visual.name = "SpiderDonut_ExactUserGLB_WithFlies";
        visual.transform.SetParent(prefab.transform, false);
        visual.transform.localPosition = Vector3.zero;
        visual.transform.localRotation = Quaternion.identity;
        visual.transform.localScale = Vector3.one * 0.19f;
        prefab.AddComponent<MuffetDonutAnimation>().Initialise(donutAnimation);
        MuffetPlugin.Log.LogInfo("[MuffetDonut57] ORIGINAL GLB WITH NINE FLIES, no replacement geometry: " + originalGlb + " animation=" + donutAnimation.HasClip("Flies_Buzz_Loop_6s"));
        // This solid box is the only collider listed in propColliders.
        var box = prefab.AddComponent<BoxCollider>();
        box.size = new Vector3(0.41f, 0.21f, 0.43f);
        box.center = new Vector3(0f, 0.032f, 0f);
        box.isTrigger = false; box.enabled = true;

        var donutAudio = prefab.AddComponent<AudioSource>();
        donutAudio.playOnAwake = false;
        donutAudio.spatialBlend = 1f;
        donutAudio.volume = 0.7f;

        GrabbableObject donutGrabbable = prefab.AddComponent<PhysicsProp>();
        donutGrabbable.grabbable = true;
        donutGrabbable.isInFactory = true;
        // grabbableToEnemies is true, so enemies can also take the donut.
        donutGrabbable.grabbableToEnemies = true;
        donutGrabbable.itemProperties = item;
        // Takes the first MeshRenderer, including inactive children; if none is found a warning is
        // logged and the build continues.
        donutGrabbable.mainObjectRenderer = visual.GetComponentInChildren<MeshRenderer>(true);
        if (donutGrabbable.mainObjectRenderer == null) MuffetPlugin.Log.LogWarning("[MuffetDonut58] No MeshRenderer in donut GLB; scrap may still have skinned visuals.");
        donutGrabbable.propColliders = new Collider[] { box };

        // Reflection reads LethalLib's static scanNodePrefab whether it is public or not. The
        // result is null if the field is absent or does not hold a GameObject.
        var nativeScan = typeof(LethalLib.Modules.Items).GetField("scanNodePrefab", System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic);
        GameObject scanPrefab = nativeScan != null ? nativeScan.GetValue(null) as GameObject : null;
        GameObject scanObject;
        if (scanPrefab != null)
        {
            // The clone is parented to the prefab, and its local transform is reset so it sits at
            // the prefab origin.
            scanObject = UnityEngine.Object.Instantiate(scanPrefab, prefab.transform);
            scanObject.name = "ScanNode";
            scanObject.transform.localPosition = Vector3.zero;
            scanObject.transform.localRotation = Quaternion.identity;
            scanObject.transform.localScale = Vector3.one;
        }
        else
        {
            // The fallback is an empty object, which gets its ScanNodeProperties and box added
            // below.
            scanObject = new GameObject("ScanNode");
            scanObject.transform.SetParent(prefab.transform, false);
            MuffetPlugin.Log.LogWarning("[MuffetDonut] LethalLib scan node prefab unavailable; using compatibility scan node.");
        }

        int scanLayer = LayerMask.NameToLayer("ScanNode");
        // Unlike the enemy and tea scan nodes, the donut throws when the ScanNode layer is
        // missing.
        if (scanLayer < 0) throw new InvalidOperationException("Vanilla ScanNode physics layer is missing; check the game installation.");
        scanObject.layer = scanLayer;
        scanObject.SetActive(true);
        // The cloned prefab may already carry ScanNodeProperties; it is reused if present and
        // added if not.
        var nodeProperties = scanObject.GetComponent<ScanNodeProperties>();
        if (nodeProperties == null) nodeProperties = scanObject.AddComponent<ScanNodeProperties>();
        nodeProperties.headerText = MuffetText.T("머펫이 사랑하는 도넛");
        nodeProperties.subText = "Value: ";
        nodeProperties.nodeType = 2;
        nodeProperties.minRange = 1;
        nodeProperties.maxRange = 13;
        nodeProperties.requiresLineOfSight = true;
        nodeProperties.creatureScanID = -1;
        nodeProperties.scrapValue = 0;
        // The same reuse-or-add step applies to the trigger box. The box is a little larger than
        // the solid body (0.43×0.24×0.45 against 0.41×0.21×0.43).
        var scanBox = scanObject.GetComponent<BoxCollider>();
        if (scanBox == null) scanBox = scanObject.AddComponent<BoxCollider>();
        scanBox.size = new Vector3(0.43f, 0.24f, 0.45f);
        scanBox.center = new Vector3(0f, 0.032f, 0f);
        scanBox.isTrigger = true;
        scanBox.enabled = true;
        // Collider architecture: one normal body; scan is sibling trigger only.
        foreach (var inherited in scanObject.GetComponents<Collider>())
            if (inherited != scanBox) inherited.enabled = false;

        MuffetPlugin.Log.LogInfo("[MuffetDonut] Native scrap prefab built: root=PhysicsProp/Props, scan=ScanNode/trigger; 0 custom Rigidbody components.");
        // MuffetValueFix and MuffetDonutDiagnostics are added after the rest of the prefab is
        // built.
        prefab.AddComponent<MuffetValueFix>();
        prefab.AddComponent<MuffetDonutDiagnostics>();
        return item;
    }

    /// <summary>
    /// Builds the tea: a MuffetTea grabbable on a networked prefab, with the given model, name and
    /// weight, a generated scan node, and an icon found next to the model.
    /// </summary>
    static Item CreateItem(string modelPath, string name, bool drinkable, float weight)
    {
        var prefab = NetworkPrefabs.CreateNetworkPrefab("raldabex.MuffetTea");
        if (prefab == null) throw new InvalidOperationException("Tea network prefab creation failed");
        prefab.name = "MuffetTeaPickup";
        prefab.tag = "PhysicsProp";
        int teaLayer = LayerMask.NameToLayer("Props");
        // If the Props layer is missing, the tea keeps the default layer instead of using the
        // donut's fallback index.
        if (teaLayer >= 0) prefab.layer = teaLayer;

        var box = prefab.AddComponent<BoxCollider>();
        box.size = new Vector3(0.46f, 0.26f, 0.43f);
        box.center = new Vector3(0.025f, 0.13f, 0f);
        box.isTrigger = false;
        var audio = prefab.AddComponent<AudioSource>();
        audio.spatialBlend = 1f;
        audio.playOnAwake = false;
        GrabbableObject grabbable = prefab.AddComponent<MuffetTea>();
        grabbable.grabbable = true;
        grabbable.isInFactory = true;

        var properties = ScriptableObject.CreateInstance<Item>();
        properties.name = "MuffetTea";
        properties.itemName = name; properties.isScrap = true; properties.twoHanded = false;
        properties.twoHandedAnimation = false; properties.canBeGrabbedBeforeGameStart = true; properties.itemSpawnsOnGround = true;
        // The value is rolled between 70 and 100; creditsWorth 85 is the midpoint.
        properties.weight = weight; properties.minValue = 70; properties.maxValue = 100; properties.creditsWorth = 85;
        properties.grabAnim = string.Empty;
        properties.verticalOffset = 0.018f;
        properties.positionOffset = new Vector3(-0.045f, -0.065f, 0.105f);
        properties.rotationOffset = Vector3.zero;
        properties.restingRotation = Vector3.zero;
        properties.allowDroppingAheadOfPlayer = true;
        properties.meshOffset = false;
        // toolTips is set through reflection; if AccessTools finds no such field, the item has no
        // tooltip.
        var teaActions = HarmonyLib.AccessTools.Field(typeof(Item), "toolTips");
        if (teaActions != null) teaActions.SetValue(properties, new[] { MuffetText.T("[LMB] 길게 누르기: 차 마시기") });
        properties.spawnPrefab = prefab;

        // The icon is looked up in the model's own directory, which for the tea is the Assets
        // folder.
        string iconPath = Path.Combine(Path.GetDirectoryName(modelPath), "Muffet_Tea_InventoryIcon.png");
        if (!File.Exists(iconPath)) throw new FileNotFoundException("Tea icon missing", iconPath);
        properties.itemIcon = DonutModelLoader.LoadIcon(iconPath);
        grabbable.itemProperties = properties;
        var visual = GltfRuntime.Import(modelPath, out var teaAnimator);
        // A null import throws at once, before the visual is used.
        if (visual == null) throw new InvalidOperationException("Tea GLB import returned null: " + modelPath);
        visual.transform.SetParent(prefab.transform, false);
        visual.name = "Muffet_Original_Tea_Model";
        // The tea model is scaled to 0.48 at the prefab origin.
        visual.transform.localScale = Vector3.one * 0.48f;
        visual.transform.localPosition = Vector3.zero;
        grabbable.mainObjectRenderer = visual.GetComponentInChildren<MeshRenderer>(true);
        grabbable.propColliders = new Collider[] { box };
        // Unlike the donut, the tea's scan node is always built from a new empty object. If the
        // ScanNode layer is missing, it stays on the default layer.
        var scanObject = new GameObject("ScanNode");
        scanObject.transform.SetParent(prefab.transform, false);
        var scanLayer = LayerMask.NameToLayer("ScanNode");
        if (scanLayer >= 0) scanObject.layer = scanLayer;
        var nodeProperties = scanObject.AddComponent<ScanNodeProperties>();
        // The scan header shows the item name that was passed in.
        nodeProperties.headerText = name;
        nodeProperties.subText = "Value: ";
        nodeProperties.nodeType = 2;
        nodeProperties.minRange = 1;
        nodeProperties.maxRange = 13;
        nodeProperties.creatureScanID = -1;
        nodeProperties.requiresLineOfSight = true;
        var scanBox = scanObject.AddComponent<BoxCollider>();
        scanBox.size = new Vector3(0.47f, 0.27f, 0.44f);
        scanBox.center = new Vector3(0.025f, 0.135f, 0f);
        scanBox.isTrigger = true;
        prefab.AddComponent<MuffetValueFix>();
        return properties;
    }
}
