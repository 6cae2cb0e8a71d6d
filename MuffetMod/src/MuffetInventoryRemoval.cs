/*
 * Removes one item, identified by its network object id, from a player's inventory.
 * TryVanillaRemoval looks up the game's own despawn or slot-destroy methods by reflection and
 * invokes them, returning false when neither can run. ClearReferences is the fallback that clears
 * the slot, the held-object fields, the hand animation state and the local HUD icon directly. Both
 * check that the slot still holds an object with the expected id before changing anything.
 * FindPlayer and FindSlot turn a client id and an object id into a player and a slot.
 */
using HarmonyLib;
using Unity.Netcode;
using System;
using System.Reflection;
using GameNetcodeStuff;
using UnityEngine;

namespace MuffetMod
{
    internal static class MuffetInventoryRemoval
    {
        /// <summary>
        /// A linear search on actualClientId in which the first match wins. It returns null when
        /// there is no round or no player matches.
        /// </summary>
        internal static PlayerControllerB FindPlayer(ulong id)
        {
            var start = StartOfRound.Instance;
            if (start == null || start.allPlayerScripts == null)
            {
                return null;
            }
            foreach (PlayerControllerB p in start.allPlayerScripts)
            {
                if (p != null && p.actualClientId == id)
                {
                    return p;
                }
            }
            return null;
        }
        /// <summary>
        /// Returns the lowest slot whose item's network id matches, skipping items without a
        /// NetworkObject, or -1 when there is no player, no slot array or no match.
        /// </summary>
        internal static int FindSlot(PlayerControllerB p, ulong expectedObjectId)
        {
            if (p == null || p.ItemSlots == null)
            {
                return -1;
            }
            for (int i = 0; i < p.ItemSlots.Length; i++)
            {
                GrabbableObject g = p.ItemSlots[i];
                if (g != null && g.NetworkObject != null
                        && g.NetworkObject.NetworkObjectId == expectedObjectId)
                {
                    return i;
                }
            }
            return -1;
        }
        /// <summary>
        /// Returns true only when a game method was found and invoked without throwing; false tells
        /// the caller to use ClearReferences instead.
        /// </summary>
        internal static bool TryVanillaRemoval(PlayerControllerB player, int slot,
                ulong expectedObjectId)
        {
            if (player == null || player.ItemSlots == null || slot < 0
                    || slot >= player.ItemSlots.Length)
            {
                return false;
            }
            GrabbableObject g = player.ItemSlots[slot];
            if (g == null || g.NetworkObject == null
                    || g.NetworkObject.NetworkObjectId != expectedObjectId)
            {
                return false;
            }
            try
            {
                // The item counts as selected when its slot is current and the item looks held by
                // this player. If DespawnHeldObject cannot be found, control falls through to the
                // slot-based branch.
                bool selected = player.currentItemSlot == slot
                    && (player.currentlyHeldObjectServer == g
                        || g.playerHeldBy == player || g.isHeld);
                if (selected)
                {
                    // The selected item goes through the no-argument vanilla
                    // DespawnHeldObject; other slots use the slot-based branch.
                    var despawn = AccessTools.Method(
                            player.GetType(), "DespawnHeldObject", Type.EmptyTypes);
                    if (despawn != null)
                    {
                        despawn.Invoke(player, null);
                        MuffetPlugin.Log.LogInfo(
                            "[MuffetInventory46] VANILLA DespawnHeldObject slot=" + slot);
                        return true;
                    }
                }
                // The slot-based method is tried only for indices 0 to 3; any other slot returns
                // false.
                if (slot >= 0 && slot < 4)
                {
                    var destroy = AccessTools.Method(
                            player.GetType(), "DestroyItemInSlotAndSync",
                            new Type[] { typeof(int) });
                    if (destroy != null)
                    {
                        destroy.Invoke(player, new object[] { slot });
                        MuffetPlugin.Log.LogInfo(
                            "[MuffetInventory46] VANILLA DestroyItemInSlotAndSync slot=" + slot);
                        return true;
                    }
                }
            }
            catch (Exception ex)
            {
                // Reflection or invocation failures are logged and reported as false, so the
                // caller falls back to network cleanup.
                MuffetPlugin.Log.LogWarning(
                    "[MuffetInventory46] Vanilla removal unavailable, using network cleanup: " + ex);
            }
            return false;
        }
        /// <summary>
        /// Clears the holding flags and the Grab/GrabValidated animator bools. For the local player
        /// it also hides the HUD two-handed overlay, which is read by reflection and handled
        /// whether the field holds a GameObject or a Behaviour.
        /// </summary>
        private static void ResetSelectedHand(PlayerControllerB p)
        {
            p.isHoldingObject = false;
            p.twoHanded = false;
            p.twoHandedAnimation = false;
            p.isGrabbingObjectAnimation = false;
            if (p.playerBodyAnimator != null)
            {
                p.playerBodyAnimator.SetBool("Grab", false);
                p.playerBodyAnimator.SetBool("GrabValidated", false);
            }
            PlayerControllerB local = GameNetworkManager.Instance == null
                ? null : GameNetworkManager.Instance.localPlayerController;
            if (p == local && HUDManager.Instance != null)
            {
                try
                {
                    var holding = AccessTools.Field(
                        HUDManager.Instance.GetType(), "holdingTwoHandedItem");
                    object item = holding == null ? null : holding.GetValue(HUDManager.Instance);
                    var gameObject = item as GameObject;
                    // The (object) casts test for a plain null reference, bypassing Unity's
                    // overloaded null comparison.
                    if ((object)gameObject != null)
                    {
                        gameObject.SetActive(false);
                    }
                    else
                    {
                        var behaviour = item as Behaviour;
                        if ((object)behaviour != null) behaviour.enabled = false;
                    }
                }
                catch (Exception ex)
                {
                    MuffetPlugin.Log.LogWarning(
                        "[MuffetInventory46] Hand overlay: " + ex.Message);
                }
            }
        }
        /// <summary>
        /// Runs only for the local player. It reads itemSlotIcons by reflection as an Array,
        /// bounds-checks the slot and disables that icon; failures are logged and swallowed.
        /// </summary>
        private static void HideLocalSlotIcon(PlayerControllerB p, int slot)
        {
            PlayerControllerB local = GameNetworkManager.Instance == null
                ? null : GameNetworkManager.Instance.localPlayerController;
            if (local != p || HUDManager.Instance == null)
            {
                return;
            }
            try
            {
                var field = AccessTools.Field(HUDManager.Instance.GetType(), "itemSlotIcons");
                Array icons = field == null ? null : field.GetValue(HUDManager.Instance) as Array;
                if (icons != null && slot >= 0 && slot < icons.Length)
                {
                    var icon = icons.GetValue(slot) as Behaviour;
                    if ((object)icon != null) icon.enabled = false;
                }
            }
            catch (Exception ex)
            {
                MuffetPlugin.Log.LogWarning(
                    "[MuffetInventory46] Slot icon: " + ex.Message);
            }
        }
        // Low-level fallback to the vanilla removal. The instance may become
        // null locally, so the expected network id must match before clearing
        // references.
        internal static void ClearReferences(PlayerControllerB p, int requestedSlot,
                ulong expectedObjectId, string reason)
        {
            if (p == null || p.ItemSlots == null)
            {
                return;
            }
            // The slot is found by network id rather than trusting requestedSlot, so an item that
            // has moved slots is still found.
            int slot = FindSlot(p, expectedObjectId);
            if (slot < 0)
            {
                // Not found means the item is already gone. If the requested slot is selected and
                // empty, the leftover hand state and icon are still cleared.
                if (requestedSlot >= 0 && requestedSlot < p.ItemSlots.Length
                        && p.currentItemSlot == requestedSlot
                        && p.ItemSlots[requestedSlot] == null)
                {
                    ResetSelectedHand(p);
                    HideLocalSlotIcon(p, requestedSlot);
                    MuffetPlugin.Log.LogInfo("[MuffetInventory46] ALREADY_REMOVED " + reason
                        + " slot=" + requestedSlot + " twoHanded=" + p.twoHanded);
                }
                return;
            }
            GrabbableObject g = p.ItemSlots[slot];
            // selected is worked out before the slot is emptied, because emptying changes what
            // these checks would see.
            bool selected = p.currentItemSlot == slot
                || p.currentlyHeldObjectServer == g;
            p.ItemSlots[slot] = null;
            if (p.currentlyHeldObjectServer == g)
            {
                p.currentlyHeldObjectServer = null;
            }
            try
            {
                FieldInfo cached = AccessTools.Field(
                        p.GetType(), "currentlyHeldObject");
                // The reflected currentlyHeldObject field is cleared only if it still points at
                // this item.
                if (cached != null && cached.GetValue(p) == (object)g)
                {
                    cached.SetValue(p, null);
                }
            }
            catch (Exception ex)
            {
                MuffetPlugin.Log.LogWarning(
                    "[MuffetInventory46] Cached held object: " + ex.Message);
            }
            // Emptying the selected slot also resets the hand's hold/grab state.
            if (selected && p.currentItemSlot >= 0
                    && p.currentItemSlot < p.ItemSlots.Length
                    && p.ItemSlots[p.currentItemSlot] == null)
            {
                ResetSelectedHand(p);
            }
            if (g != null)
            {
                // The item's own held flags are cleared so it no longer points back at the player.
                g.isHeld = false;
                g.playerHeldBy = null;
            }
            HideLocalSlotIcon(p, slot);
            MuffetPlugin.Log.LogInfo("[MuffetInventory46] CLEAR " + reason
                + " requested=" + requestedSlot + " actual=" + slot
                + " current=" + selected + " holding=" + p.isHoldingObject
                + " twoHanded=" + p.twoHanded);
        }
    }
}
