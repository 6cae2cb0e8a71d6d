/*
 * Host-side test helpers driven by Ctrl+F6 to Ctrl+F10 while the DebugHotkeys config entry is on:
 * spawn Muffet on the NavMesh near the local player, spawn a Tea item, despawn what those keys
 * spawned, and toggle a status overlay. Each spawn and the clear action first pass CheckHost. Each
 * successful spawn records its NetworkObject in spawnedForTesting, which is the only list Ctrl+F9
 * clears. Inform is the single reporting path: it sets the text the overlay shows, logs it and
 * raises a HUD tip. Update also re-runs the dev menu bridge every 4 s of real time.
 */
using System;
using System.Collections.Generic;
using GameNetcodeStuff;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.InputSystem;
using Unity.Netcode;
namespace MuffetMod
{
    // Host-only debug hotkeys and a small status overlay.
    public sealed class MuffetDebugTools : MonoBehaviour
    {
        private bool showOverlay;
        /// <summary>
        /// Real time of the last Inform call; OnGUI shows lastAction for 15 s after it and a
        /// default hint afterwards.
        /// </summary>
        private float lastActionTime;
        private float nextDevMenuCheck;
        /// <summary>
        /// Built on the first OnGUI call, where GUI.skin can be read, and shared by every instance
        /// because it is static.
        /// </summary>
        private static GUIStyle overlayStyle;
        /// <summary>
        /// Only objects spawned through these hotkeys are tracked here, so Ctrl+F9 never despawns
        /// naturally spawned enemies or scrap.
        /// </summary>
        private readonly List<NetworkObject> spawnedForTesting = new List<NetworkObject>();
        private string lastAction = "No test action yet.";

        private void Update()
        {
            // This runs before the hotkey gate, so the dropdown entry is re-checked even with
            // debug hotkeys off. Unscaled time keeps the check running while the time scale is 0.
            if (Time.unscaledTime >= nextDevMenuCheck)
            {
                nextDevMenuCheck = Time.unscaledTime + 4f;
                MuffetDevMenuBridge.EnsureLoadedMenu();
            }
            if (MuffetPlugin.DebugHotkeys == null || !MuffetPlugin.DebugHotkeys.Value) return;
            var keyboard = Keyboard.current;
            // Either Ctrl key must be held. Each F key is read with wasPressedThisFrame, so
            // holding a key fires once, and the returns allow at most one action per frame.
            if (keyboard == null || (!keyboard.leftCtrlKey.isPressed && !keyboard.rightCtrlKey.isPressed)) return;
            if (keyboard.f6Key.wasPressedThisFrame)
            {
                SpawnMuffet();
                return;
            }
            if (keyboard.f7Key.wasPressedThisFrame)
            {
                // Ctrl+F7 spawns nothing; it only shows the rule that the donut comes with Muffet.
                Inform("The bundled Spider Donut spawns ONLY when Muffet appears. Use Ctrl+F6.");
                return;
            }
            if (keyboard.f8Key.wasPressedThisFrame)
            {
                // The integer Random.Range excludes its upper bound, so Tea gets 70 to 100
                // credits.
                SpawnItem(MuffetPlugin.TeaItem, "Tea", UnityEngine.Random.Range(70, 101));
                return;
            }
            if (keyboard.f9Key.wasPressedThisFrame)
            {
                ClearDebugObjects();
                return;
            }
            // The overlay toggle needs no host check, only the hotkey setting and Ctrl.
            if (keyboard.f10Key.wasPressedThisFrame)
                showOverlay = !showOverlay;
        }

