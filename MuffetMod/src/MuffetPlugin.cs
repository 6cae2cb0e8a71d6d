/*
 * Boots the mod under BepInEx. Awake binds the config entries, rewrites two stored values that
 * still hold old defaults, then runs network hooks, Harmony patching and registration inside one
 * try block, so a failure is logged instead of thrown. Update polls the E key each frame, picks
 * the nearest MuffetEnemyAI the local player is facing while holding an item, and passes that
 * player to its TryOfferFromLocalInput. Other classes read the static fields, so Instance and Log
 * must be set before anything that uses them.
 */
using System;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;
using GameNetcodeStuff;
using HarmonyLib;
using LethalLib.Modules;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.InputSystem;

namespace MuffetMod
{
    [BepInPlugin(GUID, "Muffet - Spider Tea Party", "0.76.5")]
    [BepInDependency("evaisa.lethallib", BepInDependency.DependencyFlags.HardDependency)]
    public sealed class MuffetPlugin : BaseUnityPlugin
    {
        public const string GUID = "raldabex.Muffet";
        public static MuffetPlugin Instance;
        public static ManualLogSource Log;
        public static Item DonutItem;
        public static Item TeaItem;
        public static EnemyType EnemyItem;
        public static ConfigEntry<int> SpawnWeight, DonutWeight, RoundChancePercent;
        public static ConfigEntry<Vector3> DonutHeldRotation;
        public static ConfigEntry<float> WebRadius, WebSpeedMultiplier, SpeedBuff, JumpBuff;
        public static ConfigEntry<bool> DebugHotkeys;
        Harmony harmony;
        /// <summary>
        /// Starts far in the past so the first E press is never caught by the 0.28 second repeat
        /// window in Update.
        /// </summary>
        float lastGlobalTradeAttempt = -100f;

