/*
 * Runs once as a coroutine when the object starts. It finds the GrabbableObject beside it, waits
 * up to 90 frames for that object's network spawn and one more frame, then forces the scan-node
 * settings. For a PhysicsProp it also enables grabbing and colliders both before and after the
 * wait, sets the scrap value to 50, and logs a pickup-state summary. If the spawn does not arrive
 * within the wait, nothing after the loop runs.
 */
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
    /// <summary>
    /// Sets the donut's scrap value to exactly 50 and repairs the scan node
    /// and pickup state once the item is spawned on the network.
    /// </summary>
    public sealed class MuffetValueFix : MonoBehaviour
    {
        private IEnumerator Start()
        {
            GrabbableObject item = GetComponent<GrabbableObject>();
            if (item == null) yield break;
            // Only a PhysicsProp takes the donut path; any other grabbable gets only the scan-node
            // changes.
            bool isDonut = item is PhysicsProp;

            if (isDonut)
            {
                // Donut is physical: enable grab and collision before waiting
                // for the network spawn.
                item.grabbable = true;
                item.isInFactory = true;
                if (item.propColliders != null)
                {
                    foreach (Collider collider in item.propColliders)
                    {
                        if (collider != null) collider.enabled = true;
                    }
                }
            }
            // A bounded wait of one frame per pass. After 90 frames without a spawn, the next
            // check ends the coroutine.
            for (int settle = 0; settle < 90; settle++)
            {
                if (item.NetworkObject != null && item.NetworkObject.IsSpawned) break;
                yield return null;
            }
            // Unity's null check also catches an item destroyed during the wait.
            if (item == null || item.NetworkObject == null || !item.NetworkObject.IsSpawned) yield break;
            yield return null;
            if (item == null) yield break;

            if (isDonut) item.SetScrapValue(50);

            ScanNodeProperties node = item.GetComponentInChildren<ScanNodeProperties>(true);
            if (node != null)
            {
                node.gameObject.SetActive(true);
                node.enabled = true;
                // A non-donut keeps its own current value on the scan node.
                node.scrapValue = isDonut ? 50 : item.scrapValue;
                node.minRange = 1;
                node.maxRange = 13;
                node.requiresLineOfSight = true;
                Collider nodeCollider = node.GetComponent<Collider>();
                if (nodeCollider != null)
                {
                    nodeCollider.enabled = true;
                    // As a trigger, the scan node's collider takes no part in physical collisions.
                    nodeCollider.isTrigger = true;
                }
            }
            if (isDonut)
            {
                // Re-enable pickup after the spawn unless the donut is already held.
                if (!item.isHeld && !item.isPocketed)
                {
                    item.grabbable = true;
                    item.isInFactory = true;
                }
                // Used only by the log: true when any prop collider is enabled and is not a
                // trigger.
                bool solidCollider = false;
                if (item.propColliders != null)
                {
                    foreach (Collider collider in item.propColliders)
                    {
                        if (collider != null && collider.enabled && !collider.isTrigger) solidCollider = true;
                    }
                }
                MuffetPlugin.Log.LogInfo("[MuffetDonut] Client pickup ready: network=" + item.NetworkObject.IsSpawned + "; grabbable=" + item.grabbable + "; factory=" + item.isInFactory + "; solidCollider=" + solidCollider + "; value=" + item.scrapValue + "; scanNode=" + (node == null ? "MISSING" : node.gameObject.layer + "/" + node.enabled + "/trigger=" + (node.GetComponent<Collider>() != null && node.GetComponent<Collider>().isTrigger)) + "; item=" + (item.itemProperties != null ? item.itemProperties.itemName : "NULL"));
            }
        }
    }
}
