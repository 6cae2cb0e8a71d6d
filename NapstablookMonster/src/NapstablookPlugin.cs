/*
 * Sets up the mod: binds configuration, finds the asset folder, registers a network enemy type and
 * installs Harmony hooks. The enemy's prefab has no behaviour of its own; on the host it only
 * hands its spawn position to a NapstablookWorld component on a persistent object. That object is
 * created lazily and retried at most every two seconds while missing. Every hooked frame callback
 * goes through NapstablookDevRuntime.Tick, which drives the world and keeps the test-room enemy
 * list patched. Player slowdown comes from a PlayerControllerB.Update postfix, and F-keys are read
 * from the Unity Input System through reflection.
 */
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AI;
using LethalLib.Modules;

namespace NapstablookMonster
{
    /// <summary>
    /// The hard dependency makes BepInEx skip this plugin unless LethalLib is loaded, because
    /// prefab and enemy registration below call into LethalLib.
    /// </summary>
    [BepInPlugin("raldabex.NapstablookMonster", "Napstablook Monster", "1.9.7")]
    [BepInDependency("evaisa.lethallib", BepInDependency.DependencyFlags.HardDependency)]
    public sealed class NapstablookPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Set first in Awake; other classes check it for null before logging through ModLogger.
        /// </summary>
        internal static NapstablookPlugin Instance;
        internal static ManualLogSource ModLogger;
        /// <summary>
        /// Static so Harmony patches and helper classes can read settings without a plugin
        /// reference; each is null until Awake binds it.
        /// </summary>
        internal static ConfigEntry<float> MoodGain, NearbyMoodGain, PlayerMoodRadius, MusicReduction, MusicRange;
        internal static ConfigEntry<float> WaterMultiplier, PuddleSize;
        internal static ConfigEntry<int> MaxPuddles;
        internal static ConfigEntry<bool> EnableNaturalSpawn, EnableDebugHotkeys;
        internal static ConfigEntry<int> LandingSpawnChancePercent;
        internal static ConfigEntry<bool> LitShading;
        internal static ConfigEntry<float> GhostGlow;
        internal static ConfigEntry<string> Language;
        /// <summary>
        /// True when Language is still unbound or holds anything other than "English" in any letter
        /// case, e.g. "english" gives English text and "French" gives Korean.
        /// </summary>
        internal static bool IsKorean => Language == null || !string.Equals(Language.Value, "English", StringComparison.OrdinalIgnoreCase);
        internal static string ScanName => IsKorean ? "냅스타블룩" : "Napstablook";
        internal static string ScanDescription => IsKorean ? "음악을 좋아합니다." : "Likes music.";
        /// <summary>
        /// Stays null if RegisterDevEnemy throws; BeforeSpawn and the dropdown Ensure then do
        /// nothing.
        /// </summary>
        internal static EnemyType DevEnemyType;
        Harmony harmony;

        internal static string Folder;

