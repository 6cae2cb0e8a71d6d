/*
 * Stateless checks for recognising donuts, valuing items, testing whether a held item is the most
 * valuable non-donut carried, and rolling a random tea effect. The donut checks also read the
 * plugin's registered DonutItem.
 */
using System;
using GameNetcodeStuff;
using UnityEngine;

namespace MuffetMod
{
    public static class MuffetRules
    {
        public static bool IsCorrectDonut(GrabbableObject held)
        {
            // Only scrap qualifies. A registered DonutItem matches by reference; otherwise the
            // trimmed name is compared, case-insensitively for the English name and exactly for
            // the Korean one.
            if (held == null || held.itemProperties == null || !held.itemProperties.isScrap) return false;
            if (MuffetPlugin.DonutItem != null && held.itemProperties == MuffetPlugin.DonutItem) return true;
            string normalized = (held.itemProperties.itemName ?? "").Trim();
            return string.Equals(normalized, "Spider Donut", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(normalized, "머펫이 사랑하는 도넛", StringComparison.Ordinal);
        }

        // Any item whose name contains "donut" (English or Korean spellings).
        public static bool IsAnyDonut(GrabbableObject held)
        {
            string name = held == null || held.itemProperties == null ? "" : held.itemProperties.itemName ?? "";
            return name.IndexOf("donut", StringComparison.OrdinalIgnoreCase) >= 0
                || name.IndexOf("도넛", StringComparison.OrdinalIgnoreCase) >= 0
                || name.IndexOf("도너츠", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        public static int Value(GrabbableObject item)
        {
            if (item == null || item.itemProperties == null) return 0;
            // Non-scrap items are valued by their credit price and scrap by its scrap value, with
            // negatives clamped to 0.
            if (!item.itemProperties.isScrap) return Math.Max(0, item.itemProperties.creditsWorth); // store items
            return Math.Max(0, item.scrapValue);
        }

        public static bool IsHighestValueHeld(PlayerControllerB player, GrabbableObject held)
        {
            if (player == null || player.ItemSlots == null || held == null || IsAnyDonut(held)) return false;
            int value = Value(held);
            if (value <= 0) return false;
            int best = 0;
            for (int i = 0; i < player.ItemSlots.Length; i++)
            {
                var candidate = player.ItemSlots[i];
                if (candidate == null || IsAnyDonut(candidate)) continue;
                best = Math.Max(best, Value(candidate));
            }
            // Ties count as highest: with slots worth 40, 40 and 10, holding either 40 returns
            // true. Donuts are ignored on both sides, and a held item worth 0 was already rejected
            // above.
            return value == best;
        }

        public static TeaEffect Roll(System.Random rng)
        {
            // Half of all rolls are good. Each of the six good effects then has a 1 in 12 chance
            // overall, and each of the five bad ones 1 in 10.
            if (rng.Next(2) == 0)
            {
                TeaEffect[] good = { TeaEffect.SpeedUp, TeaEffect.StaminaUp, TeaEffect.ShovelPlusOne, TeaEffect.ScrapLighter, TeaEffect.Heal30, TeaEffect.PriceUp };
                return good[rng.Next(good.Length)];
            }
            TeaEffect[] bad = { TeaEffect.TiltedView45, TeaEffect.TZPDizzy, TeaEffect.ScrapHeavier, TeaEffect.Hurt30, TeaEffect.PriceDown };
            return bad[rng.Next(bad.Length)];
        }
    }
}
