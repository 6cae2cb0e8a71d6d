/*
 * Harmony patches that send the damage and death of a CadaverBloomAI carrying
 * FloweyOmegaCadaverVariant to that component instead of the game's own handling. They also
 * silence the enemy collision trigger callbacks on objects tagged with
 * FloweyOmegaShovelOnlyHitboxMarker. Blooms without the variant, other enemies, and untagged
 * objects run the original code unchanged.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using GameNetcodeStuff;
using HarmonyLib;
using Unity.Netcode;
using UnityEngine;

namespace BelbeZa.Flowey
{
    /// <summary>
    /// An empty tag component. Its presence alone makes the trigger prefix skip that object's
    /// EnemyAICollisionDetect callbacks.
    /// </summary>
    internal sealed class FloweyOmegaShovelOnlyHitboxMarker : MonoBehaviour
    {
    }

    [HarmonyPatch]
    internal static class FloweyOmegaShovelOnlyTriggerPatch
    {
        /// <summary>
        /// Yields each of the three trigger methods that EnemyAICollisionDetect declares with a
        /// single Collider parameter, and skips any it does not declare.
        /// </summary>
        private static IEnumerable<MethodBase> TargetMethods()
        {
            string[] names = { "OnTriggerEnter", "OnTriggerStay", "OnTriggerExit" };
            foreach (string name in names)
            {
                MethodInfo method = AccessTools.DeclaredMethod(typeof(EnemyAICollisionDetect), name, new Type[] { typeof(Collider) });
                if (method != null) yield return method;
            }
        }

        [HarmonyPrefix]
        private static bool Prefix(EnemyAICollisionDetect __instance)
        {
            return __instance == null || __instance.GetComponent<FloweyOmegaShovelOnlyHitboxMarker>() == null;
        }
    }

    [HarmonyPatch]
    internal static class FloweyOmegaCadaverShovelHitPatch
    {
        /// <summary>
        /// Patches the base HitEnemy, and also a CadaverBloomAI override if that class declares
        /// one, because an override need not call the base method.
        /// </summary>
        private static IEnumerable<MethodBase> TargetMethods()
        {
            MethodInfo baseHit = AccessTools.Method(typeof(EnemyAI), "HitEnemy");
            if (baseHit != null) yield return baseHit;
            MethodInfo bloomHit = AccessTools.DeclaredMethod(typeof(CadaverBloomAI), "HitEnemy");
            if (bloomHit != null && bloomHit != baseHit) yield return bloomHit;
        }

        [HarmonyPrefix]
        private static bool Prefix(EnemyAI __instance, object[] __args)
        {
            CadaverBloomAI bloom = __instance as CadaverBloomAI;
            if (bloom == null) return true;
            FloweyOmegaCadaverVariant variant = bloom.GetComponent<FloweyOmegaCadaverVariant>();
            if (variant == null) return true;
            NetworkManager net = NetworkManager.Singleton;
            if (net == null || !net.IsServer || bloom.isEnemyDead) return false;
            if (variant.EmergenceInvulnerable) return false;

            int force = 0;
            bool foundForce = false;
            PlayerControllerB hitter = null;
            if (__args != null)
            {
                foreach (object arg in __args)
                {
                    if (arg is PlayerControllerB && hitter == null) hitter = (PlayerControllerB)arg;
                    else if (arg is int && !foundForce) { force = (int)arg; foundForce = true; }
                }
            }
            if (force <= 0) return false;

            bool shotgun = hitter != null && hitter.currentlyHeldObjectServer is ShotgunItem;
            int damage = hitter != null && hitter.currentlyHeldObjectServer is Shovel ? 1 : force;
            variant.RegisterWeaponHit(hitter, damage, shotgun);
            return false;
        }
    }

    [HarmonyPatch(typeof(CadaverBloomAI), "KillEnemy")]
    internal static class FloweyOmegaCadaverDeathPatch
    {
        [HarmonyPrefix]
        private static bool Prefix(CadaverBloomAI __instance)
        {
            if (__instance == null) return true;
            FloweyOmegaCadaverVariant variant = __instance.GetComponent<FloweyOmegaCadaverVariant>();
            if (variant == null) return true;
            if (variant.EmergenceInvulnerable) return false;
            variant.HandleVanillaDeathAttempt();
            return false;
        }
    }
}
