using System;
using System.Collections;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using GameNetcodeStuff;
using HarmonyLib;
using LethalLib.Modules;
using Unity.Netcode;
using UnityEngine;

namespace MuffetMod
{
    // Before the vanilla ship save, spawned teas lying inside the ship bounds are
    // marked as ship-room items; afterwards the saved result is audited.
    [HarmonyPatch(typeof(GameNetworkManager), "SaveItemsInShip")]
    internal static class MuffetVanillaSave
    {
        /// <summary>
        /// Runs on the server only, before the vanilla save reads the ship-room flags.
        /// </summary>
        [HarmonyPrefix]
        private static void BeforeVanillaSave()
        {
            // Exceptions are caught so a failure here is only logged and the vanilla save still
            // runs.
            try
            {
                StartOfRound start = StartOfRound.Instance;
                if (start == null || start.shipBounds == null || NetworkManager.Singleton == null || !NetworkManager.Singleton.IsServer) return;
                // This search also returns inactive objects and objects outside any scene, hence
                // the spawn and scene checks.
                foreach (MuffetTea tea in Resources.FindObjectsOfTypeAll<MuffetTea>())
                {
                    if (tea == null || tea.NetworkObject == null || !tea.NetworkObject.IsSpawned) continue;
                    if (!tea.gameObject.scene.IsValid()) continue;
                    // Normalisation is applied even to held teas, because it runs before the held
                    // check.
                    MuffetScrapVisibility.NormalizeInstance(tea.gameObject, "before-vanilla-save");
                    if (tea.isHeld || tea.isPocketed || tea.playerHeldBy != null) continue;
                    // Only teas lying inside the ship bounds get their flags changed. Others keep
                    // theirs.
                    if (!start.shipBounds.bounds.Contains(tea.transform.position)) continue;
                    tea.isInShipRoom = true;
                    tea.isInElevator = true;
                    tea.isInFactory = false;
                }
            }
            catch (Exception exception)
            {
                MuffetPlugin.Log.LogWarning("[MuffetSave62] PreSave state inspection failed: " + exception.Message);
            }
        }

        [HarmonyPostfix]
        private static void AfterVanillaSave()
        {
            try
            {
                StartOfRound start = StartOfRound.Instance;
                GameNetworkManager manager = GameNetworkManager.Instance;
                if (start == null || manager == null || start.allItemsList == null || NetworkManager.Singleton == null || !NetworkManager.Singleton.IsServer) return;
                // The tea's position in allItemsList is the ID compared against the saved ship
                // item IDs. It is -1 when the tea is not registered.
                int itemIndex = MuffetPlugin.TeaItem == null ? -1 : start.allItemsList.itemsList.IndexOf(MuffetPlugin.TeaItem);
                // -1 means the saved count could not be read, and the mismatch warning is then
                // skipped.
                int savedCount = CountVanillaSavedTeas(itemIndex, manager.currentSaveFileName);
                int insideCount = 0, invalidMetadata = 0, visibleCount = 0;
                foreach (MuffetTea tea in Resources.FindObjectsOfTypeAll<MuffetTea>())
                {
                    if (tea == null || tea.NetworkObject == null || !tea.NetworkObject.IsSpawned || !tea.gameObject.scene.IsValid()) continue;
                    if (tea.gameObject.hideFlags != HideFlags.None || tea.hideFlags != HideFlags.None) invalidMetadata++;
                    bool activeForVanilla = false;
                    // A tea counts as visible only if the search of active objects also returns
                    // it.
                    foreach (MuffetTea active in UnityEngine.Object.FindObjectsOfType<MuffetTea>()) { if (active == tea) { activeForVanilla = true; break; } }
                    if (activeForVanilla) visibleCount++;
                    bool inside = start.shipBounds != null && start.shipBounds.bounds.Contains(tea.transform.position);
                    // Held and pocketed teas are left out of the inside count, matching the
                    // prefix.
                    if (inside && !tea.isHeld && !tea.isPocketed) insideCount++;
                    MuffetPlugin.Log.LogInfo("[MuffetSave62] VANILLA_SAVE_ITEM net=" + tea.NetworkObject.NetworkObjectId + " inside=" + inside + " room=" + tea.isInShipRoom + " elevator=" + tea.isInElevator + " held=" + tea.isHeld + " visibleToVanilla=" + activeForVanilla + " flags=" + tea.gameObject.hideFlags + " parent=" + (tea.transform.parent == null ? "none" : tea.transform.parent.name) + " position=" + tea.transform.position + " value=" + tea.scrapValue);
                }
                MuffetPlugin.Log.LogInfo("[MuffetSave62] VANILLA_SAVE_AUDIT teaRegisteredIndex=" + itemIndex + " droppedInside=" + insideCount + " savedIds=" + savedCount + " slot=" + manager.currentSaveFileName + " (audit only; vanilla ES3 unchanged)");
                if (itemIndex < 0) MuffetPlugin.Log.LogError("[MuffetSave62] Tea is NOT in allItemsList. It cannot be loaded from vanilla ship save.");
                else if (savedCount >= 0 && insideCount > savedCount) MuffetPlugin.Log.LogWarning("[MuffetSave62] Vanilla ship save contains fewer teas than present. Check saved slot and other save patches.");
            }
            catch (Exception exception)
            {
                MuffetPlugin.Log.LogWarning("[MuffetSave62] Save audit unavailable: " + exception.Message);
            }
        }

        /// <summary>
        /// Reads the saved ship item IDs back through ES3, found by reflection in the loaded
        /// assemblies. Returns -1 if the type, method or read fails, otherwise how many IDs equal
        /// itemIndex. For example, IDs {3, 7, 3} with index 3 give 2.
        /// </summary>
        private static int CountVanillaSavedTeas(int itemIndex, string slot)
        {
            if (itemIndex < 0 || string.IsNullOrEmpty(slot)) return -1;
            try
            {
                Type es3 = null;
                foreach (Assembly assembly in AppDomain.CurrentDomain.GetAssemblies())
                {
                    es3 = assembly.GetType("ES3", false);
                    if (es3 != null) break;
                }
                if (es3 == null) return -1;
                foreach (MethodInfo method in es3.GetMethods(BindingFlags.Public | BindingFlags.Static))
                {
                    // Picks the generic Load<T>(string key, string filePath) overload.
                    if (method.Name != "Load" || !method.IsGenericMethodDefinition) continue;
                    ParameterInfo[] p = method.GetParameters(); if (p.Length != 2 || p[0].ParameterType != typeof(string) || p[1].ParameterType != typeof(string)) continue;
                    int[] ids = method.MakeGenericMethod(typeof(int[])).Invoke(null, new object[] { "shipGrabbableItemIDs", slot }) as int[];
                    int count = 0; if (ids != null) foreach (int id in ids) if (id == itemIndex) count++;
                    return count;
                }
            }
            catch (Exception) { }
            return -1;
        }
    }
}
