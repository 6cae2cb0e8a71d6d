/*
 * Registers a networked FLOWEY scrap item with the game and keeps its multiplayer behaviour in
 * step through Unity Netcode named messages. Awake loads audio, a glyph texture and models from an
 * Assets folder beside the plugin, builds the network prefab with collider, scan node, looping
 * music source, speech bubble and pixel text, and registers it as scrap. Update then runs every
 * frame: it binds the nine message handlers to the live NetworkManager, refreshes Omega variant
 * state, applies pending F7 test values, reads the F7 key, and turns left clicks into music
 * toggles or dialogue advances. Clients send requests (dialogue click, evil stage, bloom, pickup
 * laugh, F7) to the host, which checks them and sends state or sound events on to the other
 * clients. Per-object state lives in dictionaries keyed by NetworkObjectId and is emptied whenever
 * the handlers are bound again.
 */
using System;
using System.Collections.Generic;
using System.IO;
using BepInEx;
using BepInEx.Configuration;
using GameNetcodeStuff;
using LethalLib.Modules;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.InputSystem;

namespace BelbeZa.Flowey
{
    /// <summary>
    /// The hard LethalLib dependency makes BepInEx skip this plugin when LethalLib is absent; Awake
    /// relies on its NetworkPrefabs and Items modules.
    /// </summary>
    [BepInPlugin("belbeza.flowey.item", "FLOWEY", "1.0.72")]
    [BepInDependency("evaisa.lethallib", BepInDependency.DependencyFlags.HardDependency)]
    public sealed class FloweyPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Static so the other FLOWEY types can log through this plugin's source; it is assigned
        /// first in Awake, before anything that can fail.
        /// </summary>
        internal static BepInEx.Logging.ManualLogSource Log;
        /// <summary>
        /// Clips loaded in Awake. Music and the next three are required, and a failure there aborts
        /// initialization. The clips from OmegaHitA on stay null when their file is missing or
        /// invalid, so code reading them has to allow null.
        /// </summary>
        internal static AudioClip Music;
        internal static AudioClip DialogueVoice;
        internal static AudioClip EvilDialogueVoice;
        internal static AudioClip EvilLaugh;
        internal static AudioClip OmegaHitA;
        internal static AudioClip OmegaHitB;
        internal static AudioClip OmegaDeath;
        internal static AudioClip FlowerSink;
        internal static AudioClip OmegaEmergence;
        internal static AudioClip OmegaCrawl;
        internal static AudioClip PickupCurseLaugh;
        /// <summary>
        /// Set in Awake. Several static helpers below reach the per-session dictionaries through it
        /// and return early while it is null.
        /// </summary>
        internal static FloweyPlugin Instance;
        /// <summary>
        /// NetworkManager whose CustomMessagingManager currently holds this plugin's handlers. Null
        /// means nothing is bound, so the next call to RegisterBloomNetworkMessages registers
        /// afresh.
        /// </summary>
        private NetworkManager _netMessageManager;
        /// <summary>
        /// Named-message channels. Sender and receiver are matched on these exact strings, so peers
        /// only exchange a message when both use the same name.
        /// </summary>
        private const string BloomSpawnMessage = "hihi.flowey.bloom.v1";
        private const string DialogueClickMessage = "hihi.flowey.dialog.click.v1";
        private const string DialogueStateMessage = "hihi.flowey.dialog.state.v1";
        private const string DebugSpawnMessage = "hihi.flowey.testspawn.v1";
        private const string DebugValueMessage = "hihi.flowey.testvalue.v1";
        /// <summary>
        /// Bound in Awake. It gates both the local F7 key and the host's acceptance of F7 requests
        /// from clients.
        /// </summary>
        private ConfigEntry<bool> _enableTestF7;
        /// <summary>
        /// Earliest Time.time at which this peer reads F7 again, giving a 0.75 s debounce.
        /// </summary>
        private float _nextLocalTestKey;
        /// <summary>
        /// Host's next resend of F7 scrap values, repeated every 4 s.
        /// </summary>
        private float _nextTestValueSync;
        private const string OmegaVariantMessage = "hihi.flowey.omega.variant.v2";
        private const string OmegaSoundMessage = "hihi.flowey.omega.sfx.v1";
        private const string PickupCurseMessage = "hihi.flowey.pickup.curse.v1";
        /// <summary>
        /// Host only: per sender, the Time.time before which another F7 spawn is refused.
        /// </summary>
        private readonly Dictionary<ulong, float> _debugSpawnCooldown = new Dictionary<ulong, float>();
        /// <summary>
        /// Host only: the scrap value of each F7 object by NetworkObjectId, resent every 4 s until
        /// the object despawns.
        /// </summary>
        private readonly Dictionary<ulong, int> _debugScrapValues = new Dictionary<ulong, int>();
        /// <summary>
        /// Client side: values received from the host whose object has not spawned here yet.
        /// MaintainDebugTestValues applies and removes them.
        /// </summary>
        private readonly Dictionary<ulong, int> _waitingScrapValues = new Dictionary<ulong, int>();
        /// <summary>
        /// Object IDs known to carry the Omega variant. The host fills it in MarkOmegaVariant and
        /// prunes despawned IDs; clients fill it from markers and keep IDs whose object has not
        /// spawned yet.
        /// </summary>
        private readonly HashSet<ulong> _omegaVariantIds = new HashSet<ulong>();
        /// <summary>
        /// IDs whose Omega has died. Kind 3 sound events and a marker's dead flag add to it; an ID
        /// leaves only when the host prunes it as stale or the session state is cleared.
        /// </summary>
        private readonly HashSet<ulong> _omegaDeadIds = new HashSet<ulong>();
        /// <summary>
        /// Maps each Omega object ID to the FLOWEY object it came from. Without an entry,
        /// AttachOmegaVariant starts no metamorphosis.
        /// </summary>
        private readonly Dictionary<ulong, ulong> _omegaFlowerSourceIds = new Dictionary<ulong, ulong>();
        /// <summary>
        /// Client side: the morph age from the last marker and the Time.time it arrived, so
        /// AttachOmegaVariant can add the seconds that have passed since.
        /// </summary>
        private readonly Dictionary<ulong, float> _omegaMorphAge = new Dictionary<ulong, float>();
        private readonly Dictionary<ulong, float> _omegaMorphAgeReceivedAt = new Dictionary<ulong, float>();
        /// <summary>
        /// Time of the host's next periodic marker broadcast. It is reset to 0 on registration, so
        /// the first maintenance pass broadcasts at once.
        /// </summary>
        private float _nextOmegaBroadcast;

        /// <summary>
        /// Folder of the loaded assets; it is set only after the folder is found to exist.
        /// </summary>
        internal static string AssetDir;
        /// <summary>
        /// Filtered as point and clamped, so each pixel glyph stays sharp and does not bleed at the
        /// atlas edges.
        /// </summary>
        internal static Texture2D PixelGlyphAtlas;
        internal static GameObject FloweyPrefab;
        internal static Item FloweyData;
        /// <summary>
        /// Omega timeline: the flower sinks for 2.85 s, then Omega rises for 4 s. A dead Omega's
        /// corpse falls silent 5 s after its death.
        /// </summary>
        internal const float MorphSeconds = 2.85f;
        /// <summary>
        /// MorphSeconds plus this value gives the 6.85 s cap that AttachOmegaVariant puts on a
        /// catch-up morph age.
        /// </summary>
        internal const float OmegaEmergenceSeconds = 4f;
        internal const float CorpseSilenceSeconds = 5f;

        /// <summary>
        /// Input System action for the left button. Its performed callback only raises
        /// _pendingDialogueClick, which Update consumes.
        /// </summary>
        private InputAction _dialogueClickAction;
        /// <summary>
        /// Set by the action callback or by OnGUI, and cleared by every Update. A click that
        /// arrives while there is no local player is therefore dropped.
        /// </summary>
        private bool _pendingDialogueClick;
        /// <summary>
        /// Left button state from the previous Update, used to find a press edge by polling.
        /// </summary>
        private bool _leftMouseWasDown;
        /// <summary>
        /// Frame of the last handled click. The start value of -1 matches no frame, and the check
        /// keeps the several click sources from acting twice in one frame.
        /// </summary>
        private int _lastClickFrame = -1;
        /// <summary>
        /// Next Time.time for the 0.6 s pass of MaintainOmegaVariantNetwork.
        /// </summary>
        private float _nextBloomVisualScan;
        /// <summary>
        /// Host only: for each flower, the client that started the evil auto dialogue and when it
        /// started. IsEvilSpawnAuthorized reads both.
        /// </summary>
        private readonly Dictionary<ulong, ulong> _evilStageOwner = new Dictionary<ulong, ulong>();
        private readonly Dictionary<ulong, float> _evilStageTime = new Dictionary<ulong, float>();
        private const string BloomEvilStageMessage = "hihi.flowey.evilstage.v1";

