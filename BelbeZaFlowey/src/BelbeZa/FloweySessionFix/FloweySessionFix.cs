/*
 * Patches the FLOWEY item plugin, found by reflection at load, so its runtime clones fit the
 * game's save, ship-reset and round-despawn steps, and so guest dialogue clicks and music toggles
 * reach the host through Netcode named messages. Awake resolves the plugin's types and private
 * members and installs Harmony hooks on flower start, grab, discard and destroy, on soil updates,
 * and on round, save and despawn methods. Those hooks clear inherited hide flags on clones,
 * destroy soil objects, and start a delayed cleanup of unspawned clones. Update polls on fixed
 * intervals to register message handlers, re-publish host state, release a stuck grab animation
 * and prune dead list entries. Static sets and dictionaries keyed by instance id or client id hold
 * per-session state; round awake and plugin destroy clear them.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace BelbeZa.FloweySessionFix
{
    // v1.0.4: keep native save/session lifecycle compatibility. NetworkVariable access is
    // intentionally avoided; all remote state is exchanged through supported Netcode messages.
    [BepInPlugin("belbeza.flowey.sessionfix", "FLOWEY Multiplayer and Save Lifecycle Fix", "1.0.4")]
    [BepInDependency("belbeza.flowey.item", BepInDependency.DependencyFlags.HardDependency)]
    public sealed class FloweySessionFix : BaseUnityPlugin
    {
        /// <summary>
        /// Set first in Awake; static helpers that can run from patches still check it for null
        /// before logging.
        /// </summary>
        private static ManualLogSource Log;
        /// <summary>
        /// Stays null when Awake finds no plugin classes, and most helpers return early on that.
        /// </summary>
        private static Type FlowerType;
        private static Type GroundLifetimeType;
        /// <summary>
        /// The plugin's own dialogue request, used only when the named-message path cannot send.
        /// </summary>
        private static MethodInfo RequestClick;
        private static FieldInfo ActiveFlowersField;
        private static FieldInfo GroundInstanceField;
        private static FieldInfo InsertedBatteryField;
        private static ConstructorInfo BatteryConstructor;
        private static FieldInfo OriginalPrefabField;
        private static FloweySessionFix instance;
        /// <summary>
        /// These pickup fields feed RecoverPickupAnimation; -100 in lastPickupTime means no pickup
        /// is pending, since that check needs a value of 0 or more.
        /// </summary>
        private static Component lastPickupPlayer;
        /// <summary>
        /// Frame of the last guest click sent, so GuestDialoguePrefix and PluginUpdatePostfix never
        /// both send in one frame.
        /// </summary>
        private static int lastGuestClickFrame = -1;
        private static bool pickupRepairLogged;
        private static float lastPickupTime = -100f;
        private static int lastPickupPlayerId = -1;
        /// <summary>
        /// Next run times for the Update timers, compared against Time.unscaledTime; both start at
        /// 0 so the first Update runs every timer.
        /// </summary>
        private static float nextPickupCheck;
        private static float nextPrune;
        private static Type netManagerType, gameManagerType, mouseType;
        /// <summary>
        /// Per-type cache of FindMember results; a member that was not found is cached as null, so
        /// it is not searched for again.
        /// </summary>
        private static readonly Dictionary<Type, Dictionary<string, MemberInfo>> memberCache = new Dictionary<Type, Dictionary<string, MemberInfo>>();
        /// <summary>
        /// Instance ids of soil objects whose colliders were already turned off.
        /// </summary>
        private static readonly HashSet<int> preparedSoil = new HashSet<int>();
        /// <summary>
        /// Time.unscaledTime when a soil owner was first seen unspawned, keyed by the owner
        /// GameObject's instance id.
        /// </summary>
        private static readonly Dictionary<int, float> firstUnspawnedSeenAt = new Dictionary<int, float>();
        /// <summary>
        /// Flowers that had hide flags cleared; the delayed cleanup may destroy these if they stay
        /// unspawned.
        /// </summary>
        private static readonly HashSet<int> runtimeClonesOriginallyHidden = new HashSet<int>();
        private static int lastRoundAuditFrame = -1;
        private static readonly Dictionary<ulong, int> lastGuestMusicFrame = new Dictionary<ulong, int>();
        /// <summary>
        /// Per-client time of the last accepted request, checked by AcceptRequest.
        /// </summary>
        private static readonly Dictionary<ulong, float> lastServerDialogueClick = new Dictionary<ulong, float>();
        private static readonly Dictionary<ulong, float> lastServerMusicClick = new Dictionary<ulong, float>();
        /// <summary>
        /// Flowers whose threat countdown was seen running; a flower stays latched until round
        /// awake or plugin destroy clears the set.
        /// </summary>
        private static readonly HashSet<int> latchedEerieFlowey = new HashSet<int>();
        /// <summary>
        /// DeclaredOnly makes each lookup see one class only, so FindMember and
        /// HasDeclaredMethodInHierarchy walk BaseType themselves.
        /// </summary>
        private const BindingFlags ReflectionFlags = BindingFlags.Static | BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;

        // Distinct v2 transport names: an older peer never receives an unknown payload shape.
        private const string DialogueClickV2 = "belbeza.flowey09.dialogue.click";
        private const string MusicRequestV2 = "belbeza.flowey09.music.request";
        private const string MusicStateV2 = "belbeza.flowey09.music.state";
        /// <summary>
        /// The manager and messaging manager the three handlers are registered on; both are null
        /// when none are registered.
        /// </summary>
        private static Unity.Netcode.NetworkManager registeredNetwork;
        private static Unity.Netcode.CustomMessagingManager registeredMessages;
        private static float nextNetworkRegistrationCheck;
        private static float nextHostRefresh;
        /// <summary>
        /// All resolved in Awake; any may be null, and each use checks before invoking.
        /// </summary>
        private static MethodInfo serverAdvanceMethod, publishDialogueMethod, setMusicMethod, findFlowerByIdMethod;
        private static FieldInfo musicOnField, nextDialogueSendField, threatCountdownField, dialogueFinishedField, sinisterActiveField;
        private Harmony harmony;

        /// <summary>
        /// Resolves everything by name first and installs hooks only when the three plugin types
        /// exist, so a missing plugin leaves the game unpatched.
        /// </summary>
        private void Awake()
        {
            Log = Logger;
            instance = this;
            FlowerType = AccessTools.TypeByName("BelbeZa.Flowey.FloweyItem");
            GroundLifetimeType = AccessTools.TypeByName("BelbeZa.Flowey.FloweyGroundLifetime");
            var pluginType = AccessTools.TypeByName("BelbeZa.Flowey.FloweyPlugin");
            if (FlowerType == null || GroundLifetimeType == null || pluginType == null)
            {
                Log.LogError("FLOWEY v1.0.71 classes were not found. The session fix is inactive; original files were not modified.");
                return;
            }
            netManagerType = AccessTools.TypeByName("Unity.Netcode.NetworkManager");
            gameManagerType = AccessTools.TypeByName("GameNetworkManager");
            mouseType = AccessTools.TypeByName("UnityEngine.InputSystem.Mouse");
            RequestClick = AccessTools.Method(pluginType, "RequestDialogueClick");
            ActiveFlowersField = AccessTools.Field(FlowerType, "ActiveFlowers");
            GroundInstanceField = AccessTools.Field(FlowerType, "_groundInstance");
            var grabbableType = AccessTools.TypeByName("GrabbableObject");
            // The battery field of GrabbableObject; its type's (bool, float) constructor is used
            // to build a replacement battery.
            InsertedBatteryField = grabbableType == null ? null : AccessTools.Field(grabbableType, "insertedBattery");
            if (InsertedBatteryField != null)
                BatteryConstructor = InsertedBatteryField.FieldType.GetConstructor(new Type[] { typeof(bool), typeof(float) });
            OriginalPrefabField = AccessTools.Field(pluginType, "FloweyPrefab");
            serverAdvanceMethod = AccessTools.Method(FlowerType, "ServerAdvanceDialogue");
            publishDialogueMethod = AccessTools.Method(FlowerType, "PublishDialogueState");
            setMusicMethod = AccessTools.Method(FlowerType, "SetMusicState");
            findFlowerByIdMethod = AccessTools.Method(FlowerType, "FindFlowerByNetworkId");
            musicOnField = AccessTools.Field(FlowerType, "_musicOn");
            nextDialogueSendField = AccessTools.Field(FlowerType, "_nextDialogueStateSend");
            threatCountdownField = AccessTools.Field(FlowerType, "_threatCountdownSince");
            dialogueFinishedField = AccessTools.Field(FlowerType, "_dialogueFinished");
            sinisterActiveField = AccessTools.Field(FlowerType, "_sinisterActive");

            harmony = new Harmony("belbeza.flowey.sessionfix.harmony");
            // Save and load hooks are registered before the other patches; any failure here is
            // swallowed and the rest still install.
            try { FlwRegister(harmony); } catch (Exception) { }
            Patch(FlowerType, "TryAdvanceClosestConversation", nameof(GuestDialoguePrefix));
            Patch(FlowerType, "ServerAdvanceDialogue", null, nameof(HostAdvancePostfix));
            Patch(FlowerType, "TryToggleMusic", nameof(MusicTogglePrefix), nameof(MusicTogglePostfix));
            Patch(FlowerType, "UpdateOminousTransformation", nameof(PreserveEerieTransformationPrefix));
            Patch(pluginType, "Update", null, nameof(PluginUpdatePostfix), nameof(FloweyUpdateTranspiler));
            Patch(FlowerType, "Start", nameof(FlowerStartPrefix), nameof(FlowerStartPostfix));
            // Patched on the base GrabbableObject, so it runs for every item; the battery helper
            // filters for FLOWEY itself.
            Patch(AccessTools.TypeByName("GrabbableObject"), "DiscardItemOnClient", nameof(BeforeFloweyDiscard), null);
            Patch(FlowerType, "GrabItem", null, nameof(GrabItemPostfix));
            Patch(AccessTools.TypeByName("GrabbableObject"), "OnDestroy", null, nameof(GrabbableDestroyedPostfix));
            Patch(GroundLifetimeType, "Update", nameof(GroundLifetimePrefix));
            var startOfRound = AccessTools.TypeByName("StartOfRound");
            Patch(startOfRound, "Awake", null, nameof(RoundAwakePostfix));
            Patch(startOfRound, "Start", null, nameof(RoundStartPostfix));
            Patch(startOfRound, "ResetShip", nameof(BeforeVanillaShipReset));
            Patch(gameManagerType, "SaveGame", nameof(BeforeVanillaSave));
            var roundManagerType = AccessTools.TypeByName("RoundManager");
            // Patched only when the method exists somewhere in the hierarchy, so its absence does
            // not log a missing-target warning.
            if (roundManagerType != null && HasDeclaredMethodInHierarchy(roundManagerType, "DespawnPropsAtEndOfRound"))
                Patch(roundManagerType, "DespawnPropsAtEndOfRound", nameof(BeforeVanillaRoundDespawn));
            Log.LogInfo("FLOWEY SessionFix v1.0.4 loaded: live clone HideAndDontSave normalization before vanilla save/round despawn; template untouched; unspawned-ghost session cleanup; dialogue and drop fixes retained.");
        }

        /// <summary>
        /// Handler names are resolved as methods of this class; a missing target is logged and
        /// skipped, and a failing Harmony call is logged without stopping later patches.
        /// </summary>
        private void Patch(Type target, string method, string prefix = null, string postfix = null, string transpiler = null)
        {
            var original = target == null ? null : AccessTools.Method(target, method);
            if (original == null) { Log.LogWarning("FLOWEY fix target not found: " + (target == null ? "<null>" : target.FullName) + "." + method); return; }
            try
            {
                var pre = prefix == null ? null : new HarmonyMethod(AccessTools.Method(typeof(FloweySessionFix), prefix));
                var post = postfix == null ? null : new HarmonyMethod(AccessTools.Method(typeof(FloweySessionFix), postfix));
                var trans = transpiler == null ? null : new HarmonyMethod(AccessTools.Method(typeof(FloweySessionFix), transpiler));
                harmony.Patch(original, prefix: pre, postfix: post, transpiler: trans);
            }
            catch (Exception ex) { Log.LogError("FLOWEY fix patch failed for " + method + ": " + ex); }
        }

        /// <summary>
        /// Handlers are unregistered before the patches are removed, then all static state is
        /// emptied; a null instance stops RoundStartPostfix from starting the cleanup coroutine.
        /// </summary>
        private void OnDestroy()
        {
            ClearNetworkHandlers();
            if (harmony != null) harmony.UnpatchSelf();
            preparedSoil.Clear(); firstUnspawnedSeenAt.Clear(); memberCache.Clear();
            runtimeClonesOriginallyHidden.Clear(); latchedEerieFlowey.Clear();
            lastGuestMusicFrame.Clear(); lastServerDialogueClick.Clear(); lastServerMusicClick.Clear();
            instance = null;
        }

        // Routes the plugin's single-argument LogInfo calls through a filter that drops
        // the repeated "no eligible FLOWEY nearby" message; everything else is logged as before.
        private static System.Collections.Generic.IEnumerable<HarmonyLib.CodeInstruction>
            FloweyUpdateTranspiler(System.Collections.Generic.IEnumerable<HarmonyLib.CodeInstruction> instructions)
        {
            var filtered = AccessTools.Method(typeof(FloweySessionFix), nameof(FilterDialogueDebugLog));
            bool patched = false;
            foreach (var ci in instructions)
            {
                var mi = ci.operand as System.Reflection.MethodInfo;
                // Only a callvirt to the one-argument ManualLogSource.LogInfo matches; the stack
                // already holds the log source and then the message, which line up with
                // FilterDialogueDebugLog's two parameters.
                if (mi != null && ci.opcode == System.Reflection.Emit.OpCodes.Callvirt &&
                    mi.Name == "LogInfo" && mi.DeclaringType == typeof(BepInEx.Logging.ManualLogSource) &&
                    mi.GetParameters().Length == 1 && filtered != null)
                {
                    // The replacement is a static method, so the opcode becomes call.
                    ci.opcode = System.Reflection.Emit.OpCodes.Call;
                    ci.operand = filtered;
                    patched = true;
                }
                yield return ci;
            }
            // Runs only after the whole method has been enumerated, so it reports when no LogInfo
            // call matched.
            if (!patched && Log != null)
                Log.LogWarning("FLOWEY LMB filter could not find expected log instruction; other fixes remain active.");
        }

        private static void FilterDialogueDebugLog(ManualLogSource source, object message)
        {
            string text = message as string;
            // Exact ordinal match, so a message that differs in any character is still logged.
            if (text != null && text == "FLOWEY LMB: no eligible FLOWEY nearby (move within 3m)")
                return;
            source.LogInfo(message);
        }

        // Gives FLOWEY a charged battery placeholder whenever none is inserted.
        private static void RestoreFloweyBattery(object flower)
        {
            // Non-FLOWEY items from the shared GrabbableObject hooks stop here, as does any run
            // where the battery field or constructor was not resolved.
            if (flower == null || FlowerType == null || !FlowerType.IsInstanceOfType(flower)
                || InsertedBatteryField == null || BatteryConstructor == null)
                return;
            try
            {
                if (InsertedBatteryField.GetValue(flower) == null)
                {
                    // Constructor arguments are false and 1f; the battery is built only when the
                    // field is null, and an existing battery is left alone.
                    var battery = BatteryConstructor.Invoke(new object[] { false, 1f });
                    InsertedBatteryField.SetValue(flower, battery);
                    if (Log != null) Log.LogDebug("FLOWEY battery placeholder repaired (music remains battery-free).");
                }
            }
            catch (Exception ex)
            {
                if (Log != null) Log.LogError("FLOWEY battery placeholder repair failed: " + ex.GetBaseException().Message);
            }
        }

        /// <summary>
        /// Runs before the flower's own Start.
        /// </summary>
        private static void FlowerStartPrefix(object __instance)
        {
            NormalizeRuntimeFlower(__instance);
        }

        /// <summary>
        /// Clears flags again after Start and then gives the flower a battery; the second pass
        /// counts only flags that actually change, so it reports 0 when nothing changed.
        /// </summary>
        private static void FlowerStartPostfix(object __instance)
        {
            NormalizeRuntimeFlower(__instance);
            RestoreFloweyBattery(__instance);
        }

        /// <summary>
        /// Prefix on DiscardItemOnClient, so the battery is in place before the drop logic runs.
        /// </summary>
        private static void BeforeFloweyDiscard(object __instance)
        {
            RestoreFloweyBattery(__instance);
        }

        /// <summary>
        /// Returns true as soon as any class from type up to object declares a method with that
        /// name, whatever its signature.
        /// </summary>
        private static bool HasDeclaredMethodInHierarchy(Type type, string name)
        {
            for (Type current = type; current != null; current = current.BaseType)
                foreach (MethodInfo method in current.GetMethods(ReflectionFlags))
                    if (method.Name == name) return true;
            return false;
        }

        /// <summary>
        /// Accepts only a live FLOWEY component on a live GameObject that is not the plugin's
        /// registered prefab, is named as a clone or as the test scrap, and belongs to a valid
        /// scene.
        /// </summary>
        private static bool IsRuntimeFlower(Component flower)
        {
            if (!IsLive(flower) || FlowerType == null || !FlowerType.IsInstanceOfType(flower)) return false;
            var go = flower.gameObject;
            if (!IsLive(go)) return false;
            // FloweyPrefab is static, so it is read with a null target; the template object itself
            // is never changed.
            if (OriginalPrefabField != null && OriginalPrefabField.GetValue(null) == go) return false;
            var name = go.name ?? string.Empty;
            // For example, "FLOWEY(Clone)" passes while the uncloned name "FLOWEY" is rejected.
            if (!name.Contains("(Clone)") && name != "FLOWEY_F7_TestScrap") return false;
            // Prefab assets and objects in no loaded scene have an invalid scene and are skipped.
            return go.scene.IsValid();
        }

        /// <summary>
        /// Returns how many GameObjects and components had their flags changed; 0 means the object
        /// was not a runtime clone, nothing needed changing, or an exception occurred.
        /// </summary>
        private static int NormalizeRuntimeFlower(object raw)
        {
            var flower = raw as Component;
            if (!IsRuntimeFlower(flower)) return 0;
            int changed = 0;
            try
            {
                // Includes inactive children, so disabled parts of the model are also cleared.
                var transforms = flower.gameObject.GetComponentsInChildren<Transform>(true);
                for (int i = 0; i < transforms.Length; i++)
                {
                    var transform = transforms[i];
                    if (!IsLive(transform)) continue;
                    var go = transform.gameObject;
                    // Removes DontSave and the other bits of HideAndDontSave and keeps every other
                    // flag; for example a root plus three components that all carry DontSave give
                    // changed = 4.
                    var cleanedGo = go.hideFlags & ~(HideFlags.HideAndDontSave | HideFlags.DontSave);
                    if (cleanedGo != go.hideFlags) { go.hideFlags = cleanedGo; changed++; }
                    var components = go.GetComponents<Component>();
                    for (int c = 0; c < components.Length; c++)
                    {
                        var component = components[c];
                        if (!IsLive(component)) continue;
                        var cleaned = component.hideFlags & ~(HideFlags.HideAndDontSave | HideFlags.DontSave);
                        if (cleaned != component.hideFlags) { component.hideFlags = cleaned; changed++; }
                    }
                }
                if (changed > 0)
                {
                    // Recorded only when something changed, which marks the clone for the delayed
                    // cleanup if it never spawns.
                    runtimeClonesOriginallyHidden.Add(flower.GetInstanceID());
                    Log.LogInfo("FLOWEY vanilla lifecycle: cleared inherited HideAndDontSave on runtime clone id=" +
                        flower.GetInstanceID() + " objects=" + changed + " spawned=" + IsSpawned(flower));
                }
            }
            catch (Exception ex)
            {
                Log.LogWarning("FLOWEY runtime hide-flags repair failed: " + ex.GetBaseException().Message);
                // Any exception makes the method report 0, even if some flags were already cleared
                // before it.
                changed = 0;
            }
            return changed;
        }

        /// <summary>
        /// FindObjectsOfTypeAll also returns inactive objects and assets, which IsRuntimeFlower
        /// filters out. Only spawned clones are normalized, unspawned ones are only counted, and
        /// the return counts flowers changed, not objects.
        /// </summary>
        private static int NormalizeAllRuntimeFlowers(string reason)
        {
            if (FlowerType == null) return 0;
            int cleanedObjects = 0, networked = 0, unspawned = 0;
            try
            {
                var instances = Resources.FindObjectsOfTypeAll(FlowerType);
                for (int i = 0; i < instances.Length; i++)
                {
                    var flower = instances[i] as Component;
                    if (!IsRuntimeFlower(flower)) continue;
                    if (!IsSpawned(flower)) { unspawned++; continue; }
                    networked++;
                    if (NormalizeRuntimeFlower(flower) > 0) cleanedObjects++;
                }
                // For example, two spawned clones with one needing changes plus one unspawned
                // clone log networked=2 unspawned=1 fixedFlags=1.
                Log.LogInfo("FLOWEY vanilla " + reason + ": networked=" + networked + " unspawned=" + unspawned + " fixedFlags=" + cleanedObjects);
            }
            catch (Exception ex)
            {
                Log.LogWarning("FLOWEY vanilla " + reason + " audit failed: " + ex.GetBaseException().Message);
            }
            return cleanedObjects;
        }

        /// <summary>
        /// Prefix, so the game's save code sees clones with the flags already cleared.
        /// </summary>
        private static void BeforeVanillaSave()
        {
            NormalizeAllRuntimeFlowers("pre-save");
        }

        /// <summary>
        /// Prefix on ResetShip, with the same normalization before the reset runs.
        /// </summary>
        private static void BeforeVanillaShipReset()
        {
            NormalizeAllRuntimeFlowers("pre-ResetShip");
        }

        private static void BeforeVanillaRoundDespawn()
        {
            // Prefix on DespawnPropsAtEndOfRound, so the despawn pass sees the clones with cleared
            // flags.
            NormalizeAllRuntimeFlowers("pre-round-despawn");
        }

        /// <summary>
        /// The frame check allows one audit per frame; the cleanup coroutine still starts on each
        /// call, hosted on the plugin instance.
        /// </summary>
        private static void RoundStartPostfix()
        {
            if (lastRoundAuditFrame != Time.frameCount)
            {
                lastRoundAuditFrame = Time.frameCount;
                NormalizeAllRuntimeFlowers("round-start");
            }
            if (IsLive(instance)) instance.StartCoroutine(RemoveUnspawnedGhostsAfterGracePeriod());
        }

        private static IEnumerator RemoveUnspawnedGhostsAfterGracePeriod()
        {
            // Real-time wait, so it is unaffected by Time.timeScale.
            yield return new WaitForSecondsRealtime(10f);
            if (FlowerType == null) yield break;
            int destroyed = 0, kept = 0;
            try
            {
                var instances = Resources.FindObjectsOfTypeAll(FlowerType);
                for (int i = 0; i < instances.Length; i++)
                {
                    var flower = instances[i] as Component;
                    if (!IsRuntimeFlower(flower)) continue;
                    if (IsSpawned(flower)) { kept++; continue; }
                    var go = flower.gameObject;
                    // An unspawned clone is destroyed only if its flags were cleared earlier or it
                    // sits in the DontDestroyOnLoad scene.
                    bool hiddenLifecycleClone = runtimeClonesOriginallyHidden.Contains(flower.GetInstanceID());
                    bool invalidLoadedState = go.scene.name == "DontDestroyOnLoad";
                    if (!hiddenLifecycleClone && !invalidLoadedState) continue;
                    // Being held or pocketed protects only clones outside DontDestroyOnLoad; those
                    // inside are destroyed regardless.
                    if (!invalidLoadedState && (Bool(flower, "isHeld") || Bool(flower, "isPocketed"))) continue;
                    // Soil goes first because DestroyFlowerSoil reads it from the flower's field.
                    DestroyFlowerSoil(flower);
                    Destroy(go);
                    destroyed++;
                }
                if (destroyed > 0) Log.LogWarning("FLOWEY session cleanup: destroyed " + destroyed + " unspawned orphan clone(s); kept " + kept + " valid networked FLOWEY object(s). Registered prefab/save files unchanged.");
            }
            catch (Exception ex) { Log.LogWarning("FLOWEY session cleanup failed: " + ex.GetBaseException().Message); }
        }

        /// <summary>
        /// At each class level a field is tried before a property, and the nearest class wins; the
        /// result, null included, is cached per type and name.
        /// </summary>
        private static MemberInfo FindMember(Type type, string name)
        {
            Dictionary<string, MemberInfo> cache;
            if (!memberCache.TryGetValue(type, out cache)) { cache = new Dictionary<string, MemberInfo>(StringComparer.Ordinal); memberCache[type] = cache; }
            MemberInfo found;
            if (cache.TryGetValue(name, out found)) return found;
            for (Type current = type; current != null; current = current.BaseType)
            {
                found = (MemberInfo)current.GetField(name, ReflectionFlags) ?? (MemberInfo)current.GetProperty(name, ReflectionFlags);
                if (found != null) break;
            }
            cache[name] = found;
            return found;
        }

        /// <summary>
        /// Passing a Type reads a static member with a null target; an unknown member gives null
        /// rather than an exception.
        /// </summary>
        private static object Member(object obj, string name)
        {
            if (obj == null) return null;
            Type type = obj as Type ?? obj.GetType();
            object target = obj is Type ? null : obj;
            var member = FindMember(type, name);
            var field = member as FieldInfo;
            if (field != null) return field.GetValue(target);
            var property = member as PropertyInfo;
            return property != null ? property.GetValue(target, null) : null;
        }

        /// <summary>
        /// False when the member is missing, not a bool, or throws; the member is read twice.
        /// </summary>
        private static bool Bool(object obj, string field) { try { return Member(obj, field) is bool && (bool)Member(obj, field); } catch { return false; } }

        private static bool IsLive(object value)
        {
            if (value == null) return false;
            var unityObject = value as UnityEngine.Object;
            // Non-Unity values count as live when non-null, while Unity objects use Unity's
            // overloaded !=, so destroyed ones are not live.
            return (object)unityObject == null || unityObject != null;
        }

        private static object NetObject(object flower)
        {
            if (!IsLive(flower)) return null;
            try { return Member(flower, "NetworkObject"); } catch { return null; }
        }

        /// <summary>
        /// True only when the flower's NetworkObject exists and its IsSpawned member reads true.
        /// </summary>
        private static bool IsSpawned(object flower)
        {
            var network = NetObject(flower);
            return IsLive(network) && Bool(network, "IsSpawned");
        }

        /// <summary>
        /// True only on a connected client that is not the server, so a host and an offline game
        /// both return false.
        /// </summary>
        private static bool IsGuest()
        {
            try
            {
                var manager = netManagerType == null ? null : Member(netManagerType, "Singleton");
                return manager != null && Bool(manager, "IsListening") && !Bool(manager, "IsServer");
            }
            catch { return false; }
        }

        /// <summary>
        /// Reads GameNetworkManager.Instance.localPlayerController; a null at any step gives null,
        /// because Member returns null for a null object.
        /// </summary>
        private static Component LocalPlayer()
        {
            try { return Member(gameManagerType == null ? null : Member(gameManagerType, "Instance"), "localPlayerController") as Component; }
            catch { return null; }
        }

        // On guests the click is forwarded to the host and the original method is skipped.
        private static bool GuestDialoguePrefix(object __0, ref bool __result)
        {
            if (!IsGuest()) return true;
            // Uses the first argument when it is a Component, otherwise the local player.
            var player = __0 as Component ?? LocalPlayer();
            if (!IsLive(player)) return true;
            // When sending fails, the original method still runs locally.
            if (!SendGuestClick(player)) return true;
            // Stops PluginUpdatePostfix from sending the same click again this frame.
            lastGuestClickFrame = Time.frameCount;
            // Reports the click as handled to the caller while the original is skipped.
            __result = true;
            return false;
        }

        /// <summary>
        /// Picks the nearest spawned, not held and not pocketed flower within 3 m (squared distance
        /// 9). For example, flowers at 2 m (4) and 2.5 m (6.25) choose the first, and one at 3.1 m
        /// (9.61) is excluded; on a tie the later one wins.
        /// </summary>
        private static bool SendGuestClick(Component player)
        {
            if (!IsLive(player) || RequestClick == null || ActiveFlowersField == null) return false;
            try
            {
                var all = ActiveFlowersField.GetValue(null) as System.Collections.IEnumerable;
                if (all == null) return false;
                object best = null; float bestD = 9f;
                foreach (var item in all)
                {
                    var c = item as Component;
                    if (!IsLive(c) || !IsSpawned(item) || Bool(item, "isHeld") || Bool(item, "isPocketed")) continue;
                    float dist = (c.transform.position - player.transform.position).sqrMagnitude;
                    if (dist <= bestD) { bestD = dist; best = item; }
                }
                if (best == null) return false;
                // The named message is tried first; the plugin's RequestDialogueClick is the
                // fallback.
                if (TrySendDialogueClickV2(best)) return true;
                if (RequestClick == null) return false;
                var requested = RequestClick.Invoke(null, new object[] { best });
                // A non-bool return from the plugin counts as sent.
                return !(requested is bool) || (bool)requested;
            }
            catch (Exception ex) { Log.LogWarning("FLOWEY guest dialogue request failed: " + ex.GetBaseException().Message); return false; }
        }

        /// <summary>
        /// Postfix on the plugin's Update; it sends a guest click even when the plugin's own path
        /// did not, unless a click already went out this frame.
        /// </summary>
        private static void PluginUpdatePostfix()
        {
            if (Time.frameCount == lastGuestClickFrame || !MousePressedThisFrame() || !IsGuest()) return;
            var player = LocalPlayer();
            if (!IsLive(player) || Bool(player, "isPlayerDead")) return;
            var held = Member(player, "currentlyHeldObjectServer");
            // No click is sent while the local player holds a FLOWEY.
            if (held != null && FlowerType.IsInstanceOfType(held)) return;
            if (SendGuestClick(player)) lastGuestClickFrame = Time.frameCount;
        }

        private static bool MousePressedThisFrame()
        {
            try
            {
                // Prefers the Input System's Mouse.current.leftButton; only when that path gives
                // nothing does it fall back to the legacy Input call.
                var leftButton = Member(mouseType == null ? null : Member(mouseType, "current"), "leftButton");
                if (leftButton != null) return Bool(leftButton, "wasPressedThisFrame");
            }
            catch { }
            try { return Input.GetMouseButtonDown(0); } catch { return false; }
        }

        /// <summary>
        /// Soil is removed on every grab, but pickup tracking starts only when the holder is the
        /// local player, and a new pickup allows its warning to be logged again.
        /// </summary>
        private static void GrabItemPostfix(object __instance)
        {
            try
            {
                if (!IsLive(__instance)) return;
                DestroyFlowerSoil(__instance);
                var holder = Member(__instance, "playerHeldBy");
                var local = LocalPlayer();
                if (!IsLive(local) || holder != local) return;
                lastPickupTime = Time.time; lastPickupPlayer = local; lastPickupPlayerId = local.GetInstanceID(); pickupRepairLogged = false;
            }
            catch (Exception ex) { Log.LogWarning("FLOWEY pickup cleanup: " + ex.Message); }
        }

        /// <summary>
        /// Postfix on every GrabbableObject.OnDestroy; it only acts on FLOWEY items, removing their
        /// soil and their entry in ActiveFlowers.
        /// </summary>
        private static void GrabbableDestroyedPostfix(object __instance)
        {
            if (__instance == null || FlowerType == null || !FlowerType.IsInstanceOfType(__instance)) return;
            try
            {
                DestroyFlowerSoil(__instance);
                var all = ActiveFlowersField == null ? null : ActiveFlowersField.GetValue(null);
                // Remove is looked up on the list's runtime type, since ActiveFlowers is only
                // known through reflection.
                if (all != null) { var remove = AccessTools.Method(all.GetType(), "Remove"); if (remove != null) remove.Invoke(all, new object[] { __instance }); }
            }
            catch (Exception ex) { Log.LogWarning("FLOWEY destruction cleanup: " + ex.Message); }
        }

        /// <summary>
        /// The field is set to null even when the soil was already gone, so a later call finds
        /// nothing to destroy.
        /// </summary>
        private static void DestroyFlowerSoil(object flower)
        {
            if (GroundInstanceField == null || !IsLive(flower)) return;
            var soil = GroundInstanceField.GetValue(flower) as GameObject;
            if (IsLive(soil)) Destroy(soil);
            GroundInstanceField.SetValue(flower, null);
        }

        /// <summary>
        /// Prefix on the soil's Update; it destroys the soil and skips the original when it has no
        /// owner or FLOWEY, its owner is held or pocketed, or its owner stayed unspawned too long.
        /// </summary>
        private static bool GroundLifetimePrefix(Component __instance)
        {
            if (!IsLive(__instance)) return true;
            try
            {
                var owner = Member(__instance, "Owner") as GameObject;
                var flower = owner == null ? null : owner.GetComponent(FlowerType);
                bool timedOutOrphan = false;
                if (IsLive(owner) && IsLive(flower) && !IsSpawned(flower))
                {
                    int id = owner.GetInstanceID(); float first;
                    // The first unspawned sighting only records the time; for example, a sighting
                    // at 10.0 s followed by one at 13.5 s gives 3.5 > 3 and the soil is destroyed.
                    if (!firstUnspawnedSeenAt.TryGetValue(id, out first)) firstUnspawnedSeenAt[id] = Time.unscaledTime;
                    else timedOutOrphan = Time.unscaledTime - first > 3f;
                }
                bool invalid = owner == null || flower == null || timedOutOrphan || Bool(flower, "isHeld") || Bool(flower, "isPocketed");
                if (invalid) { Destroy(__instance.gameObject); return false; }
                int instanceId = __instance.GetInstanceID();
                // Colliders, inactive ones included, are turned off once per soil instance;
                // HashSet.Add returns false on later frames.
                if (preparedSoil.Add(instanceId))
                    foreach (var collider in __instance.GetComponentsInChildren<Collider>(true)) collider.enabled = false;
            }
            catch (Exception ex) { Log.LogWarning("FLOWEY soil lifecycle: " + ex.Message); }
            // Also reached after an exception, so the soil's own Update still runs.
            return true;
        }

        /// <summary>
        /// Postfix on StartOfRound.Awake; it resets pickup, click, latch and cooldown state, then
        /// prunes dead list entries, checks soil, and normalizes clones for the new round.
        /// </summary>
        private static void RoundAwakePostfix()
        {
            try
            {
                lastGuestClickFrame = -1; lastPickupTime = -100f; lastPickupPlayer = null; lastPickupPlayerId = -1;
                preparedSoil.Clear(); firstUnspawnedSeenAt.Clear(); latchedEerieFlowey.Clear();
                lastGuestMusicFrame.Clear(); lastServerDialogueClick.Clear(); lastServerMusicClick.Clear();
                PruneInactiveFlowers(); CleanupOrphanSoil();
                NormalizeAllRuntimeFlowers("round-awake");
                Log.LogInfo("FLOWEY round lifecycle refreshed; vanilla save keys remain untouched.");
            }
            catch (Exception ex) { Log.LogWarning("FLOWEY round cleanup: " + ex.Message); }
        }

        /// <summary>
        /// Dead entries are collected first and removed afterwards, so the list is not changed
        /// while it is being enumerated.
        /// </summary>
        private static void PruneInactiveFlowers()
        {
            if (ActiveFlowersField == null) return;
            var value = ActiveFlowersField.GetValue(null);
            var values = value as System.Collections.IEnumerable;
            if (values == null) return;
            var remove = new List<object>();
            foreach (var item in values) if (!IsLive(item)) remove.Add(item);
            var method = AccessTools.Method(value.GetType(), "Remove");
            foreach (var item in remove) if (method != null) method.Invoke(value, new object[] { item });
        }

        /// <summary>
        /// FindObjectsOfType returns only active loaded objects; each one goes through the same
        /// checks as GroundLifetimePrefix. A first unspawned sighting here only records its time.
        /// </summary>
        private static void CleanupOrphanSoil()
        {
            if (GroundLifetimeType == null) return;
            foreach (var soilObject in UnityEngine.Object.FindObjectsOfType(GroundLifetimeType))
            {
                var component = soilObject as Component;
                if (IsLive(component)) GroundLifetimePrefix(component);
            }
        }

        /// <summary>
        /// Four timers run in unscaled time: handler registration every 0.5 s, host refresh every
        /// 1.3 s, pickup check every 0.5 s and list pruning every 15 s.
        /// </summary>
        private void Update()
        {
            float now = Time.unscaledTime;
            if (now >= nextNetworkRegistrationCheck) { nextNetworkRegistrationCheck = now + .5f; EnsureNetworkHandlers(); }
            if (now >= nextHostRefresh) { nextHostRefresh = now + 1.3f; RefreshAuthoritativeStates(); }
            if (now >= nextPickupCheck)
            {
                nextPickupCheck = now + .5f;
                try { RecoverPickupAnimation(); }
                catch (Exception ex) { Logger.LogWarning("FLOWEY pickup check: " + ex.Message); }
            }
            if (now >= nextPrune)
            {
                nextPrune = now + 15f;
                try { PruneInactiveFlowers(); }
                catch (Exception ex) { Logger.LogWarning("FLOWEY inactive flower check: " + ex.Message); }
            }
        }

        /// <summary>
        /// Registers the three handlers again whenever the singleton or its messaging manager is a
        /// different instance, for example in a new session, and clears them when the network stops
        /// listening.
        /// </summary>
        private static void EnsureNetworkHandlers()
        {
            try
            {
                var manager = Unity.Netcode.NetworkManager.Singleton;
                if (manager == null || !manager.IsListening || manager.CustomMessagingManager == null)
                {
                    if (registeredMessages != null) ClearNetworkHandlers();
                    return;
                }
                // Same manager and messaging manager means the handlers are already in place.
                if (manager == registeredNetwork && manager.CustomMessagingManager == registeredMessages) return;
                ClearNetworkHandlers();
                registeredNetwork = manager;
                registeredMessages = manager.CustomMessagingManager;
                registeredMessages.RegisterNamedMessageHandler(DialogueClickV2, OnNetworkDialogueClick);
                registeredMessages.RegisterNamedMessageHandler(MusicRequestV2, OnNetworkMusicRequest);
                registeredMessages.RegisterNamedMessageHandler(MusicStateV2, OnNetworkMusicState);
                Log.LogInfo("FLOWEY 09 reliable host dialogue/music handlers registered (" + (manager.IsServer ? "host" : "guest") + ").");
            }
            catch (Exception ex) { Log.LogWarning("FLOWEY 09 handler registration: " + ex.GetBaseException().Message); ClearNetworkHandlers(); }
        }

        /// <summary>
        /// Each unregister has its own try, so one failure does not skip the others; the cooldown
        /// ledgers are cleared with the handlers.
        /// </summary>
        private static void ClearNetworkHandlers()
        {
            if (registeredMessages != null)
            {
                try { registeredMessages.UnregisterNamedMessageHandler(DialogueClickV2); } catch { }
                try { registeredMessages.UnregisterNamedMessageHandler(MusicRequestV2); } catch { }
                try { registeredMessages.UnregisterNamedMessageHandler(MusicStateV2); } catch { }
            }
            registeredMessages = null;
            registeredNetwork = null;
            lastGuestMusicFrame.Clear(); lastServerDialogueClick.Clear(); lastServerMusicClick.Clear();
        }

        /// <summary>
        /// Gives id 0 and false for any flower that is not spawned or has no readable
        /// NetworkObjectId.
        /// </summary>
        private static bool TryGetNetworkId(object flower, out ulong id)
        {
            id = 0;
            if (!IsLive(flower) || !IsSpawned(flower)) return false;
            var network = NetObject(flower);
            try
            {
                var raw = Member(network, "NetworkObjectId");
                if (raw == null) return false;
                id = Convert.ToUInt64(raw);
                return true;
            }
            catch { return false; }
        }

        /// <summary>
        /// Uses the plugin's own lookup first, but only a live, spawned result counts; otherwise it
        /// scans ActiveFlowers for a matching id.
        /// </summary>
        private static object FindNetworkFlower(ulong id)
        {
            try
            {
                if (findFlowerByIdMethod != null)
                {
                    var direct = findFlowerByIdMethod.Invoke(null, new object[] { id });
                    if (IsLive(direct) && IsSpawned(direct)) return direct;
                }
                var all = ActiveFlowersField == null ? null : ActiveFlowersField.GetValue(null) as System.Collections.IEnumerable;
                if (all != null) foreach (var item in all) { ulong candidate; if (TryGetNetworkId(item, out candidate) && candidate == id) return item; }
            }
            catch (Exception ex) { Log.LogWarning("FLOWEY 09 id lookup: " + ex.GetBaseException().Message); }
            return null;
        }

        private static bool TrySendDialogueClickV2(object flower)
        {
            var manager = Unity.Netcode.NetworkManager.Singleton;
            // Sends only from a connected guest whose handlers are registered on the current
            // messaging manager.
            if (manager == null || !manager.IsListening || manager.IsServer || manager.CustomMessagingManager != registeredMessages) return false;
            ulong id; if (!TryGetNetworkId(flower, out id)) return false;
            try
            {
                using (var writer = new Unity.Netcode.FastBufferWriter(24, Unity.Collections.Allocator.Temp))
                {
                    writer.WriteValueSafe(in id);
                    // The payload is the 8-byte network id, sent to client 0, which Netcode uses
                    // as the server's client id, with reliable sequenced delivery.
                    registeredMessages.SendNamedMessage(DialogueClickV2, 0, writer, Unity.Netcode.NetworkDelivery.ReliableSequenced);
                }
                return true;
            }
            catch (Exception ex) { Log.LogWarning("FLOWEY 09 guest click send: " + ex.GetBaseException().Message); return false; }
        }

        /// <summary>
        /// Searches StartOfRound.Instance.allPlayerScripts; dead or uncontrolled players are
        /// skipped, so their requests find no player and are dropped.
        /// </summary>
        private static object PlayerForClient(ulong clientId)
        {
            try
            {
                var startType = AccessTools.TypeByName("StartOfRound");
                var players = Member(startType == null ? null : Member(startType, "Instance"), "allPlayerScripts") as System.Collections.IEnumerable;
                if (players == null) return null;
                foreach (var player in players)
                    if (IsLive(player) && !Bool(player, "isPlayerDead") && Bool(player, "isPlayerControlled"))
                    {
                        var id = Member(player, "playerClientId");
                        if (id != null && Convert.ToUInt64(id) == clientId) return player;
                    }
            }
            catch (Exception ex) { Log.LogWarning("FLOWEY 09 player lookup: " + ex.GetBaseException().Message); }
            return null;
        }

        /// <summary>
        /// Only accepted requests update the ledger. With a 0.14 s cooldown, requests at 5.00 s and
        /// 5.10 s give accept then reject, and 5.15 s is accepted because 0.15 ≥ 0.14.
        /// </summary>
        private static bool AcceptRequest(Dictionary<ulong, float> ledger, ulong clientId, float cooldown)
        {
            float now = Time.unscaledTime; float previous;
            if (ledger.TryGetValue(clientId, out previous) && now - previous < cooldown) return false;
            ledger[clientId] = now; return true;
        }

        /// <summary>
        /// Host-side handler for guest clicks; it checks the same 3 m range as the guest, then held
        /// state and the cooldown, and then lets the flower advance its own dialogue.
        /// </summary>
        private static void OnNetworkDialogueClick(ulong sender, Unity.Netcode.FastBufferReader reader)
        {
            var manager = Unity.Netcode.NetworkManager.Singleton;
            if (manager == null || !manager.IsListening || !manager.IsServer) return;
            try
            {
                ulong flowerId; reader.ReadValueSafe(out flowerId);
                var flower = FindNetworkFlower(flowerId);
                var player = PlayerForClient(sender);
                if (!IsLive(flower) || !IsLive(player) || serverAdvanceMethod == null) return;
                var item = flower as Component; var p = player as Component;
                if (item == null || p == null || (item.transform.position - p.transform.position).sqrMagnitude > 9f) return;
                if (Bool(flower, "isHeld") || Bool(flower, "isPocketed")) return;
                if (!AcceptRequest(lastServerDialogueClick, sender, .14f)) return;
                // A result that is not a bool counts as not accepted.
                bool accepted = (serverAdvanceMethod.Invoke(flower, new object[] { player }) as bool?) ?? false;
                if (accepted) Log.LogDebug("FLOWEY 09 host accepted guest dialogue click: flower=" + flowerId + " client=" + sender);
            }
            catch (Exception ex) { Log.LogWarning("FLOWEY 09 guest dialogue processing: " + ex.GetBaseException().Message); }
        }

        /// <summary>
        /// After a successful host advance, _nextDialogueStateSend is set to 0 before
        /// PublishDialogueState is called, the same order RefreshAuthoritativeStates uses.
        /// </summary>
        private static void HostAdvancePostfix(object __instance, bool __result)
        {
            if (!__result || !IsLive(__instance)) return;
            try
            {
                var manager = Unity.Netcode.NetworkManager.Singleton;
                if (manager == null || !manager.IsListening || !manager.IsServer) return;
                if (nextDialogueSendField != null) nextDialogueSendField.SetValue(__instance, 0f);
                if (publishDialogueMethod != null) publishDialogueMethod.Invoke(__instance, null);
            }
            catch (Exception ex) { Log.LogWarning("FLOWEY 09 immediate dialogue publish: " + ex.GetBaseException().Message); }
        }


        // Once the threat countdown has started, a latched FLOWEY only runs the original
        // transformation when a listener is passed in.
        private static bool PreserveEerieTransformationPrefix(object __instance, object __0)
        {
            // Held or pocketed flowers, and any call without a live instance, run the original
            // unchanged.
            if (!IsLive(__instance) || Bool(__instance, "isHeld") || Bool(__instance, "isPocketed")) return true;
            bool dialogueCompleted = Bool(__instance, "_dialogueFinished") ||
                (dialogueFinishedField != null && dialogueFinishedField.GetValue(__instance) is bool dialogueFinished && dialogueFinished);
            if (!dialogueCompleted) return true;
            bool sinisterActive = sinisterActiveField != null && sinisterActiveField.GetValue(__instance) is bool active && active;
            // While the sinister state is active, the original always runs.
            if (sinisterActive) return true;
            int instanceId = ((Component)__instance).GetInstanceID();
            // A countdown value of 0 or more latches the flower by its instance id; it stays
            // latched even if the countdown later resets.
            if (threatCountdownField != null && threatCountdownField.GetValue(__instance) is float since && since >= 0f)
                latchedEerieFlowey.Add(instanceId);
            if (!latchedEerieFlowey.Contains(instanceId)) return true;
            return IsLive(__0);
        }

        // === v1.0.9 v2 transport and lifecycle repairs ===
        private static bool MusicTogglePrefix(object __instance, ref bool __state)
        {
            // Records the music state before the toggle in Harmony's __state for the postfix; the
            // original always runs.
            __state = musicOnField != null && musicOnField.GetValue(__instance) is bool current && current;
            return true;
        }

        private static void MusicTogglePostfix(object __instance, bool __state)
        {
            try
            {
                var manager = Unity.Netcode.NetworkManager.Singleton;
                if (manager == null || !manager.IsListening || !manager.IsServer || musicOnField == null) return;
                if (!(musicOnField.GetValue(__instance) is bool now)) return;
                // Broadcasts only when the toggle changed the state, for example false before and
                // true after.
                if (now != __state) BroadcastMusic(__instance, now);
            }
            catch (Exception ex) { Log.LogWarning("FLOWEY 09 host music publish: " + ex.GetBaseException().Message); }
        }

        /// <summary>
        /// Host-side music request: the sender's live player must be the holder of a held,
        /// unpocketed flower, and the request must pass the cooldown before the state is flipped
        /// and broadcast.
        /// </summary>
        private static void OnNetworkMusicRequest(ulong sender, Unity.Netcode.FastBufferReader reader)
        {
            var manager = Unity.Netcode.NetworkManager.Singleton;
            if (manager == null || !manager.IsServer || !manager.IsListening) return;
            try
            {
                ulong id; reader.ReadValueSafe(out id);
                var flower = FindNetworkFlower(id);
                // Member returns null for a null flower, so a failed lookup ends at the liveness
                // check below.
                var holder = Member(flower, "playerHeldBy");
                var senderPlayer = PlayerForClient(sender);
                if (!IsLive(flower) || !IsLive(holder) || holder != senderPlayer || !Bool(flower, "isHeld") || Bool(flower, "isPocketed")) return;
                if (setMusicMethod == null || musicOnField == null) return;
                if (!AcceptRequest(lastServerMusicClick, sender, .14f)) return;
                bool current = musicOnField.GetValue(flower) is bool c && c;
                setMusicMethod.Invoke(flower, new object[] { !current });
                BroadcastMusic(flower, !current);
            }
            catch (Exception ex) { Log.LogWarning("FLOWEY 09 host music processing: " + ex.GetBaseException().Message); }
        }

        private static void BroadcastMusic(object flower, bool musicOn)
        {
            var manager = Unity.Netcode.NetworkManager.Singleton;
            if (manager == null || !manager.IsListening || !manager.IsServer || registeredMessages == null) return;
            ulong id; if (!TryGetNetworkId(flower, out id)) return;
            try
            {
                using (var writer = new Unity.Netcode.FastBufferWriter(24, Unity.Collections.Allocator.Temp))
                {
                    // Payload is the id followed by the bool; the same writer goes to each
                    // connected client except the host's own.
                    writer.WriteValueSafe(in id); writer.WriteValueSafe(in musicOn);
                    foreach (var client in manager.ConnectedClientsIds)
                        if (client != manager.LocalClientId)
                            registeredMessages.SendNamedMessage(MusicStateV2, client, writer, Unity.Netcode.NetworkDelivery.ReliableSequenced);
                }
            }
            catch (Exception ex) { Log.LogWarning("FLOWEY 09 music broadcast: " + ex.GetBaseException().Message); }
        }

        private static void OnNetworkMusicState(ulong sender, Unity.Netcode.FastBufferReader reader)
        {
            var manager = Unity.Netcode.NetworkManager.Singleton;
            // Guests accept state only from sender 0, the server's client id.
            if (manager == null || manager.IsServer || !manager.IsListening || sender != 0) return;
            try
            {
                ulong id; bool desired; reader.ReadValueSafe(out id); reader.ReadValueSafe(out desired);
                var flower = FindNetworkFlower(id);
                if (!IsLive(flower) || setMusicMethod == null) return;
                // A flower already in the desired state is left alone.
                if (musicOnField != null && musicOnField.GetValue(flower) is bool current && current == desired) return;
                setMusicMethod.Invoke(flower, new object[] { desired });
            }
            catch (Exception ex) { Log.LogWarning("FLOWEY 09 music snapshot: " + ex.GetBaseException().Message); }
        }

        /// <summary>
        /// Host-only pass every 1.3 s: re-publishes dialogue for flowers that are finished,
        /// sinister or have a live listener, and broadcasts every flower's music state.
        /// </summary>
        private static void RefreshAuthoritativeStates()
        {
            var manager = Unity.Netcode.NetworkManager.Singleton;
            if (manager == null || !manager.IsListening || !manager.IsServer || ActiveFlowersField == null) return;
            var all = ActiveFlowersField.GetValue(null) as System.Collections.IEnumerable;
            if (all == null) return;
            int refreshed = 0;
            foreach (var item in all)
            {
                if (!IsLive(item) || !IsSpawned(item)) continue;
                try
                {
                    bool publish = Bool(item, "_dialogueFinished") || (dialogueFinishedField != null && dialogueFinishedField.GetValue(item) is bool finished && finished) ||
                        (sinisterActiveField != null && sinisterActiveField.GetValue(item) is bool sinister && sinister) || IsLive(Member(item, "_dialogueListener"));
                    if (publish && publishDialogueMethod != null && nextDialogueSendField != null) { nextDialogueSendField.SetValue(item, 0f); publishDialogueMethod.Invoke(item, null); }
                    if (musicOnField != null && musicOnField.GetValue(item) is bool on) BroadcastMusic(item, on);
                    // At most 24 flowers per pass; one whose work throws is not counted.
                    if (++refreshed >= 24) break;
                }
                catch (Exception ex) { Log.LogDebug("FLOWEY 09 refresh: " + ex.GetBaseException().Message); }
            }
        }

        /// <summary>
        /// Acts once, between 1.5 and 6 seconds after the local pickup; for example, a pickup at 20
        /// s is first handled at the first check at or after 21.5 s, and nothing is done after 26
        /// s.
        /// </summary>
        private static void RecoverPickupAnimation()
        {
            if (lastPickupTime < 0f || Time.time - lastPickupTime < 1.5f || Time.time - lastPickupTime > 6f) return;
            var player = lastPickupPlayer;
            // The stored instance id must still match, so a replaced player object is ignored.
            if (!IsLive(player) || player.GetInstanceID() != lastPickupPlayerId || Bool(player, "isPlayerDead")) return;
            var held = Member(player, "currentlyHeldObjectServer");
            if (held == null || !FlowerType.IsInstanceOfType(held)) return;
            // A special-interaction animation is only reported, once per pickup, and the check
            // keeps running until the window ends.
            if (Bool(player, "inSpecialInteractAnimation"))
            {
                if (!pickupRepairLogged) Log.LogWarning("FLOWEY pickup: special-interaction animation remains active; not forcibly cleared to avoid breaking other mods.");
                pickupRepairLogged = true;
                return;
            }
            if (Bool(player, "isGrabbingObjectAnimation"))
            {
                // The flag is written only when it is a real bool field; a property of that name
                // is left alone.
                var field = AccessTools.Field(player.GetType(), "isGrabbingObjectAnimation");
                if (field != null && field.FieldType == typeof(bool)) { field.SetValue(player, false); Log.LogInfo("FLOWEY pickup: released stale grabbing-animation lock after 1.5 sec."); }
            }
            // Clearing the time ends the window, so the release runs once per pickup.
            lastPickupTime = -100f;
        }
        // === v1.0.3 basegame vanilla save lifecycle ===
        // Bit 0 keeps the ended conversation, bit 1 keeps music switched off.
        public static void FlwSave(GrabbableObject __instance, ref int __result)
        {
            // Postfix on GetItemDataToSave that replaces the saved int for FLOWEY items; for
            // example, an ended but unfinished, not sinister conversation with music off saves 1 |
            // 2 = 3, while finished dialogue with music on saves 0.
            if (__instance is BelbeZa.Flowey.FloweyItem flower)
                __result = ((flower._conversationEnded && !flower._dialogueFinished && !flower._sinisterActive) ? 1 : 0)
                    | (flower._musicOn ? 0 : 2);
        }

        /// <summary>
        /// Postfix on LoadItemSaveData that only sets flags; a saved 0 keeps the item's own
        /// defaults, and 2 turns music off without touching the conversation.
        /// </summary>
        public static void FlwLoad(GrabbableObject __instance, int __0)
        {
            if (__instance is BelbeZa.Flowey.FloweyItem flower)
            {
                if ((__0 & 1) != 0) flower._conversationEnded = true;
                if ((__0 & 2) != 0) flower._musicOn = false;
            }
        }

        /// <summary>
        /// Patches the shared GrabbableObject save and load methods and sets saveItemVariable on
        /// the plugin's FloweyData, so the int from FlwSave is stored; any exception is swallowed.
        /// </summary>
        public static void FlwRegister(Harmony h)
        {
            try
            {
                h.Patch(AccessTools.Method(typeof(GrabbableObject), "GetItemDataToSave"), postfix: new HarmonyMethod(AccessTools.Method(typeof(FloweySessionFix), nameof(FlwSave))));
                h.Patch(AccessTools.Method(typeof(GrabbableObject), "LoadItemSaveData"), postfix: new HarmonyMethod(AccessTools.Method(typeof(FloweySessionFix), nameof(FlwLoad))));
                if (BelbeZa.Flowey.FloweyPlugin.FloweyData != null)
                {
                    BelbeZa.Flowey.FloweyPlugin.FloweyData.saveItemVariable = true;
                    if (Log != null) Log.LogInfo("FLOWEY save memory: picked-up state and BGM on/off are kept across save/reload.");
                }
            }
            catch (Exception) { }
        }
    }
}