        /// <summary>
        /// Checks run in a fixed order: enemy registered, network listening, this peer is host or
        /// server, round landed, local player alive. The first failure becomes the shown message
        /// and returns false, leaving player null.
        /// </summary>
        private bool CheckHost(out PlayerControllerB player)
        {
            player = null;
            if (MuffetPlugin.EnemyItem == null || MuffetPlugin.EnemyItem.enemyPrefab == null)
            {
                Inform("Muffet EnemyType is not registered. Read the first [Muffet] error in BepInEx/LogOutput.log.");
                return false;
            }
            if (NetworkManager.Singleton == null || !NetworkManager.Singleton.IsListening)
            {
                Inform("Start or join a game first.");
                return false;
            }
            if (!NetworkManager.Singleton.IsHost && !NetworkManager.Singleton.IsServer)
            {
                Inform("Debug spawning is host-only. Host a private lobby to test.");
                return false;
            }
            if (StartOfRound.Instance == null || RoundManager.Instance == null || StartOfRound.Instance.inShipPhase)
            {
                Inform("Land on a moon before spawning Muffet.");
                return false;
            }
            player = GameNetworkManager.Instance == null ? null : GameNetworkManager.Instance.localPlayerController;
            if (player == null || player.isPlayerDead)
            {
                Inform("Local player is unavailable or dead.");
                return false;
            }
            return true;
        }

        private void SpawnMuffet()
        {
            if (!CheckHost(out PlayerControllerB player)) return;
            // A loaded dev test level counts as indoors, so spawning there works without
            // isInsideFactory.
            bool testRoom = GameObject.Find("TestRoom(Clone)") != null || GameObject.Find("TestLevel") != null;
            if (!player.isInsideFactory && !testRoom)
            {
                Inform("Enter the facility (or dev TestRoom) to spawn Muffet.");
                return;
            }
            // A Muffet counts as active only when it is spawned and not IsTradingOrSettled. A
            // settled one does not block a new spawn.
            foreach (MuffetEnemyAI existing in FindObjectsOfType<MuffetEnemyAI>())
            {
                if (existing != null && existing.NetworkObject != null && existing.NetworkObject.IsSpawned && !existing.IsTradingOrSettled)
                {
                    Inform("A Muffet is already active. Clear prior test spawns with Ctrl+F9 or reload the round first.");
                    MuffetPlugin.Log.LogWarning("[MuffetModel36] Prevented a second Muffet model (two overlapping six-arm rigs).");
                    return;
                }
            }
            try
            {
                Transform playerTransform = player.transform;
                // Samples within 5 m of a point 4 m ahead of the player first, then falls back to
                // within 9 m of the player's own position.
                if (!NavMesh.SamplePosition(playerTransform.position + playerTransform.forward * 4f, out NavMeshHit hit, 5f, NavMesh.AllAreas) &&
                    !NavMesh.SamplePosition(playerTransform.position, out hit, 9f, NavMesh.AllAreas))
                {
                    Inform("Ctrl+F6 received, but no valid indoor NavMesh was found near the player.");
                    return;
                }
                // Yaw is the player's heading plus 180°, so Muffet turns to face back toward the
                // player.
                NetworkObjectReference reference = RoundManager.Instance.SpawnEnemyGameObject(hit.position, playerTransform.eulerAngles.y + 180f, -1, MuffetPlugin.EnemyItem);
                // TryGet resolves the reference only if the object is known to this
                // NetworkManager; otherwise nothing is tracked for Ctrl+F9.
                if (reference.TryGet(out NetworkObject spawned) && spawned != null)
                {
                    spawnedForTesting.Add(spawned);
                    Inform("Muffet spawned; web radius " + MuffetPlugin.WebRadius.Value.ToString("0") + "m.");
                }
                else
                {
                    Inform("Muffet spawn request sent, but no NetworkObject was returned. Check game log.");
                }
            }
            catch (Exception e)
            {
                Inform("Muffet spawn error: " + e.Message);
                MuffetPlugin.Log.LogError(e);
            }
        }