        /// <summary>
        /// Sets the plugin up once when BepInEx loads it. Logging and Instance come first so later
        /// failures can be reported. The Harmony patch and the input action are set up outside the
        /// asset try block, so they stay active even when asset loading fails.
        /// </summary>
        void Awake()
        {
            Log = Logger;
            Instance = this;

            // Only the test key reads this; the natural scrap registration below does not.
            _enableTestF7 = Config.Bind(
                "Testing",
                "EnableF7Spawn",
                true,
                "Allow F7 test spawning at the aimed position. Set false after testing; natural scrap spawns are unchanged.");

            try
            {
                // Applies every Harmony patch class in this assembly under its own ID. A failure
                // is logged as a warning and the rest of Awake still runs.
                new HarmonyLib.Harmony("belbeza.flowey.omega.cadaver.v1").PatchAll(
                    typeof(FloweyOmegaCadaverDeathPatch).Assembly);
            }
            catch (Exception exception)
            {
                Log.LogWarning(
                    "FLOWEY Omega Harmony patch failed (death cleanup may be unsafe): " + exception);
            }

            // Created here as a standalone action and disposed in OnDestroy.
            _dialogueClickAction = new InputAction(
                "FLOWEY_Click",
                type: InputActionType.Button,
                binding: "<Mouse>/leftButton");
            _dialogueClickAction.performed += OnDialogueClick;
            _dialogueClickAction.Enable();

            // Each step below builds on the ones before it. Any exception skips everything after
            // it and leaves the item unregistered, possibly with FloweyPrefab still null, which
            // the F7 paths check for.
            try
            {
                // Assets are read from an Assets folder next to the plugin DLL (Info.Location). A
                // missing folder aborts setup, with the path in the exception.
                string dir = Path.Combine(Path.GetDirectoryName(Info.Location), "Assets");
                if (!Directory.Exists(dir)) { throw new DirectoryNotFoundException(dir); }
                AssetDir = dir;

                // Required clips load directly, so a missing or unreadable file ends
                // initialization. Omega clips go through TryLoadOmegaClip and may come back null.
                Music = FloweyAssets.LoadPcmWav(Path.Combine(dir, "YourBestFriend.wav"));
                DialogueVoice = FloweyAssets.LoadPcmWav(Path.Combine(dir, "FloweyDialogueBlip.wav"));
                EvilDialogueVoice = FloweyAssets.LoadPcmWav(Path.Combine(dir, "FloweyEvilVoice.wav"));
                EvilLaugh = FloweyAssets.LoadPcmWav(Path.Combine(dir, "FLOWEY_UserEvilLaugh.wav"));
                OmegaHitA = TryLoadOmegaClip(dir, "FLOWEY_OmegaHit_A.wav");
                OmegaHitB = TryLoadOmegaClip(dir, "FLOWEY_OmegaHit_B.wav");
                OmegaDeath = TryLoadOmegaClip(dir, "FLOWEY_OmegaDeath.wav");
                FlowerSink = TryLoadOmegaClip(dir, "FLOWEY_SinkGroan.wav");
                OmegaEmergence = TryLoadOmegaClip(dir, "FLOWEY_OmegaEmergence.wav");
                OmegaCrawl = TryLoadOmegaClip(dir, "FLOWEY_OmegaCrawl.wav");
                PickupCurseLaugh = TryLoadOmegaClip(dir, "FLOWEY_PickupCurseLaugh.wav");
                // LoadImage replaces the 2x2 size with the PNG's own dimensions and returns false
                // when the bytes are not a readable image.
                PixelGlyphAtlas = new Texture2D(2, 2, TextureFormat.RGBA32, false);
                if (!ImageConversion.LoadImage(PixelGlyphAtlas, File.ReadAllBytes(Path.Combine(dir, "FloweyPixelGlyphs.png"))))
                {
                    throw new InvalidDataException("FLOWEY pixel alphabet could not be loaded");
                }
                PixelGlyphAtlas.filterMode = FilterMode.Point;
                PixelGlyphAtlas.wrapMode = TextureWrapMode.Clamp;

                // The prefab comes from LethalLib's network prefab helper; SpawnTestFlowerOnServer
                // later expects a NetworkObject on its instances.
                FloweyPrefab = NetworkPrefabs.CreateNetworkPrefab("BelbeZa_FLOWEY_Item");
                FloweyPrefab.layer = LayerMask.NameToLayer("Props");
                // NameToLayer returns -1 for an undefined layer name, and layer 6 is used in that
                // case.
                if (FloweyPrefab.layer < 0) { FloweyPrefab.layer = 6; }
                // Unity throws when a tag that is not defined is assigned; the empty catch then
                // leaves the prefab untagged.
                try { FloweyPrefab.tag = "PhysicsProp"; } catch { }

                // The Item asset describes the scrap to the game: a value range of 100 to 375,
                // weight 1.00, one-handed and needing no battery.
                FloweyData = ScriptableObject.CreateInstance<Item>();
                FloweyData.name = "FLOWEY";
                FloweyData.itemName = "FLOWEY";
                FloweyData.itemId = 0;
                FloweyData.isScrap = true;
                FloweyData.minValue = 100;
                FloweyData.maxValue = 375;
                FloweyData.weight = 1.00f;
                FloweyData.twoHanded = false;
                FloweyData.twoHandedAnimation = false;
                FloweyData.itemSpawnsOnGround = true;
                FloweyData.canBeGrabbedBeforeGameStart = true;
                FloweyData.isConductiveMetal = false;
                FloweyData.requiresBattery = false;
                FloweyData.batteryUsage = 0f;
                // The only tooltip is for the held left click, which Update routes to
                // TryToggleMusic.
                FloweyData.toolTips = new[] { "Toggle FLOWEY music : [LMB]" };
                FloweyData.verticalOffset = 0f;
                FloweyData.rotationOffset = new Vector3(0f, 180f, -85f);
                FloweyData.positionOffset = new Vector3(0.02f, -0.04f, 0.11f);
                FloweyData.restingRotation = Vector3.zero;
                FloweyData.allowDroppingAheadOfPlayer = true;
                FloweyData.itemIcon = FloweyAssets.LoadIcon(Path.Combine(dir, "flowey_icon.png"));
                FloweyData.spawnPrefab = FloweyPrefab;

                // The FloweyItem component ties the prefab to FloweyData and later receives the
                // model, ground, bubble and text references.
                FloweyItem item = FloweyPrefab.AddComponent<FloweyItem>();
                item.itemProperties = FloweyData;
                item.insertedBattery = null;
                item.grabbable = true;
                item.grabbableToEnemies = true;
                item.isInFactory = true;

                // A solid box of 0.75 x 0.8 x 0.48 m. Its centre at 0.4 m puts the bottom face at
                // the prefab origin (0.4 - 0.8 / 2 = 0).
                BoxCollider mainCollider = FloweyPrefab.AddComponent<BoxCollider>();
                mainCollider.center = new Vector3(0f, 0.4f, 0f);
                mainCollider.size = new Vector3(0.75f, 0.8f, 0.48f);
                mainCollider.isTrigger = false;

                // A scan node child on the ScanNode layer, or layer 22 when that name is
                // undefined. It has a trigger box slightly larger than the solid collider and can
                // be read from 1 to 13 m with line of sight.
                GameObject scanNode = new GameObject("FLOWEY_ScanNode");
                scanNode.transform.SetParent(FloweyPrefab.transform, false);
                scanNode.transform.localPosition = new Vector3(0f, 0.45f, 0f);
                int scanLayer = LayerMask.NameToLayer("ScanNode");
                scanNode.layer = scanLayer >= 0 ? scanLayer : 22;
                BoxCollider scanCollider = scanNode.AddComponent<BoxCollider>();
                scanCollider.center = Vector3.zero;
                scanCollider.size = new Vector3(0.92f, 1.10f, 0.78f);
                scanCollider.isTrigger = true;
                ScanNodeProperties scanProps = scanNode.AddComponent<ScanNodeProperties>();
                scanProps.headerText = "FLOWEY";
                scanProps.subText = "Value: ";
                scanProps.nodeType = 2;
                scanProps.minRange = 1;
                scanProps.maxRange = 13;
                scanProps.requiresLineOfSight = true;
                scanProps.scrapValue = 0;
                scanProps.creatureScanID = -1;

                // A 3D looping music source at half volume: full level up to 1.5 m, fading
                // linearly to silence at 18 m. With playOnAwake off it stays silent until
                // something starts it.
                AudioSource source = FloweyPrefab.AddComponent<AudioSource>();
                source.playOnAwake = false;
                source.spatialBlend = 1f;
                source.minDistance = 1.5f;
                source.maxDistance = 18f;
                source.rolloffMode = AudioRolloffMode.Linear;
                source.loop = true;
                source.volume = 0.5f;
                source.clip = Music;

                // Both children are looked up by name in the loaded model. If either is missing,
                // setup aborts with an exception.
                GameObject model = FloweyAssets.LoadModel(Path.Combine(dir, "FLOWEY.fm1"), dir);
                model.transform.SetParent(FloweyPrefab.transform, false);
                model.name = "FLOWEY_Model";
                item.Visual = model.transform.Find("FLOWEY_Flower");
                item.GroundTemplate = model.transform.Find("FLOWEY_Ground");
                if (item.Visual == null || item.GroundTemplate == null)
                {
                    throw new InvalidDataException("FLOWEY model is missing flower or ground meshes");
                }
                // The ground mesh is scaled 1.33 x 1 x 1.38 and hidden on the prefab; FloweyItem
                // keeps it as GroundTemplate.
                item.GroundTemplate.localScale = new Vector3(1.33f, 1f, 1.38f);
                item.GroundTemplate.gameObject.SetActive(false);
                // The speech bubble model is parented to the item and hidden at the end of this
                // block. The pixel text renderer is placed inside it at a local offset, so the
                // text moves and rotates with the bubble.
                GameObject bubbleModel = FloweyAssets.LoadModel(Path.Combine(dir, "FLOWEY_SpeechBubble.fm1"), dir);
                bubbleModel.name = "FLOWEY_SpeechBubble";
                bubbleModel.transform.SetParent(FloweyPrefab.transform, false);
                item.SpeechBubble = bubbleModel.transform;

                GameObject pixelText = new GameObject("FLOWEY_PixelDialogueText");
                pixelText.transform.SetParent(bubbleModel.transform, false);
                pixelText.transform.localPosition = new Vector3(0f, 0.012f, 0.071f);
                pixelText.transform.localRotation = Quaternion.identity;
                FloweyPixelDialogue pixelDialogue = pixelText.AddComponent<FloweyPixelDialogue>();
                pixelDialogue.Initialize(PixelGlyphAtlas);
                item.PixelDialogue = pixelDialogue;
                bubbleModel.SetActive(false);

                // Registers the item through LethalLib with rarity 5 on every level type.
                Items.RegisterScrap(FloweyData, 5, LethalLib.Modules.Levels.LevelTypes.All);
                Log.LogInfo(
                    "FLOWEY v1.0.71: multiplayer dialogue rendered for every nearby local camera; " +
                    "reliable host click/state with diagnostics; battery-free unlimited music toggle. " +
                    "FLOWEY_62 combat/transform retained.");
            }
            catch (Exception exception)
            {
                // The error is only logged; the plugin stays loaded with whatever the steps above
                // had already set.
                Log.LogError("FLOWEY initialization failed: " + exception);
            }
        }

