/*
 * Resets hideFlags to None on a spawned item instance. It logs how many objects it changed, tagged
 * with the caller's stage string.
 */
using HarmonyLib;
using Unity.Netcode;
using UnityEngine;

namespace MuffetMod
{
    using GameNetcodeStuff;

    // Clears hideFlags on a spawned scrap instance: every child GameObject,
    // its GrabbableObject and its NetworkObject.
    internal static class MuffetScrapVisibility
    {
        internal static void NormalizeInstance(GameObject instance, string stage)
        {
            if (instance == null)
            {
                return;
            }
            int changed = 0;
            // Passing true includes inactive children, and the result also contains the root's own
            // Transform, so the root GameObject is covered here.
            var transforms = instance.GetComponentsInChildren<Transform>(true);
            for (int i = 0; i < transforms.Length; i++)
            {
                var child = transforms[i];
                if (child == null || child.gameObject == null || child.gameObject.hideFlags == HideFlags.None)
                {
                    continue;
                }
                child.gameObject.hideFlags = HideFlags.None;
                changed++;
            }

            // Only the root's GrabbableObject and NetworkObject components are reset; components
            // on children keep their flags.
            var item = instance.GetComponent<GrabbableObject>();
            if (item != null && item.hideFlags != HideFlags.None)
            {
                item.hideFlags = HideFlags.None;
                changed++;
            }

            var network = instance.GetComponent<NetworkObject>();
            if (network != null && network.hideFlags != HideFlags.None)
            {
                network.hideFlags = HideFlags.None;
                changed++;
            }

            // Nothing is logged when every flag was already None, so repeat calls on the same
            // instance stay quiet.
            if (changed > 0)
            {
                MuffetPlugin.Log.LogInfo("[MuffetSave63] NORMALIZED_SPAWNED_SCRAP stage=" + stage +
                    " changed=" + changed + " item=" + instance.name +
                    " net=" + (network != null && network.IsSpawned));
            }
        }
    }
}