        /// <summary>
        /// Order matters: the enemy type is registered before the dropdown patch and the world, so
        /// Ensure has something to insert, and config is bound before the final log reads
        /// LitShading.Value.
        /// </summary>
        void Awake()
        {
            Instance=this; ModLogger=Logger;
            Folder=ResolveAssetFolder(System.IO.Path.GetDirectoryName(Info.Location));
            // Only logs; loading continues even when the model file is not found.
            if(System.IO.File.Exists(System.IO.Path.Combine(Folder,"Napstablook_Animated.glb")))
                Logger.LogInfo($"[NAP ASSETS20] Character model and sounds directory: {Folder}");
            else Logger.LogError($"[NAP ASSETS20] Napstablook_Animated.glb missing. Copy assets folder beside DLL or use READY_TO_INSTALL folder. Searched from: {Info.Location}");
            MoodGain=Config.Bind("Mood","BaselineGainPerSecond",.35f,"Sadness gain per second when wandering alone.");
            NearbyMoodGain=Config.Bind("Mood","NearbyPlayerExtraPerSecond",1.5f,"Extra sadness per second if a living player is nearby.");
            PlayerMoodRadius=Config.Bind("Mood","NearbyPlayerRadius",8f,"Radius in metres for player-induced sadness.");
            MusicReduction=Config.Bind("Mood","BoomboxRecoveryPerSecond",14f,"Sadness decrease per second while nearby music plays.");
            MusicRange=Config.Bind("Mood","BoomboxRadius",9f,"Effective boombox music radius in metres.");
            WaterMultiplier=Config.Bind("Water","SpeedMultiplier",.55f,"Player speed multiplier while standing in tears (0.55 = 45% slower).");
            PuddleSize=Config.Bind("Water","PuddleScale",1f,"Original uploaded GLB world scale (1.0 = original dimensions).");
            MaxPuddles=Config.Bind("Water","MaxActivePuddles",20,"At limit, replace the oldest puddle (FIFO); clear everything on takeoff.");
            EnableNaturalSpawn=Config.Bind("Spawn","EnableNaturalSpawn",true,"Allow one natural Napstablook roll when the ship lands. DEV/F8 always remains available.");
            LandingSpawnChancePercent=Config.Bind("Spawn","LandingChancePercent",15,"Percent chance (0-100) per ship landing. Exactly one roll each landing, all moons. Maximum one active Napstablook.");
            EnableDebugHotkeys=Config.Bind("Testing","DebugMoodKeys",false,"Host-only DEV testing: F6 mood +25, F7 mood -25, F8 spawn next to host.");
            LitShading=Config.Bind("Visual","LitShading",true,"true = Napstablook, tears and puddles react to light (3D shading, glossy water). false = old flat unlit look.");
            GhostGlow=Config.Bind("Visual","GhostGlow",.18f,"Faint self-glow so the ghost stays visible in dark rooms (0 = none, 1 = fully bright). Only used with LitShading.");
            Language=Config.Bind("General","Language","Korean","Scan text language: Korean (냅스타블룩 / 음악을 좋아합니다.) or English (Napstablook / Likes music.).");
            // Runs before Harmony patching so DevEnemyType already exists when the first dropdown
            // or spawn hook fires.
            RegisterDevEnemy();
            harmony=new Harmony("raldabex.NapstablookMonster"); harmony.PatchAll();
            // Patched by hand instead of through PatchAll so that a missing method only produces a
            // warning.
            var target=AccessTools.Method(typeof(QuickMenuManager),"Debug_SetEnemyDropdownOptions");
            if(target!=null) harmony.Patch(target,prefix:new HarmonyMethod(typeof(NapstablookDevDropdownPatch).GetMethod("Prefix",BindingFlags.NonPublic|BindingFlags.Static)));
            else Logger.LogWarning("DEV dropdown method absent; relying on LethalLib's list insertion.");
            // EnsureWorld is called directly so the world exists before any frame hook runs;
            // Install then adds the optional per-frame and spawn hooks.
            NapstablookDevRuntime.EnsureWorld(); NapstablookDevRuntime.Install(harmony);
            Logger.LogInfo($"NAPSTABLOOK 1.9.7 loaded: lit shading={LitShading.Value}, scan={ScanName}, DevMode bridge, F8 manual spawn, 15% landing roll.");
        }
        // Resolve the asset folder robustly: directly beside the DLL, else search a few levels up
        // (covers nested drops like Napstablook_Mod/assets/...), else the DLL directory itself.
        static string ResolveAssetFolder(string dllDirectory)
        {
            string dir = dllDirectory;
            // Walks up at most 9 directories, checking each one and its "assets" child; e.g. with
            // the DLL in X/bin and the model in X/assets, the first pass checks X/bin and
            // X/bin/assets, and the second finds X/assets.
            for (int i = 0; i < 9 && !string.IsNullOrEmpty(dir); i++)
            {
                if (System.IO.File.Exists(System.IO.Path.Combine(dir, "Napstablook_Animated.glb" )))
                    return dir;
                string nested = System.IO.Path.Combine(dir, "assets");
                if (System.IO.File.Exists(System.IO.Path.Combine(nested, "Napstablook_Animated.glb" )))
                    return nested;
                string parent = System.IO.Path.GetDirectoryName(dir);
                // Stops at the filesystem root, where GetDirectoryName returns null or the same
                // path.
                if (string.IsNullOrEmpty(parent) || parent == dir) break;
                dir = parent;
            }
            return dllDirectory ?? string.Empty;
        }