        /// <summary>
        /// Loads an optional clip. A missing file or a load exception gives null and a warning
        /// instead of stopping Awake; on success the clip length is logged to two decimals.
        /// </summary>
        private static AudioClip TryLoadOmegaClip(string dir, string name)
        {
            string path = Path.Combine(dir, name);
            if (!File.Exists(path))
            {
                Log.LogWarning("FLOWEY Omega SFX not supplied: " + name +
                               " (audio event hook is ready)");
                return null;
            }

            try
            {
                AudioClip clip = FloweyAssets.LoadPcmWav(path);
                Log.LogInfo("FLOWEY Omega SFX loaded " + name +
                            " (" + clip.length.ToString("F2") + "s)");
                return clip;
            }
            catch (Exception exception)
            {
                Log.LogWarning("FLOWEY Omega SFX invalid: " + name + " / " + exception.Message);
                return null;
            }
        }

        /// <summary>
        /// Runs from the Input System when the left button action performs; it only records the
        /// click for the next Update.
        /// </summary>
        private void OnDialogueClick(InputAction.CallbackContext context)
        {
            if (context.performed) { _pendingDialogueClick = true; }
        }

        /// <summary>
        /// A second click source alongside the Input System: left MouseDown events from IMGUI raise
        /// the same pending flag.
        /// </summary>
        private void OnGUI()
        {
            Event current = Event.current;
            if (current != null && current.type == EventType.MouseDown && current.button == 0 &&
                _lastClickFrame != Time.frameCount)
            {
                // OnGUI can run several times a frame. It only sets the same flag, so extra events
                // still count as one click, and a click Update already handled this frame is not
                // flagged again for the next one.
                _pendingDialogueClick = true;
            }
        }

        /// <summary>
        /// Unregisters all nine channels, each in its own try so one failure does not skip the
        /// rest, then disposes the click action. The Omega ID sets are cleared only when a manager
        /// was bound; the evil stage maps are always cleared.
        /// </summary>
        private void OnDestroy()
        {
            if (_netMessageManager != null && _netMessageManager.CustomMessagingManager != null)
            {
                try { _netMessageManager.CustomMessagingManager.UnregisterNamedMessageHandler(DebugSpawnMessage); } catch { }
                try { _netMessageManager.CustomMessagingManager.UnregisterNamedMessageHandler(DebugValueMessage); } catch { }
                try { _netMessageManager.CustomMessagingManager.UnregisterNamedMessageHandler(BloomEvilStageMessage); } catch { }
                try { _netMessageManager.CustomMessagingManager.UnregisterNamedMessageHandler(DialogueClickMessage); } catch { }
                try { _netMessageManager.CustomMessagingManager.UnregisterNamedMessageHandler(DialogueStateMessage); } catch { }
                try { _netMessageManager.CustomMessagingManager.UnregisterNamedMessageHandler(BloomSpawnMessage); } catch { }
                try { _netMessageManager.CustomMessagingManager.UnregisterNamedMessageHandler(OmegaVariantMessage); } catch { }
                try { _netMessageManager.CustomMessagingManager.UnregisterNamedMessageHandler(OmegaSoundMessage); } catch { }
                try { _netMessageManager.CustomMessagingManager.UnregisterNamedMessageHandler(PickupCurseMessage); } catch { }
                _netMessageManager = null;
                _omegaVariantIds.Clear();
                _omegaDeadIds.Clear();
            }
            _evilStageOwner.Clear();
            _evilStageTime.Clear();

            if (_dialogueClickAction != null)
            {
                _dialogueClickAction.performed -= OnDialogueClick;
                _dialogueClickAction.Disable();
                _dialogueClickAction.Dispose();
                _dialogueClickAction = null;
            }
        }

        /// <summary>
        /// Called every Update and by senders just before they send, so it must cost little when
        /// nothing has changed: it returns at once while the same listening manager is bound.
        /// </summary>
        private void RegisterBloomNetworkMessages()
        {
            NetworkManager manager = NetworkManager.Singleton;
            // The binding is dropped whenever networking stops. The next session therefore
            // registers again and clears state, even if it reuses the same NetworkManager object.
            if (manager == null || !manager.IsListening) { _netMessageManager = null; }
            if (manager == null || !manager.IsListening || manager.CustomMessagingManager == null || _netMessageManager == manager) { return; }
            // When switching to a different manager, the old manager's handlers are removed first,
            // each in its own try.
            if (_netMessageManager != null)
            {
                try { _netMessageManager.CustomMessagingManager.UnregisterNamedMessageHandler(DebugSpawnMessage); } catch { }
                try { _netMessageManager.CustomMessagingManager.UnregisterNamedMessageHandler(DebugValueMessage); } catch { }
                try { _netMessageManager.CustomMessagingManager.UnregisterNamedMessageHandler(BloomEvilStageMessage); } catch { }
                try { _netMessageManager.CustomMessagingManager.UnregisterNamedMessageHandler(DialogueClickMessage); } catch { }
                try { _netMessageManager.CustomMessagingManager.UnregisterNamedMessageHandler(DialogueStateMessage); } catch { }
                try { _netMessageManager.CustomMessagingManager.UnregisterNamedMessageHandler(BloomSpawnMessage); } catch { }
                try { _netMessageManager.CustomMessagingManager.UnregisterNamedMessageHandler(OmegaVariantMessage); } catch { }
                try { _netMessageManager.CustomMessagingManager.UnregisterNamedMessageHandler(OmegaSoundMessage); } catch { }
                try { _netMessageManager.CustomMessagingManager.UnregisterNamedMessageHandler(PickupCurseMessage); } catch { }
            }
            // Every per-object map is keyed by NetworkObjectId, which has no meaning in a new
            // session, so all of them are emptied before binding.
            _omegaVariantIds.Clear();
            _omegaDeadIds.Clear();
            _omegaFlowerSourceIds.Clear();
            _omegaMorphAge.Clear();
            _omegaMorphAgeReceivedAt.Clear();
            _waitingScrapValues.Clear();
            _debugScrapValues.Clear();
            _debugSpawnCooldown.Clear();
            _evilStageOwner.Clear();
            _evilStageTime.Clear();
            manager.CustomMessagingManager.RegisterNamedMessageHandler(
                BloomEvilStageMessage, OnBloomEvilStage);
            manager.CustomMessagingManager.RegisterNamedMessageHandler(
                DialogueClickMessage, OnDialogueClickRequest);
            manager.CustomMessagingManager.RegisterNamedMessageHandler(
                DialogueStateMessage, OnDialogueStateMessage);
            manager.CustomMessagingManager.RegisterNamedMessageHandler(
                BloomSpawnMessage, OnBloomSpawnRequest);
            manager.CustomMessagingManager.RegisterNamedMessageHandler(
                DebugSpawnMessage, OnDebugSpawnRequest);
            manager.CustomMessagingManager.RegisterNamedMessageHandler(DebugValueMessage, OnDebugValueMessage);
            manager.CustomMessagingManager.RegisterNamedMessageHandler(OmegaVariantMessage, OnOmegaVariantMessage);
            manager.CustomMessagingManager.RegisterNamedMessageHandler(OmegaSoundMessage, OnOmegaSoundMessage);
            manager.CustomMessagingManager.RegisterNamedMessageHandler(PickupCurseMessage, OnPickupCurseMessage);
            // The manager is recorded only after all handlers are registered, so a throw during
            // registration leaves it unbound and the next call tries again.
            _netMessageManager = manager;
            _nextOmegaBroadcast = 0f;
            Log.LogInfo("FLOWEY Omega: variant network handlers registered");
        }

