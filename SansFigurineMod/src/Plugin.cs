/*
 * Registers a networked scrap figurine with the game through LethalLib and runs everything that
 * happens when a player uses it. A click on a client goes to the host through RequestUse. The host
 * checks which figurine the sender really holds, rolls one of three outcomes and sends the result
 * to every client. Outcomes 0 and 1 play a 2D sound that fades with distance. Outcome 2 runs only
 * on the victim's client: a video cutscene, then a third-person blaster sequence that damages and
 * kills that player, while other clients play a spectator copy of the blasters. Per-frame work
 * comes in through the static TickInstance, LateTickInstance and GuiInstance hooks; Tick also
 * registers the named message handlers again whenever the network session changes. The host keeps
 * a per-client lock in fatalPendingUntil so a player cannot start another outcome until their
 * cinematic ends, they revive, or 45 s pass.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using GameNetcodeStuff;
using LethalLib.Modules;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;

namespace SansFigurineMod
{
    /// <summary>
    /// The GUID constant is also the prefix of all four named network messages below, so host and
    /// clients only exchange messages when both run the same value.
    /// </summary>
    [BepInPlugin(ModGuid, "Sans Figurine", "0.4.11")]
    [BepInDependency("evaisa.lethallib")]
    public sealed class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Bound in Awake. Until then it is null, and IsKorean treats null as Korean, so any text
        /// read before binding comes out in Korean.
        /// </summary>
        internal static ConfigEntry<SansLanguage> LanguageSetting;
        public const string ModGuid = "cyvatix.sans.figurine.scrap";
        /// <summary>
        /// Indexed by the outcome byte in PlayNormalSound. Awake fills slot 0 from sans1.wav and
        /// slot 1 from sans2.wav, matching outcomes 0 and 1.
        /// </summary>
        internal static AudioClip[] Sounds = new AudioClip[3];
        /// <summary>
        /// Named-message channels: the use request goes client to host, the result goes host to
        /// clients, fatal end goes client to host, and blast start goes victim to host, which
        /// relays it to the others. The .v1 suffix is part of each name, so peers must agree on it
        /// for messages to match.
        /// </summary>
        private const string UseMessage = ModGuid + ".use.v1";
        private const string ResultMessage = ModGuid + ".result.v1";
        private const string FatalEndMessage = ModGuid + ".fatal_end.v1";
        private const string BlastStartMessage = ModGuid + ".blast_start.v1";
        internal static ManualLogSource Log;
        /// <summary>
        /// Tick compares the live NetworkManager and CustomMessagingManager against these two
        /// fields to spot a new session and register again. Both are nulled whenever the session
        /// stops listening.
        /// </summary>
        private NetworkManager registeredManager;
        private object registeredMessagingManager;
        /// <summary>
        /// Host-only. TrackFatalLockDeaths sets an entry to true once a locked client is seen dead,
        /// so that ProcessRequest can release that client's lock early when the player is alive
        /// again.
        /// </summary>
        private readonly Dictionary<ulong, bool> fatalLockSawDeath = new Dictionary<ulong, bool>();
        /// <summary>
        /// One reusable 2D voice source per user id, so a repeated use restarts that user's sound
        /// instead of stacking copies. Shutdown destroys these sources.
        /// </summary>
        private readonly Dictionary<ulong, AudioSource> normalAudioByUser = new Dictionary<ulong, AudioSource>();
        /// <summary>
        /// Limits the registration-failure warning to one log per manager instead of one per frame.
        /// </summary>
        private NetworkManager lastFailedManager;
        private static Plugin instance;
        /// <summary>
        /// Set only at the very end of Awake's registration block. Tick and RequestUse do nothing
        /// while it is false, so a failed asset load leaves the feature inert.
        /// </summary>
        private bool isReady;

        private const int ScrapRarity = 10;
        private const float NormalFatalChancePercent = 1.0f;
        private const float SpecialSequenceSeconds = 16.10f;
        private const int BlasterCount = 5;
        /// <summary>
        /// With 15 hits spread evenly over the 2 s firing window, a hit lands every 2/15 ≈ 0.133 s.
        /// At 6 HP each that totals 90, but PlayBlastAndKill keeps health above one hit and kills
        /// explicitly on the 15th hit.
        /// </summary>
        private const int BlastHitCount = 15;
        private const int BlastDamage = 6;
        private const float BlastChargeSeconds = 2f;
        /// <summary>
        /// Blaster i starts its entrance at i × 0.18 s and takes 0.48 s. The fifth blaster (i = 4)
        /// therefore starts at 0.72 s and lands at 1.20 s, which leaves 0.8 s of charge before the
        /// 2 s fire point.
        /// </summary>
        private const float BlasterEntranceStep = .18f;
        private const float BlasterEntranceDuration = .48f;
        private const float BlastDurationSeconds = 2f;
        /// <summary>
        /// Charge plus firing, 2 s + 2 s. The blast loops run slightly past this: +0.02 s for the
        /// remote copy and +0.06 s for the local one.
        /// </summary>
        private const float BlastTotalSeconds = 4f;
        /// <summary>
        /// Length of the host lock after a special result. The same value is passed to the
        /// figurine's PrepareFatalSound.
        /// </summary>
        private const float FatalLockSeconds = 45f;
        /// <summary>
        /// Alpha of the white full-screen layer that Gui draws. AnimateBlasters sets it every
        /// frame, and every exit path of a blast zeroes it.
        /// </summary>
        private float blastWhiteout;
        /// <summary>
        /// Parallel per-blaster arrays indexed 0 to 4. CleanupFatalScene replaces them with fresh
        /// arrays, so any array reference cached elsewhere goes stale after cleanup.
        /// </summary>
        private GameObject[] blasterHeads = new GameObject[BlasterCount];
        private Transform[] blasterJaws = new Transform[BlasterCount];
        private GameObject[] blasterChargeLights = new GameObject[BlasterCount];
        private GameObject[] blasterBeams = new GameObject[BlasterCount];
        private GameObject[] blasterOuterBeams = new GameObject[BlasterCount];
        private GameObject[] blasterInnerBeams = new GameObject[BlasterCount];
        private GameObject[] blasterBeamTips = new GameObject[BlasterCount];
        private Texture2D whiteoutPixel;
        private AudioSource blastAudio;
        /// <summary>
        /// Each AudioSource silenced by MaintainRoomSilence, mapped to its mute flag from the first
        /// time it was seen, so RestoreRoomAudio returns it to its state before the cinematic.
        /// </summary>
        private readonly Dictionary<AudioSource, bool> mutedAmbience = new Dictionary<AudioSource, bool>();
        private readonly Dictionary<string, bool> previousInputFlags = new Dictionary<string, bool>();
        /// <summary>
        /// These four maps hold the renderer enabled, shadow, forceRenderingOff and active states
        /// captured before the third-person camera changes the victim's body. RestoreBlasterCamera
        /// writes them back, or keeps them while the player is dead.
        /// </summary>
        private readonly Dictionary<Renderer, bool> originalPlayerRendererStates = new Dictionary<Renderer, bool>();
        private readonly Dictionary<Renderer, UnityEngine.Rendering.ShadowCastingMode> originalPlayerShadowStates = new Dictionary<Renderer, UnityEngine.Rendering.ShadowCastingMode>();
        private readonly Dictionary<Renderer, bool> originalPlayerForceRenderingStates = new Dictionary<Renderer, bool>();
        private readonly Dictionary<GameObject, bool> originalPlayerObjectStates = new Dictionary<GameObject, bool>();
        /// <summary>
        /// Realtime before which MaintainRoomSilence skips its sweep, limiting the
        /// FindObjectsOfType scan to once every 0.2 s.
        /// </summary>
        private float nextMuteSweep;

        private bool showFatalScreen;
        /// <summary>
        /// When set, Gui draws the video letterboxed in the centre of a black screen. When clear,
        /// the video fills and crops to the whole screen.
        /// </summary>
        private bool blackRoomVideoOverlay;
        private ConfigEntry<float> fatalChancePercent;
        /// <summary>
        /// True from the start of PlayFatalSequence until CleanupFatalScene. It blocks a second
        /// local cinematic and remote blast playback on this client, and Tick forces cleanup once
        /// it has been true for 35 s.
        /// </summary>
        private bool fatalSceneActive;
        private RenderTexture cutsceneTexture;
        private Texture2D cutsceneBlack;
        private GameObject cutsceneVideoObject;
        private AudioClip blastSound;
        private GasterMeshLoader.Part[] gasterModelParts;
        private AudioSource cutsceneAudio;
        private UnityEngine.Video.VideoPlayer cutscenePlayer;
        private bool inputFreezeActive;
        /// <summary>
        /// The victim and the position recorded at scene start. LateTick only reports drift beyond
        /// 0.5 m and drops the anchor; it never moves the player back.
        /// </summary>
        private PlayerControllerB roomOccupant;
        private Vector3 cinematicAnchor;
        private bool hasCinematicAnchor;
        private Camera cinematicCamera;
        private PlayerControllerB thirdPersonTarget;
        /// <summary>
        /// The victim's facing flattened onto the ground plane, taken at camera setup. It orders
        /// the camera candidate directions and is the fallback blaster row direction when no camera
        /// exists.
        /// </summary>
        private Vector3 cinematicForward;
        private GameObject blastImpact;
        private GameObject isolatedBlasterCameraRig;
        private bool isolatedBlasterCamera;
        private RenderTexture blasterFrameTexture;
        /// <summary>
        /// Bit 30 is OR-ed into the cinematic cameras' culling masks and left out of the
        /// camera-placement sphere casts.
        /// </summary>
        private const int CinematicBlasterLayer = 30;
        private GameObject blastCurtainRoot;
        private Canvas blastCurtainCanvas;
        private UnityEngine.UI.RawImage blastCurtainImage;
        private bool keepPlayerInRoom;
        private SansFigurineScrap activeFatalFigure;
        /// <summary>
        /// Kept so that recovery paths can stop the running cinematic and clear the figurine's
        /// pending state even when the coroutine's own finally block never runs.
        /// </summary>
        private Coroutine activeFatalCoroutine;
        /// <summary>
        /// Host-only map from client id to the realtime at which that client's lock expires. Having
        /// a key here also gates RelayBlastToOthers, so blasts are relayed only for a player who
        /// rolled the special result.
        /// </summary>
        private readonly Dictionary<ulong, float> fatalPendingUntil =
            new Dictionary<ulong, float>();
        private PlayerControllerB lastFatalVictim;
        /// <summary>
        /// Set when RestoreBlasterCamera runs while the target is dead. The captured renderer
        /// states are then kept and restored on a later call, once that player is alive again.
        /// </summary>
        private PlayerControllerB deferredBodyRestorePlayer;
        private bool waitingForLocalRevive;
        /// <summary>
        /// Revive watcher state: whether the local victim has been seen dead, whether the 25 s
        /// warning was already logged, and when the watch began.
        /// </summary>
        private bool sawLocalFatalDeath;
        private bool warnedStillDead;
        private float fatalDeathStartedAt;
        private float fatalSceneStartedAt;

        internal static SansRunner runnerInstance;

        internal static bool IsKorean
        {
            get { return LanguageSetting == null || LanguageSetting.Value == SansLanguage.Korean; }
        }
        internal static string ItemDisplayName
        {
            get { return IsKorean ? "샌즈 피규어" : "Sans Figurine"; }
        }
        internal static string UseTooltip
        {
            get { return IsKorean ? "샌즈 사용 : [LMB]" : "Use Sans : [LMB]"; }
        }
        internal static string ScanWarning
        {
            get { return IsKorean ? "누르지 마시오." : "DO NOT PRESS."; }
        }

        /// <summary>
        /// EnsureRunner runs first, so a runner object that was destroyed is rebuilt before any
        /// coroutine starts. Coroutines fall back to this plugin component only if no runner
        /// exists.
        /// </summary>
        internal static MonoBehaviour Runner
        {
            get { EnsureRunner(); return (MonoBehaviour)runnerInstance ?? instance; }
        }

        /// <summary>
        /// Static entry points for per-frame callers. Each does nothing until Awake has set
        /// instance.
        /// </summary>
        internal static void TickInstance()
        {
            if (instance != null) instance.Tick();
        }
        internal static void LateTickInstance()
        {
            if (instance != null) instance.LateTick();
        }
        internal static void GuiInstance()
        {
            if (instance != null) instance.Gui();
        }
        internal static void ShutdownInstance()
        {
            if (instance != null) instance.Shutdown();
        }

        /// <summary>
        /// Creates one hidden GameObject holding SansRunner, excluded from saving and kept across
        /// scene loads, so coroutines started on it survive scene changes. Later calls return at
        /// once while that runner exists.
        /// </summary>
        internal static void EnsureRunner()
        {
            if (runnerInstance != null) return;
            GameObject runner = new GameObject("SansFigurine_Runner");
            runner.hideFlags = HideFlags.HideAndDontSave; UnityEngine.Object.DontDestroyOnLoad(runner);
            runnerInstance = runner.AddComponent<SansRunner>();
        }

        /// <summary>
        /// Order matters here. instance and Log are set first so the static hooks and helpers work.
        /// Config binding comes next, then all asset loading and item registration inside one try.
        /// isReady becomes true only if every step succeeds, so any loader exception leaves the mod
        /// inert with an error log.
        /// </summary>
        private void Awake()
        {
            instance = this;
            Log = Logger;
            // Protect the BepInEx manager object from destruction.
            try { if ((gameObject.hideFlags & HideFlags.HideAndDontSave) != HideFlags.HideAndDontSave) { gameObject.hideFlags = HideFlags.HideAndDontSave; Logger.LogInfo("BepInEx manager object protected (HideAndDontSave) for UnderCompany plugins."); } } catch (Exception mpex) { Logger.LogWarning("Manager protect failed: " + mpex.Message); }
            EnsureRunner();
            // The chance entry is read and written back to 1% on every launch. The roll in
            // ProcessRequest uses the constant NormalFatalChancePercent, not this entry.
            fatalChancePercent = Config.Bind<float>("Testing", "FatalChancePercent", NormalFatalChancePercent, "Third (special death) result chance when landed; reset from testing to 1% in SANS_11.");
            if (Mathf.Abs(fatalChancePercent.Value - NormalFatalChancePercent) > 0.001f)
            {
                Logger.LogInfo(string.Format("Sans special chance config migrated from {0:F1}% to {1:F1}%.", fatalChancePercent.Value, NormalFatalChancePercent));
                fatalChancePercent.Value = NormalFatalChancePercent;
            }
            Logger.LogInfo(string.Format("Sans special chance: landed={0:F1}%, airborne=0%.", NormalFatalChancePercent));
            // Bilingual item name, scan text and cutscene; Korean by default.
            LanguageSetting = Config.Bind<SansLanguage>("General", "Language", SansLanguage.Korean,
                "Korean = 샌즈 피규어 / 누르지 마시오. / Korean cutscene. English = Sans Figurine / DO NOT PRESS. / English cutscene. Restart the game after changing.");
            Logger.LogInfo("Sans language: " + LanguageSetting.Value.ToString());
            // Assets are resolved from an "assets" folder next to the plugin DLL. Any exception
            // from the loaders below aborts the whole registration.
            string assets = Path.Combine(Path.GetDirectoryName(GetType().Assembly.Location), "assets");
            try
            {
                for (int i = 0; i < 2; i++) { Sounds[i] = WaveLoader.Load(Path.Combine(assets, "sans" + (i + 1) + ".wav")); Logger.LogInfo(string.Format("Sans sound {0} loaded, duration={1:F3}s", i + 1, Sounds[i].length)); }
                blastSound = WaveLoader.Load(Path.Combine(assets, "sans_blast.wav"));
                Logger.LogInfo(string.Format("Sans blaster loaded, duration={0:F3}s; death near sound end.", blastSound.length));
                // Imports the figurine mesh, material and texture. The mesh bounds size the
                // collider, and the texture is the icon fallback.
                SansMeshLoader.Imported model = SansMeshLoader.Import(assets);
                gasterModelParts = GasterMeshLoader.Load(assets);
                Log.LogInfo("Loaded NEW supplied Gaster Blaster GLB original mesh parts WITH material textures: " + gasterModelParts.Length);

                // Item data is built at runtime. The name and tooltip use the language read at
                // startup, which is why changing the language needs a restart.
                Item item = ScriptableObject.CreateInstance<Item>();
                item.name = "SansFigurineItem";
                item.itemName = ItemDisplayName;
                item.isScrap = true;
                item.requiresBattery = false;
                item.itemIsTrigger = true;
                item.minValue = 150;
                item.maxValue = 300;
                item.weight = 1.04f;
                item.twoHanded = false;
                item.canBeGrabbedBeforeGameStart = true;
                item.isConductiveMetal = false;
                item.positionOffset = new Vector3(0f, 0.015f, 0.020f);
                item.rotationOffset = new Vector3(0f, 180f, 0f);
                item.verticalOffset = 0.030f;
                item.restingRotation = Vector3.zero;
                item.toolTips = new[] { UseTooltip };
                // Uses sans_icon.png when it loads, otherwise the figurine's own texture. MakeIcon
                // returns null only when both are missing.
                Texture2D iconTexture = LoadTexture(Path.Combine(assets, "sans_icon.png")) ?? model.Texture;
                item.itemIcon = MakeIcon(iconTexture);

                // Creates the prefab through LethalLib as a network prefab, so the host can spawn
                // it for all clients.
                GameObject prefab = NetworkPrefabs.CreateNetworkPrefab("SansFigurineScrap");
                prefab.tag = "PhysicsProp";
                int propLayer = LayerMask.NameToLayer("Props");
                if (propLayer >= 0) prefab.layer = propLayer;
                SansFigurineScrap scrap = prefab.AddComponent<SansFigurineScrap>();
                prefab.AddComponent<SansFigurineHeldVisual>();
                scrap.itemProperties = item;
                scrap.grabbable = true;
                scrap.grabbableToEnemies = true;
                scrap.isInFactory = true;
                scrap.scrapValue = 0;
                BoxCollider collider = prefab.AddComponent<BoxCollider>();
                collider.center = new Vector3(0f, 0.17f, 0f);
                // The box is 0.34 m tall and centred at 0.17 m, so its base sits at the pivot.
                // Width and depth are at least 0.12 m: a mesh 0.08 m wide gets a 0.12 m collider,
                // while a 0.2 m mesh keeps 0.2 m.
                collider.size = new Vector3(Mathf.Max(0.12f, model.Mesh.bounds.size.x), 0.34f, Mathf.Max(0.12f, model.Mesh.bounds.size.z));

                GameObject visual = new GameObject("SansFigureModel");
                visual.transform.SetParent(prefab.transform, false);
                visual.transform.localPosition = new Vector3(0f, 0.17f, 0f);
                visual.AddComponent<MeshFilter>().sharedMesh = model.Mesh;
                visual.AddComponent<MeshRenderer>().sharedMaterial = model.Material;

                // Two scan nodes share the same 1–13 m range. The main one (type 2) shows the name
                // and value. Its child (type 1), set up below, shows the warning and needs line of
                // sight.
                GameObject scanNode = new GameObject("ScanNode");
                scanNode.transform.SetParent(prefab.transform, false);
                scanNode.transform.localPosition = new Vector3(0f, 0.16f, 0f);
                int scanLayer = LayerMask.NameToLayer("ScanNode");
                if (scanLayer >= 0) scanNode.layer = scanLayer;
                BoxCollider scanCollider = scanNode.AddComponent<BoxCollider>();
                scanCollider.isTrigger = true;
                scanCollider.size = new Vector3(0.48f, 0.48f, 0.48f);
                ScanNodeProperties scan = scanNode.AddComponent<ScanNodeProperties>();
                scan.headerText = ItemDisplayName;
                scan.subText = "Value: ";
                // A second scan node shows the warning text within 13m.
                GameObject warnNode = new GameObject("ScanNode_Warning"); warnNode.transform.SetParent(scanNode.transform, false); warnNode.transform.localPosition = new Vector3(0f,0.22f,0f);
                if (scanLayer>=0) warnNode.layer=scanLayer;
                BoxCollider warnCollider=warnNode.AddComponent<BoxCollider>(); warnCollider.isTrigger=true; warnCollider.size=new Vector3(0.30f,0.30f,0.30f);
                ScanNodeProperties warn=warnNode.AddComponent<ScanNodeProperties>();
                warn.headerText=ScanWarning; warn.subText=""; warn.nodeType=1; warn.minRange=1; warn.maxRange=13; warn.requiresLineOfSight=true; warn.creatureScanID=-1;
                scan.nodeType = 2;
                scan.minRange = 1; scan.maxRange = 13; scan.scrapValue = 0; scan.creatureScanID = -1;

                AudioSource audio = prefab.AddComponent<AudioSource>();
                // A 2D source with no doppler on the prefab. The outcome sounds in this class play
                // on their own per-user sources instead.
                audio.playOnAwake = false; audio.spatialBlend = 0f; audio.spatialize = false; audio.dopplerLevel = 0f;

                item.spawnPrefab = prefab;
                // Registered with rarity 10 on every level type. isReady is set only after this
                // call returns.
                LethalLib.Modules.Items.RegisterScrap(item, ScrapRarity, Levels.LevelTypes.All);

                isReady = true;
                Logger.LogInfo("Sans Figurine v0.4.11 registered: heart/hall/angry, 2s jaws/charge, 2s firing, 15 impacts, Pieces finisher, normal special chance 1% after landing. Name=" + ItemDisplayName);
            }
            catch (Exception ex)
            {
                Logger.LogError("Sans Figurine initialization failed: " + ex);
            }
        }
        /// <summary>
        /// Returns null for a missing file and for any exception. LoadImage resizes the 2x2
        /// placeholder to the real image size.
        /// </summary>
        private static Texture2D LoadTexture(string path)
        {
            try { if (!File.Exists(path)) return null; byte[] bytes = File.ReadAllBytes(path); Texture2D texture = new Texture2D(2,2,TextureFormat.RGBA32,false); ImageConversion.LoadImage(texture,bytes,false); texture.filterMode=FilterMode.Bilinear; texture.wrapMode=TextureWrapMode.Clamp; return texture; } catch(Exception ex){ Log?.LogWarning("Icon load failed: "+ex.Message); return null; }
        }
        private static Sprite MakeIcon(Texture2D texture)
        {
            return texture==null ? null : Sprite.Create(texture,new Rect(0,0,texture.width,texture.height),new Vector2(.5f,.5f));
        }

        /// <summary>
        /// Runs every frame in this order: the revive watcher, the 35 s cinematic watchdog, the
        /// mute sweep, host death tracking, and last the handler registration check, which returns
        /// early whenever no listening session exists.
        /// </summary>
        internal void Tick()
        {
            if (!isReady) return;
            WatchLocalReviveAndRecover();
            // 35 s covers the 16.1 s video, up to 6 s of prepare timeout, about 4 s of blast and
            // the 0.65 s tail (about 27 s in total). Past that the coroutine is stopped, and a
            // stopped coroutine never reaches its finally, so input and scene are restored here
            // directly.
            if (fatalSceneActive && Time.realtimeSinceStartup - fatalSceneStartedAt>35f)
            {
                Log.LogError("Sans cinematic exceeded 35s; forcing recovery of Sans-owned input, camera and video.");
                PlayerControllerB local=StartOfRound.Instance!=null?StartOfRound.Instance.localPlayerController:null;
                if(activeFatalCoroutine!=null){Runner.StopCoroutine(activeFatalCoroutine);activeFatalCoroutine=null;}
                if(local!=null&&inputFreezeActive)SetInputFrozen(local,false,false);
                CleanupFatalScene();
            }
            // Keep other audio muted for the whole cinematic without
            // moving the player's body.
            if (keepPlayerInRoom) MaintainRoomSilence();
            TrackFatalLockDeaths();
            // Register whenever the network session changes. A lobby
            // load may briefly report "not listening" after a previous lobby.
            NetworkManager manager = NetworkManager.Singleton;
            // Clearing both fields while no session is listening makes the next listening session
            // count as new and get its handlers registered.
            if (manager == null || !manager.IsListening || manager.CustomMessagingManager == null)
            {
                registeredManager = null;
                registeredMessagingManager = null;
                return;
            }
            object currentMessaging = manager.CustomMessagingManager;
            // The same manager and messaging instance means the handlers are already in place. A
            // new lobby creates new objects and falls through to register again.
            if (manager == registeredManager && currentMessaging == registeredMessagingManager) return;
            try
            {
                manager.CustomMessagingManager.RegisterNamedMessageHandler(UseMessage, HandleUseRequest);
                manager.CustomMessagingManager.RegisterNamedMessageHandler(ResultMessage, HandleUseResult);
                manager.CustomMessagingManager.RegisterNamedMessageHandler(FatalEndMessage, HandleFatalEnd);
                manager.CustomMessagingManager.RegisterNamedMessageHandler(BlastStartMessage, HandleBlastStart);
                registeredManager = manager;
                registeredMessagingManager = currentMessaging;
                lastFailedManager = null;
                Log.LogInfo("Sans Figurine network handlers (re)registered for active lobby.");
            }
            catch (Exception ex)
            {
                // Only the first failure per manager is logged. Registration is retried every
                // frame, because the registered fields stay unset.
                if (lastFailedManager != manager) { Log.LogWarning("Network handler setup failed: " + ex); lastFailedManager = manager; }
            }
        }

        /// <summary>Records on the host whether a locked player has actually died, so a
        /// later revive can release the fatal lock.</summary>
        private void TrackFatalLockDeaths()
        {
            NetworkManager manager = NetworkManager.Singleton;
            if (manager == null || !manager.IsServer || fatalPendingUntil.Count==0) return;
            // Iterates over a copy of the keys and writes only to fatalLockSawDeath. The death
            // flag is only ever set to true here; ClearFatalLockOnHost removes it together with
            // the lock.
            foreach (ulong clientId in new List<ulong>(fatalPendingUntil.Keys))
            {
                PlayerControllerB player = FindPlayerByClientId(clientId);
                if (player != null && player.isPlayerDead) fatalLockSawDeath[clientId] = true;
            }
        }

        /// <summary>
        /// For a client with no lock, both removals do nothing and nothing is logged.
        /// </summary>
        private void ClearFatalLockOnHost(ulong clientId, string reason)
        {
            bool hadLock = fatalPendingUntil.Remove(clientId);
            fatalLockSawDeath.Remove(clientId);
            if (hadLock) Log.LogInfo(string.Format("Sans fatal lock released for client={0} ({1}).", clientId, reason));
        }

        /// <summary>Resolves a client id through the round's client list, falling back to actualClientId.</summary>
        internal static PlayerControllerB FindPlayerByClientId(ulong clientId)
        {
            StartOfRound start=StartOfRound.Instance;
            if(start==null || start.allPlayerScripts==null)return null;
            try
            {
                int playerIndex;
                // The index from ClientPlayerList is bounds-checked before use. The catch swallows
                // any lookup exception so that the linear scan below still runs.
                if(start.ClientPlayerList!=null && start.ClientPlayerList.TryGetValue(clientId,out playerIndex) && playerIndex>=0 && playerIndex<start.allPlayerScripts.Length && start.allPlayerScripts[playerIndex]!=null)return start.allPlayerScripts[playerIndex];
            } catch(Exception){}
            // The fallback returns only a player that is controlled or dead, so a slot in neither
            // state is never returned even if its actualClientId matches.
            for(int i=0;i<start.allPlayerScripts.Length;i++){PlayerControllerB p=start.allPlayerScripts[i];if(p==null)continue;if(p.actualClientId==clientId && (p.isPlayerControlled||p.isPlayerDead))return p;}
            return null;
        }

        /// <summary>
        /// Clears pending state on every figurine in the scene, not just the one that was used,
        /// because recovery can run after the used object is gone.
        /// </summary>
        private static void ClearAllLocalFatalPending()
        {
            SansFigurineScrap[] figures = UnityEngine.Object.FindObjectsOfType<SansFigurineScrap>();
            for (int i = 0; i < figures.Length; i++) if (figures[i] != null) figures[i].ClearFatalPending();
        }

        /// <summary>Waits for the <b>actual revive</b> before ending the cinematic
        /// or releasing input/camera.</summary>
        private void BeginFatalDeathRecovery(PlayerControllerB victim)
        {
            // Called just before KillPlayer. If the victim is already dead, sawLocalFatalDeath
            // starts true. The start time feeds both the 3 s grace period and the 25 s warning in
            // WatchLocalReviveAndRecover.
            lastFatalVictim = victim; waitingForLocalRevive = true;
            sawLocalFatalDeath = victim != null && victim.isPlayerDead;
            warnedStillDead = false; fatalDeathStartedAt = Time.realtimeSinceStartup;
        }

        /// <summary>
        /// Polled from Tick while a fatal death is awaited. It ends the cinematic on revive, when
        /// the local controller changes, or 3 s after the kill if the player never registered as
        /// dead.
        /// </summary>
        private void WatchLocalReviveAndRecover()
        {
            if (!waitingForLocalRevive) return;
            StartOfRound start=StartOfRound.Instance; PlayerControllerB local=start!=null?start.localPlayerController:null; if(local==null)return;
            // A local controller different from the victim means the player object changed, so
            // recovery runs at once without being treated as a revive.
            if(lastFatalVictim!=null && local!=lastFatalVictim){RecoverLocalCinematic(local,false);return;}
            // While dead, this only records the death and warns once after 25 s. Nothing is
            // changed until the game itself reports the player alive.
            if(local.isPlayerDead){sawLocalFatalDeath=true;if(!warnedStillDead&&Time.realtimeSinceStartup-fatalDeathStartedAt>25f){warnedStillDead=true;Log.LogWarning("Sans revive monitor: local player is still marked dead after 25s. A revival mod/server must synchronize the actual revive; Sans will not fake it.");}return;}
            // Alive and never seen dead: wait up to 3 s for the death to register, then recover
            // anyway. Example: KillPlayer threw at 0 s and the player stays alive, so recovery
            // runs at 3 s with revived=false.
            if(!sawLocalFatalDeath&&Time.realtimeSinceStartup-fatalDeathStartedAt<3f)return;
            RecoverLocalCinematic(local,sawLocalFatalDeath);
        }

        /// <summary>
        /// Each step has its own try so that one failure does not skip the rest. The coroutine is
        /// stopped first so it cannot touch state while that state is being torn down, then come
        /// input, scene, the host lock and figurine pending state.
        /// </summary>
        private void RecoverLocalCinematic(PlayerControllerB local, bool revived)
        {
            waitingForLocalRevive=false; sawLocalFatalDeath=false; warnedStillDead=false; lastFatalVictim=null;
            if(activeFatalCoroutine!=null){try{Runner.StopCoroutine(activeFatalCoroutine);}catch(Exception ex){Log.LogWarning("Sans stop old cinematic: "+ex.Message);}activeFatalCoroutine=null;}
            try{if(inputFreezeActive)SetInputFrozen(local,false,false);}catch(Exception ex){Log.LogWarning("Sans input recovery: "+ex.Message);}
            try{CleanupFatalScene();}catch(Exception ex){Log.LogWarning("Sans cinematic recovery: "+ex.Message);}
            try{if(local!=null)ReleaseFatalLock(local.actualClientId);}catch(Exception ex){Log.LogWarning("Sans revive lock release: "+ex.Message);}
            try{ClearAllLocalFatalPending();}catch(Exception ex){Log.LogWarning("Sans revive item unlock: "+ex.Message);}
            activeFatalFigure=null;
            // After an observed death and revive, recovery must not leave
            // the spectate camera active.
            if(revived && local != null && !local.isPlayerDead){
                try{
                    // Make sure the gameplay camera is enabled and the
                    // spectate camera released so the restored player sees
                    // through the restored camera.
                    if(local.gameplayCamera!=null && !local.gameplayCamera.enabled) local.gameplayCamera.enabled=true;
                    StartOfRound start=StartOfRound.Instance;
                    if(start!=null){
                        // spectateCamera is read by reflection whatever its access level, with a
                        // scene search by object name as the fallback.
                        var spectateField=typeof(StartOfRound).GetField("spectateCamera",System.Reflection.BindingFlags.Instance|System.Reflection.BindingFlags.NonPublic|System.Reflection.BindingFlags.Public);
                        Camera spectate=spectateField!=null?spectateField.GetValue(start) as Camera:null;
                        if(spectate==null){GameObject go=GameObject.Find("SpectateCamera");if(go!=null)spectate=go.GetComponent<Camera>();}
                        if(spectate!=null && spectate.enabled)spectate.enabled=false;
                    }
                    Log.LogInfo("Sans revive monitor: native alive state confirmed; cinematic input/render/camera restored.");
                }catch(Exception ex){Log.LogWarning("Sans native camera revive recovery: "+ex.Message);}
            }
        }

        /// <summary>
        /// Destroys the per-user voice objects, unfreezes the current room occupant if input is
        /// still frozen, and tears down the cinematic. Any exception is only logged.
        /// </summary>
        internal void Shutdown()
        {
            try
            {
                foreach (AudioSource source in normalAudioByUser.Values) if (source != null) UnityEngine.Object.Destroy(source.gameObject);
                normalAudioByUser.Clear();
                if (roomOccupant != null && inputFreezeActive) SetInputFrozen(roomOccupant,false,false);
                CleanupFatalScene();
            }
            catch (Exception ex) { Log?.LogWarning("Sans shutdown cleanup: " + ex.Message); }
        }

        internal void LateTick()
        {
            // The 0.25 threshold is a squared distance, so only drift over 0.5 m counts. Clearing
            // the anchor makes the warning fire once per scene.
            if (!keepPlayerInRoom || roomOccupant==null || roomOccupant.isPlayerDead) return;
            // Do not restore the anchor through movement methods. Sans owns
            // input during the scene, so any displacement is reported but the
            // world position remains unchanged to prevent stairs/clipping falls.
            if (hasCinematicAnchor && (roomOccupant.transform.position-cinematicAnchor).sqrMagnitude > .25f)
            {
                Log.LogWarning("Sans: unexpected movement during cinematic; leaving world position unchanged to avoid clipping/falling.");
                hasCinematicAnchor=false;
            }
        }
        /// <summary>
        /// Skips the cutscene and blast sources so they stay audible. Sources that appear mid-scene
        /// are caught by a later sweep, and their original mute flag is saved first.
        /// </summary>
        private void MaintainRoomSilence()
        {
            if (Time.realtimeSinceStartup < nextMuteSweep) return;
            nextMuteSweep = Time.realtimeSinceStartup + 0.2f;
            AudioSource[] sources = UnityEngine.Object.FindObjectsOfType<AudioSource>();
            for (int i=0;i<sources.Length;i++) { AudioSource s=sources[i]; if(s==null||s==cutsceneAudio||s==blastAudio)continue; if(!mutedAmbience.ContainsKey(s))mutedAmbience[s]=s.mute; s.mute=true; }
        }
        /// <summary>
        /// Also clears blastAudio, the source that MaintainRoomSilence exempts from muting.
        /// </summary>
        private void RestoreRoomAudio()
        {
            foreach(KeyValuePair<AudioSource,bool> pair in mutedAmbience) if(pair.Key!=null)pair.Key.mute=pair.Value;
            mutedAmbience.Clear(); blastAudio=null;
        }

        /// <summary>
        /// Client entry point. It takes the figurine's network id, or 0 when the figurine is not
        /// spawned locally. A host processes the request directly; a client sends the id to the
        /// server with reliable sequenced delivery. The host alone decides the outcome.
        /// </summary>
        internal static void RequestUse(SansFigurineScrap figure)
        {
            NetworkManager manager = NetworkManager.Singleton;
            if (instance == null || !instance.isReady || manager == null || !manager.IsListening || manager.CustomMessagingManager == null || figure == null)
            { Log?.LogWarning("Sans click not sent: lobby messaging not ready (or item missing)."); return; }
            ulong objectId = 0;
            try { if (figure.NetworkObject != null && figure.NetworkObject.IsSpawned) objectId = figure.NetworkObject.NetworkObjectId; }
            catch (Exception) { objectId = 0; }
            if (objectId == 0) Log.LogWarning("Sans click: figure not network-spawned locally; using server-held-item fallback.");
            Log.LogInfo(string.Format("Sans click RequestedId={0}; requesting host result.", objectId));
            // When this client is the host, run the same validation/result
            // pipeline locally instead of sending a named message to itself.
            if (manager.IsServer) { instance.ProcessRequest(manager.LocalClientId, objectId); return; }
            try
            {
                // A 16-byte buffer holds the single ulong id. WriteValueSafe checks the capacity
                // before writing.
                using (FastBufferWriter writer = new FastBufferWriter(16, Allocator.Temp, -1)) { writer.WriteValueSafe(objectId); manager.CustomMessagingManager.SendNamedMessage(UseMessage, NetworkManager.ServerClientId, writer, NetworkDelivery.ReliableSequenced); }
                Log.LogInfo("Sans use request delivered to NGO messaging layer; awaiting host result.");
            }
            catch (Exception ex) { Log.LogWarning("Sans use message failed: " + ex.Message); }
        }

        /// <summary>
        /// Host handler. A payload that cannot be read is logged and dropped.
        /// </summary>
        private void HandleUseRequest(ulong sender, FastBufferReader reader)
        {
            ulong id; try { reader.ReadValueSafe(out id); } catch (Exception ex) { Log.LogWarning("Sans host could not read use request: " + ex.Message); return; }
            ProcessRequest(sender,id);
        }

        /// <summary>
        /// Host-only pipeline: resolve the sender's player, validate the figurine by its holder,
        /// check that the player is alive and not locked, let the figurine refuse, roll, record a
        /// lock on outcome 2, then apply locally and send the result to every other client.
        /// </summary>
        private void ProcessRequest(ulong sender, ulong id)
        {
            NetworkManager manager = NetworkManager.Singleton; if (manager == null || !manager.IsServer || manager.SpawnManager == null) return;
            // The claimed object id may be missing or stale on the host;
            // validate by the item the sender actually holds.
            PlayerControllerB player = FindPlayerByClientId(sender);
            SansFigurineScrap figure = null;
            if (id != 0 && manager.SpawnManager.SpawnedObjects.TryGetValue(id, out NetworkObject ngoFigure) && ngoFigure != null)
                figure = ngoFigure.GetComponent<SansFigurineScrap>();
            // The claimed object counts only when the sender holds it. Otherwise the sender's
            // server-side held object is used, and the request is rejected if that is not a
            // figurine either.
            if (figure == null || figure.playerHeldBy == null || figure.playerHeldBy.actualClientId != sender)
            {
                SansFigurineScrap hostHeld = player != null ? player.currentlyHeldObjectServer as SansFigurineScrap : null;
                if (hostHeld == null)
                {
                    string holder = figure != null && figure.playerHeldBy != null ? figure.playerHeldBy.actualClientId.ToString() : "none";
                    Log.LogWarning(string.Format("Sans host rejected use: client={0} does not hold a validated Sans figurine. claimed={1}, holder={2}", sender, id, holder));
                    return;
                }
                ulong verifiedId = 0;
                try { if (hostHeld.NetworkObject != null && hostHeld.NetworkObject.IsSpawned) verifiedId = hostHeld.NetworkObject.NetworkObjectId; }
                catch (Exception) { verifiedId = 0; }
                Log.LogWarning(string.Format("Sans client/server item ID mismatch: client={0}, claimed={1}, hostHeld={2}. Using verified host-held item.", sender, id, verifiedId));
                if (verifiedId == 0) Log.LogWarning(string.Format("Sans host verified held figurine for client={0}, but item itself is unspawned.", sender));
                figure = hostHeld;
                id = verifiedId;
            }
            // Falls back to the figurine's holder when the client id lookup fails. A dead or
            // unresolved player is rejected.
            if (player == null) player = figure.playerHeldBy; if (player == null || player.isPlayerDead) { Log.LogWarning(string.Format("Sans host rejected use: client={0} is not alive on the host yet (revive not synchronized).", sender)); return; }
            // With a lock present, an expired timer or a death followed by life releases it and
            // the roll goes ahead. Otherwise the request is ignored. Example: a lock set at t=100
            // expires at 145, so a use at 120 from a living player who never died is ignored.
            if (fatalPendingUntil.TryGetValue(sender, out float lockedUntil))
            {
                fatalLockSawDeath.TryGetValue(sender, out bool lockObservedDeath);
                if (Time.realtimeSinceStartup >= lockedUntil) ClearFatalLockOnHost(sender, "timer expired");
                // The host releases the lock when the fatal player is actually alive again.
                else if (lockObservedDeath && !player.isPlayerDead) ClearFatalLockOnHost(sender, "player revived");
                else { Log.LogInfo(string.Format("Sans use ignored: fatal sequence still running for client={0} ({1:F1}s lock left).", sender, lockedUntil - Time.realtimeSinceStartup)); return; }
            }
            // The figurine's own ServerCanUse check can still refuse the use after all the checks
            // above.
            if (!figure.ServerCanUse()) return;
            StartOfRound round = StartOfRound.Instance;
            bool shipDown = round != null && round.shipHasLanded && !round.shipIsLeaving;
            // landed = S1 60.0% | S2 39.0% | S3 1.0%
            // airborne = S1 60.0% | S2 40.0% | S3 0.0%
            float firstChance = 0.60f;
            // Landed: specialChance is 0.01 and secondChance 0.99, so a roll below 0.60 gives 0,
            // 0.60 up to 0.99 gives 1, and 0.99 or above gives 2. Airborne: secondChance is 1.0,
            // and because Random.value can return 1.0, the shipDown test in the choice below is
            // what keeps outcome 2 unreachable.
            float specialChance = shipDown ? NormalFatalChancePercent / 100f : 0.00f;
            float secondChance = 1f - specialChance;
            float roll = UnityEngine.Random.value;
            byte outcome = roll < firstChance ? (byte)0 : (shipDown && roll >= secondChance) ? (byte)2 : (byte)1; ulong victim = sender;
            // The fatal result locks further use for this client until the
            // sequence finishes, the player revives or the lock times out.
            if (outcome == 2) { fatalPendingUntil[victim] = Time.realtimeSinceStartup + FatalLockSeconds; fatalLockSawDeath.Remove(victim); }
            // The logged percentages are [60.0%, 39.0%, 1.0%] when landed and [60.0%, 40.0%, 0.0%]
            // when airborne.
            Log.LogInfo(string.Format("Sans outcome rolled={0:F4}, chosen={1}, client={2}, shipDown={3}, probabilities=[{4:F1}%,{5:F1}%,{6:F1}%]", roll, outcome + 1, sender, shipDown, firstChance * 100f, (secondChance - firstChance) * 100f, specialChance * 100f));
            // A host that is also a client applies the outcome at once; a dedicated server only
            // relays it.
            if (manager.IsServer && manager.IsClient) ApplyOutcome(id, outcome, victim);
            if (manager.CustomMessagingManager == null) return;
            foreach (ulong clientId in manager.ConnectedClientsIds)
            {
                // The host already applied the outcome above, so skip its own
                // client id. One failing peer must not block the rest.
                if (manager.IsServer && manager.IsClient && clientId == manager.LocalClientId) continue;
                try
                {
                    // Payload order is object id, outcome byte, victim id, read back in the same
                    // order by HandleUseResult.
                    using (FastBufferWriter writer = new FastBufferWriter(32, Allocator.Temp, -1)) { writer.WriteValueSafe(id); writer.WriteValueSafe(outcome); writer.WriteValueSafe(victim); manager.CustomMessagingManager.SendNamedMessage(ResultMessage, clientId, writer, NetworkDelivery.ReliableSequenced); }
                }
                catch (Exception ex) { Log.LogWarning(string.Format("Sans result send failed to client={0}: {1}", clientId, ex.Message)); }
            }
        }

        /// <summary>
        /// Looks for a ragdoll whose lowercased name contains one of the listed keywords. Failing
        /// that it uses index 9 when the list has at least 10 entries, else 0. The index is passed
        /// as the ragdoll parameter to DamagePlayer and KillPlayer.
        /// </summary>
        private static int FindPiecesRagdollIndex()
        {
            StartOfRound start = StartOfRound.Instance;
            if (start == null || start.playerRagdolls == null) return 0;
            List<GameObject> ragdolls = start.playerRagdolls;
            for (int index = 0; index < ragdolls.Count; index++)
            {
                GameObject ragdoll = ragdolls[index]; if (ragdoll == null) continue;
                string lower = ragdoll.name.ToLowerInvariant();
                if (lower.Contains("sapsucker") || lower.Contains("kiwi") || lower.Contains("pieces") || lower.Contains("dismember") || lower.Contains("bodyparts"))
                { Log.LogInfo(string.Format("Sans found dismembered player ragdoll: index={0} name={1}", index, ragdoll.name)); return index; }
            }
            if (ragdolls.Count > 9) { Log.LogInfo(string.Format("Sans using vanilla Pieces ragdoll index 9 of {0}; name={1}", ragdolls.Count, ragdolls[9].name)); return 9; }
            Log.LogWarning(string.Format("Sans Pieces ragdoll unavailable (count={0}); normal body fallback.", ragdolls.Count));
            return 0;
        }

        private void HandleUseResult(ulong sender, FastBufferReader reader)
        {
            // Only accepts results sent from the server id, so a peer cannot drive outcomes for
            // others through this channel.
            if (NetworkManager.Singleton == null || sender != NetworkManager.ServerClientId) return;
            ulong id; byte outcome; ulong victim; reader.ReadValueSafe(out id); reader.ReadValueSafe(out outcome); reader.ReadValueSafe(out victim);
            Log.LogInfo(string.Format("Sans network result received: result={0}, user={1}, object={2}", outcome + 1, victim, id));
            ApplyOutcome(id, outcome, victim);
        }

        /// <summary>
        /// Outcome values above 2 are dropped. Outcomes 0 and 1 play the sound on every client.
        /// Outcome 2 is acted on only by the victim's client, and starts the cinematic only if that
        /// player is alive and no scene is already running.
        /// </summary>
        private void ApplyOutcome(ulong id, byte outcome, ulong victim)
        {
            if (outcome > 2) return;
            if (outcome < 2) { PlayNormalSound(outcome, victim); return; }
            StartOfRound start = StartOfRound.Instance;
            PlayerControllerB local = start != null ? start.localPlayerController : null;
            bool localIsVictim = local != null && local.actualClientId == victim;
            SansFigurineScrap figure = null;
            NetworkManager manager = NetworkManager.Singleton;
            if (id != 0 && manager != null && manager.SpawnManager != null && manager.SpawnManager.SpawnedObjects.TryGetValue(id, out NetworkObject ngoFigure) && ngoFigure != null)
                figure = ngoFigure.GetComponent<SansFigurineScrap>();
            if (!localIsVictim) return; // Only the victim plays the cinematic.
            // A third result must still run even when this specific object
            // was destroyed/unspawned. Pending is cleared only in the
            // cinematic finally block.
            if (figure != null) figure.PrepareFatalSound(FatalLockSeconds);
            else Log.LogWarning("Sans special result: local figurine missing, but host-confirmed cinematic will run.");
            if (!local.isPlayerDead && !fatalSceneActive) { activeFatalFigure=figure; activeFatalCoroutine=Runner.StartCoroutine(PlayFatalSequence(local)); }
        }

        private void PlayNormalSound(byte outcome, ulong userId)
        {
            AudioClip clip = Sounds[outcome];
            if (clip == null) { Log.LogWarning("Sans sound missing for result " + (outcome + 1)); return; }
            StartOfRound start = StartOfRound.Instance;
            PlayerControllerB local = start != null ? start.localPlayerController : null;
            bool localIsVictim = local != null && local.actualClientId == userId;
            float gain = 1f;
            // Other clients compare their own distance to the user and fade
            // the sound; someone 28 m or more away hears nothing. Everyone
            // hears a 2D copy instead of relying on world attenuation.
            if (!localIsVictim && local != null && start != null && start.allPlayerScripts != null)
            {
                PlayerControllerB victimPlayer = null;
                // Finds the user by actualClientId in the round's player list, only to measure the
                // distance.
                for (int i = 0; i < start.allPlayerScripts.Length; i++) { PlayerControllerB candidate = start.allPlayerScripts[i]; if (candidate != null && candidate.actualClientId == userId) { victimPlayer = candidate; break; } }
                if (victimPlayer != null)
                {
                    float distance = Vector3.Distance(local.transform.position, victimPlayer.transform.position);
                    if (distance >= 28f) return;
                    // Gain falls linearly from 1 at 12 m to 0 at 28 m. At 20 m it is (28−20)/16 =
                    // 0.5; under 12 m the clamp holds it at 1.
                    gain = Mathf.Clamp01((28f - distance) / 16f);
                }
                else gain = 0.75f;
            }
            AudioSource playerAudio;
            if(!normalAudioByUser.TryGetValue(userId,out playerAudio) || playerAudio==null)
            {
                // The voice object is created on first use for each user id, and again if the
                // stored source has been destroyed.
                GameObject voice=new GameObject("SansFigurineVoice_"+userId); playerAudio=voice.AddComponent<AudioSource>(); normalAudioByUser[userId]=playerAudio;
                playerAudio.playOnAwake=false; playerAudio.loop=false; playerAudio.spatialBlend=0f; playerAudio.spatialize=false; playerAudio.dopplerLevel=0f; playerAudio.bypassReverbZones=true; playerAudio.ignoreListenerPause=true;
            }
            // Stopping first restarts the clip, so rapid uses by one player never overlap.
            playerAudio.Stop(); playerAudio.clip=clip; playerAudio.pitch=1f; playerAudio.volume=gain; playerAudio.Play();
            Log.LogInfo(string.Format("Sans sound {0} playing (2D, gain={1:F2}, user={2}, localHolder={3}, length={4:F2}s)", outcome + 1, gain, userId, localIsVictim, clip.length));
        }

        /// <summary>Releases only the sender's own fatal lock.</summary>
        private void HandleFatalEnd(ulong sender, FastBufferReader reader)
        {
            if (NetworkManager.Singleton == null || !NetworkManager.Singleton.IsServer) return;
            // The sender id is the key, so a client can only release its own lock.
            ClearFatalLockOnHost(sender,"client cinematic finished");
        }

        /// <summary>
        /// On the host the lock is cleared directly. A client sends an empty message instead,
        /// because the host keys the release on the sender id; playerId is used only on the host
        /// path.
        /// </summary>
        private void ReleaseFatalLock(ulong playerId)
        {
            NetworkManager manager = NetworkManager.Singleton; if (manager == null) return;
            if (manager.IsServer) { ClearFatalLockOnHost(playerId,"local cinematic finished"); return; }
            if (!manager.IsListening || manager.CustomMessagingManager == null) return;
            using (FastBufferWriter writer = new FastBufferWriter(1, Allocator.Temp, -1))
                manager.CustomMessagingManager.SendNamedMessage(FatalEndMessage, NetworkManager.ServerClientId, writer, NetworkDelivery.ReliableSequenced);
        }

        /// <summary>
        /// Drawn at GUI depth −10000, over IMGUI at higher depths. It shows the black background
        /// and video while showFatalScreen is set, plus the translucent white layer while
        /// blastWhiteout is above 0.001. GUI colour and depth are restored at the end.
        /// </summary>
        internal void Gui()
        {
            if (!showFatalScreen && blastWhiteout <= .001f) return;
            int oldDepth = GUI.depth;
            Color old = GUI.color;
            GUI.depth = -10000; GUI.color = Color.white;
            Rect full = new Rect(0, 0, Screen.width, Screen.height);
            if (showFatalScreen)
            {
                GUI.DrawTexture(full, cutsceneBlack != null ? cutsceneBlack : Texture2D.blackTexture, ScaleMode.StretchToFill);
                // The video is skipped while the isolated blaster camera is active; the canvas
                // curtain shows that camera's render instead.
                if (!isolatedBlasterCamera && cutsceneTexture != null && cutscenePlayer != null && cutscenePlayer.isPlaying)
                {
                    if (blackRoomVideoOverlay)
                    {
                        const float videoAspect = 1920f / 716f;
                        // The video aspect is 1920/716 ≈ 2.68. On a 1920x1080 screen, 0.57 × 1920
                        // = 1094.4 is smaller than 0.67 × 1080 × 2.68 ≈ 1940, so the frame is
                        // 1094.4 wide and about 408 high, centred.
                        float width = Mathf.Min(Screen.width * .57f, Screen.height * .67f * videoAspect);
                        float height = width / videoAspect;
                        Rect framed = new Rect((Screen.width-width)*.5f,(Screen.height-height)*.5f,width,height);
                        GUI.DrawTexture(framed, cutsceneTexture, ScaleMode.StretchToFill);
                    }
                    else GUI.DrawTexture(full, cutsceneTexture, ScaleMode.ScaleAndCrop);
                }
            }
            if (blastWhiteout > .001f)
            {
                // The 1-pixel white texture is created on first use and reused afterwards;
                // GUI.color supplies the alpha.
                if (whiteoutPixel == null) { whiteoutPixel=new Texture2D(1,1,TextureFormat.RGBA32,false); whiteoutPixel.SetPixel(0,0,Color.white); whiteoutPixel.Apply(); }
                GUI.color=new Color(1,1,1,Mathf.Clamp01(blastWhiteout)); GUI.DrawTexture(full,whiteoutPixel,ScaleMode.StretchToFill);
            }
            GUI.color = old;
            GUI.depth = oldDepth;
        }

        /// <summary>
        /// Builds the black pixel and the video object lazily. CleanupFatalScene destroys the video
        /// object, so each cinematic builds a fresh one.
        /// </summary>
        private void EnsureScreen()
        {
            if (cutsceneBlack == null) { cutsceneBlack = new Texture2D(1,1,TextureFormat.RGBA32,false); cutsceneBlack.SetPixel(0,0,Color.black); cutsceneBlack.Apply(); }
            if (cutsceneVideoObject == null)
            {
                cutsceneVideoObject=new GameObject("SansFatalVideoPlayer");
                cutsceneAudio=cutsceneVideoObject.AddComponent<AudioSource>();
                cutsceneAudio.playOnAwake=false;cutsceneAudio.spatialBlend=0f;cutsceneAudio.volume=1f;
                cutscenePlayer=cutsceneVideoObject.AddComponent<UnityEngine.Video.VideoPlayer>();
                cutscenePlayer.playOnAwake=false;cutscenePlayer.isLooping=false;
                cutscenePlayer.source=UnityEngine.Video.VideoSource.Url;
                cutscenePlayer.renderMode=UnityEngine.Video.VideoRenderMode.RenderTexture;
                // Video audio is routed to cutsceneAudio, which MaintainRoomSilence skips, so the
                // cutscene stays audible while everything else is muted.
                cutscenePlayer.audioOutputMode=UnityEngine.Video.VideoAudioOutputMode.AudioSource;
                cutscenePlayer.controlledAudioTrackCount=1;cutscenePlayer.waitForFirstFrame=true;cutscenePlayer.skipOnDrop=false;
                cutscenePlayer.aspectRatio=UnityEngine.Video.VideoAspectRatio.FitInside;
                cutscenePlayer.errorReceived+=(vp,message)=>Log.LogError("Sans video error: "+message);
            }
        }
        /// <summary>
        /// Keeps the existing texture when the size matches. Otherwise the texture is detached from
        /// the player before being released, and the new one is attached after it is created.
        /// </summary>
        private void ResizeVideoTarget(int width,int height)
        {
            if(cutsceneTexture!=null && cutsceneTexture.width==width && cutsceneTexture.height==height)return;
            if(cutscenePlayer!=null)cutscenePlayer.targetTexture=null;
            if(cutsceneTexture!=null){cutsceneTexture.Release();UnityEngine.Object.Destroy(cutsceneTexture);}
            cutsceneTexture=new RenderTexture(width,height,0,RenderTextureFormat.ARGB32);cutsceneTexture.name="Sans video cinematic target";cutsceneTexture.antiAliasing=1;cutsceneTexture.filterMode=FilterMode.Bilinear;cutsceneTexture.Create();
            if(cutscenePlayer!=null)cutscenePlayer.targetTexture=cutsceneTexture;
        }

        /// <summary>
        /// Waits out the full duration even on failure: a missing file, a Prepare exception and a
        /// prepare timeout each fall back to a plain wait. A timeout adds up to 6 s first, so the
        /// blast that follows starts later but never earlier.
        /// </summary>
        private IEnumerator PlayClip(string name, float duration)
        {
            EnsureScreen();
            ResizeVideoTarget(1920,716);
            string path = Path.Combine(Path.Combine(Path.GetDirectoryName(GetType().Assembly.Location), "assets"), name);
            if (!File.Exists(path)) { Log.LogError("Missing Sans cutscene clip: "+path); yield return new WaitForSecondsRealtime(duration); yield break; }
            // VideoPlayer takes a URL, so the file path is turned into a file URI.
            cutscenePlayer.Stop(); cutscenePlayer.url=new Uri(path).AbsoluteUri;
            bool preparationFailed=false;
            try{cutscenePlayer.EnableAudioTrack(0,true);cutscenePlayer.SetTargetAudioSource(0,cutsceneAudio);cutscenePlayer.Prepare();}
            catch(Exception ex){Log.LogError("Sans video preparation failed: "+ex);preparationFailed=true;}
            if(preparationFailed){yield return new WaitForSecondsRealtime(duration);yield break;}
            float until=Time.realtimeSinceStartup+6f;
            while(!cutscenePlayer.isPrepared && Time.realtimeSinceStartup<until)yield return null;
            if(!cutscenePlayer.isPrepared){Log.LogError("Sans video prepare timed out: "+name);yield return new WaitForSecondsRealtime(duration);yield break;}
            cutsceneAudio.volume=1f;cutscenePlayer.Play();Log.LogInfo("Sans video playing: "+name);
            // Playback length is measured in real time, not by the clip's end, and the player is
            // stopped afterwards.
            float endAt=Time.realtimeSinceStartup+duration;
            while(Time.realtimeSinceStartup<endAt)yield return null;
            cutscenePlayer.Stop();
        }

        /// <summary>
        /// Sets the colour on whichever of the listed shader properties exist, so one call works
        /// for HDRP and built-in shaders. Emission gets the same colour here, and NewBeamPart
        /// brightens it afterwards.
        /// </summary>
        private static void TintMaterial(Material material, Color color)
        {
            if (material == null) return;
            material.color = color;
            foreach (string colorName in new[] { "_BaseColor", "_UnlitColor", "_Color" })
                if (material.HasProperty(colorName)) material.SetColor(colorName, color);
            if (material.HasProperty("_EmissiveColor")) material.SetColor("_EmissiveColor", color);
            if (material.HasProperty("_EmissionColor")) material.SetColor("_EmissionColor", color);
        }

        /// <summary>Freezes the victim's move/look input and later restores the
        /// previous flags.</summary>
        private void SetInputFrozen(PlayerControllerB player,bool freeze,bool freezeLook)
        {
            if(player==null)return;
            // Only the first freeze takes a snapshot, so repeated freeze calls keep the true
            // original flags.
            if(freeze&&!inputFreezeActive)
            {
                previousInputFlags.Clear();
                foreach(string name in new[]{"disableMoveInput","disableLookInput"}){System.Reflection.FieldInfo field=typeof(PlayerControllerB).GetField(name,System.Reflection.BindingFlags.Instance|System.Reflection.BindingFlags.NonPublic|System.Reflection.BindingFlags.Public);if(field!=null&&field.FieldType==typeof(bool))previousInputFlags[name]=(bool)field.GetValue(player);}
                inputFreezeActive=true;
            }
            // A freeze always disables move input and disables look input only when freezeLook is
            // set. An unfreeze restores each saved flag and leaves any flag without a snapshot
            // alone.
            foreach(string name in new[]{"disableMoveInput","disableLookInput"}){System.Reflection.FieldInfo field=typeof(PlayerControllerB).GetField(name,System.Reflection.BindingFlags.Instance|System.Reflection.BindingFlags.NonPublic|System.Reflection.BindingFlags.Public);if(field==null||field.FieldType!=typeof(bool))continue;try{if(freeze)field.SetValue(player,name=="disableMoveInput"||freezeLook);else{bool old;if(previousInputFlags.TryGetValue(name,out old))field.SetValue(player,old);}}catch(Exception ex){Log.LogWarning("Sans input flag error: "+ex.Message);}}
            // Clearing the snapshot on unfreeze means the next freeze captures fresh values.
            if(!freeze){previousInputFlags.Clear();inputFreezeActive=false;}
        }

        /// <summary>Black full-screen curtain with the blaster render drawn on top.</summary>
        private void CreateBlastCurtain()
        {
            // Any earlier curtain is destroyed first, so at most one exists.
            DestroyBlastCurtain();
            blastCurtainRoot = new GameObject("Sans BLACK cinematic overlay", typeof(RectTransform), typeof(Canvas));
            blastCurtainRoot.hideFlags = HideFlags.DontSave;
            blastCurtainCanvas = blastCurtainRoot.GetComponent<Canvas>();
            blastCurtainCanvas.renderMode = RenderMode.ScreenSpaceOverlay;
            blastCurtainCanvas.overrideSorting = true;
            // overrideSorting with order 30000 puts this overlay canvas above screen-space
            // canvases with lower sorting orders.
            blastCurtainCanvas.sortingOrder = 30000;
            GameObject background = new GameObject("Full screen #000000", typeof(RectTransform), typeof(CanvasRenderer), typeof(UnityEngine.UI.RawImage));
            background.transform.SetParent(blastCurtainRoot.transform, false);
            RectTransform backgroundRect = background.GetComponent<RectTransform>();
            backgroundRect.anchorMin = Vector2.zero;
            backgroundRect.anchorMax = Vector2.one; backgroundRect.offsetMin = Vector2.zero; backgroundRect.offsetMax = Vector2.zero;
            UnityEngine.UI.RawImage backgroundImage = background.GetComponent<UnityEngine.UI.RawImage>();
            backgroundImage.texture = Texture2D.whiteTexture; backgroundImage.color = Color.black; backgroundImage.raycastTarget = false;
            GameObject viewport = new GameObject("Original blasters rendered over black", typeof(RectTransform), typeof(CanvasRenderer), typeof(UnityEngine.UI.RawImage));
            viewport.transform.SetParent(blastCurtainRoot.transform, false);
            RectTransform rect = viewport.GetComponent<RectTransform>();
            rect.anchorMin = Vector2.zero;
            rect.anchorMax = Vector2.one;
            rect.offsetMin = Vector2.zero; rect.offsetMax = Vector2.zero;
            blastCurtainImage = viewport.GetComponent<UnityEngine.UI.RawImage>();
            blastCurtainImage.texture = blasterFrameTexture;
            blastCurtainImage.color = Color.white; blastCurtainImage.raycastTarget = false;
            // The render image is enabled only if blasterFrameTexture already exists when the
            // curtain is built.
            blastCurtainImage.enabled = blasterFrameTexture != null;
        }
        private void DestroyBlastCurtain()
        {
            blastCurtainImage = null; blastCurtainCanvas = null;
            if (blastCurtainRoot != null) UnityEngine.Object.Destroy(blastCurtainRoot);
            blastCurtainRoot = null;
        }
        /// <summary>
        /// HDRP is reached through reflection, with no compile-time HDRP reference. On the first
        /// loaded assembly that defines HDAdditionalCameraData, it sets colour clear, a black
        /// background and an empty volume mask on the camera, then stops. If the type or the
        /// component is missing, nothing changes.
        /// </summary>
        private static void ConfigureHdrpBlackClear(GameObject cameraObject)
        {
            try
            {
                foreach (System.Reflection.Assembly assembly in AppDomain.CurrentDomain.GetAssemblies())
                {
                    Type dataType = assembly.GetType("UnityEngine.Rendering.HighDefinition.HDAdditionalCameraData", false);
                    if (dataType == null) continue;
                    Component data = cameraObject.GetComponent(dataType);
                    if (data == null) break;
                    System.Reflection.PropertyInfo clearMode = dataType.GetProperty("clearColorMode", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance);
                    if (clearMode != null && clearMode.CanWrite && clearMode.PropertyType.IsEnum)
                    {
                        object colorMode = Enum.Parse(clearMode.PropertyType, "Color");
                        clearMode.SetValue(data, colorMode, null);
                    }
                    System.Reflection.PropertyInfo background = dataType.GetProperty("backgroundColorHDR", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance);
                    if (background != null && background.CanWrite) background.SetValue(data, Color.black, null);
                    System.Reflection.PropertyInfo volumes = dataType.GetProperty("volumeLayerMask", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance);
                    if (volumes != null && volumes.CanWrite) volumes.SetValue(data, (LayerMask)0, null);
                    break;
                }
            }
            catch (Exception ex) { Log.LogWarning("Sans HDRP clear fallback: " + ex.Message); }
        }
        /// <summary>
        /// Builds a blast view from a child camera of the victim's gameplay camera. It renders only
        /// layer 30 onto black into a texture that the curtain shows. If camera creation throws, it
        /// falls back to the black curtain alone.
        /// </summary>
        private void StartBlasterBlackBackground(PlayerControllerB victim)
        {
            if (victim == null || victim.gameplayCamera == null) return;
            RestoreBlasterCamera();
            Camera source=victim.gameplayCamera;
            try { CreateBlastCurtain(); } catch (Exception e) { Log.LogError("Sans black curtain creation failed: " + e); }

            // One independent camera that renders only the blaster layer,
            // copied onto a fullscreen #000000 canvas so black does not
            // depend on the camera clear color.
            try
            {
                // Enforces at least 320x240 even for a tiny window.
                int width = Mathf.Max(320, Screen.width), height = Mathf.Max(240, Screen.height);
                blasterFrameTexture = new RenderTexture(width, height, 24, RenderTextureFormat.ARGB32);
                blasterFrameTexture.name = "Sans original GLB and pure white blast only";
                blasterFrameTexture.antiAliasing = 1; blasterFrameTexture.filterMode = FilterMode.Bilinear; blasterFrameTexture.Create();
                isolatedBlasterCameraRig = new GameObject("Sans independent blaster view");
                isolatedBlasterCameraRig.transform.SetParent(source.transform, false);
                isolatedBlasterCameraRig.transform.localPosition = Vector3.zero;
                isolatedBlasterCameraRig.transform.localRotation = Quaternion.identity;
                Camera child = isolatedBlasterCameraRig.AddComponent<Camera>();
                child.CopyFrom(source);
                child.cullingMask = 1 << CinematicBlasterLayer; // ONLY original blaster parts
                child.clearFlags = CameraClearFlags.SolidColor; child.backgroundColor = Color.black;
                child.nearClipPlane = 0.015f; child.farClipPlane = 60f;
                child.aspect = (float)width / (float)height; child.allowHDR = false; child.allowMSAA = false; child.useOcclusionCulling = false;
                child.targetTexture = blasterFrameTexture;
                try
                {
                    Type hdData = null;
                    foreach (System.Reflection.Assembly assembly in AppDomain.CurrentDomain.GetAssemblies())
                    {
                        hdData = assembly.GetType("UnityEngine.Rendering.HighDefinition.HDAdditionalCameraData", false);
                        if (hdData != null) break;
                    }
                    if (hdData != null && isolatedBlasterCameraRig.GetComponent(hdData) == null) isolatedBlasterCameraRig.AddComponent(hdData);
                }
                catch (Exception cameraException) { Log.LogWarning("Sans HDRP camera data fallback: " + cameraException.Message); }
                ConfigureHdrpBlackClear(isolatedBlasterCameraRig);
                child.enabled = true; cinematicCamera = child; isolatedBlasterCamera = true;
                if (blastCurtainImage != null) blastCurtainImage.texture = blasterFrameTexture;
                blackRoomVideoOverlay = false; showFatalScreen = true;
                Log.LogInfo(string.Format("Sans v24: independent blaster camera {0}x{1}; fullscreen #000000 background remains throughout blast.", width, height));
            }
            catch (Exception e)
            {
                Log.LogError("Sans independent blaster camera creation failed: " + e);
                RestoreBlasterCamera();
                try { CreateBlastCurtain(); } catch (Exception fallbackError) { Log.LogError("Sans black-only fallback failed: " + fallbackError); }
            }
        }
        /// <summary>
        /// Undoes either camera setup. Body states are restored only when the target is alive. If
        /// the target is dead, the captured states are kept and the player is remembered, so a
        /// later call after revive restores them. Camera, rig, curtain and frame texture are always
        /// torn down.
        /// </summary>
        private void RestoreBlasterCamera()
        {
            PlayerControllerB shadowPlayer=thirdPersonTarget!=null?thirdPersonTarget:deferredBodyRestorePlayer;
            if(shadowPlayer!=null && shadowPlayer.isPlayerDead){deferredBodyRestorePlayer=shadowPlayer;}
            else
            {
                foreach(KeyValuePair<Renderer,UnityEngine.Rendering.ShadowCastingMode> pair in originalPlayerShadowStates)if(pair.Key!=null)pair.Key.shadowCastingMode=pair.Value;
                originalPlayerShadowStates.Clear();
                foreach(KeyValuePair<Renderer,bool> pair in originalPlayerForceRenderingStates)if(pair.Key!=null)pair.Key.forceRenderingOff=pair.Value;
                originalPlayerForceRenderingStates.Clear();
                foreach(KeyValuePair<Renderer,bool> pair in originalPlayerRendererStates)if(pair.Key!=null)pair.Key.enabled=pair.Value;
                originalPlayerRendererStates.Clear();
                foreach(KeyValuePair<GameObject,bool> pair in originalPlayerObjectStates)if(pair.Key!=null)pair.Key.SetActive(pair.Value);
                originalPlayerObjectStates.Clear(); deferredBodyRestorePlayer=null;
            }
            thirdPersonTarget=null;
            if (cinematicCamera != null) { cinematicCamera.targetTexture = null; cinematicCamera.enabled = false; }
            cinematicCamera = null; isolatedBlasterCamera = false;
            if (isolatedBlasterCameraRig != null) UnityEngine.Object.Destroy(isolatedBlasterCameraRig); isolatedBlasterCameraRig = null;
            DestroyBlastCurtain();
            if (blasterFrameTexture != null) { blasterFrameTexture.Release(); UnityEngine.Object.Destroy(blasterFrameTexture); blasterFrameTexture = null; }
        }

        /// <summary>Shows the victim's full body model for the third-person camera
        /// and hides the first-person-only parts.</summary>
        private void KeepThirdPersonBodyVisible(PlayerControllerB victim)
        {
            if(victim==null || victim.isPlayerDead)return;
            foreach(string name in new[]{"thisPlayerModel","thisPlayerModelLOD1","thisPlayerModelLOD2","thisPlayerModelArms"})
            {
                System.Reflection.FieldInfo field=typeof(PlayerControllerB).GetField(name,System.Reflection.BindingFlags.Instance|System.Reflection.BindingFlags.Public|System.Reflection.BindingFlags.NonPublic);
                Renderer renderer=field!=null?field.GetValue(victim) as Renderer:null; if(renderer==null)continue;
                // Each original value is captured only once per renderer, so calling this every
                // frame during the blast keeps the values from before the scene.
                if(!originalPlayerRendererStates.ContainsKey(renderer))originalPlayerRendererStates[renderer]=renderer.enabled;
                if(!originalPlayerShadowStates.ContainsKey(renderer))originalPlayerShadowStates[renderer]=renderer.shadowCastingMode;
                if(!originalPlayerForceRenderingStates.ContainsKey(renderer))originalPlayerForceRenderingStates[renderer]=renderer.forceRenderingOff;
                // The main body is shown with shadows unless it was already forced off before the
                // scene, in which case it is left as it was. The LOD and arms renderers are
                // disabled.
                if(name=="thisPlayerModel"){GameObject body=renderer.gameObject;if(!originalPlayerObjectStates.ContainsKey(body))originalPlayerObjectStates[body]=body.activeSelf;bool forcedOff;if(!(originalPlayerForceRenderingStates.TryGetValue(renderer,out forcedOff)&&forcedOff)){if(!body.activeSelf)body.SetActive(true);renderer.forceRenderingOff=false;renderer.shadowCastingMode=UnityEngine.Rendering.ShadowCastingMode.On;renderer.enabled=true;}}else renderer.enabled=false;
            }
            // Everything under the gameplay camera and the HUD helmet is hidden through
            // forceRenderingOff, with the old values saved for RestoreBlasterCamera.
            HideForThirdPerson(victim.gameplayCamera!=null?victim.gameplayCamera.transform:null);
            GameObject helmet=GameObject.Find("PlayerHUDHelmetModel"); if(helmet!=null)HideForThirdPerson(helmet.transform);
            bool primaryForced=false;
            // Costume containers are hidden only when the main body was forced off before the
            // scene.
            bool primaryWasForcedOff=victim.thisPlayerModel!=null && originalPlayerForceRenderingStates.TryGetValue(victim.thisPlayerModel,out primaryForced) && primaryForced;
            if(primaryWasForcedOff)foreach(string name in new[]{"headCostumeContainer","headCostumeContainerLocal","lowerTorsoCostumeContainer"}){System.Reflection.FieldInfo field=typeof(PlayerControllerB).GetField(name,System.Reflection.BindingFlags.Instance|System.Reflection.BindingFlags.Public|System.Reflection.BindingFlags.NonPublic);Transform costume=field!=null?field.GetValue(victim) as Transform:null;HideForThirdPerson(costume);}
        }
        private void HideForThirdPerson(Transform root)
        {
            if(root==null)return;
            // Includes inactive children, so renderers that become active later in the scene are
            // already hidden.
            Renderer[] renderers=root.GetComponentsInChildren<Renderer>(true);
            for(int index=0;index<renderers.Length;index++)
            {
                Renderer renderer=renderers[index]; if(renderer==null)continue;
                if(!originalPlayerForceRenderingStates.ContainsKey(renderer))originalPlayerForceRenderingStates[renderer]=renderer.forceRenderingOff;
                renderer.forceRenderingOff=true;
            }
        }

        /// <summary>
        /// Main blast view: an unparented camera copied from the gameplay camera that renders into
        /// a texture shown full screen on the curtain. The victim's body is shown and first-person
        /// parts hidden. PositionThirdPersonCamera places the camera now and again every frame.
        /// </summary>
        private void StartThirdPersonBlastCamera(PlayerControllerB victim)
        {
            RestoreBlasterCamera();
            if (victim == null || victim.gameplayCamera == null) return;
            try
            {
                int width=Mathf.Max(640,Screen.width), height=Mathf.Max(360,Screen.height);
                blasterFrameTexture=new RenderTexture(width,height,24,RenderTextureFormat.ARGB32); blasterFrameTexture.name="Sans third-person undistorted scene"; blasterFrameTexture.filterMode=FilterMode.Bilinear; blasterFrameTexture.Create();
                isolatedBlasterCameraRig=new GameObject("Sans temporary third person camera");
                Camera camera=isolatedBlasterCameraRig.AddComponent<Camera>(); camera.CopyFrom(victim.gameplayCamera); camera.targetTexture=blasterFrameTexture;
                camera.nearClipPlane=.04f; camera.farClipPlane=Mathf.Max(75f,victim.gameplayCamera.farClipPlane);
                // Orthographic framing so the whole body reads during the death scene.
                camera.orthographic=true; camera.orthographicSize=2.45f;
                // An orthographic size of 2.45 shows 4.9 m vertically. ResetProjectionMatrix drops
                // any custom matrix copied from the source camera, so these settings take effect.
                camera.usePhysicalProperties=false; camera.lensShift=Vector2.zero; camera.aspect=(float)width/height; camera.ResetProjectionMatrix();
                // Render the blaster layer and the player's own layer in this camera only.
                camera.cullingMask |= 1 << CinematicBlasterLayer;
                // Culling bits are OR-ed in for the victim's layer, the three body model layers
                // and every skinned mesh layer under the victim.
                camera.cullingMask |= 1 << victim.gameObject.layer;
                camera.useOcclusionCulling=false;
                try
                {
                    foreach(System.Reflection.Assembly assembly in AppDomain.CurrentDomain.GetAssemblies())
                    {
                        Type hdData=assembly.GetType("UnityEngine.Rendering.HighDefinition.HDAdditionalCameraData",false);
                        if(hdData==null)continue;
                        if(isolatedBlasterCameraRig.GetComponent(hdData)==null)isolatedBlasterCameraRig.AddComponent(hdData);
                        break;
                    }
                }
                catch(Exception hdrpException){Log.LogWarning("Sans third-person HDRP setup: "+hdrpException.Message);}
                if(victim.thisPlayerModel!=null) camera.cullingMask |= 1 << victim.thisPlayerModel.gameObject.layer;
                if(victim.thisPlayerModelLOD1!=null) camera.cullingMask |= 1 << victim.thisPlayerModelLOD1.gameObject.layer;
                if(victim.thisPlayerModelLOD2!=null) camera.cullingMask |= 1 << victim.thisPlayerModelLOD2.gameObject.layer;
                KeepThirdPersonBodyVisible(victim);
                System.Reflection.FieldInfo bodyField=typeof(PlayerControllerB).GetField("thisPlayerModel",System.Reflection.BindingFlags.Instance|System.Reflection.BindingFlags.Public|System.Reflection.BindingFlags.NonPublic);
                Renderer bodyRenderer=bodyField!=null?bodyField.GetValue(victim) as Renderer:null;
                if(bodyRenderer!=null)Log.LogInfo(string.Format("Sans third-person full body: active={0}, enabled={1}, shadows={2}, forceOff={3}, layer={4}",bodyRenderer.gameObject.activeInHierarchy,bodyRenderer.enabled,bodyRenderer.shadowCastingMode,bodyRenderer.forceRenderingOff,bodyRenderer.gameObject.layer));else Log.LogWarning("Sans third-person body renderer not found; provide the BepInEx log if the character is invisible.");
                SkinnedMeshRenderer[] bodyParts=victim.GetComponentsInChildren<SkinnedMeshRenderer>(true);
                for(int index=0;index<bodyParts.Length;index++)
                    camera.cullingMask |= 1 << bodyParts[index].gameObject.layer;
                // Cull the first-person arms layer unless one of the three
                // body model renderers shares it.
                if(victim.thisPlayerModelArms!=null)
                {
                    int armsLayer=victim.thisPlayerModelArms.gameObject.layer; bool sameModelLayer=false;
                    foreach(string modelName in new[]{"thisPlayerModel","thisPlayerModelLOD1","thisPlayerModelLOD2"})
                    {
                        System.Reflection.FieldInfo modelField=typeof(PlayerControllerB).GetField(modelName,System.Reflection.BindingFlags.Instance|System.Reflection.BindingFlags.Public|System.Reflection.BindingFlags.NonPublic);
                        Renderer model=modelField!=null?modelField.GetValue(victim) as Renderer:null; if(model!=null && model.gameObject.layer==armsLayer)sameModelLayer=true;
                    }
                    // The arms layer is removed only when no body model shares it, so the body
                    // itself is never culled.
                    if(!sameModelLayer) camera.cullingMask &= ~(1 << armsLayer);
                }
                thirdPersonTarget=victim;
                cinematicForward=Vector3.ProjectOnPlane(victim.transform.forward,Vector3.up).normalized;
                // A victim facing straight up or down gives a near-zero vector, so world forward
                // is used instead.
                if(cinematicForward.sqrMagnitude<.01f)cinematicForward=Vector3.forward;
                cinematicCamera=camera; PositionThirdPersonCamera(); camera.enabled=true;
                isolatedBlasterCamera=true; CreateBlastCurtain();
                if(blastCurtainImage!=null)blastCurtainImage.texture=blasterFrameTexture;
                // The curtain shows the render; the GUI video path is off.
                showFatalScreen=false;
                Log.LogInfo("Sans v33 camera: local full body enabled with ShadowCastingMode.On, FPS arms and extra LODs hidden during blast.");
            }
            catch (Exception e)
            { Log.LogError("Sans third-person camera failed, game view fallback: " + e); RestoreBlasterCamera(); showFatalScreen = false; }
        }

        /// <summary>
        /// Eight candidate directions, back diagonals first, each tilted slightly upward and swept
        /// with a 0.2 m sphere for up to 3 m. Score = free distance − index × 0.045, so earlier
        /// directions win near-ties. Example: the back-left direction free for 3 m scores 3.0,
        /// while the right direction free for 3 m (index 2) scores 2.91. The chosen distance is
        /// clamped to 0.65–2.5 m.
        /// </summary>
        private void PositionThirdPersonCamera()
        {
            if (thirdPersonTarget == null || cinematicCamera == null) return;
            // Pick the least obstructed direction around the body and keep
            // the camera close enough that body and head stay visible.
            Vector3 focus=thirdPersonTarget.transform.position+Vector3.up*1.05f;
            Vector3 facing=cinematicForward.normalized,right=Vector3.Cross(Vector3.up,facing).normalized;
            Vector3[] dirs=new Vector3[]{-facing+right*.35f,-facing-right*.35f,right,-right,facing+right*.35f,facing-right*.35f,-facing,facing};
            Vector3 bestDirection=dirs[0].normalized; float bestScore=-999f; float bestDistance=1f;
            for(int index=0;index<dirs.Length;index++)
            {
                Vector3 direction=(dirs[index].normalized+Vector3.up*.12f).normalized;
                float maxDistance=3f;
                RaycastHit[] hits=Physics.SphereCastAll(focus,.2f,direction,maxDistance,~(1 << CinematicBlasterLayer),QueryTriggerInteraction.Ignore);
                // Ignores the victim's own colliders, anything with a rigidbody, and hits under
                // 0.12 m. Each other hit shortens the free distance to hit − 0.14 m.
                for(int hitIndex=0;hitIndex<hits.Length;hitIndex++){RaycastHit hit=hits[hitIndex];if(hit.collider==null||hit.collider.transform.IsChildOf(thirdPersonTarget.transform)||hit.collider.attachedRigidbody!=null||hit.distance<.12f)continue;maxDistance=Mathf.Min(maxDistance,hit.distance-.14f);}
                float score=maxDistance-index*.045f;
                if(score>bestScore){bestScore=score;bestDirection=direction;bestDistance=maxDistance;}
            }
            float distance=Mathf.Clamp(bestDistance,0.65f,2.5f);
            Vector3 desired=focus+bestDirection*distance;
            cinematicCamera.transform.SetPositionAndRotation(desired,Quaternion.LookRotation(focus-desired,Vector3.up));
        }

        /// <summary>Disables the victim's body renderers.</summary>
        private void HideLiveVictimBodyForDeath(PlayerControllerB victim)
        {
            // Disables the body, LOD and arms renderers outright, without recording their states.
            if(victim==null)return;
            foreach(string name in new[]{"thisPlayerModel","thisPlayerModelLOD1","thisPlayerModelLOD2","thisPlayerModelArms"})
            {
                System.Reflection.FieldInfo field=typeof(PlayerControllerB).GetField(name,System.Reflection.BindingFlags.Instance|System.Reflection.BindingFlags.Public|System.Reflection.BindingFlags.NonPublic);
                Renderer renderer=field!=null?field.GetValue(victim) as Renderer:null; if(renderer!=null)renderer.enabled=false;
            }
        }

        /// <summary>
        /// Builds one blaster from the loaded parts. It starts at scale zero, so it is invisible
        /// until AnimateBlasters scales it in, and part 0 becomes the jaw. Each part gets an unlit
        /// material from the first shader found, with its texture set under every common map name
        /// and back-face culling off.
        /// </summary>
        private GameObject MakeGasterBlaster(int index)
        {
            GameObject root=new GameObject("Sans original Gaster Blaster "+(index+1)); root.layer=0; root.transform.localScale=Vector3.zero;
            // With no parts loaded, an empty root is returned, so the sequence still runs with no
            // visible heads.
            if(gasterModelParts==null || gasterModelParts.Length==0){Log.LogError("Sans: no converted source GLB parts available");return root;}
            for(int i=0;i<gasterModelParts.Length;i++)
            {
                GameObject part=new GameObject("Original GLB part "+i); part.layer=0; part.transform.SetParent(root.transform,false);
                part.AddComponent<MeshFilter>().sharedMesh=gasterModelParts[i].Mesh;
                // Each part uses its own colour texture from the loaded model.
                Shader shader=Shader.Find("HDRP/Unlit") ?? Shader.Find("Unlit/Texture") ?? Shader.Find("Standard"); if(shader==null)continue;
                Material material=new Material(shader); Texture2D texture=gasterModelParts[i].Texture;
                if(material.HasProperty("_UnlitColorMap"))material.SetTexture("_UnlitColorMap",texture);
                if(material.HasProperty("_BaseColorMap"))material.SetTexture("_BaseColorMap",texture);
                if(material.HasProperty("_MainTex"))material.SetTexture("_MainTex",texture);
                material.mainTexture=texture; material.EnableKeyword("_UNLITCOLORMAP");
                // Keep back-faces visible.
                if(material.HasProperty("_CullMode"))material.SetFloat("_CullMode",0f);
                if(material.HasProperty("_Cull"))material.SetFloat("_Cull",0f);
                if(material.HasProperty("_DoubleSidedEnable"))material.SetFloat("_DoubleSidedEnable",1f);
                part.AddComponent<MeshRenderer>().sharedMaterial=material;
                if(i==0 && index>=0 && index<blasterJaws.Length)blasterJaws[index]=part.transform;
            }
            return root;
        }

        /// <summary>
        /// The primitive's collider is destroyed, so beams and orbs have no physics. Emission is
        /// tripled for a brighter glow, and the part is returned inactive.
        /// </summary>
        private GameObject NewBeamPart(string name, Color color, bool sphere=false)
        {
            GameObject part=GameObject.CreatePrimitive(sphere?PrimitiveType.Sphere:PrimitiveType.Cylinder);
            part.name=name; part.layer=0; Collider collider=part.GetComponent<Collider>(); if(collider!=null)UnityEngine.Object.Destroy(collider);
            Shader shader=Shader.Find("HDRP/Unlit") ?? Shader.Find("Unlit/Color") ?? Shader.Find("Standard");
            if(shader!=null)
            {
                Material material=new Material(shader); TintMaterial(material,color);
                if(material.HasProperty("_EmissiveColor"))material.SetColor("_EmissiveColor",color*3f);
                if(material.HasProperty("_EmissionColor"))material.SetColor("_EmissionColor",color*3f);
                part.GetComponent<MeshRenderer>().sharedMaterial=material;
            }
            part.SetActive(false); return part;
        }

        /// <summary>Creates the five blasters with their charge orbs, beam parts
        /// and the shared impact sphere.</summary>
        private void SpawnBlasters(PlayerControllerB victim)
        {
            if(victim==null)return;
            for(int i=0;i<BlasterCount;i++)
            {
                // The jaw slot is reset before MakeGasterBlaster fills it from part 0.
                blasterJaws[i]=null;
                blasterHeads[i]=MakeGasterBlaster(i);
                blasterChargeLights[i]=NewBeamPart("Sans Gaster charging orb "+i,Color.white,true);
                blasterChargeLights[i].transform.SetParent(blasterHeads[i].transform,false);
                // Place the orb inside the mouth opening.
                blasterChargeLights[i].transform.localPosition=new Vector3(0f,-0.30f,-0.75f);
                blasterOuterBeams[i]=NewBeamPart("Sans beam outer "+i,Color.white);
                blasterBeams[i]=NewBeamPart("Sans beam white "+i,Color.white);
                blasterInnerBeams[i]=NewBeamPart("Sans beam hot core "+i,Color.white);
                blasterBeamTips[i]=NewBeamPart("Sans beam tip "+i,Color.white,true);
            }
            // One impact sphere is shared by all five beams.
            blastImpact=NewBeamPart("Sans five-beam impact fills target body",Color.white,true); blastImpact.SetActive(false);
            Log.LogInfo("Sans spawned five Gaster Blasters in SKY/FLOOR/SKY/FLOOR/SKY formation; five lasers fire together after the 2s charge.");
        }

        /// <summary>
        /// Unity's cylinder is 2 units tall along Y, so a Y scale of length/2 gives the requested
        /// length, and centring at the midpoint puts one end at start. Example: length 4 gives a
        /// centre 2 m along direction and a Y scale of 2. Lengths of 0.01 or less hide the beam.
        /// </summary>
        private static void ShapeBeam(GameObject beam, Vector3 start, Vector3 direction, float length, float diameter)
        {
            if(beam==null)return;
            beam.SetActive(length>.01f); if(length<=.01f)return;
            beam.transform.position=start+direction*(length*.5f);
            beam.transform.rotation=Quaternion.FromToRotation(Vector3.up,direction);
            beam.transform.localScale=new Vector3(diameter,length*.5f,diameter);
        }

        /// <summary>
        /// Everything here is computed from elapsed, so the motion depends on time, not on frame
        /// count. The row sits 3.85 m beyond the target on the side away from the camera, spaced
        /// 1.16 m apart (i=0 at −2.32 m, i=4 at +2.32 m), with even indices 1.12 m up and odd ones
        /// 0.7 m down. Heads enter from 3.3 m above or 2.55 m below.
        /// </summary>
        private void AnimateBlasters(PlayerControllerB victim, float elapsed)
        {
            if (victim == null) return;
            // The blasters stand in a row behind the victim as seen from the
            // camera, alternating above and below.
            Vector3 target=victim.transform.position+Vector3.up*1.25f;
            Vector3 cameraDirection=cinematicCamera!=null?Vector3.ProjectOnPlane(cinematicCamera.transform.position-target,Vector3.up):-cinematicForward;
            if(cameraDirection.sqrMagnitude<.01f)cameraDirection=-cinematicForward;
            Vector3 deathDirection=-cameraDirection.normalized,rowRight=Vector3.Cross(Vector3.up,deathDirection).normalized;
            float localTime=elapsed-BlastChargeSeconds;
            // The firing window runs from 2.0 s to 4.03 s of elapsed time, and the beams reach
            // full length 0.11 s into it.
            bool firing=localTime>=0f&&localTime<=BlastDurationSeconds+.03f;
            float firingAmount=firing ? Mathf.SmoothStep(0f,1f,Mathf.Clamp01(localTime/.11f)) : 0f;
            for(int i=0;i<BlasterCount;i++)
            {
                GameObject head=blasterHeads[i]; if(head==null)continue;
                bool high=i%2==0;
                float entranceStart=i*BlasterEntranceStep,entranceProgress=Mathf.Clamp01((elapsed-entranceStart)/BlasterEntranceDuration);
                // Eased entrance; once complete the head stays fixed until firing.
                float eased=entranceProgress*entranceProgress*(3f-2f*entranceProgress);
                Vector3 finalPosition=target+deathDirection*3.85f+rowRight*((i-2)*1.16f)+Vector3.up*(high?1.12f:-0.7f);
                Vector3 offscreenPosition=finalPosition+Vector3.up*(high?3.30f:-2.55f);
                Vector3 currentPosition=Vector3.Lerp(offscreenPosition,finalPosition,eased);
                head.transform.position=currentPosition;
                Vector3 aim=(target-currentPosition).normalized;
                // The head's forward axis points away from the target, which matches the mouth
                // offset at negative Z used for the orb and the beam start.
                head.transform.rotation=Quaternion.LookRotation(-aim,Vector3.up);
                head.transform.localScale=Vector3.one*.94f*Mathf.SmoothStep(0f,1f,entranceProgress);
                // The jaw opens after the head's entrance completes.
                float jawOpen=Mathf.SmoothStep(0f,1f,Mathf.Clamp01((elapsed-entranceStart-BlasterEntranceDuration)/.4f));
                Transform jaw=blasterJaws[i]; if(jaw!=null) { jaw.localPosition=new Vector3(0f,-0.23f*jawOpen,-0.10f*jawOpen); jaw.localRotation=Quaternion.Euler(24f*jawOpen,0f,0f); }
                GameObject orb=blasterChargeLights[i]; if(orb!=null)
                {
                    bool charging=entranceProgress>.98f && elapsed<BlastChargeSeconds; orb.SetActive(charging);
                    if(charging)
                    {
                        // The orb grows until the charge ends, with a slight pulse.
                        float chargeProgress=Mathf.Clamp01((elapsed-entranceStart-BlasterEntranceDuration)/Mathf.Max(.1f,(BlastChargeSeconds-entranceStart-BlasterEntranceDuration)));
                        float chargeSize=.1f+.36f*chargeProgress+.025f*Mathf.Sin(elapsed*26f);
                        orb.transform.localScale=Vector3.one*Mathf.Max(.08f,chargeSize);
                    }
                }
                Vector3 beamStart=head.transform.TransformPoint(new Vector3(0f,-0.30f,-0.75f)),toTarget=target-beamStart; float distance=toTarget.magnitude;
                if(distance<.01f)continue; Vector3 direction=toTarget/distance;
                // Beams run 1.3 m past the target, scaled by the firing ramp.
                float length=(distance+1.3f)*firingAmount;
                float flicker=.12f*Mathf.Sin(Mathf.Max(0f,localTime)*43f+i);
                ShapeBeam(blasterOuterBeams[i],beamStart,direction,length,1.33f+flicker); ShapeBeam(blasterBeams[i],beamStart,direction,length,.94f+flicker*.45f);
                ShapeBeam(blasterInnerBeams[i],beamStart,direction,length,.5f);
                if(blasterBeamTips[i]!=null)
                { blasterBeamTips[i].SetActive(length>.01f); blasterBeamTips[i].transform.position=beamStart+direction*length; blasterBeamTips[i].transform.localScale=Vector3.one*.38f; }
            }
            // A pulsing impact sphere fills the target while the beams fire.
            if(blastImpact!=null)
            {
                bool showImpact=firing && localTime>=.12f;
                blastImpact.SetActive(showImpact);
                if(showImpact)
                {
                    blastImpact.transform.position=target;
                    // The impact sphere pulses between 1.75 and 2.30 in scale.
                    float impactScale=1.75f+.55f*Mathf.Abs(Mathf.Sin(localTime*47f));
                    blastImpact.transform.localScale=Vector3.one*impactScale;
                }
            }
            // Only a faint white flicker, no full-screen white flash.
            blastWhiteout=firing && localTime>=.12f ? .035f+Mathf.Abs(Mathf.Sin(localTime*23.56f))*.07f : 0f;
        }

        /// <summary>Destroys all five blasters, their beams and the impact.</summary>
        private void DestroyBlasters()
        {
            if(blastImpact!=null){UnityEngine.Object.Destroy(blastImpact);blastImpact=null;}
            for(int i=0;i<BlasterCount;i++){if(blasterHeads[i]!=null)UnityEngine.Object.Destroy(blasterHeads[i]);if(blasterChargeLights[i]!=null)UnityEngine.Object.Destroy(blasterChargeLights[i]);blasterJaws[i]=null;blasterChargeLights[i]=null;if(blasterBeams[i]!=null)UnityEngine.Object.Destroy(blasterBeams[i]);if(blasterOuterBeams[i]!=null)UnityEngine.Object.Destroy(blasterOuterBeams[i]);if(blasterInnerBeams[i]!=null)UnityEngine.Object.Destroy(blasterInnerBeams[i]);if(blasterBeamTips[i]!=null)UnityEngine.Object.Destroy(blasterBeamTips[i]);blasterHeads[i]=null;blasterBeams[i]=null;blasterOuterBeams[i]=null;blasterInnerBeams[i]=null;blasterBeamTips[i]=null;}
        }

        /// <summary>Plays the blast sound at the victim, either 2D or spatial.</summary>
        private AudioSource PlayBlasterAudio(PlayerControllerB victim,bool spatial)
        {
            GameObject host=new GameObject("Sans synchronized five Gaster Blasters audio");host.transform.position=victim.transform.position;
            AudioSource audio=host.AddComponent<AudioSource>();audio.spatialBlend=spatial?1f:0f;audio.minDistance=2f;audio.maxDistance=32f;audio.ignoreListenerPause=true;audio.playOnAwake=false;audio.volume=1f;
            if(blastSound!=null)audio.PlayOneShot(blastSound);
            // The host object destroys itself 0.2 s after the clip ends, or after 4.2 s if there
            // is no clip. The returned source is used only so the mute sweep skips it.
            UnityEngine.Object.Destroy(host,(blastSound!=null?blastSound.length:4f)+.2f);return audio;
        }

        /// <summary>
        /// The victim tells the host that its blast has started. A host victim relays directly
        /// without sending a message.
        /// </summary>
        private void AnnounceBlast(ulong victimId)
        {
            NetworkManager manager=NetworkManager.Singleton; if(manager==null||!manager.IsListening)return;
            if(manager.IsServer){RelayBlastToOthers(manager.LocalClientId,victimId);return;}
            using(FastBufferWriter writer=new FastBufferWriter(16,Allocator.Temp,-1)){writer.WriteValueSafe(victimId);manager.CustomMessagingManager.SendNamedMessage(BlastStartMessage,NetworkManager.ServerClientId,writer,NetworkDelivery.ReliableSequenced);}
        }

        /// <summary>
        /// On the host, a message is accepted only when the sender names itself as victim, so a
        /// client cannot trigger blasts on someone else. On a client, only messages from the server
        /// play, never for the local player and never during a local scene.
        /// </summary>
        private void HandleBlastStart(ulong sender,FastBufferReader reader)
        {
            ulong victimId;reader.ReadValueSafe(out victimId);NetworkManager manager=NetworkManager.Singleton;if(manager==null)return;
            if(manager.IsServer){if(victimId!=sender)return;RelayBlastToOthers(sender,victimId);return;}
            if(sender==NetworkManager.ServerClientId)
            {
                StartOfRound start=StartOfRound.Instance;
                if(start==null||start.localPlayerController==null||start.localPlayerController.actualClientId==victimId||fatalSceneActive)return;
                for(int i=0;i<start.allPlayerScripts.Length;i++){PlayerControllerB p=start.allPlayerScripts[i];if(p!=null&&p.actualClientId==victimId){Runner.StartCoroutine(PlayRemoteBlast(p));break;}}
            }
        }

        /// <summary>
        /// Does nothing unless the victim holds a lock on this host.
        /// </summary>
        private void RelayBlastToOthers(ulong sender,ulong victimId)
        {
            NetworkManager manager=NetworkManager.Singleton;if(manager==null||!manager.IsServer||!fatalPendingUntil.ContainsKey(victimId))return;
            // The relay goes to every client except the victim and the host itself. The host plays
            // its copy below, unless it is the victim or is in its own fatal scene, which shares
            // the blaster arrays.
            foreach(ulong client in manager.ConnectedClientsIds)if(client!=victimId&&client!=manager.LocalClientId)using(FastBufferWriter writer=new FastBufferWriter(16,Allocator.Temp,-1)){writer.WriteValueSafe(victimId);manager.CustomMessagingManager.SendNamedMessage(BlastStartMessage,client,writer,NetworkDelivery.ReliableSequenced);}
            if(manager.IsServer && manager.IsClient && manager.LocalClientId!=victimId && !fatalSceneActive)
            {
                StartOfRound start=StartOfRound.Instance;if(start==null)return;
                for(int i=0;i<start.allPlayerScripts.Length;i++){PlayerControllerB p=start.allPlayerScripts[i];if(p!=null&&p.actualClientId==victimId){Runner.StartCoroutine(PlayRemoteBlast(p));break;}}
            }
        }

        /// <summary>
        /// Spectator copy: the same blasters and a spatial sound, with no camera change, damage or
        /// lock. It ends after 4.02 s or when the target dies, and whiteout is held at 0 so
        /// observers see no flash.
        /// </summary>
        private IEnumerator PlayRemoteBlast(PlayerControllerB target)
        {
            if(target==null||target.isPlayerDead)yield break;
            cinematicForward=Vector3.ProjectOnPlane(target.transform.forward,Vector3.up).normalized;if(cinematicForward.sqrMagnitude<.01f)cinematicForward=Vector3.forward;
            SpawnBlasters(target);float started=Time.realtimeSinceStartup;bool audioStarted=false;
            while(Time.realtimeSinceStartup-started<BlastTotalSeconds+.02f && target!=null && !target.isPlayerDead)
            {
                float elapsed=Time.realtimeSinceStartup-started;
                if(!audioStarted&&elapsed>=BlastChargeSeconds){audioStarted=true;PlayBlasterAudio(target,true);}
                AnimateBlasters(target,elapsed);blastWhiteout=0f;yield return null;
            }
            DestroyBlasters();blastWhiteout=0f;
        }


        /// <summary>
        /// Finds a DamagePlayer overload whose first parameter is an int and fills the rest by
        /// type. A bool takes its default or true, CauseOfDeath takes Stabbing, an int named like
        /// "animation" takes the ragdoll index and other ints take 0, a Vector3 takes zero, and
        /// other types take their default. The first overload that can be fully filled is invoked.
        /// Returns false if none fits or an exception occurs.
        /// </summary>
        private static bool DealBlastDamage(PlayerControllerB victim, int piecesRagdoll)
        {
            try
            {
                System.Reflection.MethodInfo[] methods=typeof(PlayerControllerB).GetMethods(System.Reflection.BindingFlags.Instance|System.Reflection.BindingFlags.Public|System.Reflection.BindingFlags.NonPublic);
                for(int methodIndex=0;methodIndex<methods.Length;methodIndex++)
                {
                    System.Reflection.MethodInfo method=methods[methodIndex];
                    if(method.Name!="DamagePlayer") continue;
                    System.Reflection.ParameterInfo[] parameters=method.GetParameters();
                    if(parameters.Length<1 || parameters[0].ParameterType!=typeof(int)) continue;
                    object[] args=new object[parameters.Length]; bool supported=true;
                    for(int i=0;i<parameters.Length;i++)
                    {
                        Type type=parameters[i].ParameterType; string name=(parameters[i].Name??"").ToLowerInvariant();
                        if(i==0) args[i]=BlastDamage;
                        else if(type==typeof(bool)) args[i]=parameters[i].HasDefaultValue && parameters[i].DefaultValue is bool ? parameters[i].DefaultValue : true;
                        else if(type==typeof(CauseOfDeath)) args[i]=CauseOfDeath.Stabbing;
                        else if(type==typeof(int)) args[i]=name.Contains("animation")?piecesRagdoll:0;
                        else if(type==typeof(Vector3)) args[i]=Vector3.zero;
                        else if(parameters[i].HasDefaultValue) args[i]=parameters[i].DefaultValue;
                        else{supported=false;break;}
                    }
                    if(supported){method.Invoke(victim,args);return true;}
                }
            }
            catch(Exception ex){Log.LogWarning("Sans DamagePlayer invocation unavailable: "+ex);}
            return false;
        }

        /// <summary>
        /// Local blast: the camera is set up, the blast is announced, the blasters spawn, and hits
        /// are applied on schedule while the camera follows. The finally restores the camera and
        /// destroys the blasters even if the loop throws or the coroutine completes early.
        /// </summary>
        private IEnumerator PlayBlastAndKill(PlayerControllerB victim)
        {
            if(victim==null) yield break;
            if(victim.isPlayerDead) yield break;
            try
            {
                if (cutscenePlayer != null) cutscenePlayer.Stop();
                StartThirdPersonBlastCamera(victim);
                AnnounceBlast(victim.actualClientId);
                SpawnBlasters(victim); int piecesIndex=FindPiecesRagdollIndex();
                float started = Time.realtimeSinceStartup;
                bool audioStarted=false; int hits=0;
                while (victim != null && !victim.isPlayerDead && Time.realtimeSinceStartup-started<BlastTotalSeconds+.06f)
                {
                    float elapsed = Time.realtimeSinceStartup-started;
                    KeepThirdPersonBodyVisible(victim);
                    PositionThirdPersonCamera(); AnimateBlasters(victim,elapsed);
                    if(!audioStarted&&elapsed>=BlastChargeSeconds){audioStarted=true;blastAudio=PlayBlasterAudio(victim,false);Log.LogInfo("Sans five Gaster Blasters fired simultaneously after 2.0s open-mouth charge.");}
                    float firingElapsed=elapsed-BlastChargeSeconds;
                    // Uniform 15 ticks over the full 2.0s firing span.
                    while(hits<BlastHitCount && firingElapsed>=(hits+1)*(BlastDurationSeconds/BlastHitCount))
                    {
                        hits++;
                        // Keep health above one hit so only the final blow kills.
                        victim.health=Mathf.Max(victim.health,BlastDamage+1);
                        // If no DamagePlayer overload fits, health is lowered directly, still
                        // floored at 1.
                        if(!DealBlastDamage(victim,piecesIndex)) victim.health=Mathf.Max(1,victim.health-BlastDamage);
                        Log.LogInfo("Sans Gaster laser hit "+hits+"/"+BlastHitCount+" ("+BlastDamage+" HP)");
                        if(hits==BlastHitCount)
                        {
                            // The revive watch starts before KillPlayer, so recovery also runs if
                            // the kill throws.
                            BeginFatalDeathRecovery(victim);
                            try
                            {
                                victim.KillPlayer(Vector3.zero,true,CauseOfDeath.Stabbing,piecesIndex);
                                break;
                            }
                            catch(Exception killException){Log.LogError("Sans Pieces finishing blow failed: "+killException);break;}
                        }
                    }
                    yield return null;
                }
                // Covers the loop ending by time without the 15th hit having killed the player.
                if(victim!=null && !victim.isPlayerDead)
                {
                    Log.LogWarning("Sans final native Pieces death fallback (after 2s firing).");
                    BeginFatalDeathRecovery(victim);
                    try{victim.KillPlayer(Vector3.zero,true,CauseOfDeath.Stabbing,piecesIndex);}
                    catch(Exception fallbackException){Log.LogError("Sans Pieces fallback failed: "+fallbackException);}
                }
                blastWhiteout=0f; DestroyBlasters();
                // Holds the dead view for up to 0.65 s while the victim stays dead, then exits.
                float tail=Time.realtimeSinceStartup+.65f;
                while(Time.realtimeSinceStartup<tail && victim!=null && victim.isPlayerDead) yield return null;
            }
            finally
            {
                blastWhiteout = 0f;
                try { RestoreBlasterCamera(); } catch (Exception e) { Log.LogError("Sans blaster camera cleanup: " + e); }
                try { DestroyBlasters(); } catch (Exception e) { Log.LogError("Sans blaster object cleanup: " + e); }
            }
        }

        /// <summary>
        /// Victim-only cinematic: input frozen, world muted, the video played for 16.1 s, then the
        /// blast and kill. The finally restores input, releases the host lock, clears the figurine
        /// and cleans up when the coroutine finishes or throws, but not when StopCoroutine halts
        /// it, which is why Tick and RecoverLocalCinematic repeat those steps.
        /// </summary>
        private IEnumerator PlayFatalSequence(PlayerControllerB victim)
        {
            fatalSceneActive = true;
            fatalSceneStartedAt=Time.realtimeSinceStartup;
            showFatalScreen = true;
            // The anchor is recorded before input is frozen, so LateTick measures drift from this
            // exact spot.
            if (victim != null) {cinematicAnchor=victim.transform.position;hasCinematicAnchor=true;roomOccupant=victim;}
            try
            {
                // Remove movement/look before the video starts, so only
                // Sans can influence the player.
                SetInputFrozen(victim,true,true);keepPlayerInRoom=true;
                blackRoomVideoOverlay=true;showFatalScreen=true;
                MaintainRoomSilence();
                Log.LogInfo("Sans normal 1%: heart -> hall -> angry -> undistorted 3rd person -> sky/ground alternating five entrances -> 2s charge -> 15 hits/2s -> single Pieces corpse.");
                yield return PlayClip(SpecialSequenceClipName(), SpecialSequenceSeconds);
                // If the victim died during the video, the blast is skipped and the finally runs.
                if (victim == null || victim.isPlayerDead) yield break;
                yield return PlayBlastAndKill(victim);
            }
            finally
            {
                activeFatalCoroutine=null;keepPlayerInRoom = false;hasCinematicAnchor=false;roomOccupant=null;
                // Restore input only after the full blast has been destroyed.
                try{if(victim!=null)SetInputFrozen(victim,false,false);}catch(Exception e){Log.LogWarning("Sans final input restore: "+e.Message);}
                try{if(victim!=null)ReleaseFatalLock(victim.actualClientId);}catch(Exception e){Log.LogWarning("Sans final server lock release: "+e.Message);}
                try{if(activeFatalFigure!=null)activeFatalFigure.ClearFatalPending();}catch(Exception e){Log.LogWarning("Sans final item unlock: "+e.Message);}activeFatalFigure=null;
                try{CleanupFatalScene();}catch(Exception e){Log.LogError("Sans final scene cleanup: "+e);}
            }
        }

        /// <summary>
        /// Korean always uses the default clip. English uses the _en clip only when that file
        /// exists.
        /// </summary>
        private string SpecialSequenceClipName()
        {
            // Korean uses the default clip; English uses the _en clip when present.
            if (IsKorean) return "sans_special_sequence.mp4";
            string assets = Path.Combine(Path.GetDirectoryName(GetType().Assembly.Location), "assets");
            if (File.Exists(Path.Combine(assets, "sans_special_sequence_en.mp4"))) return "sans_special_sequence_en.mp4";
            Log.LogWarning("Sans English cutscene missing; using default clip."); return "sans_special_sequence.mp4";
        }

        /// <summary>
        /// Every step checks for null or sets plain flags, so repeated calls do no harm.
        /// </summary>
        private void CleanupFatalScene()
        {
            // Clearing fatalSceneActive here lets a later result start a new scene. The room hold
            // ends here too, since a stopped coroutine never reaches its finally.
            showFatalScreen = false; blackRoomVideoOverlay=false; fatalSceneActive = false; blastWhiteout=0f;
            keepPlayerInRoom=false;hasCinematicAnchor=false;roomOccupant=null;
            RestoreBlasterCamera();
            DestroyBlasters();
            RestoreRoomAudio();
            // Fresh per-blaster arrays replace the old ones after DestroyBlasters has emptied
            // them.
            blasterHeads=new GameObject[BlasterCount];blasterJaws=new Transform[BlasterCount];blasterChargeLights=new GameObject[BlasterCount];blasterBeams=new GameObject[BlasterCount];blasterOuterBeams=new GameObject[BlasterCount];blasterInnerBeams=new GameObject[BlasterCount];blasterBeamTips=new GameObject[BlasterCount];
            if (cutscenePlayer != null) cutscenePlayer.Stop();
            // The video object is destroyed, and EnsureScreen recreates it together with its
            // player and audio source for the next scene.
            if (cutsceneVideoObject != null) UnityEngine.Object.Destroy(cutsceneVideoObject);
            cutsceneVideoObject=null;cutscenePlayer=null;cutsceneAudio=null;
            if (cutsceneTexture != null) { cutsceneTexture.Release(); UnityEngine.Object.Destroy(cutsceneTexture); }
            cutsceneTexture = null;
        }
    }
}
