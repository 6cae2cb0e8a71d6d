/*
 * Puts Muffet's EnemyType into the QuickMenuManager's testAllEnemiesLevel enemy list, found by
 * reflection, so the game's debug enemy dropdown can offer it. Install adds a Harmony prefix on
 * Debug_SetEnemyDropdownOptions when that method exists, so the entry is added before the dropdown
 * is built. EnsureLoadedMenu, polled by the debug tools, applies the same step to a menu already
 * in the scene. Both paths use AddIfMissing, which adds at most one entry per list.
 */
using System;
using System.Linq;
using System.Reflection;
using UnityEngine;
using HarmonyLib;
namespace MuffetMod
{
    // Adds Muffet to the game's indoor enemy test dropdown.
    internal static class MuffetDevMenuBridge
    {
        /// <summary>
        /// Shared by both catch blocks, so only the first failure of either kind is logged and
        /// later failures stay silent.
        /// </summary>
        private static bool loggedMissingMethod;
        public static void Install(Harmony harmony)
        {
            try
            {
                Type menu = AccessTools.TypeByName("QuickMenuManager");
                if (menu == null)
                {
                    MuffetPlugin.Log.LogWarning("[MUFFET DEV] QuickMenuManager not found (Ctrl+F6 still available).");
                    return;
                }
                // Looked up by name. If the method is absent, Install returns with a warning and
                // EnsureLoadedMenu remains the only path.
                MethodInfo original = AccessTools.Method(menu, "Debug_SetEnemyDropdownOptions");
                MethodInfo prefix = AccessTools.Method(typeof(MuffetDevMenuBridge), nameof(AddMuffetToTestLevel));
                if (original == null || prefix == null)
                {
                    MuffetPlugin.Log.LogWarning("[MUFFET DEV] Debug dropdown method missing in this game version; late-registration fallback enabled.");
                    return;
                }
                harmony.Patch(original, prefix: new HarmonyMethod(prefix));
                MuffetPlugin.Log.LogInfo("[MUFFET DEV] QuickMenuManager dropdown patch installed.");
            }
            catch (Exception e)
            {
                MuffetPlugin.Log.LogWarning("[MUFFET DEV] Dropdown patch error; fallback enabled: " + e.Message);
            }
        }
        /// <summary>
        /// Harmony passes the patched menu as __instance; it is typed object because the menu type
        /// is only resolved by name. Returning void lets the original method always run afterwards.
        /// </summary>
        private static void AddMuffetToTestLevel(object __instance) { AddIfMissing(__instance); }
        internal static void EnsureLoadedMenu()
        {
            // Nothing is attempted until the enemy type is registered, so early polls are cheap
            // no-ops.
            if (MuffetPlugin.EnemyItem == null) return;
            try
            {
                Type menu = AccessTools.TypeByName("QuickMenuManager");
                if (menu == null) return;
                // Only a menu object already loaded in the scene is found; with none, this poll
                // does nothing.
                UnityEngine.Object instance = UnityEngine.Object.FindObjectOfType(menu);
                if (instance != null) AddIfMissing(instance);
            }
            catch (Exception e)
            {
                if (!loggedMissingMethod) { loggedMissingMethod = true; MuffetPlugin.Log.LogWarning("[MUFFET DEV] Late-menu check failed: " + e.Message); }
            }
        }
        private static void AddIfMissing(object menu)
        {
            if (menu == null || MuffetPlugin.EnemyItem == null) return;
            try
            {
                FieldInfo testLevelField = AccessTools.Field(menu.GetType(), "testAllEnemiesLevel");
                // A missing field or a value of another type yields null and a silent return.
                var testLevel = testLevelField != null ? testLevelField.GetValue(menu) as SelectableLevel : null;
                if (testLevel == null || testLevel.Enemies == null) return;
                // Duplicates are detected by EnemyType reference, so repeated polls and dropdown
                // rebuilds add Muffet only once.
                if (testLevel.Enemies.Any(e => e != null && e.enemyType == MuffetPlugin.EnemyItem)) return;
                // Muffet gets rarity 25 in the test level's list.
                testLevel.Enemies.Add(new SpawnableEnemyWithRarity(MuffetPlugin.EnemyItem, 25));
                MuffetPlugin.Log.LogInfo("[MUFFET DEV] Muffet added to indoor enemy test dropdown.");
            }
            catch (Exception e)
            {
                if (!loggedMissingMethod) { loggedMissingMethod = true; MuffetPlugin.Log.LogWarning("[MUFFET DEV] Cannot add Muffet to test list: " + e.Message); }
            }
        }
    }
}