        /// <summary>
        /// Client side of SendOmegaVariantMarker, accepted only from the host. Fields are read in
        /// the order written: object ID, source flower ID, dead flag and morph age, 21 bytes in
        /// all.
        /// </summary>
        private void OnOmegaVariantMessage(ulong senderId, FastBufferReader reader)
        {
            NetworkManager manager = NetworkManager.Singleton;
            if (manager == null || !manager.IsListening || senderId != NetworkManager.ServerClientId) { return; }
            try
            {
                reader.ReadValueSafe(out ulong id);
                reader.ReadValueSafe(out ulong sourceFlowerId);
                reader.ReadValueSafe(out byte isDead);
                reader.ReadValueSafe(out float morphAge);
                // A negative age is stored as 0. The receive time lets AttachOmegaVariant add the
                // seconds that pass before the object exists on this client.
                _omegaMorphAge[id] = Mathf.Max(0f, morphAge);
                _omegaMorphAgeReceivedAt[id] = Time.time;
                _omegaVariantIds.Add(id);
                if (isDead != 0) { _omegaDeadIds.Add(id); }
                // ulong.MaxValue means the host had no source flower; any source stored earlier is
                // then kept.
                if (sourceFlowerId != ulong.MaxValue)
                {
                    _omegaFlowerSourceIds[id] = sourceFlowerId;
                }
                // If the object has not spawned on this client yet, this call does nothing and
                // MaintainOmegaVariantNetwork retries every 0.6 s.
                AttachOmegaVariant(id);
            }
            catch (Exception exception)
            {
                Log.LogWarning("FLOWEY Omega marker read error: " + exception.Message);
            }
        }

        /// <summary>
        /// Client side of BroadcastOmegaSound, accepted only from the host. Kind 3 is the one kind
        /// that also marks the object dead here, before the sound is played.
        /// </summary>
        private void OnOmegaSoundMessage(ulong senderId, FastBufferReader reader)
        {
            NetworkManager manager = NetworkManager.Singleton;
            if (manager == null || !manager.IsListening || senderId != NetworkManager.ServerClientId) { return; }
            try
            {
                reader.ReadValueSafe(out ulong id);
                reader.ReadValueSafe(out byte kind);
                if (kind == 3)
                {
                    _omegaDeadIds.Add(id);
                }
                PlayOmegaSoundOnThisClient(id, kind);
            }
            catch (Exception exception)
            {
                Log.LogWarning("FLOWEY Omega SFX packet: " + exception.Message);
            }
        }

        /// <summary>
        /// Plays the laugh for the local player at once, then spreads it. The host sends it
        /// straight to the other clients. A client asks the host, which plays it itself and
        /// forwards it to everyone except the asker and itself, so each peer hears it once.
        /// </summary>
        internal static void PlayNegativePickupLaugh(FloweyItem flower)
        {
            if (flower == null) { return; }
            flower.PlayPickupCurseSoundLocal();
            NetworkManager manager = NetworkManager.Singleton;
            // When offline, or for a flower that is not spawned, the local sound is all that
            // happens.
            if (Instance == null || manager == null || !manager.IsListening ||
                manager.CustomMessagingManager == null ||
                flower.NetworkObject == null || !flower.NetworkObject.IsSpawned) { return; }
            try
            {
                // Binds the handlers now in case this runs before this frame's Update has done so.
                Instance.RegisterBloomNetworkMessages();
                ulong id = flower.NetworkObject.NetworkObjectId;
                if (manager.IsServer)
                {
                    Instance.BroadcastPickupCurse(id, manager.LocalClientId);
                }
                else
                {
                    // An 8-byte payload holding only the flower's NetworkObjectId.
                    using (FastBufferWriter writer = new FastBufferWriter(
                        8, Unity.Collections.Allocator.Temp))
                    {
                        writer.WriteValueSafe(in id);
                        manager.CustomMessagingManager.SendNamedMessage(
                            PickupCurseMessage, NetworkManager.ServerClientId, writer,
                            NetworkDelivery.ReliableSequenced);
                    }
                }
            }
            catch (Exception exception)
            {
                Log.LogWarning("FLOWEY pickup sound network send failed: " + exception.Message);
            }
        }

        /// <summary>
        /// Runs on both roles. The host validates and relays requests from clients; a client plays
        /// what the host sends and ignores every other sender.
        /// </summary>
        private void OnPickupCurseMessage(ulong senderId, FastBufferReader reader)
        {
            NetworkManager manager = NetworkManager.Singleton;
            if (manager == null || !manager.IsListening) { return; }
            try
            {
                reader.ReadValueSafe(out ulong id);
                if (manager.IsServer)
                {
                    // Clients may not choose an arbitrary networked object to
                    // announce. The host validates this scrap flower, plays it
                    // immediately and rebroadcasts the captured ID.
                    if (senderId == NetworkManager.ServerClientId ||
                        !IsLiveFlower(id)) { return; }
                    PlayPickupCurseOnClient(id);
                    BroadcastPickupCurse(id, senderId);
                }
                else if (senderId == NetworkManager.ServerClientId)
                {
                    PlayPickupCurseOnClient(id);
                }
            }
            catch (Exception exception)
            {
                Log.LogWarning("FLOWEY pickup sound packet failed: " + exception.Message);
            }
        }

        /// <summary>
        /// True only for a currently spawned object with FloweyItem on its root. Unknown or
        /// despawned IDs, and other objects, give false.
        /// </summary>
        private static bool IsLiveFlower(ulong id)
        {
            NetworkManager manager = NetworkManager.Singleton;
            if (manager == null || manager.SpawnManager == null) { return false; }
            return manager.SpawnManager.SpawnedObjects.TryGetValue(id, out NetworkObject networkObject) &&
                   networkObject != null && networkObject.GetComponent<FloweyItem>() != null;
        }

        /// <summary>
        /// Plays the laugh on the flower with this ID if it is spawned on this peer; unknown IDs
        /// are ignored.
        /// </summary>
        private static void PlayPickupCurseOnClient(ulong id)
        {
            NetworkManager manager = NetworkManager.Singleton;
            if (manager == null || manager.SpawnManager == null) { return; }
            if (!manager.SpawnManager.SpawnedObjects.TryGetValue(
                    id, out NetworkObject networkObject) || networkObject == null) { return; }
            FloweyItem flower = networkObject.GetComponent<FloweyItem>();
            if (flower != null) { flower.PlayPickupCurseSoundLocal(); }
        }

        /// <summary>
        /// Host only. It skips the picker, who already heard the laugh locally, and the host
        /// itself, which plays it on its own path. Each send uses a fresh writer and its own try.
        /// </summary>
        private void BroadcastPickupCurse(ulong id, ulong originalPicker)
        {
            NetworkManager manager = NetworkManager.Singleton;
            if (manager == null || !manager.IsServer || manager.CustomMessagingManager == null) { return; }
            foreach (ulong clientId in manager.ConnectedClientsIds)
            {
                if (clientId == originalPicker || clientId == manager.LocalClientId) { continue; }
                try
                {
                    using (FastBufferWriter writer = new FastBufferWriter(
                        8, Unity.Collections.Allocator.Temp))
                    {
                        writer.WriteValueSafe(in id);
                        manager.CustomMessagingManager.SendNamedMessage(
                            PickupCurseMessage, clientId, writer,
                            NetworkDelivery.ReliableSequenced);
                    }
                }
                catch (Exception exception)
                {
                    Log.LogWarning("FLOWEY pickup sound broadcast failed: " + exception.Message);
                }
            }
        }