        private void SpawnItem(Item item, string label, int scrapValue)
        {
            if (!CheckHost(out PlayerControllerB player)) return;
            if (item == null || item.spawnPrefab == null)
            {
                Inform("Missing " + label + " registered runtime item prefab.");
                return;
            }
            try
            {
                // The item appears 1.7 m ahead of the player and 0.4 m up.
                Vector3 position = player.transform.position + player.transform.forward * 1.7f + Vector3.up * 0.4f;
                GameObject instance = Instantiate(item.spawnPrefab, position, Quaternion.identity);
                MuffetScrapVisibility.NormalizeInstance(instance, "debug-test-instance");
                GrabbableObject grabbable = instance.GetComponent<GrabbableObject>();
                NetworkObject networkObject = instance.GetComponent<NetworkObject>();
                // Without both components the item could not be networked or picked up, so the
                // local instance is destroyed before anything is spawned.
                if (grabbable == null || networkObject == null)
                {
                    Destroy(instance);
                    Inform(label + " prefab requires GrabbableObject and NetworkObject.");
                    return;
                }
                grabbable.itemProperties = item;
                grabbable.grabbable = true;
                grabbable.isInFactory = true;
                // Spawn(true) marks the object to be destroyed with the scene. Properties are set
                // before this call so they are in place when it spawns.
                networkObject.Spawn(true);
                // The value is assigned after Spawn. Tea goes through its own server-side method;
                // any other grabbable uses SetScrapValue.
                MuffetTea tea = grabbable as MuffetTea;
                if (tea != null) tea.AssignValueOnServer(scrapValue);
                else grabbable.SetScrapValue(scrapValue);
                spawnedForTesting.Add(networkObject);
                Inform(label + " (" + scrapValue + " credits) spawned in front of the player.");
            }
            catch (Exception e)
            {
                Inform(label + " spawn error: " + e.Message);
                MuffetPlugin.Log.LogError(e);
            }
        }

        private void ClearDebugObjects()
        {
            if (!CheckHost(out PlayerControllerB player)) return;
            int removed = 0;
            // Null or already-despawned entries are skipped. A failed despawn is only logged and
            // does not stop the loop.
            foreach (NetworkObject networkObject in spawnedForTesting)
            {
                if (networkObject == null || !networkObject.IsSpawned) continue;
                try
                {
                    // Despawn(true) also destroys the GameObject, so the count reflects objects
                    // actually removed.
                    networkObject.Despawn(true);
                    removed++;
                }
                catch (Exception e)
                {
                    MuffetPlugin.Log.LogWarning("Could not despawn a test object: " + e.Message);
                }
            }
            // The list is emptied regardless of failures, so entries that could not be despawned
            // are no longer tracked.
            spawnedForTesting.Clear();
            Inform("Removed " + removed + " hotkey-spawned objects.");
        }

        private void Inform(string message)
        {
            lastAction = message;
            lastActionTime = Time.unscaledTime;
            MuffetPlugin.Log.LogInfo("[TEST] " + message);
            if (HUDManager.Instance != null)
                HUDManager.Instance.DisplayTip("Muffet TEST", message, false, false, "LC_Tip1");
        }

        private void OnGUI()
        {
            // The overlay needs both the F10 toggle and the hotkey setting; turning hotkeys off
            // hides it without resetting the toggle.
            if (!showOverlay || MuffetPlugin.DebugHotkeys == null || !MuffetPlugin.DebugHotkeys.Value) return;
            if (overlayStyle == null)
            {
                overlayStyle = new GUIStyle(GUI.skin.box);
                overlayStyle.alignment = TextAnchor.UpperLeft;
                overlayStyle.fontSize = 14;
                overlayStyle.wordWrap = true;
            }
            string readiness = MuffetPlugin.EnemyItem != null
                ? "Enemy: READY | Tea: " + (MuffetPlugin.TeaItem != null ? "READY" : "NOT READY")
                : "Enemy: NOT READY (read BepInEx errors)";
            string host = NetworkManager.Singleton != null && (NetworkManager.Singleton.IsHost || NetworkManager.Singleton.IsServer) ? "Host: yes" : "Host: no";
            // For example, an action 10 s ago still shows its message; after 15 s the default hint
            // returns.
            string status = Time.unscaledTime - lastActionTime < 15f ? lastAction : "Press Ctrl+F6 to try a test spawn.";
            GUI.Box(new Rect(12f, 12f, 480f, 145f),
                "MUFFET TEST (MUFFET_07)\n" + readiness + " | " + host +
                "\nCtrl+F6 Muffet(+donut) | Ctrl+F7 spawn rule | Ctrl+F8 Tea\nCtrl+F9 Clear debug spawns | Ctrl+F10 Close\n" + status,
                overlayStyle);
        }
    }
}