        /// <summary>
        /// Builds the enemy prefab at runtime and registers it through LethalLib.
        /// </summary>
        void RegisterDevEnemy()
        {
            try
            {
                var prefab=NetworkPrefabs.CreateNetworkPrefab("raldabex_Napstablook_DEV_v03");
                prefab.layer=0;
                // Zero speed and no avoidance keep the agent from moving or pushing others; the
                // overridden Update below also never drives it.
                var agent=prefab.AddComponent<NavMeshAgent>(); agent.radius=.15f; agent.height=1.5f; agent.speed=0; agent.obstacleAvoidanceType=ObstacleAvoidanceType.NoObstacleAvoidance;
                var anim=prefab.AddComponent<Animator>();
                var sfx=prefab.AddComponent<AudioSource>();
                var voice=prefab.AddComponent<AudioSource>();
                // Maximum HP together with the empty HitEnemy override means the placeholder
                // cannot be damaged or killed.
                var brain=prefab.AddComponent<NapstablookDevEnemy>(); brain.agent=agent; brain.creatureAnimator=anim; brain.creatureSFX=sfx; brain.creatureVoice=voice; brain.enemyHP=int.MaxValue;
                DevEnemyType=ScriptableObject.CreateInstance<EnemyType>(); DevEnemyType.name="Napstablook_DEV_Type"; DevEnemyType.enemyName="Napstablook"; DevEnemyType.enemyPrefab=prefab;
                // Both spellings of the power field are tried; any field missing on EnemyType is
                // skipped without error.
                brain.enemyType=DevEnemyType; SetOptionalField(DevEnemyType,"maxCount",1); SetOptionalField(DevEnemyType,"PowerLevel",0f); SetOptionalField(DevEnemyType,"powerLevel",0f); SetOptionalField(DevEnemyType,"isOutsideEnemy",false);
                // Weight 0 on every level type gives it no share in weighted natural picks; the
                // test-room list adds it separately with weight 10.
                LethalLib.Modules.Enemies.RegisterEnemy(DevEnemyType, 0,
                    LethalLib.Modules.Levels.LevelTypes.All, LethalLib.Modules.Enemies.SpawnType.Default,
                    (TerminalNode)null, (TerminalKeyword)null);
                Logger.LogInfo("NAPSTABLOOK DEV enemy registered: Napstablook / rarity 0; checking dropdown categories separately.");
            }
            catch(Exception ex){Logger.LogError("DEV EnemyType registration failed: "+ex);}
        }
        /// <summary>
        /// Sets a field by name through reflection, converting the value to the field's type, e.g.
        /// 0f becomes 0 for an int field; missing fields and failed conversions are ignored.
        /// </summary>
        static void SetOptionalField(object target, string field, object value)
        {
            try { var f=target.GetType().GetField(field,BindingFlags.Instance|BindingFlags.Public|BindingFlags.NonPublic); if(f!=null) f.SetValue(target,Convert.ChangeType(value,f.FieldType)); }
            catch { }
        }
        /// <summary>
        /// UnpatchSelf removes only patches registered under this Harmony instance's id.
        /// </summary>
        void OnApplicationQuit() { if(harmony!=null) harmony.UnpatchSelf(); }
    }

    /// <summary>
    /// Drives Tick every frame during a round; menu and network-manager hooks also call Tick, so it
    /// can run several times per frame.
    /// </summary>
    [HarmonyPatch(typeof(StartOfRound), "LateUpdate")]
    static class NapstablookPersistentFrame
    {
        [HarmonyPostfix]
        static void Postfix() { NapstablookDevRuntime.Tick(); }
    }

    internal static class NapstablookDevRuntime
    {
        /// <summary>
        /// Unscaled-time deadlines, so throttling keeps working while Time.timeScale is 0.
        /// </summary>
        static float nextListProbe;
        static float nextWorldRetry;
        /// <summary>
        /// Makes the "list injected" message appear only once per session.
        /// </summary>
        static bool startupReport;

        internal static void EnsureWorld()
        {
            // Relies on NapstablookWorld.Active becoming non-null once the component is live;
            // otherwise it waits out the retry cooldown.
            if(NapstablookWorld.Active!=null || Time.unscaledTime<nextWorldRetry) return;
            // The cooldown is set before the attempt, so a failing construction at t=10 is retried
            // at t≥12, not every frame.
            nextWorldRetry=Time.unscaledTime+2f;
            try
            {
                var go=new GameObject("Napstablook_PersistentWorld_v18");
                // Lets the world object survive scene loads, so puddles and state are not tied to
                // one scene.
                UnityEngine.Object.DontDestroyOnLoad(go);
                go.AddComponent<NapstablookWorld>();
                NapstablookPlugin.ModLogger?.LogInfo("[NAP DEV18] World runtime constructed/recovered.");
            }
            catch(Exception ex){NapstablookPlugin.ModLogger?.LogError("[NAP DEV18] World runtime recovery failed: "+ex);}
        }

        internal static void Tick()
        {
            EnsureWorld();
            // NativeTick runs on every Tick call, unlike the throttled list probe below.
            NapstablookWorld.Active?.NativeTick();
            if(Time.unscaledTime<nextListProbe) return;
            // FindObjectOfType scans the scene, so the menu lookup runs at most every 1.5 seconds.
            nextListProbe=Time.unscaledTime+1.5f;
            var menu=UnityEngine.Object.FindObjectOfType<QuickMenuManager>();
            // Ensure returns true only when something new was added, so the message marks the
            // first successful insertion.
            if(menu!=null && NapstablookDevDropdownPatch.Ensure(menu) && !startupReport)
            {
                startupReport=true;
                NapstablookPlugin.ModLogger?.LogInfo("[NAP DEV18] Test room enemy list injected.");
            }
        }

        /// <summary>
        /// Postfixes on menu and network-manager Update keep Tick running outside a round; the
        /// spawn hook is a prefix so it sees the request before the game handles it.
        /// </summary>
        internal static void Install(Harmony h)
        {
            TryPatch(h,typeof(QuickMenuManager),"Update","Frame",false);
            TryPatch(h,typeof(QuickMenuManager),"Start","MenuStart",false);
            TryPatch(h,typeof(GameNetworkManager),"Update","Frame",false);
            TryPatch(h,typeof(RoundManager),"SpawnEnemyGameObject","BeforeSpawn",true);
        }

        /// <summary>
        /// The callback is looked up by name among this class's private static methods; a missing
        /// target or callback skips the hook silently, and exceptions become warnings.
        /// </summary>
        static void TryPatch(Harmony h, Type type, string method, string callback, bool prefix)
        {
            try
            {
                var target=AccessTools.Method(type,method);
                var cb=typeof(NapstablookDevRuntime).GetMethod(callback,BindingFlags.Static|BindingFlags.NonPublic);
                if(target==null || cb==null) return;
                var handler=new HarmonyMethod(cb);
                if(prefix) h.Patch(target,prefix:handler);
                else h.Patch(target,postfix:handler);
                NapstablookPlugin.ModLogger?.LogInfo($"[NAP DEV18] Runtime hook: {type.Name}.{method}");
            }
            catch(Exception ex){NapstablookPlugin.ModLogger?.LogWarning($"[NAP DEV18] Optional hook unavailable {type.Name}.{method}: {ex.Message}");}
        }
        static void Frame() { Tick(); }
        /// <summary>
        /// Harmony fills __instance with the menu whose Start just ran.
        /// </summary>
        static void MenuStart(QuickMenuManager __instance)
        {
            EnsureWorld();
            if(__instance!=null) NapstablookDevDropdownPatch.Ensure(__instance);
            Tick();
        }
        /// <summary>
        /// __args is Harmony's array of all call arguments, so matching works without knowing the
        /// exact parameter order.
        /// </summary>
        static void BeforeSpawn(object[] __args)
        {
            if(__args==null || NapstablookPlugin.DevEnemyType==null) return;
            bool target=false; Vector3 at=Vector3.zero; bool hasPosition=false;
            foreach(var arg in __args)
            {
                if(arg is EnemyType type && type==NapstablookPlugin.DevEnemyType) target=true;
                // If several Vector3 arguments are passed, the last one wins.
                if(arg is Vector3 v){at=v;hasPosition=true;}
            }
            // Requests for any other enemy type pass through untouched; being a void prefix, it
            // never cancels the original call.
            if(!target) return;
            EnsureWorld();
            // Without a position, uses 3 m in front of the local player, or the world origin when
            // there is no local player.
            if(!hasPosition)
            {
                var player=GameNetworkManager.Instance!=null?GameNetworkManager.Instance.localPlayerController:null;
                if(player!=null) at=player.transform.position + player.transform.forward*3f;
            }
            NapstablookPlugin.ModLogger?.LogInfo($"[NAP DEV18] Vanilla test-room spawn request received at {at}");
            NapstablookWorld.Active?.SpawnFromDev(at);
        }
    }
    internal static class NapstablookDevDropdownPatch
    {
        static void Prefix(QuickMenuManager __instance){Ensure(__instance);}
        /// <summary>
        /// Returns true only if at least one of the three lists gained an entry; returns false on a
        /// missing type, menu or level and on any exception.
        /// </summary>
        internal static bool Ensure(QuickMenuManager menu)
        {
            try
            {
                if(NapstablookPlugin.DevEnemyType==null || menu==null || menu.testAllEnemiesLevel==null) return false;
                var level=menu.testAllEnemiesLevel;
                bool inserted=false;
                // The non-short-circuit |= makes sure all three lists are checked even after the
                // first insertion.
                inserted|=Insert(level.Enemies);
                inserted|=Insert(level.OutsideEnemies);
                inserted|=Insert(level.DaytimeEnemies);
                if(inserted && NapstablookPlugin.Instance!=null) NapstablookPlugin.ModLogger.LogInfo("DEV list updated: Napstablook added to indoor / outdoor / daytime groups (where available).");
                return inserted;
            }
            catch(Exception ex){if(NapstablookPlugin.Instance!=null) NapstablookPlugin.ModLogger.LogWarning("Could not update DEV list: "+ex);return false;}
        }
        /// <summary>
        /// The duplicate check makes repeated calls from Tick and menu Start harmless: each list
        /// gets at most one entry.
        /// </summary>
        static bool Insert(List<SpawnableEnemyWithRarity> entries)
        {
            if(entries==null) return false;
            foreach(var e in entries) if(e!=null && e.enemyType==NapstablookPlugin.DevEnemyType) return false;
            entries.Add(new SpawnableEnemyWithRarity(NapstablookPlugin.DevEnemyType,10)); return true;
        }
    }

    /// <summary>
    /// Placeholder EnemyAI whose empty overrides switch off movement, AI intervals, player
    /// collision and damage; its only job is to report where it spawned.
    /// </summary>
    sealed class NapstablookDevEnemy : EnemyAI
    {
        public override void Start()
        {
            // The base Start may throw on this runtime-built prefab; the error is logged and the
            // hand-off below still runs.
            try{base.Start();}catch(Exception ex){if(NapstablookPlugin.Instance!=null)NapstablookPlugin.ModLogger.LogWarning("EnemyAI base Start on runtime prefab: "+ex.Message);}
            NapstablookPlugin.ModLogger?.LogInfo($"[NAP DEV18] Dummy enemy Start entered; host={NetworkManager.Singleton!=null && NetworkManager.Singleton.IsServer}");
            // Only the server forwards the spawn, so clients receiving the networked prefab do not
            // create a second world spawn.
            if(NetworkManager.Singleton!=null && NetworkManager.Singleton.IsServer)
            {
                NapstablookDevRuntime.EnsureWorld();
                NapstablookWorld.Active?.SpawnFromDev(transform.position);
            }
        }
        public override void Update() { }
        public override void DoAIInterval() { }
        public override void OnCollideWithPlayer(Collider other) { }
        public override void HitEnemy(int force=1, GameNetcodeStuff.PlayerControllerB playerWhoHit=null, bool playHitSFX=false, int hitID=-1) { }
    }

    /// <summary>
    /// Runs after every player controller's Update, so the world can adjust each player's speed
    /// that frame.
    /// </summary>
    [HarmonyPatch(typeof(GameNetcodeStuff.PlayerControllerB), "Update")]
    static class SlowdownPatch
    {
        [HarmonyPostfix]
        static void Postfix(GameNetcodeStuff.PlayerControllerB __instance)
        { if(NapstablookWorld.Active!=null) NapstablookWorld.Active.ApplySlowdown(__instance); }
    }
    /// <summary>
    /// Reads the keyboard through reflection so the plugin does not reference the Input System
    /// assembly at compile time.
    /// </summary>
    internal static class DevKeyReader
    {
        static bool initialized; static PropertyInfo current,f6,f7,f8;
        static readonly BindingFlags Props=BindingFlags.Public|BindingFlags.Instance|BindingFlags.Static;
        static void Init()
        {
            // The flag is set before the lookup, so a failed binding is not retried on later
            // presses.
            if(initialized)return;initialized=true;
            try
            {
                Type t=Type.GetType("UnityEngine.InputSystem.Keyboard, Unity.InputSystem",false);
                // Falls back to scanning every loaded assembly when the assembly-qualified name
                // does not resolve.
                if(t==null)foreach(var asm in AppDomain.CurrentDomain.GetAssemblies()){t=asm.GetType("UnityEngine.InputSystem.Keyboard",false);if(t!=null)break;}
                if(t==null){NapstablookPlugin.ModLogger.LogWarning("Unity Input System keyboard unavailable; DEV shortcuts disabled.");return;}
                current=t.GetProperty("current",Props);f6=t.GetProperty("f6Key",Props);f7=t.GetProperty("f7Key",Props);f8=t.GetProperty("f8Key",Props);
                if(current==null)NapstablookPlugin.ModLogger.LogWarning("Keyboard.current unavailable.");
            }
            catch(Exception ex){NapstablookPlugin.ModLogger.LogWarning("Input System binding failed: "+ex.Message);}
        }
        internal static bool Pressed(string key)
        {
            Init();
            if(current==null)return false;
            try
            {
                object keyboard=current.GetValue(null,null);
                if(keyboard==null)return false;
                // Only "f6Key", "f7Key" and "f8Key" are recognised; any other name returns false.
                PropertyInfo pi=key=="f6Key"?f6:key=="f7Key"?f7:key=="f8Key"?f8:null;
                if(pi==null)return false;
                object control=pi.GetValue(keyboard,null);
                if(control==null)return false;
                // wasPressedThisFrame is true only on the frame the key goes down, so holding a
                // key triggers once.
                PropertyInfo wasPressed=control.GetType().GetProperty("wasPressedThisFrame",BindingFlags.Public|BindingFlags.Instance);
                return wasPressed!=null && (bool)wasPressed.GetValue(control,null);
            }
            catch(Exception ex){NapstablookPlugin.ModLogger.LogWarning("Input System DEV key failed once: "+ex.Message);current=null;return false;}
        }
    }


    /// <summary>
    /// Holds the data for one tear puddle: its position, size, birth time and fade start, its
    /// spawned water object and that object's materials and renderers.
    /// </summary>
    internal sealed class PuddleStamp
    {
        public int Id; public Vector3 Position; public float Size,Born,FadeStarted=-1;
        public GameObject WaterObject; public Material[] Materials; public Renderer[] Renderers; public int PurificationOrder=-1;
    }
    /// <summary>
    /// Plain data records for short-lived effects; each keeps its object, material, start point,
    /// birth time, lifetime and size for later per-frame updates.
    /// </summary>
    internal sealed class NativeStarPop { public GameObject Object; public Material Material; public Vector3 Start; public float Born,Life,Size; }
    internal sealed class EvaporationMote { public GameObject Object; public Material Material; public Vector3 Origin; public float Born,Duration,Size; }
    sealed class HeartPop { public GameObject Object; public Material Material; public Vector3 Start; public float Born,Duration; }
}