        /// <summary>
        /// Looks the object up on this peer and passes the kind to its FloweyOmegaCadaverVariant,
        /// searching children including inactive ones. If no variant is found, no sound plays.
        /// </summary>
        private void PlayOmegaSoundOnThisClient(ulong objectId, byte kind)
        {
            NetworkManager manager = NetworkManager.Singleton;
            if (manager == null || manager.SpawnManager == null) { return; }
            if (!manager.SpawnManager.SpawnedObjects.TryGetValue(objectId, out NetworkObject networkObject) ||
                networkObject == null) { return; }
            FloweyOmegaCadaverVariant cadaver =
                networkObject.GetComponentInChildren<FloweyOmegaCadaverVariant>(true);
            if (cadaver != null) { cadaver.PlayOmegaSound(kind); }
        }

        /// <summary>
        /// Host entry point for Omega sounds. It records kind 3 as dead, plays the sound on the
        /// host, then sends the ID and kind (9 bytes) to each other client. On a client, or without
        /// Instance, it does nothing.
        /// </summary>
        internal static void BroadcastOmegaSound(ulong objectId, byte kind)
        {
            if (Instance == null) { return; }
            NetworkManager manager = NetworkManager.Singleton;
            if (manager == null || !manager.IsServer || manager.CustomMessagingManager == null) { return; }
            if (kind == 3) { Instance._omegaDeadIds.Add(objectId); }
            Instance.PlayOmegaSoundOnThisClient(objectId, kind);
            foreach (ulong clientId in manager.ConnectedClientsIds)
            {
                if (clientId == manager.LocalClientId) { continue; }
                try
                {
                    using (FastBufferWriter writer = new FastBufferWriter(
                        9, Unity.Collections.Allocator.Temp))
                    {
                        writer.WriteValueSafe(in objectId);
                        writer.WriteValueSafe(in kind);
                        manager.CustomMessagingManager.SendNamedMessage(
                            OmegaSoundMessage, clientId, writer,
                            NetworkDelivery.ReliableSequenced);
                    }
                }
                catch (Exception exception)
                {
                    Log.LogWarning("FLOWEY Omega SFX broadcast: " + exception.Message);
                }
            }
        }

        /// <summary>
        /// Host only. It flags a spawned object as an Omega created from the given flower, attaches
        /// the variant on the host and sends the first marker. Later markers come from the 4 s
        /// broadcast.
        /// </summary>
        internal static void MarkOmegaVariant(NetworkObject networkObject, ulong flowerId)
        {
            if (Instance == null || networkObject == null || !networkObject.IsSpawned) { return; }
            NetworkManager manager = NetworkManager.Singleton;
            if (manager == null || !manager.IsServer) { return; }
            Instance._omegaVariantIds.Add(networkObject.NetworkObjectId);
            Instance._omegaFlowerSourceIds[networkObject.NetworkObjectId] = flowerId;
            Instance.AttachOmegaVariant(networkObject.NetworkObjectId);
            Instance.SendOmegaVariantMarker(networkObject.NetworkObjectId);
        }

        /// <summary>
        /// Sends the host's view of one Omega to every other client: the ID, the source flower
        /// (ulong.MaxValue when unknown), the dead flag and the variant's current MorphElapsed. The
        /// age is 0 if the object or the component is gone.
        /// </summary>
        private void SendOmegaVariantMarker(ulong objectId)
        {
            NetworkManager manager = NetworkManager.Singleton;
            if (manager == null || !manager.IsListening || !manager.IsServer ||
                manager.CustomMessagingManager == null) { return; }
            if (!_omegaFlowerSourceIds.TryGetValue(objectId, out ulong sourceFlowerId))
            {
                sourceFlowerId = ulong.MaxValue;
            }
            float morphAge = 0f;
            if (manager.SpawnManager != null &&
                manager.SpawnManager.SpawnedObjects.TryGetValue(objectId, out NetworkObject networkObject) &&
                networkObject != null)
            {
                FloweyOmegaCadaverVariant cadaver =
                    networkObject.GetComponentInChildren<FloweyOmegaCadaverVariant>(true);
                if (cadaver != null) { morphAge = cadaver.MorphElapsed; }
            }
            foreach (ulong clientId in manager.ConnectedClientsIds)
            {
                if (clientId == manager.LocalClientId) { continue; }
                try
                {
                    // A 32-byte buffer for a 21-byte payload (8 + 8 + 1 + 4).
                    using (FastBufferWriter writer = new FastBufferWriter(32,
                        Unity.Collections.Allocator.Temp))
                    {
                        writer.WriteValueSafe(in objectId);
                        writer.WriteValueSafe(in sourceFlowerId);
                        byte isDead = (byte)(_omegaDeadIds.Contains(objectId) ? 1 : 0);
                        writer.WriteValueSafe(in isDead);
                        writer.WriteValueSafe(in morphAge);
                        manager.CustomMessagingManager.SendNamedMessage(
                            OmegaVariantMessage, clientId, writer,
                            NetworkDelivery.ReliableSequenced);
                    }
                }
                catch (Exception exception)
                {
                    Log.LogWarning(
                        "FLOWEY Omega marker to client " + clientId + ": " + exception.Message);
                }
            }
        }

        /// <summary>
        /// Makes sure the object's CadaverBloomAI child has a FloweyOmegaCadaverVariant and brings
        /// it to the known state. It runs on each marker and on every maintenance pass, so
        /// Initialize and the state calls run repeatedly on the same component.
        /// </summary>
        private void AttachOmegaVariant(ulong objectId)
        {
            NetworkManager manager = NetworkManager.Singleton;
            if (manager == null || manager.SpawnManager == null) { return; }
            if (!manager.SpawnManager.SpawnedObjects.TryGetValue(objectId, out NetworkObject networkObject)
                || networkObject == null) { return; }
            // Objects with no CadaverBloomAI anywhere below them are left alone.
            CadaverBloomAI bloom = networkObject.GetComponentInChildren<CadaverBloomAI>(true);
            if (bloom == null) { return; }
            FloweyOmegaCadaverVariant variant = bloom.GetComponent<FloweyOmegaCadaverVariant>();
            if (variant == null) { variant = bloom.gameObject.AddComponent<FloweyOmegaCadaverVariant>(); }
            variant.Initialize(bloom, objectId);
            // A dead Omega is restored as a corpse unless its death sequence is already running
            // here. A living one with a known source flower resumes its metamorphosis.
            if (_omegaDeadIds.Contains(objectId))
            {
                if (!variant.DeathSequenceStarted) { variant.RestoreCorpseFromNetwork(); }
            }
            else if (_omegaFlowerSourceIds.TryGetValue(objectId, out ulong sourceFlowerId))
            {
                // Catch-up age is the stored age plus the seconds since it arrived, capped at
                // 6.85. For example, age 1.2 received 2.5 s ago gives 3.7, and age 5 received 3 s
                // ago gives 8, which is capped to 6.85. With no received entry, as on the host,
                // which never fills these maps, the age is 0.
                float morphAge = 0f;
                float receivedAt = Time.time;
                _omegaMorphAge.TryGetValue(objectId, out morphAge);
                if (!_omegaMorphAgeReceivedAt.TryGetValue(objectId, out receivedAt))
                {
                    receivedAt = Time.time;
                }
                variant.BeginMetamorphosis(sourceFlowerId,
                    Mathf.Min(6.85f, morphAge + Mathf.Max(0f, Time.time - receivedAt)));
            }
        }

        /// <summary>
        /// Every 0.6 s on any listening peer, it attaches the variant again to each known Omega
        /// spawned here. This also picks up objects that spawned after their marker arrived.
        /// </summary>
        private void MaintainOmegaVariantNetwork()
        {
            NetworkManager manager = NetworkManager.Singleton;
            if (manager == null || !manager.IsListening || manager.SpawnManager == null) { return; }
            if (Time.time < _nextBloomVisualScan) { return; }
            _nextBloomVisualScan = Time.time + 0.6f;

            List<ulong> stale = new List<ulong>();
            foreach (ulong id in _omegaVariantIds)
            {
                if (!manager.SpawnManager.SpawnedObjects.TryGetValue(id, out NetworkObject networkObject) ||
                    networkObject == null)
                {
                    // Only the host forgets missing IDs, because on a client the object may simply
                    // not have spawned yet.
                    if (manager.IsServer) { stale.Add(id); }
                    continue;
                }
                AttachOmegaVariant(id);
            }
            // Removal happens after the loop because a HashSet cannot change while it is being
            // enumerated.
            foreach (ulong id in stale)
            {
                _omegaVariantIds.Remove(id);
                _omegaFlowerSourceIds.Remove(id);
                _omegaDeadIds.Remove(id);
                _omegaMorphAge.Remove(id);
                _omegaMorphAgeReceivedAt.Remove(id);
            }

            // The host resends every marker every 4 s, with the current morph age, so clients that
            // joined late or missed a marker catch up.
            if (manager.IsServer && Time.time >= _nextOmegaBroadcast)
            {
                _nextOmegaBroadcast = Time.time + 4f;
                foreach (ulong id in _omegaVariantIds) { SendOmegaVariantMarker(id); }
            }
        }