        void Awake()
        {
            // Instance and Log are set first because every later step logs through Log, and other
            // classes read Instance and Log.
            Instance = this;
            Log = Logger;
            MuffetText.Init(Config);
            SpawnWeight = Config.Bind("Spawn", "MuffetRarity", 25, "Indoor selection weight on the rare rounds that pass the chance roll (0 disables natural spawning).");
            RoundChancePercent = Config.Bind("Spawn", "RoundChancePercent", 12,
                "Host-only natural Muffet eligibility roll, once per landed round (0-100%). Default 12%. Dev spawns unaffected.");
            DonutWeight = Config.Bind("Spawn", "DonutRarity", 0, "Donut random-map rarity is disabled. Muffet spawns one donut when she appears.");
            DonutHeldRotation = Config.Bind("Donut", "HeldRotation", new Vector3(180f, 0f, 0f),
                "v0.71: rotation (degrees) of the Spider Donut while held in hand. 180,0,0 flips it so the pink frosting faces you. Tweak and restart to adjust.");
            WebRadius = Config.Bind("Web", "RadiusMeters", 20f, "Muffet's indestructible web radius (default: 20 metres).");
            // A stored radius of exactly the old 2 m default is rewritten to 20 m and saved. Any
            // other user value is left alone.
            if (Mathf.Approximately(WebRadius.Value, 2f))
            {
                WebRadius.Value = 20f; Config.Save();
                Log.LogInfo("[Muffet] Migrated web radius from 2m to 20m.");
            }
            WebSpeedMultiplier = Config.Bind("Web", "WalkSpeedMultiplier", 0.44f, "Movement speed in the web.");
            SpeedBuff = Config.Bind("Tea", "SpeedMultiplier", 1.18f, "Tea movement speed bonus for 90s, default +18%.");
            // Same migration for tea speed: a stored 1.12 becomes 1.18, and other values stay.
            if (Mathf.Approximately(SpeedBuff.Value, 1.12f))
            {
                SpeedBuff.Value = 1.18f; Config.Save();
                Log.LogInfo("[MuffetTea67] Migrated tea speed multiplier 1.12 -> 1.18.");
            }
            JumpBuff = Config.Bind("Tea", "JumpMultiplier", 1.12f, "Tea jump effect multiplier.");
            DebugHotkeys = Config.Bind("Testing", "EnableHotkeys", false,
                "Developer testing hotkeys (host only): Ctrl+F6 spawn Muffet, Ctrl+F8 spawn tea, Ctrl+F9 clear, Ctrl+F10 overlay. Off by default.");
            // Added before the try block, so the debug component exists even when registration
            // below fails.
            gameObject.AddComponent<MuffetDebugTools>();
            try
            {
                // Static init hooks run first, then every Harmony patch in this assembly, then the
                // remaining registrations. An exception at any step skips the rest and is only
                // logged.
                InitialiseNetworkBehaviours();
                harmony = new Harmony(GUID);
                harmony.PatchAll(typeof(MuffetPlugin).Assembly);
                RuntimePrefabs.Register(this);
                MuffetDevMenuBridge.Install(harmony);
                MuffetEffects.Ensure();
                Log.LogInfo("Muffet runtime GLB loader and EnemyType registered (MUFFET_07) version 0.76.5. One Spider Donut spawns only when Muffet appears.");
            }
            catch (Exception exception) { Log.LogError("Muffet registration failed. Send the first exception from BepInEx/LogOutput.log: " + exception); }
        }
        void Update()
        {
            try
            {
                var keyboard = Keyboard.current;
                // Only the frame the E key goes down counts, and no keyboard device means there is
                // nothing to do.
                if (keyboard == null || !keyboard.eKey.wasPressedThisFrame) return;
                if (keyboard.leftCtrlKey.isPressed || keyboard.rightCtrlKey.isPressed) return;
                // Presses within 0.28 s of the last accepted attempt are ignored. Unscaled time
                // keeps the window the same when the game is paused or the time scale changes.
                if (Time.unscaledTime - lastGlobalTradeAttempt < 0.28f) return;
                var manager = GameNetworkManager.Instance;
                var player = manager == null ? null : manager.localPlayerController;
                if (player == null || player.isPlayerDead || player.gameplayCamera == null) return;
            int slot = player.currentItemSlot;
            // The selected slot must hold an item, so an empty hand never starts a trade.
            if (player.ItemSlots == null || slot < 0 || slot >= player.ItemSlots.Length || player.ItemSlots[slot] == null) return;
            Vector3 origin = player.gameplayCamera.transform.position;
            Vector3 forward = player.gameplayCamera.transform.forward;
            MuffetEnemyAI best = null;
            // Targets must be within 3.2 m of the player's body and have a dot of at least 0.78
            // between the camera forward and the direction to a point 1.25 m above the actor, a
            // cone of about 39 degrees.
            float bestDistance = 3.2f, bestDot = 0.78f;
            var all = UnityEngine.Object.FindObjectsOfType<MuffetEnemyAI>();
            for (int i = 0; i < all.Length; i++)
            {
                var actor = all[i];
                if (actor == null || !actor.IsSpawned || actor.IsTradingOrSettled) continue;
                float distance = Vector3.Distance(player.transform.position, actor.transform.position);
                if (distance > 3.2f) continue;
                Vector3 direction = (actor.transform.position + Vector3.up * 1.25f) - origin;
                if (direction.sqrMagnitude < .0001f) continue;
                float dot = Vector3.Dot(forward, direction.normalized);
                if (dot < .78f) continue;
                // The closest candidate wins, and an exact distance tie goes to the one nearer the
                // view centre. For example, actors at 2.0 m with dots 0.85 and 0.93 resolve to the
                // second, while one at 1.9 m beats both whatever its dot.
                if (best == null || distance < bestDistance || (distance == bestDistance && dot > bestDot))
                {
                    best = actor; bestDistance = distance; bestDot = dot;
                }
            }
            if (best == null) return;
            // The cooldown starts only when a target was found, so pressing E at nothing does not
            // delay the next press.
            lastGlobalTradeAttempt = Time.unscaledTime;
            var held = player.ItemSlots[slot];
            Log.LogInfo("[MuffetTrade40] GLOBAL_E captured; distance=" + bestDistance.ToString("F2") + "; dot=" + bestDot.ToString("F2") +
                "; held=" + (held.itemProperties == null ? "null" : held.itemProperties.itemName) + "; slot=" + slot +
                "; actor=" + (best.NetworkObject != null ? best.NetworkObject.NetworkObjectId.ToString() : "none"));
            // Exceptions thrown here, including from the actor's offer handling, are caught below
            // and logged, so input polling carries on next frame.
            best.TryOfferFromLocalInput(player);
            }
            catch (Exception exception)
            {
                Log.LogError("[MuffetTrade40] GLOBAL_E processing failed: " + exception);
            }
        }
        /// <summary>
        /// Invokes every static method in this assembly marked with RuntimeInitializeOnLoadMethod,
        /// passing no arguments. A marked method that takes parameters would throw, and Awake's try
        /// block would catch it.
        /// </summary>
        static void InitialiseNetworkBehaviours()
        {
            foreach (var type in System.Reflection.Assembly.GetExecutingAssembly().GetTypes())
                foreach (var method in type.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance))
                    if (method.IsStatic && method.GetCustomAttributes(typeof(RuntimeInitializeOnLoadMethodAttribute), false).Length > 0)
                        method.Invoke(null, null);
        }
    }
}
