/*
 * Keeps a separately loaded flower item plugin and its omega bloom variant consistent between the
 * host and guests of a Netcode session, using reflection and Harmony patches. The host is the
 * authority. On timers it broadcasts resting flower positions (relative to the ship where
 * possible) and music state, and it sends an emergence clock for each growing omega bloom. Guests
 * apply those values in their own Update and in late-update patches, and they report proximity and
 * dialogue clicks back so the host can run the dialogue for them. Message handlers are
 * re-registered, and the shared static tables cleared, whenever the network manager or round
 * object changes. All reflected members must resolve in Awake before any patch is applied.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using BepInEx;
using GameNetcodeStuff;
using HarmonyLib;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.InputSystem;

/// <summary>
/// The dependency attribute makes BepInEx load the flower plugin first, so that the type lookups in
/// Awake can find its types.
/// </summary>
[BepInPlugin("calsalia.flowey.stability73", "FLOWEY Rejoin and Ship Stability 73", "1.0.0")]
[BepInDependency("belbeza.flowey.item")]
public sealed class FloweyStability73 : BaseUnityPlugin
{
    /// <summary>
    /// Named-message identifiers registered with CustomMessagingManager. Host and guests must use
    /// identical strings, or packets on that channel go unhandled.
    /// </summary>
    private const string PositionMessage = "calsalia.flowey.position73";
    private const string MusicMessage = "calsalia.flowey.music73";
    private const string GuestPresenceMessage = "calsalia.flowey.guest.proximity78";
    private const string GuestClickMessage = "calsalia.flowey.guest.click78";
    private const string OmegaSyncMessage = "calsalia.flowey.omega.clock77";
    /// <summary>
    /// Seconds between host position broadcasts in Update, which is a little over two per second.
    /// </summary>
    private const float SyncInterval = 0.45f;
    private Harmony harmony;
    /// <summary>
    /// Guards the two ship-anchor dictionaries wherever they are read or written. ClearAnchors also
    /// clears the omega and presence tables under it.
    /// </summary>
    private static readonly object anchorsLock = new object();
    /// <summary>
    /// Host side: maps a flower's NetworkObjectId to its position in elevatorTransform space.
    /// ShipItemLateTick fills it, and Update reads it when building position broadcasts.
    /// </summary>
    private static readonly Dictionary<ulong, ShipAnchor> hostAnchors = new Dictionary<ulong, ShipAnchor>();
    /// <summary>
    /// Guest side: holds the latest anchor received from the host in OnPosition. ShipItemLateTick
    /// consumes it.
    /// </summary>
    private static readonly Dictionary<ulong, ShipAnchor> guestAnchors = new Dictionary<ulong, ShipAnchor>();
    /// <summary>
    /// Keyed by the omega variant component itself. A ConditionalWeakTable does not keep its keys
    /// alive, so an entry goes away with its component and needs no explicit removal.
    /// </summary>
    private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<object, OmegaAnchor> omegaAnchors =
        new System.Runtime.CompilerServices.ConditionalWeakTable<object, OmegaAnchor>();

    /// <summary>
    /// Set in Awake so that the static Harmony patch methods can reach the logger and the
    /// per-instance timers and flags.
    /// </summary>
    private static FloweyStability73 Instance;

    /// <summary>
    /// Resolved by name in Awake. poisonType is optional; the other three are required.
    /// </summary>
    private static Type itemType;
    private static Type pluginType;
    private static Type omegaType;
    private static Type poisonType;
    /// <summary>
    /// Reflected private members of the flower plugin. Awake aborts if any of them resolves to
    /// null.
    /// </summary>
    private static FieldInfo netManager;
    private static FieldInfo activeFlowers;
    private static FieldInfo bloomField;
    private static FieldInfo morphActive;
    private static FieldInfo morphAt;
    private static FieldInfo musicOn;
    private static FieldInfo toggleFrame;
    private static FieldInfo sinister;
    private static MethodInfo setMusic;
    private static MethodInfo startFlowerMorph;
    private static MethodInfo startOmegaMorph;
    private static MethodInfo startDialogue;
    private static MethodInfo advanceDialogue;
    private static MethodInfo toggleMusic;
    private static FieldInfo listenerField;
    private static FieldInfo endedField;
    private static FieldInfo dialogueAudioField;
    private static FieldInfo omegaSourceId;
    private static FieldInfo flowerMorphStarted;
    private static FieldInfo flowerMorphStartTime;
    /// <summary>
    /// The last network manager and round object seen by RebindOnlyAfterNewLobby. A change in
    /// either reference marks a new lobby.
    /// </summary>
    private static NetworkManager oldNetwork;
    private static StartOfRound oldRound;
    /// <summary>
    /// Unscaled-time deadlines and a once-only warning flag for the omega clock and guest presence
    /// work done from Update.
    /// </summary>
    private float nextOmegaSync;
    private float nextGuestPresence;
    private bool omegaSyncWarned;
    /// <summary>
    /// The manager and round that the named-message handlers were last registered against. A change
    /// in either triggers re-registration in Update.
    /// </summary>
    private NetworkManager registered;
    private StartOfRound registeredRound;
    private float nextRegistration;
    private float nextBroadcast;
    /// <summary>
    /// The ship transform recorded on the previous host late tick. Comparing against it tells
    /// whether the ship moved this frame; sawShipTransform is false until the first sample exists.
    /// </summary>
    private Vector3 lastShipWorld;
    private Quaternion lastShipRotation;
    private bool sawShipTransform;
    /// <summary>
    /// Position record for one flower. local is in elevatorTransform space and is used when ship is
    /// true; otherwise world is used. flags carries isInShipRoom (bit 1) and isInElevator (bit 2)
    /// only for flowers that are not ship-anchored.
    /// </summary>
    private sealed class ShipAnchor
    {
        internal Vector3 local;
        internal Vector3 world;
        internal bool ship;
        internal byte flags;
    }

    /// <summary>
    /// Guest copy of a host emergence clock. epochServerTime is the server time at which
    /// metamorphosis began, anchor is the birth position, sourceFlowerId is the flower that
    /// morphed, and receivedAt drives the 18-second expiry in SyncGuestFlowerVisuals.
    /// </summary>
    private sealed class SyncedOmega
    {
        internal double epochServerTime;
        internal Vector3 anchor;
        internal ulong sourceFlowerId;
        internal float receivedAt;
    }

    /// <summary>
    /// Host-side state for each omega variant. pos is the frozen birth position, and nextKick
    /// limits chase restarts to one per 0.35 s. chaseMoving latches once the agent is seen moving,
    /// and the last two flags make their log lines appear at most once.
    /// </summary>
    private sealed class OmegaAnchor
    {
        internal Vector3 pos;
        internal float nextKick;
        internal bool chaseMoving;
        internal bool releaseLogged;
        internal bool navWarning;
    }

    /// <summary>
    /// Keyed by the bloom's NetworkObjectId, which is the same id the host sends in the omega clock
    /// packet.
    /// </summary>
    private static readonly Dictionary<ulong, SyncedOmega> guestOmegaSync = new Dictionary<ulong, SyncedOmega>();
    /// <summary>
    /// Host side: maps a flower id to the guest that last reported being near it. An entry lives
    /// 1.5 s unless a new presence or click packet refreshes it.
    /// </summary>
    private static readonly Dictionary<ulong, GuestPresence> liveGuestPresence = new Dictionary<ulong, GuestPresence>();

    /// <summary>
    /// A guest client id paired with the unscaled time after which its reported presence no longer
    /// counts.
    /// </summary>
    private sealed class GuestPresence
    {
        internal ulong sender;
        internal float expires;
    }

    /// <summary>
    /// All lookups run before any patch is applied. Any missing type, member or patch target
    /// throws, and the catch removes whatever was already patched, so the plugin ends up either
    /// fully active or inert.
    /// </summary>
    private void Awake()
    {
        Instance = this;
        harmony = new Harmony("calsalia.flowey.stability73");
        try
        {
            itemType = AccessTools.TypeByName("BelbeZa.Flowey.FloweyItem");
            pluginType = AccessTools.TypeByName("BelbeZa.Flowey.FloweyPlugin");
            omegaType = AccessTools.TypeByName("BelbeZa.Flowey.FloweyOmegaCadaverVariant");
            poisonType = AccessTools.TypeByName("BelbeZa.Flowey.FloweyPickupHazards");
            // poisonType is deliberately left out of this check; its patch is applied only when
            // the type exists.
            if (itemType == null || pluginType == null || omegaType == null) throw new Exception("FLOWEY code not loaded");
            netManager = AccessTools.Field(pluginType, "_netMessageManager");
            activeFlowers = AccessTools.Field(itemType, "ActiveFlowers");
            bloomField = AccessTools.Field(omegaType, "bloom");
            morphActive = AccessTools.Field(omegaType, "metamorphosisStarted");
            morphAt = AccessTools.Field(omegaType, "metamorphosisAt");
            musicOn = AccessTools.Field(itemType, "_musicOn");
            toggleFrame = AccessTools.Field(itemType, "_lastToggleFrame");
            sinister = AccessTools.Field(itemType, "_sinisterActive");
            setMusic = AccessTools.Method(itemType, "SetMusicState");
            omegaSourceId = AccessTools.Field(omegaType, "morphFlowerId");
            flowerMorphStarted = AccessTools.Field(itemType, "_metamorphosisActive");
            flowerMorphStartTime = AccessTools.Field(itemType, "_metamorphosisStartedAt");
            startFlowerMorph = AccessTools.Method(itemType, "BeginMetamorphosis");
            startOmegaMorph = AccessTools.Method(omegaType, "BeginMetamorphosis");
            startDialogue = AccessTools.Method(itemType, "StartDialogue");
            advanceDialogue = AccessTools.Method(itemType, "AdvanceDialogue");
            toggleMusic = AccessTools.Method(itemType, "TryToggleMusic");
            listenerField = AccessTools.Field(itemType, "_dialogueListener");
            endedField = AccessTools.Field(itemType, "_conversationEnded");
            dialogueAudioField = AccessTools.Field(itemType, "_dialogueAudio");
            // Every reflected member used by the patches and handlers is checked here. A single
            // null aborts the whole load rather than failing later inside a patch.
            if (netManager == null || activeFlowers == null || bloomField == null || morphActive == null || morphAt == null ||
                musicOn == null || toggleFrame == null || setMusic == null || sinister == null || omegaSourceId == null ||
                flowerMorphStarted == null || flowerMorphStartTime == null ||
                startFlowerMorph == null || startOmegaMorph == null || startDialogue == null || advanceDialogue == null ||
                toggleMusic == null || listenerField == null || endedField == null || dialogueAudioField == null)
                throw new Exception("FLOWEY version mismatch: private fields changed");

            // This prefix runs before the plugin registers its own bloom messages and resets the
            // plugin's stored message manager only when the lobby changed.
            AddPatch(AccessTools.Method(pluginType, "RegisterBloomNetworkMessages"), prefix: "RebindOnlyAfterNewLobby");
            // Transpiler that makes the plugin's Update treat the held check as always true. If
            // the expected instruction is not found exactly once, it throws and aborts loading.
            AddPatch(AccessTools.Method(pluginType, "Update"), transpiler: "AllowGuestHeldInput");
            // Prefix that replaces IsLocalHeld entirely with this plugin's own test.
            AddPatch(AccessTools.Method(itemType, "IsLocalHeld"), prefix: "DetectRealLocalHeldItem");
            AddPatch(AccessTools.Method(itemType, "TryAdvanceClosestConversation"), prefix: "GuestDialogueClickIntercept");
            AddPatch(AccessTools.Method(itemType, "GetNearbyPlayer"), postfix: "HostRecognizeGuestPresence");
            AddPatch(AccessTools.Method(itemType, "Start"), postfix: "SetDialogueSpatialAudio");
            // Redirects Transform.SetParent calls inside GrabObjectClientRpc so that guests do not
            // reparent flower transforms on pickup.
            AddPatch(AccessTools.Method(typeof(PlayerControllerB), "GrabObjectClientRpc"), transpiler: "AvoidGuestFlowerReparent");
            AddPatch(AccessTools.Method(itemType, "TryToggleMusic"), prefix: "BeforeToggle", postfix: "AfterToggle");
            AddPatch(AccessTools.Method(omegaType, "BeginMetamorphosis"), postfix: "CaptureOmegaBirth");
            // The prefix aligns a guest's omega clock and position before the original LateUpdate
            // runs. The postfix then enforces the growth freeze or starts the chase.
            AddPatch(AccessTools.Method(omegaType, "LateUpdate"), prefix: "PreSyncOmegaVisual", postfix: "FreezeOmegaDuringGrowth");
            AddPatch(AccessTools.Method(omegaType, "RegisterWeaponHit"), prefix: "BlockOmegaHitDuringGrowth");
            // The base EnemyAI.HitEnemy is patched, and so is CadaverBloomAI's own declared
            // override when it exists and differs. A prefix on the base does not run for an
            // override that never calls base.
            MethodInfo nativeHit = AccessTools.Method(typeof(EnemyAI), "HitEnemy");
            if (nativeHit != null) AddPatch(nativeHit, prefix: "BlockNativeHitDuringGrowth");
            MethodInfo bloomHit = AccessTools.DeclaredMethod(typeof(CadaverBloomAI), "HitEnemy");
            if (bloomHit != null && bloomHit != nativeHit) AddPatch(bloomHit, prefix: "BlockNativeHitDuringGrowth");
            AddPatch(AccessTools.Method(typeof(StartOfRound), "LateUpdate"), postfix: "ShipItemLateTick");
            // The poison HUD patch is applied only when the optional hazard type was found.
            if (poisonType != null) AddPatch(AccessTools.Method(poisonType, "ApplyPoisonDamage"), postfix: "ShowPoisonTick");
            Logger.LogInfo("FLOWEY73 loaded: lobby-scoped registrations (no six-second reset), synchronized BGM, ship-local item anchors, birth-position lock.");
        }
        catch (Exception e)
        {
            Logger.LogError("FLOWEY73 load aborted: " + e);
            // Undoes any patches applied before the failure, so a half-patched state is not left
            // running.
            harmony.UnpatchSelf();
        }
    }

    /// <summary>
    /// Removes every patch and drops all cached anchors and sync tables when the plugin object is
    /// destroyed.
    /// </summary>
    private void OnDestroy()
    {
        if (harmony != null) harmony.UnpatchSelf();
        ClearAnchors();
    }

    /// <summary>
    /// Looks up each named patch among this class's private static methods and applies them
    /// together in one Patch call. A null original throws, and Awake's catch turns that into a full
    /// abort.
    /// </summary>
    private void AddPatch(MethodBase original, string prefix = null, string postfix = null, string transpiler = null)
    {
        if (original == null) throw new MissingMethodException("Required FLOWEY method absent.");
        const BindingFlags flags = BindingFlags.Static | BindingFlags.NonPublic;
        HarmonyMethod Get(string n) { return n == null ? null : new HarmonyMethod(typeof(FloweyStability73).GetMethod(n, flags)); }
        harmony.Patch(original, Get(prefix), Get(postfix), Get(transpiler));
    }

    /// <summary>
    /// Resets all per-session tables under the lock. Called on lobby change, on network shutdown
    /// from Update, and on destroy.
    /// </summary>
    private static void ClearAnchors()
    {
        lock (anchorsLock)
        {
            hostAnchors.Clear();
            guestAnchors.Clear();
            guestOmegaSync.Clear();
            liveGuestPresence.Clear();
        }
    }

    /// <summary>
    /// Prefix on the plugin's message registration; it returns void, so the original always runs.
    /// While the network is down it forgets the last session, so the next one counts as new. A
    /// different NetworkManager or StartOfRound reference counts as a new lobby.
    /// </summary>
    private static void RebindOnlyAfterNewLobby(object __instance)
    {
        NetworkManager n = NetworkManager.Singleton;
        StartOfRound r = StartOfRound.Instance;
        if (n == null || !n.IsListening || r == null)
        {
            if (n == null || !n.IsListening) { oldNetwork = null; oldRound = null; }
            return;
        }
        if (!object.ReferenceEquals(oldNetwork, n) || !object.ReferenceEquals(oldRound, r))
        {
            // Sets the plugin's stored message manager to null before the original body runs, and
            // only when the lobby has changed.
            netManager.SetValue(__instance, null);
            oldNetwork = n; oldRound = r;
            ClearAnchors();
            if (Instance != null) Instance.Logger.LogInfo("FLOWEY73 lobby epoch: registering handlers ONCE for new lobby.");
        }
    }

    /// <summary>
    /// Replaces each ldfld of GrabbableObject.isHeld with pop followed by ldc.i4.1. This keeps the
    /// stack balanced: the object reference is dropped and a constant true is pushed where the bool
    /// was. Exactly one match is required.
    /// </summary>
    private static IEnumerable<CodeInstruction> AllowGuestHeldInput(IEnumerable<CodeInstruction> stream)
    {
        List<CodeInstruction> code = new List<CodeInstruction>(stream);
        int count = 0;
        for (int i = 0; i < code.Count; i++)
        {
            if (code[i].opcode != OpCodes.Ldfld) continue;
            FieldInfo field = code[i].operand as FieldInfo;
            if (field == null || field.Name != "isHeld" || !typeof(GrabbableObject).IsAssignableFrom(field.DeclaringType)) continue;
            code[i] = new CodeInstruction(OpCodes.Pop);
            code.Insert(i + 1, new CodeInstruction(OpCodes.Ldc_I4_1));
            // The extra increment skips the inserted ldc.i4.1 so it is not re-examined.
            count++; i++;
        }
        // Throwing here makes Awake abort and unpatch everything, so the plugin's Update is never
        // left half-modified.
        if (count != 1) throw new Exception("Guest local held gate mismatch count=" + count);
        return code;
    }

    /// <summary>
    /// Full replacement for IsLocalHeld; returning false skips the original. The result is true
    /// when the item is not pocketed and the local player holds it by any of three routes:
    /// currentlyHeldObjectServer, isHeld with playerHeldBy, or the selected item slot. For example,
    /// a guest whose held-object field is not yet set but whose current slot contains the item
    /// still gets true.
    /// </summary>
    private static bool DetectRealLocalHeldItem(object __instance, ref bool __result)
    {
        GameNetworkManager manager = GameNetworkManager.Instance;
        PlayerControllerB local = manager == null ? null : manager.localPlayerController;
        GrabbableObject item = __instance as GrabbableObject;
        if (local != null && item != null && !item.isPocketed &&
            (object.ReferenceEquals(local.currentlyHeldObjectServer, item) ||
             (item.isHeld && object.ReferenceEquals(item.playerHeldBy, local)) ||
             (local.ItemSlots != null && local.currentItemSlot >= 0 && local.currentItemSlot < local.ItemSlots.Length && object.ReferenceEquals(local.ItemSlots[local.currentItemSlot], item))))
            __result = true;
        else
            __result = false;
        return false;
    }

    /// <summary>
    /// Records the music state before TryToggleMusic runs. Harmony passes it to AfterToggle through
    /// __state.
    /// </summary>
    private static void BeforeToggle(object __instance, out bool __state)
    {
        __state = __instance != null && (bool)musicOn.GetValue(__instance);
    }

    /// <summary>
    /// Forwards a toggle only when the music state actually flipped and the plugin's toggle frame
    /// equals the current frame. The host broadcasts the new state directly; a guest sends a
    /// reliable, sequenced request to the server instead.
    /// </summary>
    private static void AfterToggle(object __instance, bool __state)
    {
        if (__instance == null || Instance == null) return;
        bool after = (bool)musicOn.GetValue(__instance);
        if (__state == after || (int)toggleFrame.GetValue(__instance) != Time.frameCount) return;
        GrabbableObject flower = __instance as GrabbableObject;
        NetworkManager net = NetworkManager.Singleton;
        if (flower == null || net == null || !net.IsListening || flower.NetworkObject == null || !flower.NetworkObject.IsSpawned) return;
        ulong id = flower.NetworkObject.NetworkObjectId;
        if (net.IsServer) { Instance.SendMusicToClients(id, after); return; }
        try
        {
            using (FastBufferWriter writer = new FastBufferWriter(32, Allocator.Temp))
            {
                // Payload is an 8-byte id followed by a 1-byte bool. OnMusic reads them in the
                // same order.
                writer.WriteValueSafe(in id); writer.WriteValueSafe(in after);
                net.CustomMessagingManager.SendNamedMessage(MusicMessage, NetworkManager.ServerClientId, writer, NetworkDelivery.ReliableSequenced);
            }
        }
        catch (Exception e) { Instance.Logger.LogWarning("FLOWEY73 guest music send: " + e.Message); }
    }

    /// <summary>
    /// Resolves a network id to the flower component on the spawned object. Returns null if nothing
    /// is spawned under that id or the object lacks the item component.
    /// </summary>
    private static GrabbableObject FlowerById(ulong id)
    {
        NetworkManager net = NetworkManager.Singleton;
        if (net == null || net.SpawnManager == null) return null;
        NetworkObject obj;
        if (!net.SpawnManager.SpawnedObjects.TryGetValue(id, out obj) || obj == null) return null;
        return obj.GetComponent(itemType) as GrabbableObject;
    }

    /// <summary>
    /// Handles music packets in both directions. On the host, the sender's request is accepted only
    /// if the sender holds the flower, or else is a live, controlled player within 4.5 units of it
    /// (20.25 = 4.5²). The host then applies the state and rebroadcasts it. A guest accepts packets
    /// only from the server and calls SetMusicState only when the state differs.
    /// </summary>
    private void OnMusic(ulong sender, FastBufferReader reader)
    {
        NetworkManager net = NetworkManager.Singleton;
        if (net == null || !net.IsListening) return;
        try
        {
            // Fields are read in the order AfterToggle and SendMusicToClients write them: id
            // first, then the bool.
            ulong id; reader.ReadValueSafe(out id); bool enabled; reader.ReadValueSafe(out enabled);
            GrabbableObject flower = FlowerById(id); if (flower == null) return;
            if (net.IsServer)
            {
                StartOfRound rounds = StartOfRound.Instance;
                bool valid = false;
                if (rounds != null && rounds.allPlayerScripts != null)
                    for (int i = 0; i < rounds.allPlayerScripts.Length; i++)
                    {
                        PlayerControllerB candidate = rounds.allPlayerScripts[i];
                        if (candidate == null || candidate.actualClientId != sender) continue;
                        if (object.ReferenceEquals(candidate.currentlyHeldObjectServer, flower) || object.ReferenceEquals(flower.playerHeldBy, candidate)) valid = true;
                    }
                // The distance fallback covers a sender whose hold is not yet visible on the host.
                if (!valid && rounds != null && rounds.allPlayerScripts != null)
                    for (int i = 0; i < rounds.allPlayerScripts.Length; i++)
                    {
                        PlayerControllerB candidate = rounds.allPlayerScripts[i];
                        if (candidate == null || candidate.actualClientId != sender || !candidate.isPlayerControlled || candidate.isPlayerDead) continue;
                        if ((candidate.transform.position - flower.transform.position).sqrMagnitude <= 20.25f) valid = true;
                    }
                if (!valid) { Logger.LogWarning("FLOWEY78 music rejected: not authorized client=" + sender); return; }
                Logger.LogInfo("FLOWEY78 music accepted: client=" + sender + " enabled=" + enabled);
                setMusic.Invoke(flower, new object[] { enabled });
                // The rebroadcast skips only the host, so the requesting guest also receives the
                // confirmed state.
                SendMusicToClients(id, enabled);
            }
            else if (sender == NetworkManager.ServerClientId && (bool)musicOn.GetValue(flower) != enabled)
                setMusic.Invoke(flower, new object[] { enabled });
        }
        catch (Exception e) { Logger.LogWarning("FLOWEY73 music receive: " + e.Message); }
    }

    /// <summary>
    /// Host only. Sends the id and state separately to every connected client except the host
    /// itself. A failed send to one client is logged and does not stop the others.
    /// </summary>
    private void SendMusicToClients(ulong id, bool enabled)
    {
        NetworkManager net = NetworkManager.Singleton;
        if (net == null || !net.IsListening || !net.IsServer || net.CustomMessagingManager == null) return;
        foreach (ulong target in net.ConnectedClientsIds)
        {
            if (target == net.LocalClientId) continue;
            try
            {
                using (FastBufferWriter writer = new FastBufferWriter(32, Allocator.Temp))
                {
                    writer.WriteValueSafe(in id); writer.WriteValueSafe(in enabled);
                    net.CustomMessagingManager.SendNamedMessage(MusicMessage, target, writer, NetworkDelivery.ReliableSequenced);
                }
            }
            catch (Exception e) { Logger.LogWarning("FLOWEY73 music broadcast: " + e.Message); }
        }
    }

    /// <summary>
    /// Per-frame driver. When the network is not listening, all session state is reset so the next
    /// session starts clean. Otherwise it keeps handlers registered, runs role-specific sync, and
    /// on the host broadcasts resting flower positions every SyncInterval.
    /// </summary>
    private void Update()
    {
        NetworkManager net = NetworkManager.Singleton;
        StartOfRound round = StartOfRound.Instance;
        if (net == null || !net.IsListening || net.CustomMessagingManager == null || net.SpawnManager == null)
        {
            registered = null; registeredRound = null; nextBroadcast = nextRegistration = 0f; ClearAnchors(); sawShipTransform = false; return;
        }
        // Re-registration happens on a manager or round change and again every 10 s of unscaled
        // time.
        if (!object.ReferenceEquals(registered, net) || !object.ReferenceEquals(registeredRound, round) || Time.unscaledTime >= nextRegistration)
        {
            net.CustomMessagingManager.RegisterNamedMessageHandler(PositionMessage, new CustomMessagingManager.HandleNamedMessageDelegate(OnPosition));
            net.CustomMessagingManager.RegisterNamedMessageHandler(MusicMessage, new CustomMessagingManager.HandleNamedMessageDelegate(OnMusic));
            net.CustomMessagingManager.RegisterNamedMessageHandler(OmegaSyncMessage, new CustomMessagingManager.HandleNamedMessageDelegate(OnOmegaSync));
            net.CustomMessagingManager.RegisterNamedMessageHandler(GuestPresenceMessage, new CustomMessagingManager.HandleNamedMessageDelegate(OnGuestPresence));
            net.CustomMessagingManager.RegisterNamedMessageHandler(GuestClickMessage, new CustomMessagingManager.HandleNamedMessageDelegate(OnGuestClick));
            registered = net; registeredRound = round;
            nextRegistration = Time.unscaledTime + 10f;
        }
        if (net.IsServer)
        {
            // Role split: the host only publishes omega clocks. Guests apply the received clocks,
            // report flower proximity, and turn left clicks on a held flower into music toggles.
            BroadcastOmegaClock(net);
        }
        else
        {
            SyncGuestFlowerVisuals(net);
            SendGuestPresence(net);
            HandleGuestHeldMusicClick();
        }
        // Position broadcasting is host-only and needs a round, because ship anchors are taken
        // relative to its elevatorTransform.
        if (!net.IsServer || round == null || Time.unscaledTime < nextBroadcast) return;
        nextBroadcast = Time.unscaledTime + SyncInterval;
        if (!(activeFlowers.GetValue(null) is IEnumerable items)) return;
        foreach (object instance in items)
        {
            GrabbableObject item = instance as GrabbableObject;
            // Held, pocketed, inactive or unspawned flowers are skipped; a held flower's position
            // follows its holder.
            if (item == null || item.isHeld || item.isPocketed || !item.isActiveAndEnabled || item.NetworkObject == null || !item.NetworkObject.IsSpawned) continue;
            ulong id = item.NetworkObject.NetworkObjectId;
            ShipAnchor anchor = null;
            lock (anchorsLock) hostAnchors.TryGetValue(id, out anchor);
            // A stored host anchor takes priority. If there is none, a flower counted as inside
            // the ship by its flags or by the ship volume gets a fresh ship-local position.
            bool ship = anchor != null && anchor.ship;
            Vector3 local = ship ? anchor.local : Vector3.zero;
            if (!ship && round.elevatorTransform != null)
            {
                bool report = item.isInShipRoom || item.isInElevator;
                if (!report && WithinShipVolume(round.elevatorTransform, item.transform.position)) report = true;
                if (report)
                {
                    ship = true;
                    local = round.elevatorTransform.InverseTransformPoint(item.transform.position);
                }
            }
            Vector3 world = item.transform.position;
            // The flags bits are set only for world-anchored flowers, so a ship-anchored packet
            // always carries flags 0.
            byte flags = (byte)((item.isInShipRoom && !ship ? 1 : 0) | (item.isInElevator && !ship ? 2 : 0));
            for (int i = 0; i < net.ConnectedClientsIds.Count; i++)
            {
                ulong target = net.ConnectedClientsIds[i];
                if (target == net.LocalClientId) continue;
                try
                {
                    // Payload is id (8 bytes), ship (1), three floats (12), flags (1) and music
                    // (1), 23 bytes in total, which fits the 72-byte buffer.
                    using (FastBufferWriter writer = new FastBufferWriter(72, Allocator.Temp))
                    {
                        writer.WriteValueSafe(in id); writer.WriteValueSafe(in ship);
                        float x = ship ? local.x : world.x, y = ship ? local.y : world.y, z = ship ? local.z : world.z;
                        writer.WriteValueSafe(in x); writer.WriteValueSafe(in y); writer.WriteValueSafe(in z);
                        writer.WriteValueSafe(in flags);
                        bool enabled = (bool)musicOn.GetValue(item); writer.WriteValueSafe(in enabled);
                        // Sent unreliably. A lost packet is superseded by the next broadcast 0.45
                        // s later.
                        net.CustomMessagingManager.SendNamedMessage(PositionMessage, target, writer, NetworkDelivery.Unreliable);
                    }
                }
                catch (Exception e) { Logger.LogWarning("FLOWEY73 position send: " + e.Message); }
            }
        }
    }

    /// <summary>
    /// Box test in ship-local space: x from -5.25 to 5.25, y from -3 to 5.5, z from -10 to 9. For
    /// example, a point at local (0, 1, 9.5) is outside because z exceeds 9.
    /// </summary>
    private static bool WithinShipVolume(Transform ship, Vector3 point)
    {
        Vector3 local = ship.InverseTransformPoint(point);
        return local.x >= -5.25f && local.x <= 5.25f && local.z >= -10f && local.z <= 9f && local.y >= -3f && local.y <= 5.5f;
    }

    /// <summary>
    /// Guest-only handler that accepts packets only from the server. Music state is applied first.
    /// A flower held or pocketed on this guest loses its anchor so the late tick does not pull it
    /// out of a hand; otherwise the anchor is replaced with the received one.
    /// </summary>
    private void OnPosition(ulong sender, FastBufferReader reader)
    {
        NetworkManager net = NetworkManager.Singleton;
        if (net == null || net.IsServer || sender != NetworkManager.ServerClientId) return;
        try
        {
            ulong id; reader.ReadValueSafe(out id); bool ship; reader.ReadValueSafe(out ship);
            float x, y, z; byte flags; reader.ReadValueSafe(out x); reader.ReadValueSafe(out y); reader.ReadValueSafe(out z); reader.ReadValueSafe(out flags);
            bool enabled; reader.ReadValueSafe(out enabled);
            GrabbableObject flower = FlowerById(id); if (flower == null) return;
            if ((bool)musicOn.GetValue(flower) != enabled) setMusic.Invoke(flower, new object[] { enabled });
            if (flower.isHeld || flower.isPocketed)
            {
                lock (anchorsLock) guestAnchors.Remove(id);
                return;
            }
            lock (anchorsLock)
            {
                guestAnchors[id] = new ShipAnchor { ship = ship, local = ship ? new Vector3(x, y, z) : Vector3.zero, world = ship ? Vector3.zero : new Vector3(x, y, z), flags = flags };
            }
        }
        catch (Exception e) { Logger.LogWarning("FLOWEY73 position receive: " + e.Message); }
    }

    /// <summary>
    /// Postfix on StartOfRound.LateUpdate, so it runs after the game has moved the ship each frame.
    /// The host keeps ship-local anchors and corrects flowers only while the ship moves. Guests
    /// apply the host's anchors.
    /// </summary>
    private static void ShipItemLateTick()
    {
        if (Instance == null) return;
        NetworkManager net = NetworkManager.Singleton;
        StartOfRound round = StartOfRound.Instance;
        if (net == null || !net.IsListening || round == null || round.elevatorTransform == null) return;
        Transform ship = round.elevatorTransform;
        if (net.IsServer)
        {
            // The ship counts as moved when it shifted more than 0.005 units (0.000025 = 0.005²)
            // or turned more than 0.04°. On the first sample this is false because
            // sawShipTransform is still unset.
            bool moved = Instance.sawShipTransform && ((ship.position - Instance.lastShipWorld).sqrMagnitude > 0.000025f || Quaternion.Angle(ship.rotation, Instance.lastShipRotation) > 0.04f);
            Instance.sawShipTransform = true; Instance.lastShipWorld = ship.position; Instance.lastShipRotation = ship.rotation;
            if (!(activeFlowers.GetValue(null) is IEnumerable items)) return;
            foreach (object instance in items)
            {
                GrabbableObject item = instance as GrabbableObject;
                if (item == null || item.NetworkObject == null || !item.NetworkObject.IsSpawned) continue;
                ulong id = item.NetworkObject.NetworkObjectId;
                if (item.isHeld || item.isPocketed) { lock (anchorsLock) hostAnchors.Remove(id); continue; }
                ShipAnchor anchor;
                lock (anchorsLock) hostAnchors.TryGetValue(id, out anchor);
                if (anchor == null)
                {
                    // An anchor is created only for a flower inside the ship by flags or volume;
                    // flowers outside are ignored.
                    if (!item.isInShipRoom && !item.isInElevator && !WithinShipVolume(ship, item.transform.position)) continue;
                    anchor = new ShipAnchor { ship = true, local = ship.InverseTransformPoint(item.transform.position) };
                    lock (anchorsLock) hostAnchors[id] = anchor;
                }
                // While the ship is still, anchors follow the flower, so moves by players or
                // physics are accepted. A flower that left the ship loses its anchor.
                if (!moved)
                {
                    if (!item.isInShipRoom && !item.isInElevator && !WithinShipVolume(ship, item.transform.position)) { lock (anchorsLock) hostAnchors.Remove(id); continue; }
                    anchor.local = ship.InverseTransformPoint(item.transform.position);
                    continue;
                }
                Vector3 expected = ship.TransformPoint(anchor.local);
                Vector3 error = item.transform.position - expected;
                // While the ship moves, a flower more than 0.03 units (0.0009 = 0.03²) from where
                // its anchor says it should be is snapped back.
                if (error.sqrMagnitude > 0.0009f) item.transform.position = expected;
            }
        }
        else
        {
            KeyValuePair<ulong, ShipAnchor>[] copies;
            // Entries are copied under the lock so the loop can remove from guestAnchors without
            // modifying the collection it is iterating.
            lock (anchorsLock) copies = new List<KeyValuePair<ulong, ShipAnchor>>(guestAnchors).ToArray();
            foreach (KeyValuePair<ulong, ShipAnchor> pair in copies)
            {
                GrabbableObject item = FlowerById(pair.Key);
                if (item == null || item.isHeld || item.isPocketed) continue;
                ShipAnchor anchor = pair.Value;
                if (anchor.ship)
                {
                    Vector3 expected = ship.TransformPoint(anchor.local);
                    Vector3 drift = item.transform.position - expected;
                    // The guest tolerance is 0.2 units (0.04 = 0.2²). The anchor stays, so it is
                    // reapplied every frame until a newer packet replaces it.
                    if (drift.sqrMagnitude > 0.04f) item.transform.position = expected;
                    item.isInShipRoom = true; item.isInElevator = true;
                }
                else
                {
                    Vector3 delta = item.transform.position - anchor.world;
                    // World anchors are one-shot. The flower is snapped only if it is more than
                    // 0.75 units off (0.5625 = 0.75²), and the entry is then removed.
                    if (delta.sqrMagnitude > 0.5625f) item.transform.position = anchor.world;
                    lock (anchorsLock) guestAnchors.Remove(pair.Key);
                }
            }
        }
    }

    /// <summary>
    /// Host postfix on the variant's BeginMetamorphosis. It records the bloom's birth position and
    /// stops its navigation so the growth phase starts in place.
    /// </summary>
    private static void CaptureOmegaBirth(object __instance)
    {
        NetworkManager net = NetworkManager.Singleton;
        if (net == null || !net.IsServer || __instance == null) return;
        CadaverBloomAI bloom = bloomField.GetValue(__instance) as CadaverBloomAI;
        if (bloom == null) return;
        // The host calls BeginMetamorphosis again every 0.6 s, and the original returns early once
        // started, so only the first call (the birth) is captured.
        if (omegaAnchors.TryGetValue(__instance, out _)) return;
        omegaAnchors.Add(__instance, new OmegaAnchor { pos = bloom.transform.position });
        bloom.inSpecialAnimation = true;
        bloom.movingTowardsTargetPlayer = false;
        if (bloom.agent != null && bloom.agent.isActiveAndEnabled && bloom.agent.isOnNavMesh)
        {
            bloom.agent.ResetPath();
            bloom.agent.isStopped = true;
            bloom.agent.velocity = Vector3.zero;
        }
    }

    /// <summary>
    /// Postfix on the variant's LateUpdate. On guests it follows the synced clock: from 0 up to
    /// 6.85 s it pins the bloom at the host's anchor, and after that it releases the agent. On the
    /// host it does the same from morphAt, then starts the chase.
    /// </summary>
    private static void FreezeOmegaDuringGrowth(object __instance)
    {
        NetworkManager guestNet = NetworkManager.Singleton;
        if (guestNet != null && !guestNet.IsServer)
        {
            CadaverBloomAI visualBloom = bloomField.GetValue(__instance) as CadaverBloomAI;
            SyncedOmega shared;
            if (visualBloom != null && visualBloom.NetworkObject != null &&
                guestOmegaSync.TryGetValue(visualBloom.NetworkObject.NetworkObjectId, out shared))
            {
                double visualElapsed = guestNet.ServerTime.Time - shared.epochServerTime;
                // A negative elapsed value means the server clock has not reached the epoch yet,
                // so the guest leaves the bloom untouched.
                if (visualElapsed >= 0.0 && visualElapsed < 6.85)
                {
                    visualBloom.inSpecialAnimation = true;
                    NavMeshAgent visualAgent = visualBloom.agent;
                    if (visualAgent != null && visualAgent.isActiveAndEnabled && visualAgent.isOnNavMesh)
                    {
                        visualAgent.isStopped = true;
                        visualAgent.velocity = Vector3.zero;
                        // A warp happens only when the bloom is more than 0.05 units (0.0025 =
                        // 0.05²) from the anchor, so a bloom already in place is not re-warped
                        // every frame.
                        if ((visualBloom.transform.position - shared.anchor).sqrMagnitude > 0.0025f) visualAgent.Warp(shared.anchor);
                    }
                    else visualBloom.transform.position = shared.anchor;
                }
                else if (visualElapsed >= 6.85)
                {
                    visualBloom.inSpecialAnimation = false;
                    NavMeshAgent visualAgent = visualBloom.agent;
                    if (visualAgent != null && visualAgent.isActiveAndEnabled && visualAgent.isOnNavMesh)
                    {
                        visualAgent.isStopped = false;
                    }
                }
            }
            return;
        }
        NetworkManager net = NetworkManager.Singleton;
        if (net == null || !net.IsServer || __instance == null || !(bool)morphActive.GetValue(__instance)) return;
        // Example: with morphAt at 100 and Time.time at 103, elapsed is 3 and the bloom stays
        // frozen. At 107, elapsed is 7 and the chase branch runs.
        float elapsed = Time.time - (float)morphAt.GetValue(__instance);
        CadaverBloomAI bloom = bloomField.GetValue(__instance) as CadaverBloomAI;
        if (bloom == null || bloom.isEnemyDead || elapsed < 0f) return;
        if (elapsed >= 6.85f)
        {
            bloom.inSpecialAnimation = false;
            OmegaAnchor state;
            if (!omegaAnchors.TryGetValue(__instance, out state))
            {
                state = new OmegaAnchor { pos = bloom.transform.position };
                omegaAnchors.Add(__instance, state);
            }
            NavMeshAgent chaseAgent = bloom.agent;
            // Once the agent is seen moving faster than about 0.35 units/s (0.12 is that speed
            // squared), chaseMoving latches and kicks stop.
            if (chaseAgent != null && chaseAgent.isActiveAndEnabled && chaseAgent.isOnNavMesh && !chaseAgent.isStopped &&
                chaseAgent.velocity.sqrMagnitude > 0.12f)
            {
                state.chaseMoving = true;
            }
            // Until movement is seen, a chase kick is retried at most every 0.35 s.
            if (!state.chaseMoving && Time.time >= state.nextKick)
            {
                state.nextKick = Time.time + 0.35f;
                KickStartOmegaChase(bloom, state);
            }
            return;
        }
        bloom.inSpecialAnimation = true;
        OmegaAnchor anchor;
        if (!omegaAnchors.TryGetValue(__instance, out anchor))
        {
            anchor = new OmegaAnchor { pos = bloom.transform.position };
            omegaAnchors.Add(__instance, anchor);
        }
        NavMeshAgent agent = bloom.agent;
        if (agent != null && agent.isActiveAndEnabled && agent.isOnNavMesh)
        {
            agent.isStopped = true;
            // The agent is warped rather than having its transform set, so the NavMeshAgent's
            // internal position stays in agreement.
            if ((bloom.transform.position - anchor.pos).sqrMagnitude > 0.0025f) agent.Warp(anchor.pos);
            agent.velocity = Vector3.zero;
        }
        else if ((bloom.transform.position - anchor.pos).sqrMagnitude > 0.0025f)
        {
            bloom.transform.position = anchor.pos;
        }
        bloom.movingTowardsTargetPlayer = false;
    }

    /// <summary>
    /// Postfix on the hazard's ApplyPoisonDamage. It shows a HUD tip to a living local player each
    /// time the method runs on this machine. The text is a fixed string and is not read from the
    /// call.
    /// </summary>
    private static void ShowPoisonTick(object __instance)
    {
        try
        {
            GameNetworkManager manager = GameNetworkManager.Instance;
            if (manager == null || manager.localPlayerController == null || manager.localPlayerController.isPlayerDead) return;
            if (HUDManager.Instance != null) HUDManager.Instance.DisplayTip("FLOWEY", "POISON: -4 HP (active)");
        }
        catch (Exception e) { if (Instance != null) Instance.Logger.LogWarning("FLOWEY73 poison HUD: " + e.Message); }
    }

    /// <summary>
    /// Forces a chase from the host. If the agent is off the NavMesh, it samples the nearest
    /// NavMesh point within 2.5 units for this agent type and re-enables the agent there so it can
    /// attach. It then targets the nearest living, controlled player on the bloom's side and
    /// switches to behaviour state 1.
    /// </summary>
    private static void KickStartOmegaChase(CadaverBloomAI bloom, OmegaAnchor state)
    {
        if (bloom == null || bloom.isEnemyDead) return;
        try
        {
            NavMeshAgent agent = bloom.agent;
            if (agent == null) return;
            if (!agent.isActiveAndEnabled || !agent.isOnNavMesh)
            {
                NavMeshQueryFilter filter = new NavMeshQueryFilter { agentTypeID = agent.agentTypeID, areaMask = -1 };
                NavMeshHit hit;
                if (NavMesh.SamplePosition(bloom.transform.position, out hit, 2.5f, filter))
                {
                    // The agent is disabled before the transform moves, then re-enabled, so it
                    // re-attaches at the new point instead of fighting the move.
                    if (agent.enabled) agent.enabled = false;
                    bloom.transform.position = hit.position;
                    agent.transform.position = hit.position;
                    agent.enabled = true;
                }
                if (!agent.isActiveAndEnabled || !agent.isOnNavMesh)
                {
                    if (!state.navWarning && Instance != null)
                    {
                        state.navWarning = true;
                        Instance.Logger.LogWarning("FLOWEY76: Omega cannot chase yet; agent not on NavMesh");
                    }
                    return;
                }
            }
            StartOfRound rounds = StartOfRound.Instance;
            if (rounds == null || rounds.allPlayerScripts == null) return;
            PlayerControllerB target = null;
            float best = float.MaxValue;
            for (int i = 0; i < rounds.allPlayerScripts.Length; i++)
            {
                PlayerControllerB player = rounds.allPlayerScripts[i];
                if (player == null || player.isPlayerDead || !player.isPlayerControlled) continue;
                // Skips players on the other side from the bloom: a player inside while the bloom
                // is outside, or a player outside while the bloom is inside.
                if (player.isInsideFactory == bloom.isOutside) continue;
                float d = (player.transform.position - bloom.transform.position).sqrMagnitude;
                if (d < best) { best = d; target = player; }
            }
            if (target == null) return;
            bloom.hasBurst = true;
            bloom.inSpecialAnimation = false;
            bloom.targetPlayer = target;
            bloom.movingTowardsTargetPlayer = true;
            if (bloom.currentBehaviourStateIndex != 1) bloom.SwitchToBehaviourState(1);
            agent.isStopped = false;
            // A new destination is set only when there is no path, the agent has nearly arrived,
            // or it has nearly stalled. Otherwise the path in progress is not reset on every kick.
            if (!agent.hasPath || agent.remainingDistance < 0.05f || agent.velocity.sqrMagnitude < 0.12f)
                agent.SetDestination(target.transform.position);
            if (!state.releaseLogged && Instance != null)
            {
                state.releaseLogged = true;
                Instance.Logger.LogInfo("FLOWEY76: Omega chase resumed immediately after 4s rise; state=" +
                    bloom.currentBehaviourStateIndex + ", target=" + target.playerClientId + ", onNavMesh=" + agent.isOnNavMesh);
            }
        }
        catch (Exception e)
        {
            // Failures are logged once per omega through navWarning. Because chaseMoving stays
            // false, FreezeOmegaDuringGrowth tries again 0.35 s later.
            if (!state.navWarning && Instance != null)
            {
                state.navWarning = true;
                Instance.Logger.LogWarning("FLOWEY76: chase setup retry: " + e.Message);
            }
        }
    }

    /// <summary>
    /// Runs before other prefixes; returning false skips the original, so weapon hits are ignored
    /// until the emergence check passes.
    /// </summary>
    [HarmonyPriority(Priority.First)]
    private static bool BlockOmegaHitDuringGrowth(object __instance)
    {
        return HasCompletedOmegaEmergence(__instance);
    }

    /// <summary>
    /// Applies to every EnemyAI hit. Non-bloom enemies, and blooms without the variant component,
    /// pass through unchanged.
    /// </summary>
    [HarmonyPriority(Priority.First)]
    private static bool BlockNativeHitDuringGrowth(EnemyAI __instance)
    {
        CadaverBloomAI bloom = __instance as CadaverBloomAI;
        if (bloom == null) return true;
        Component variant = bloom.GetComponent(omegaType);
        return variant == null || HasCompletedOmegaEmergence(variant);
    }

    /// <summary>
    /// Allows hits only once metamorphosis has started and 7.6 s have passed. A null variant allows
    /// the hit. A variant that has not started, or a reflection failure, blocks it. Example:
    /// morphAt 10 and Time.time 17 gives 7 s, which is blocked; at 17.6 the hit is allowed.
    /// </summary>
    private static bool HasCompletedOmegaEmergence(object variant)
    {
        if (variant == null) return true;
        try
        {
            if (!(bool)morphActive.GetValue(variant)) return false;
            return Time.time - (float)morphAt.GetValue(variant) >= 7.6f;
        }
        catch (Exception e)
        {
            if (Instance != null) Instance.Logger.LogWarning("FLOWEY76: damage guard: " + e.Message);
            return false;
        }
    }

    /// <summary>
    /// Host only, eight times per second. It scans every spawned object for a live bloom whose
    /// variant is in the first 15 s of metamorphosis, and sends each one's birth time in
    /// server-time terms along with its anchor. It creates a missing anchor so guests always get a
    /// position.
    /// </summary>
    private void BroadcastOmegaClock(NetworkManager net)
    {
        if (net == null || net.SpawnManager == null || net.CustomMessagingManager == null || Time.unscaledTime < nextOmegaSync)
            return;
        nextOmegaSync = Time.unscaledTime + 0.125f; // Eight authoritative clocks per second.
        foreach (var pair in net.SpawnManager.SpawnedObjects)
        {
            NetworkObject spawned = pair.Value;
            if (spawned == null || !spawned.IsSpawned) continue;
            CadaverBloomAI bloom = spawned.GetComponentInChildren<CadaverBloomAI>(true);
            if (bloom == null || bloom.isEnemyDead) continue;
            Component variant = bloom.GetComponent(omegaType);
            if (variant == null || !(bool)morphActive.GetValue(variant)) continue;
            float elapsed = Time.time - (float)morphAt.GetValue(variant);
            if (elapsed < 0f || elapsed > 15f) continue;
            OmegaAnchor anchor;
            if (!omegaAnchors.TryGetValue(variant, out anchor))
            {
                anchor = new OmegaAnchor { pos = bloom.transform.position };
                omegaAnchors.Add(variant, anchor);
            }
            ulong source = (ulong)omegaSourceId.GetValue(variant);
            // Converts local elapsed time into a server-time epoch. For example, server time 200.0
            // with 3.2 s elapsed gives 196.8; a guest whose ServerTime reads 199.0 then derives
            // 2.2 s.
            double birth = net.ServerTime.Time - elapsed;
            for (int i = 0; i < net.ConnectedClientsIds.Count; i++)
            {
                ulong target = net.ConnectedClientsIds[i];
                if (target == net.LocalClientId) continue;
                try
                {
                    // Payload is visual id, source id and birth (8 bytes each) plus three floats,
                    // 36 bytes in total, which fits the 64-byte buffer. OnOmegaSync reads it in
                    // this order.
                    using (FastBufferWriter writer = new FastBufferWriter(64, Allocator.Temp))
                    {
                        ulong visual = spawned.NetworkObjectId;
                        writer.WriteValueSafe(in visual);
                        writer.WriteValueSafe(in source);
                        writer.WriteValueSafe(in birth);
                        writer.WriteValueSafe(in anchor.pos.x);
                        writer.WriteValueSafe(in anchor.pos.y);
                        writer.WriteValueSafe(in anchor.pos.z);
                        net.CustomMessagingManager.SendNamedMessage(OmegaSyncMessage, target, writer, NetworkDelivery.Unreliable);
                    }
                }
                catch (Exception e)
                {
                    // The warning flag is shared with the guest-side clock handlers, so at most
                    // one of these warnings is logged per plugin instance.
                    if (!omegaSyncWarned)
                    {
                        omegaSyncWarned = true;
                        Logger.LogWarning("FLOWEY77 server emergence clock: " + e.Message);
                    }
                }
            }
        }
    }

    /// <summary>
    /// Guest-only handler that accepts packets only from the server. A packet whose epoch is more
    /// than 0.5 s earlier than the stored one is dropped, which guards against reordered unreliable
    /// packets. For example, with 196.8 stored, 196.2 is dropped and 196.5 replaces it.
    /// </summary>
    private void OnOmegaSync(ulong sender, FastBufferReader reader)
    {
        NetworkManager net = NetworkManager.Singleton;
        if (net == null || net.IsServer || sender != NetworkManager.ServerClientId) return;
        try
        {
            ulong id, source; double serverTime;
            reader.ReadValueSafe(out id);
            reader.ReadValueSafe(out source);
            reader.ReadValueSafe(out serverTime);
            float x, y, z;
            reader.ReadValueSafe(out x); reader.ReadValueSafe(out y); reader.ReadValueSafe(out z);
            SyncedOmega existing;
            if (guestOmegaSync.TryGetValue(id, out existing) && serverTime < existing.epochServerTime - 0.5)
                return;
            guestOmegaSync[id] = new SyncedOmega
            {
                epochServerTime = serverTime,
                anchor = new Vector3(x, y, z),
                sourceFlowerId = source,
                receivedAt = Time.unscaledTime
            };
        }
        catch (Exception e) { Logger.LogWarning("FLOWEY77 emergence sync receive: " + e.Message); }
    }

    /// <summary>
    /// Guest side. For each omega clock heard within the last 18 s, it starts the source flower's
    /// metamorphosis locally if needed and backdates its start time, so the flower's local elapsed
    /// time matches the server's.
    /// </summary>
    private void SyncGuestFlowerVisuals(NetworkManager net)
    {
        if (net.SpawnManager == null) return;
        List<ulong> expired = new List<ulong>();
        foreach (KeyValuePair<ulong, SyncedOmega> row in guestOmegaSync)
        {
            SyncedOmega state = row.Value;
            if (Time.unscaledTime - state.receivedAt > 18f) { expired.Add(row.Key); continue; }
            NetworkObject flower;
            // A source id of ulong.MaxValue, or a source flower not spawned here, is skipped
            // without expiring the entry.
            if (state.sourceFlowerId == ulong.MaxValue ||
                !net.SpawnManager.SpawnedObjects.TryGetValue(state.sourceFlowerId, out flower) || flower == null)
                continue;
            Component item = flower.GetComponent(itemType);
            if (item == null) continue;
            float elapsed = (float)Math.Max(0.0, net.ServerTime.Time - state.epochServerTime);
            try
            {
                if (!(bool)flowerMorphStarted.GetValue(item)) startFlowerMorph.Invoke(item, null);
                // Setting the start to Time.time minus elapsed makes Time.time minus start equal
                // the server-derived elapsed value on every frame.
                flowerMorphStartTime.SetValue(item, Time.time - elapsed);
            }
            catch (Exception e)
            {
                if (!omegaSyncWarned)
                {
                    omegaSyncWarned = true;
                    Logger.LogWarning("FLOWEY77 flower clock: " + e.Message);
                }
            }
        }
        // Expired keys are removed after the loop, because a Dictionary cannot be modified while
        // it is being enumerated.
        for (int i = 0; i < expired.Count; i++) guestOmegaSync.Remove(expired[i]);
    }

    /// <summary>
    /// Guest prefix on the variant's LateUpdate. Before the original runs, it starts the variant's
    /// metamorphosis with the source id and elapsed time if it has not started, backdates morphAt
    /// to the shared clock, and pins the bloom at the host's anchor during the first 6.85 s.
    /// </summary>
    private static void PreSyncOmegaVisual(object __instance)
    {
        NetworkManager net = NetworkManager.Singleton;
        if (net == null || net.IsServer || __instance == null) return;
        CadaverBloomAI bloom = bloomField.GetValue(__instance) as CadaverBloomAI;
        if (bloom == null || bloom.NetworkObject == null || bloom.isEnemyDead) return;
        SyncedOmega state;
        if (!guestOmegaSync.TryGetValue(bloom.NetworkObject.NetworkObjectId, out state)) return;
        float elapsed = (float)Math.Max(0.0, net.ServerTime.Time - state.epochServerTime);
        try
        {
            if (!(bool)morphActive.GetValue(__instance))
                startOmegaMorph.Invoke(__instance, new object[] { state.sourceFlowerId, elapsed });
            morphAt.SetValue(__instance, Time.time - elapsed);
            if (elapsed < 6.85f) bloom.transform.position = state.anchor;
        }
        catch (Exception e)
        {
            if (Instance != null && !Instance.omegaSyncWarned)
            {
                Instance.omegaSyncWarned = true;
                Instance.Logger.LogWarning("FLOWEY77 shared emergence visual: " + e.Message);
            }
        }
    }

    /// <summary>
    /// Returns the first controlled, living player whose actualClientId matches the sender, or null
    /// if there is none.
    /// </summary>
    private static PlayerControllerB SenderPlayer(ulong sender)
    {
        StartOfRound rounds = StartOfRound.Instance;
        if (rounds == null || rounds.allPlayerScripts == null) return null;
        for (int i = 0; i < rounds.allPlayerScripts.Length; i++)
        {
            PlayerControllerB player = rounds.allPlayerScripts[i];
            if (player != null && player.isPlayerControlled && !player.isPlayerDead && player.actualClientId == sender) return player;
        }
        return null;
    }

    /// <summary>
    /// A guest request is valid only for a spawned flower lying free (not held or pocketed) whose
    /// conversation has not ended, and only when the sender's player is within 7.5 units of it.
    /// </summary>
    private static bool ValidGuestFlower(ulong sender, ulong id, out GrabbableObject item, out PlayerControllerB player)
    {
        item = FlowerById(id); player = SenderPlayer(sender);
        if (item == null || player == null || item.isHeld || item.isPocketed || (bool)endedField.GetValue(item)) return false;
        return (player.transform.position - item.transform.position).sqrMagnitude <= 7.5f * 7.5f;
    }

    /// <summary>
    /// Host handler for guest proximity reports. It ignores the host's own id, refreshes the
    /// 1.5-second presence entry, and starts the host-side dialogue with that player when no
    /// listener is set.
    /// </summary>
    private void OnGuestPresence(ulong sender, FastBufferReader reader)
    {
        NetworkManager net = NetworkManager.Singleton;
        if (net == null || !net.IsServer || sender == net.LocalClientId) return;
        try
        {
            ulong id; reader.ReadValueSafe(out id);
            GrabbableObject item; PlayerControllerB player;
            if (!ValidGuestFlower(sender, id, out item, out player)) return;
            liveGuestPresence[id] = new GuestPresence { sender = sender, expires = Time.unscaledTime + 1.5f };
            if (listenerField.GetValue(item) == null) { startDialogue.Invoke(item, new object[] { player }); Logger.LogInfo("FLOWEY78 guest proximity started host dialogue; client=" + sender); }
        }
        catch (Exception e) { Logger.LogWarning("FLOWEY78 guest proximity: " + e.Message); }
    }

    /// <summary>
    /// Host handler for guest clicks, sent reliably. It refreshes presence, and then either starts
    /// the dialogue (which counts as advanced) or calls the plugin's AdvanceDialogue and reads its
    /// bool result.
    /// </summary>
    private void OnGuestClick(ulong sender, FastBufferReader reader)
    {
        NetworkManager net = NetworkManager.Singleton;
        if (net == null || !net.IsServer || sender == net.LocalClientId) return;
        try
        {
            ulong id; reader.ReadValueSafe(out id);
            GrabbableObject item; PlayerControllerB player;
            if (!ValidGuestFlower(sender, id, out item, out player)) return;
            liveGuestPresence[id] = new GuestPresence { sender = sender, expires = Time.unscaledTime + 1.5f };
            bool startedNow = listenerField.GetValue(item) == null;
            if (startedNow) startDialogue.Invoke(item, new object[] { player });
            bool advanced = startedNow || (bool)advanceDialogue.Invoke(item, null);
            Logger.LogInfo("FLOWEY78 guest dialogue click: client=" + sender + " advanced=" + advanced);
        }
        catch (Exception e) { Logger.LogWarning("FLOWEY78 guest dialogue click: " + e.Message); }
    }

    /// <summary>
    /// Host postfix on GetNearbyPlayer. It fills in a recently reported guest only when the
    /// original found nobody and the requested radius is at most 6.5. Its own distance check uses
    /// 7.5 units, the same as ValidGuestFlower. An expired entry is removed on sight.
    /// </summary>
    private static void HostRecognizeGuestPresence(object __instance, float radius, ref PlayerControllerB __result)
    {
        if (__result != null || radius > 6.5f) return;
        NetworkManager net = NetworkManager.Singleton;
        GrabbableObject item = __instance as GrabbableObject;
        if (net == null || !net.IsServer || item == null || item.NetworkObject == null) return;
        GuestPresence presence;
        if (!liveGuestPresence.TryGetValue(item.NetworkObject.NetworkObjectId, out presence)) return;
        if (Time.unscaledTime > presence.expires) { liveGuestPresence.Remove(item.NetworkObject.NetworkObjectId); return; }
        PlayerControllerB player = SenderPlayer(presence.sender);
        if (player != null && (player.transform.position - item.transform.position).sqrMagnitude <= 7.5f * 7.5f) __result = player;
    }

    /// <summary>
    /// Prefix on the plugin's closest-conversation handler. The host runs the original unchanged,
    /// but guests never do. A guest holding a flower gets true without sending anything, because
    /// held-flower clicks go to HandleGuestHeldMusicClick. Otherwise the nearest flower gets a
    /// reliable click packet, and the result reflects whether the send succeeded.
    /// </summary>
    private static bool GuestDialogueClickIntercept(PlayerControllerB localPlayer, ref bool __result)
    {
        NetworkManager net = NetworkManager.Singleton;
        if (net == null || !net.IsListening || net.IsServer) return true;
        if (localPlayer == null || localPlayer.isPlayerDead) { __result = false; return false; }
        if (GetHeldFlower(localPlayer) != null) { __result = true; return false; }
        GrabbableObject near = GetNearbyGuestFlower(localPlayer);
        if (near == null) { __result = false; return false; }
        __result = Instance != null && Instance.SendGuestPacket(GuestClickMessage, near.NetworkObject.NetworkObjectId);
        return false;
    }

    /// <summary>
    /// Finds the nearest eligible free flower strictly within 3.75 units; the starting best
    /// distance is 3.75² = 14.0625.
    /// </summary>
    private static GrabbableObject GetNearbyGuestFlower(PlayerControllerB player)
    {
        IEnumerable items = activeFlowers.GetValue(null) as IEnumerable;
        if (items == null || player == null) return null;
        GrabbableObject best = null; float bestDistance = 3.75f * 3.75f;
        foreach (object instance in items)
        {
            GrabbableObject item = instance as GrabbableObject;
            if (item == null || !item.isActiveAndEnabled || item.NetworkObject == null || !item.NetworkObject.IsSpawned || item.isHeld || item.isPocketed || (bool)endedField.GetValue(item)) continue;
            float d = (item.transform.position - player.transform.position).sqrMagnitude;
            if (d < bestDistance) { bestDistance = d; best = item; }
        }
        return best;
    }

    /// <summary>
    /// Checks, in order: the server-side held object, then the selected slot, then any active
    /// flower whose playerHeldBy is this player and that is not pocketed. The first check of the
    /// right type wins.
    /// </summary>
    private static GrabbableObject GetHeldFlower(PlayerControllerB player)
    {
        if (player == null) return null;
        if (player.currentlyHeldObjectServer != null && itemType.IsInstanceOfType(player.currentlyHeldObjectServer)) return player.currentlyHeldObjectServer;
        if (player.ItemSlots != null && player.currentItemSlot >= 0 && player.currentItemSlot < player.ItemSlots.Length &&
            player.ItemSlots[player.currentItemSlot] != null && itemType.IsInstanceOfType(player.ItemSlots[player.currentItemSlot]))
            return player.ItemSlots[player.currentItemSlot];
        IEnumerable items = activeFlowers.GetValue(null) as IEnumerable;
        if (items != null) foreach (object instance in items)
        {
            GrabbableObject item = instance as GrabbableObject;
            if (item != null && ReferenceEquals(item.playerHeldBy, player) && !item.isPocketed) return item;
        }
        return null;
    }

    /// <summary>
    /// Every 0.33 s, a living guest that holds no flower reports the nearest free flower. Against
    /// the host's 1.5-second expiry, presence survives about four consecutive lost unreliable
    /// packets.
    /// </summary>
    private void SendGuestPresence(NetworkManager net)
    {
        if (Time.unscaledTime < nextGuestPresence) return;
        nextGuestPresence = Time.unscaledTime + 0.33f;
        GameNetworkManager manager = GameNetworkManager.Instance;
        PlayerControllerB local = manager == null ? null : manager.localPlayerController;
        if (local == null || local.isPlayerDead || GetHeldFlower(local) != null) return;
        GrabbableObject near = GetNearbyGuestFlower(local);
        if (near != null) SendGuestPacket(GuestPresenceMessage, near.NetworkObject.NetworkObjectId);
    }

    /// <summary>
    /// Sends just the flower id (8 bytes) to the server. Presence packets use unreliable delivery
    /// because they repeat; clicks use reliable, sequenced delivery. Returns false on the host,
    /// when not listening, or when the send throws.
    /// </summary>
    private bool SendGuestPacket(string message, ulong flowerId)
    {
        NetworkManager net = NetworkManager.Singleton;
        if (net == null || net.IsServer || !net.IsListening || net.CustomMessagingManager == null) return false;
        try
        {
            using (FastBufferWriter writer = new FastBufferWriter(16, Allocator.Temp))
            {
                writer.WriteValueSafe(in flowerId);
                net.CustomMessagingManager.SendNamedMessage(message, NetworkManager.ServerClientId, writer, message == GuestPresenceMessage ? NetworkDelivery.Unreliable : NetworkDelivery.ReliableSequenced);
            }
            return true;
        }
        catch (Exception e) { Logger.LogWarning("FLOWEY78 guest send " + message + ": " + e.Message); return false; }
    }

    /// <summary>
    /// Guest only, called from Update. A left-button press while holding a flower calls the
    /// plugin's TryToggleMusic directly. The BeforeToggle and AfterToggle patches then forward any
    /// resulting change to the host.
    /// </summary>
    private void HandleGuestHeldMusicClick()
    {
        Mouse mouse = Mouse.current;
        if (mouse == null || !mouse.leftButton.wasPressedThisFrame) return;
        GameNetworkManager manager = GameNetworkManager.Instance;
        GrabbableObject held = GetHeldFlower(manager == null ? null : manager.localPlayerController);
        if (held != null && !held.isPocketed && toggleMusic != null)
        {
            toggleMusic.Invoke(held, null);
            Logger.LogInfo("FLOWEY78 guest music LMB recognized.");
        }
    }

    /// <summary>
    /// Postfix on the item's Start. It makes the dialogue voice fully 3D with linear falloff
    /// between 0.7 and 8 units, so only nearby players hear it clearly.
    /// </summary>
    private static void SetDialogueSpatialAudio(object __instance)
    {
        if (__instance == null || dialogueAudioField == null) return;
        AudioSource source = dialogueAudioField.GetValue(__instance) as AudioSource;
        if (source == null) return;
        source.spatialBlend = 1f;
        source.minDistance = 0.7f;
        source.maxDistance = 8f;
        source.rolloffMode = AudioRolloffMode.Linear;
    }

    /// <summary>
    /// Counts Transform.SetParent(Transform, bool) calls and requires exactly two. On any other
    /// count, it logs a warning and returns the code unchanged instead of aborting the load. Each
    /// match becomes a static call to SafeFlowerReparent; the instance receiver becomes the first
    /// argument, so the stack shape is unchanged.
    /// </summary>
    private static IEnumerable<CodeInstruction> AvoidGuestFlowerReparent(IEnumerable<CodeInstruction> stream)
    {
        List<CodeInstruction> code = new List<CodeInstruction>(stream);
        MethodInfo replacement = AccessTools.Method(typeof(FloweyStability73), "SafeFlowerReparent");
        int expected = 0;
        for (int i = 0; i < code.Count; i++)
        {
            if (code[i].opcode != OpCodes.Callvirt && code[i].opcode != OpCodes.Call) continue;
            MethodInfo m = code[i].operand as MethodInfo;
            if (m != null && m.Name == "SetParent" && m.DeclaringType == typeof(Transform) &&
                m.GetParameters().Length == 2 && m.GetParameters()[1].ParameterType == typeof(bool)) expected++;
        }
        if (expected != 2)
        {
            if (Instance != null) Instance.Logger.LogWarning("FLOWEY78 guest pickup parent patch skipped: unexpected SetParent count=" + expected);
            return code;
        }
        for (int i = 0; i < code.Count; i++)
        {
            if (code[i].opcode != OpCodes.Callvirt && code[i].opcode != OpCodes.Call) continue;
            MethodInfo m = code[i].operand as MethodInfo;
            if (m == null || m.Name != "SetParent" || m.DeclaringType != typeof(Transform) ||
                m.GetParameters().Length != 2 || m.GetParameters()[1].ParameterType != typeof(bool)) continue;
            // The opcode becomes call because the replacement is static, and callvirt on a static
            // method is not valid.
            code[i].opcode = OpCodes.Call;
            code[i].operand = replacement;
        }
        return code;
    }

    /// <summary>
    /// Stands in for Transform.SetParent. On a listening guest, it skips reparenting any transform
    /// that has the flower component on itself or a parent. Everywhere else it forwards the call
    /// unchanged.
    /// </summary>
    private static void SafeFlowerReparent(Transform subject, Transform parent, bool keepWorld)
    {
        if (subject == null) return;
        NetworkManager net = NetworkManager.Singleton;
        if (net != null && net.IsListening && !net.IsServer && itemType != null && subject.GetComponentInParent(itemType) != null)
            return;
        subject.SetParent(parent, keepWorld);
    }
}