        /// <summary>
        /// Host side of RequestDialogueClick. The sender is matched by actualClientId to a
        /// controlled, living player; the first match gets ServerAdvanceDialogue and the loop ends.
        /// An unknown flower or no matching player drops the click without a log.
        /// </summary>
        private void OnDialogueClickRequest(ulong senderId, FastBufferReader reader)
        {
            NetworkManager manager = NetworkManager.Singleton;
            if (manager == null || !manager.IsServer) { return; }
            try
            {
                reader.ReadValueSafe(out ulong flowerId);
                FloweyItem flower = FloweyItem.FindFlowerByNetworkId(flowerId);
                if (flower == null) { return; }
                StartOfRound round = StartOfRound.Instance;
                if (round == null || round.allPlayerScripts == null) { return; }
                foreach (PlayerControllerB player in round.allPlayerScripts)
                {
                    if (player == null || player.actualClientId != senderId ||
                        !player.isPlayerControlled || player.isPlayerDead) { continue; }
                    if (!flower.ServerAdvanceDialogue(player))
                    {
                        Log.LogInfo("FLOWEY dialogue: host rejected click from " +
                                    senderId + " (out of range, held or in transformation)");
                    }
                    return;
                }
            }
            catch (Exception exception)
            {
                Log.LogWarning("FLOWEY synchronized dialogue click: " + exception.Message);
            }
        }

        /// <summary>
        /// Client side of BroadcastDialogue, accepted only from the host and never run on the host.
        /// Fields are read in the order written: flower ID, sequence, line, glyph count, flags and
        /// threat, 25 bytes in all.
        /// </summary>
        private void OnDialogueStateMessage(ulong senderId, FastBufferReader reader)
        {
            NetworkManager manager = NetworkManager.Singleton;
            if (manager == null || !manager.IsListening || manager.IsServer ||
                senderId != NetworkManager.ServerClientId) { return; }
            try
            {
                reader.ReadValueSafe(out ulong flowerId);
                reader.ReadValueSafe(out uint sequence);
                reader.ReadValueSafe(out int line);
                reader.ReadValueSafe(out int glyphs);
                reader.ReadValueSafe(out byte flags);
                reader.ReadValueSafe(out float threat);
                FloweyItem flower = FloweyItem.FindFlowerByNetworkId(flowerId);
                if (flower != null) { flower.ApplyHostDialogueSnapshot(sequence, line, glyphs, flags, threat); }
            }
            catch (Exception exception)
            {
                Log.LogWarning("FLOWEY synchronized dialogue state: " + exception.Message);
            }
        }

        /// <summary>
        /// True when this peer decides dialogue: when offline (no manager, or not listening) or
        /// when hosting.
        /// </summary>
        internal static bool IsDialogueAuthority
        {
            get
            {
                NetworkManager manager = NetworkManager.Singleton;
                return manager == null || !manager.IsListening || manager.IsServer;
            }
        }

        /// <summary>
        /// Client only: forwards a click on a spawned flower to the host. It returns false when
        /// offline, when hosting, or on a send error. True only means the message was sent, since
        /// the host may still reject it.
        /// </summary>
        internal static bool RequestDialogueClick(FloweyItem flower)
        {
            NetworkManager manager = NetworkManager.Singleton;
            if (flower == null || flower.NetworkObject == null ||
                !flower.NetworkObject.IsSpawned ||
                manager == null || !manager.IsListening || manager.IsServer ||
                manager.CustomMessagingManager == null) { return false; }
            try
            {
                Instance.RegisterBloomNetworkMessages();
                using (FastBufferWriter writer = new FastBufferWriter(
                    8, Unity.Collections.Allocator.Temp))
                {
                    ulong id = flower.NetworkObject.NetworkObjectId;
                    writer.WriteValueSafe(in id);
                    manager.CustomMessagingManager.SendNamedMessage(
                        DialogueClickMessage, NetworkManager.ServerClientId, writer,
                        NetworkDelivery.ReliableSequenced);
                }
                return true;
            }
            catch (Exception exception)
            {
                Log.LogWarning("FLOWEY dialogue click network send: " + exception.Message);
                return false;
            }
        }

        /// <summary>
        /// Host only: sends one dialogue snapshot to each other client, using a 48-byte buffer for
        /// the 25-byte payload.
        /// </summary>
        internal static void BroadcastDialogue(FloweyItem flower, uint sequence,
            int line, int glyphs, byte flags, float threat)
        {
            NetworkManager manager = NetworkManager.Singleton;
            if (flower == null || flower.NetworkObject == null ||
                !flower.NetworkObject.IsSpawned ||
                manager == null || !manager.IsServer || !manager.IsListening ||
                manager.CustomMessagingManager == null) { return; }
            foreach (ulong clientId in manager.ConnectedClientsIds)
            {
                if (clientId == manager.LocalClientId) { continue; }
                try
                {
                    using (FastBufferWriter writer = new FastBufferWriter(
                        48, Unity.Collections.Allocator.Temp))
                    {
                        ulong id = flower.NetworkObject.NetworkObjectId;
                        writer.WriteValueSafe(in id);
                        writer.WriteValueSafe(in sequence);
                        writer.WriteValueSafe(in line);
                        writer.WriteValueSafe(in glyphs);
                        writer.WriteValueSafe(in flags);
                        writer.WriteValueSafe(in threat);
                        manager.CustomMessagingManager.SendNamedMessage(
                            DialogueStateMessage, clientId, writer,
                            NetworkDelivery.ReliableSequenced);
                    }
                }
                catch (Exception exception)
                {
                    Log.LogWarning("FLOWEY dialogue send: " + exception.Message);
                }
            }
        }

        /// <summary>
        /// Host side of the evil stage signal from a client. The owner recorded is the message's
        /// sender ID, not a value from the payload.
        /// </summary>
        private void OnBloomEvilStage(ulong senderId, FastBufferReader reader)
        {
            if (NetworkManager.Singleton == null || !NetworkManager.Singleton.IsServer) { return; }
            try
            {
                reader.ReadValueSafe(out ulong flowerId);
                RegisterEvilStart(senderId, flowerId);
            }
            catch (Exception exception)
            {
                Log.LogWarning("FLOWEY evil stage request: " + exception.Message);
            }
        }

        /// <summary>
        /// Records the sender as owner, with the current time, only when
        /// FloweyItem.IsNearLivingPlayerAndFlower passes with a 7 m limit. A later passing call for
        /// the same flower replaces the owner and time, which restarts the window.
        /// </summary>
        private void RegisterEvilStart(ulong senderId, ulong flowerId)
        {
            if (FloweyItem.IsNearLivingPlayerAndFlower(senderId, flowerId, 7f))
            {
                _evilStageOwner[flowerId] = senderId;
                _evilStageTime[flowerId] = Time.time;
                Log.LogInfo("FLOWEY evil auto dialogue authorized on host for flower " + flowerId);
            }
        }

        /// <summary>
        /// Reports that the evil auto dialogue has started on this flower. The host records it for
        /// flower.DialogueControllerId; a client sends the flower ID, and the host records it for
        /// that client.
        /// </summary>
        internal static void NotifyEvilAutoStarted(FloweyItem flower)
        {
            if (flower == null || flower.NetworkObject == null) { return; }
            NetworkManager manager = NetworkManager.Singleton;
            if (manager == null || !manager.IsListening || Instance == null) { return; }
            ulong flowerId = flower.NetworkObject.NetworkObjectId;
            if (manager.IsServer)
            {
                Instance.RegisterEvilStart(flower.DialogueControllerId, flowerId);
                return;
            }
            try
            {
                if (manager.CustomMessagingManager == null) { return; }
                using (FastBufferWriter writer = new FastBufferWriter(
                    8, Unity.Collections.Allocator.Temp))
                {
                    writer.WriteValueSafe(in flowerId);
                    manager.CustomMessagingManager.SendNamedMessage(
                        BloomEvilStageMessage, NetworkManager.ServerClientId, writer,
                        NetworkDelivery.ReliableSequenced);
                }
            }
            catch (Exception exception)
            {
                Log.LogWarning("FLOWEY evil-stage signal failed: " + exception.Message);
            }
        }

