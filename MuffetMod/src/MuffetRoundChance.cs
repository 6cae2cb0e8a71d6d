using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace MuffetMod
{
    // One host-side roll per round: reset in ResetEnemySpawningVariables,
    // rolled and applied just before BeginEnemySpawning.
    internal static class MuffetRoundChance
    {
        /// <summary>
        /// Every Muffet entry's rarity is saved, together with the round it was changed in, so it
        /// can be restored; originalRarity is the first entry's, for the log.
        /// </summary>
        static RoundManager roundManager;
        static readonly Dictionary<SpawnableEnemyWithRarity, int> affectedEntries = new Dictionary<SpawnableEnemyWithRarity, int>();
        static int originalRarity;
        static bool rolledThisRound;

        internal static void Reset(RoundManager round)
        {
            // Only the host changes level data; clients return here.
            if (round == null || !round.IsServer) return;
            if (affectedEntries.Count > 0)
            {
                // The rarities are restored before the next roll, so a round's zeroed weight never
                // carries over.
                foreach (var saved in affectedEntries) saved.Key.rarity = saved.Value;
                affectedEntries.Clear();
            }
            roundManager = round;
            rolledThisRound = false;
        }

        internal static void RollAndApply(RoundManager round)
        {
            // A second BeginEnemySpawning call in the same round does not roll again.
            if (round == null || !round.IsServer || rolledThisRound) return;
            rolledThisRound = true;
            // If a different RoundManager arrives without a Reset, the saved rarities are restored
            // and the new one adopted.
            if (roundManager != round) { foreach (var saved in affectedEntries) saved.Key.rarity = saved.Value; affectedEntries.Clear(); roundManager = round; }
            if (MuffetPlugin.EnemyItem == null || MuffetPlugin.RoundChancePercent == null || round.currentLevel == null || round.currentLevel.Enemies == null)
            {
                MuffetPlugin.Log.LogWarning("[MuffetChance70] Indoor spawn list unavailable; natural chance was not applied.");
                return;
            }
            // Out-of-range values are clamped, so 150 acts as 100 and -5 as 0. With 12, a roll
            // below 12 passes, about 12 rounds in 100.
            int chance = Mathf.Clamp(MuffetPlugin.RoundChancePercent.Value, 0, 100);
            float roll = UnityEngine.Random.value * 100f;
            // A weight of 0 blocks natural spawns even when the roll passes.
            bool allowed = roll < chance && MuffetPlugin.SpawnWeight.Value > 0;
            int entries = 0;
            for (int i = 0; i < round.currentLevel.Enemies.Count; i++)
            {
                var entry = round.currentLevel.Enemies[i];
                if (entry == null || entry.enemyType != MuffetPlugin.EnemyItem) continue;
                entries++;
                if (!affectedEntries.ContainsKey(entry)) affectedEntries[entry] = entry.rarity;
                if (entries == 1) originalRarity = affectedEntries[entry];
                // On a pass the existing weight is kept, with a negative weight raised to 0. On a
                // fail the weight is 0 for this round only.
                entry.rarity = allowed ? Mathf.Max(0, entry.rarity) : 0;
            }
            // Nothing was changed, so there is nothing to restore later.
            if (entries == 0)
            {
                MuffetPlugin.Log.LogWarning("[MuffetChance70] No Muffet entry in the indoor list: " + round.currentLevel.name + "; natural spawn not possible.");
                return;
            }
            MuffetPlugin.Log.LogInfo("[MuffetChance70] ONE_ROLL moon=" + round.currentLevel.name + " chance=" + chance +
                "% rolled=" + roll.ToString("F2") + "% allowed=" + allowed + " weight=" + (allowed ? originalRarity : 0) +
                " maxCount=" + MuffetPlugin.EnemyItem.MaxCount + " (Dev spawns are not gated).");
        }
    }

    [HarmonyPatch(typeof(RoundManager), "ResetEnemySpawningVariables")]
    static class MuffetRoundChanceResetPatch
    {
        static void Postfix(RoundManager __instance) { MuffetRoundChance.Reset(__instance); }
    }

    [HarmonyPatch(typeof(RoundManager), "BeginEnemySpawning")]
    static class MuffetRoundChanceRollPatch
    {
        static void Prefix(RoundManager __instance) { MuffetRoundChance.RollAndApply(__instance); }
    }
}