        /// <summary>
        /// Authorizes only the owner, from 5 s after the start up to, but not including, 1800 s.
        /// For example, a start at Time.time 100 is refused before 105 and allowed from 105 until
        /// just under 1900.
        /// </summary>
        internal static bool IsEvilSpawnAuthorized(ulong senderId, ulong flowerId)
        {
            if (Instance == null) { return false; }
            return Instance._evilStageOwner.TryGetValue(flowerId, out ulong owner) &&
                   Instance._evilStageTime.TryGetValue(flowerId, out float started) &&
                   senderId == owner && Time.time - started >= 5f && Time.time - started < 1800f;
        }

        /// <summary>
        /// Host side of RequestBloomOnServer from a client; FloweyItem.TryServerBloomFromRequest
        /// makes the decision.
        /// </summary>
        private void OnBloomSpawnRequest(ulong senderId, FastBufferReader reader)
        {
            if (NetworkManager.Singleton == null ||
                !NetworkManager.Singleton.IsServer) { return; }
            try
            {
                reader.ReadValueSafe(out ulong flowerId);
                FloweyItem.TryServerBloomFromRequest(senderId, flowerId);
            }
            catch (Exception exception)
            {
                Log.LogWarning("FLOWEY Bloom request rejected: " + exception.Message);
            }
        }

        /// <summary>
        /// On the host, it spawns only if the recorded owner is inside its authorization window,
        /// passing the owner's controlled, living player, or null if none is found. On a client, it
        /// sends the flower ID and returns true once the message is sent, not once the bloom
        /// spawns.
        /// </summary>
        internal static bool RequestBloomOnServer(FloweyItem flower)
        {
            NetworkManager manager = NetworkManager.Singleton;
            if (manager == null || !manager.IsListening ||
                flower == null || flower.NetworkObject == null) { return false; }
            if (manager.IsServer)
            {
                ulong flowerId = flower.NetworkObject.NetworkObjectId;
                if (!Instance._evilStageOwner.TryGetValue(flowerId, out ulong evilStageOwner) ||
                    !IsEvilSpawnAuthorized(evilStageOwner, flowerId)) { return false; }
                PlayerControllerB requester = null;
                if (StartOfRound.Instance != null && StartOfRound.Instance.allPlayerScripts != null)
                {
                    foreach (PlayerControllerB player in StartOfRound.Instance.allPlayerScripts)
                    {
                        if (player != null && player.actualClientId == evilStageOwner &&
                            player.isPlayerControlled && !player.isPlayerDead)
                        {
                            requester = player;
                            break;
                        }
                    }
                }
                return flower.TrySpawnCadaverBloom(requester);
            }
            try
            {
                if (manager.CustomMessagingManager == null) { return false; }
                using (FastBufferWriter writer = new FastBufferWriter(
                    8, Unity.Collections.Allocator.Temp))
                {
                    ulong id = flower.NetworkObject.NetworkObjectId;
                    writer.WriteValueSafe(in id);
                    manager.CustomMessagingManager.SendNamedMessage(
                        BloomSpawnMessage, NetworkManager.ServerClientId, writer,
                        NetworkDelivery.ReliableSequenced);
                }
                return true;
            }
            catch (Exception exception)
            {
                Log.LogWarning("FLOWEY Bloom network request failed: " + exception.Message);
                return false;
            }
        }

        /// <summary>
        /// Handles the F7 test spawn. The 0.75 s debounce is armed as soon as a press passes the
        /// config check, before the player and network checks, so a refused press still has to wait
        /// it out.
        /// </summary>
        private void TryHandleF7TestSpawn(PlayerControllerB player)
        {
            Keyboard keyboard = Keyboard.current;
            if (_enableTestF7 == null || !_enableTestF7.Value || keyboard == null ||
                !keyboard.f7Key.wasPressedThisFrame || Time.time < _nextLocalTestKey) { return; }
            _nextLocalTestKey = Time.time + 0.75f;

            NetworkManager net = NetworkManager.Singleton;
            if (player == null || player.isPlayerDead || net == null || !net.IsListening ||
                StartOfRound.Instance == null || FloweyPrefab == null) { return; }

            // The host spawns at once and shows the result as a HUD tip. A client sends the three
            // coordinates (12 bytes), and the host applies its own checks.
            Vector3 requested = ChooseTestSpawnPosition(player);
            if (net.IsServer)
            {
                ShowDebugTip(SpawnTestFlowerOnServer(net.LocalClientId, requested)
                    ? "F7: 플라위가 조준 위치에 생성되었습니다."
                    : "F7: 플라위 생성에 실패했습니다. CMD 로그를 확인하세요.");
                return;
            }

            if (net.CustomMessagingManager == null) { return; }
            try
            {
                using (FastBufferWriter writer = new FastBufferWriter(12, Unity.Collections.Allocator.Temp))
                {
                    writer.WriteValueSafe(requested.x);
                    writer.WriteValueSafe(requested.y);
                    writer.WriteValueSafe(requested.z);
                    net.CustomMessagingManager.SendNamedMessage(
                        DebugSpawnMessage, NetworkManager.ServerClientId, writer,
                        NetworkDelivery.ReliableSequenced);
                }
                ShowDebugTip("F7: 호스트에게 플라위 소환 요청을 보냈습니다.");
            }
            catch (Exception exception)
            {
                Log.LogWarning("FLOWEY F7 request failed: " + exception.Message);
            }
        }

        /// <summary>
        /// Picks a spot along the camera's aim for F7, falling back to the player's transform when
        /// there is no gameplay camera.
        /// </summary>
        private static Vector3 ChooseTestSpawnPosition(PlayerControllerB player)
        {
            Transform orientation = player.gameplayCamera != null
                ? player.gameplayCamera.transform : player.transform;
            // Default directly 4 metres along the current crosshair, then refine
            // when an object or the facility floor is under that point.
            Vector3 result = orientation.position + orientation.forward * 4f;
            try
            {
                // RaycastAll does not order its hits, so they are sorted by distance. Hits closer
                // than 0.45 m and any collider under a player are skipped, which excludes the
                // player's own body. The first remaining hit moves the spot 0.27 m off the surface
                // along its normal.
                RaycastHit[] targets = Physics.RaycastAll(orientation.position,
                    orientation.forward, 120f, ~0, QueryTriggerInteraction.Ignore);
                Array.Sort(targets, (a, b) => a.distance.CompareTo(b.distance));
                foreach (RaycastHit hit in targets)
                {
                    if (hit.collider == null || hit.distance < 0.45f ||
                        hit.collider.GetComponentInParent<PlayerControllerB>() != null) { continue; }
                    result = hit.point + (hit.normal * 0.27f);
                    break;
                }

                // Floor pass: casts 8 m down from 1.5 m above the spot, covering 1.5 m above to
                // 6.5 m below. The nearest surface with normal.y of at least 0.55 (a slope of
                // about 57 degrees or less) puts the spot 0.07 m above it; if none is found, the
                // aim point stays.
                RaycastHit[] floors = Physics.RaycastAll(result + Vector3.up * 1.5f,
                    Vector3.down, 8f, ~0, QueryTriggerInteraction.Ignore);
                Array.Sort(floors, (a, b) => a.distance.CompareTo(b.distance));
                foreach (RaycastHit hit in floors)
                {
                    if (hit.collider == null || hit.normal.y < 0.55f ||
                        hit.collider.GetComponentInParent<PlayerControllerB>() != null) { continue; }
                    result = hit.point + (Vector3.up * 0.07f);
                    break;
                }
            }
            catch (Exception exception)
            {
                // A ray failure keeps the best position found so far.
                Log.LogWarning("FLOWEY F7 ground ray failed: " + exception.Message);
            }
            return result;
        }

        /// <summary>
        /// Shows a HUD tip when the HUD exists; any error is swallowed so a test message cannot
        /// break input handling.
        /// </summary>
        private static void ShowDebugTip(string text)
        {
            try
            {
                if (HUDManager.Instance != null)
                {
                    HUDManager.Instance.DisplayTip("FLOWEY TEST", text, false, false, "LC_Tip1");
                }
            }
            catch { }
        }

        /// <summary>
        /// Host side of the F7 request. The host's own config must also allow F7, the sender must
        /// be a living player, and the coordinates must be finite.
        /// </summary>
        private void OnDebugSpawnRequest(ulong senderId, FastBufferReader reader)
        {
            NetworkManager net = NetworkManager.Singleton;
            if (net == null || !net.IsServer || _enableTestF7 == null || !_enableTestF7.Value) { return; }
            try
            {
                // Read in the order written: x, y, z.
                reader.ReadValueSafe(out float x);
                reader.ReadValueSafe(out float y);
                reader.ReadValueSafe(out float z);
                Vector3 requested = new Vector3(x, y, z);

                PlayerControllerB sender = null;
                StartOfRound round = StartOfRound.Instance;
                if (round == null || round.allPlayerScripts == null) { return; }
                foreach (PlayerControllerB candidate in round.allPlayerScripts)
                {
                    if (candidate != null && candidate.actualClientId == senderId && !candidate.isPlayerDead)
                    {
                        sender = candidate;
                        break;
                    }
                }

                // Keep F7 limited to positions near the requesting player.
                if (sender == null || !IsFinite(requested.x) || !IsFinite(requested.y) ||
                    !IsFinite(requested.z) || Vector3.Distance(sender.transform.position, requested) > 125f)
                {
                    Log.LogWarning("FLOWEY F7: rejected out-of-range/unknown client " + senderId);
                    return;
                }

                SpawnTestFlowerOnServer(senderId, requested);
            }
            catch (Exception exception)
            {
                Log.LogWarning("FLOWEY F7 packet rejected: " + exception.Message);
            }
        }

        /// <summary>
        /// Needed because Vector3.Distance with a NaN coordinate gives NaN, and NaN &gt; 125 is
        /// false, so NaN would otherwise pass the range test.
        /// </summary>
        private static bool IsFinite(float value)
        {
            return !float.IsNaN(value) && !float.IsInfinity(value);
        }

        /// <summary>
        /// Spawns one test FLOWEY on the host. The per-sender 0.75 s cooldown is set before the
        /// attempt, so a failed spawn also counts.
        /// </summary>
        private bool SpawnTestFlowerOnServer(ulong senderId, Vector3 pos)
        {
            NetworkManager net = NetworkManager.Singleton;
            if (net == null || !net.IsServer || !net.IsListening || FloweyPrefab == null ||
                StartOfRound.Instance == null) { return false; }

            if (_debugSpawnCooldown.TryGetValue(senderId, out float next) && Time.time < next) { return false; }
            _debugSpawnCooldown[senderId] = Time.time + 0.75f;

            GameObject go = null;
            try
            {
                go = UnityEngine.Object.Instantiate(FloweyPrefab, pos, Quaternion.identity);
                go.name = "FLOWEY_F7_TestScrap";
                go.SetActive(true);
                FloweyItem item = go.GetComponent<FloweyItem>();
                NetworkObject networkObject = go.GetComponent<NetworkObject>();
                if (item == null || networkObject == null)
                {
                    throw new InvalidOperationException("FLOWEY prefab missing GrabbableObject / NetworkObject");
                }

                // Random.Range with ints excludes the upper bound, so values run from 40 to 149.
                // The value is set and the object spawned; then the value is recorded and sent to
                // clients, who apply it once the object appears.
                int value = UnityEngine.Random.Range(40, 150);
                item.SetScrapValue(value);
                networkObject.Spawn(false);
                _debugScrapValues[networkObject.NetworkObjectId] = value;
                SendDebugValue(net, networkObject.NetworkObjectId, value);
                Log.LogInfo("FLOWEY F7 spawned test scrap at " + pos + " value=" + value +
                            " sender=" + senderId + " object=" + networkObject.NetworkObjectId);
                return true;
            }
            catch (Exception exception)
            {
                Log.LogError("FLOWEY F7 test spawn failed: " + exception);
                // A partly built instance is destroyed so that no unspawned copy is left behind.
                if (go != null) { UnityEngine.Object.Destroy(go); }
                return false;
            }
        }

        /// <summary>
        /// Client side of SendDebugValue, accepted only from the host; values outside 0 to 9999 are
        /// ignored. Values wait in _waitingScrapValues because the object may not have spawned here
        /// yet.
        /// </summary>
        private void OnDebugValueMessage(ulong senderId, FastBufferReader reader)
        {
            NetworkManager net = NetworkManager.Singleton;
            if (net == null || !net.IsListening || senderId != NetworkManager.ServerClientId) { return; }
            try
            {
                reader.ReadValueSafe(out ulong id);
                reader.ReadValueSafe(out int value);
                if (value >= 0 && value <= 9999) { _waitingScrapValues[id] = value; }
            }
            catch (Exception exception)
            {
                Log.LogWarning("FLOWEY test scrap sync: " + exception.Message);
            }
        }

        /// <summary>
        /// Host only: sends the ID and value (12 bytes) to each other client.
        /// </summary>
        private static void SendDebugValue(NetworkManager net, ulong id, int value)
        {
            if (net == null || !net.IsServer || net.CustomMessagingManager == null) { return; }
            foreach (ulong clientId in net.ConnectedClientsIds)
            {
                if (clientId == net.LocalClientId) { continue; }
                try
                {
                    using (FastBufferWriter writer = new FastBufferWriter(12, Unity.Collections.Allocator.Temp))
                    {
                        writer.WriteValueSafe(id);
                        writer.WriteValueSafe(value);
                        net.CustomMessagingManager.SendNamedMessage(
                            DebugValueMessage, clientId, writer, NetworkDelivery.ReliableSequenced);
                    }
                }
                catch (Exception exception)
                {
                    Log.LogWarning("FLOWEY test value broadcast: " + exception.Message);
                }
            }
        }

        /// <summary>
        /// Runs every frame on each listening peer and applies waiting values whose object has
        /// spawned. An entry is removed once its object exists, even if that object has no
        /// FloweyItem.
        /// </summary>
        private void MaintainDebugTestValues()
        {
            NetworkManager net = NetworkManager.Singleton;
            if (net == null || !net.IsListening || net.SpawnManager == null) { return; }

            List<ulong> applied = new List<ulong>();
            foreach (KeyValuePair<ulong, int> pending in _waitingScrapValues)
            {
                if (net.SpawnManager.SpawnedObjects.TryGetValue(pending.Key, out NetworkObject networkObject) &&
                    networkObject != null)
                {
                    FloweyItem item = networkObject.GetComponent<FloweyItem>();
                    if (item != null) { item.SetScrapValue(pending.Value); }
                    applied.Add(pending.Key);
                }
            }
            foreach (ulong id in applied) { _waitingScrapValues.Remove(id); }

            // Host only, every 4 s: resends each recorded value and drops objects that have
            // despawned.
            if (!net.IsServer || Time.time < _nextTestValueSync) { return; }
            _nextTestValueSync = Time.time + 4f;
            List<ulong> stale = new List<ulong>();
            foreach (KeyValuePair<ulong, int> pair in _debugScrapValues)
            {
                if (!net.SpawnManager.SpawnedObjects.TryGetValue(pair.Key, out NetworkObject networkObject) ||
                    networkObject == null)
                {
                    stale.Add(pair.Key);
                    continue;
                }
                SendDebugValue(net, pair.Key, pair.Value);
            }
            foreach (ulong id in stale) { _debugScrapValues.Remove(id); }
        }

        /// <summary>
        /// Order matters here. Handlers are bound first so that maintenance and sends this frame
        /// use the live manager; Omega and F7 value upkeep follow, then the F7 key, then clicks.
        /// </summary>
        private void Update()
        {
            RegisterBloomNetworkMessages();
            MaintainOmegaVariantNetwork();
            MaintainDebugTestValues();
            PlayerControllerB player = GameNetworkManager.Instance != null
                ? GameNetworkManager.Instance.localPlayerController
                : null;
            TryHandleF7TestSpawn(player);
            Mouse mouse = Mouse.current;
            bool leftDown = mouse != null && mouse.leftButton.isPressed;
            // Four sources can report the same press: the pending flag, a polled rising edge, the
            // mouse's own wasPressedThisFrame and the action's WasPressedThisFrame. Any one of
            // them is enough, and the frame guard below turns them into a single click.
            bool rising = _pendingDialogueClick ||
                          (leftDown && !_leftMouseWasDown) ||
                          (mouse != null && mouse.leftButton.wasPressedThisFrame) ||
                          (_dialogueClickAction != null && _dialogueClickAction.WasPressedThisFrame());
            // Cleared every frame, whether or not a click is handled.
            _pendingDialogueClick = false;
            _leftMouseWasDown = leftDown;

            if (rising && player != null && _lastClickFrame != Time.frameCount)
            {
                _lastClickFrame = Time.frameCount;
                // Reads currentlyHeldObjectServer, the game's held-item field for this player.
                FloweyItem held = player.currentlyHeldObjectServer as FloweyItem;
                if (held != null && held.isHeld && !held.isPocketed)
                {
                    // Held FLOWEY owns the left click for music; a pocketed item is ignored here.
                    held.TryToggleMusic();
                    return;
                }
                // Otherwise the click goes to FloweyItem.TryAdvanceClosestConversation; its result
                // is only logged.
                bool handled = FloweyItem.TryAdvanceClosestConversation(player);
                Log.LogInfo(handled
                    ? "FLOWEY LMB: dialogue click handled"
                    : "FLOWEY LMB: no eligible FLOWEY nearby (move within 3m)");
            }
        }
    }
}
