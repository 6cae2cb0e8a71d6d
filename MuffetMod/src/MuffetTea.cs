/*
 * A networked scrap cup that the local holder drinks by keeping the left mouse button down for
 * HoldSeconds. The drink request goes to the server, which checks that the sender holds the cup,
 * rolls an effect, and applies heals or changes to the drinker's other scrap values. It then
 * informs clients and despawns the cup after a short delay. Scrap value comes from a
 * NetworkVariable. Each frame, LateUpdate chooses which of three copies is visible: the source cup
 * model, a visual-only floor copy, or a local first-person copy on the hand. Drop handling records
 * the dropper's feet and uses them to correct floor targets that end up far below them.
 */
using System.Collections;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using GameNetcodeStuff;
using LethalLib.Modules;
using System;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.InputSystem;

namespace MuffetMod;

public sealed class MuffetTea : GrabbableObject
{
    /// <summary>
    /// Zero means no value has been assigned yet; only positive values are applied to the scrap
    /// value and scan node.
    /// </summary>
    private readonly NetworkVariable<int> syncedScrapValue = new(0);
    /// <summary>
    /// Used for both the sip completion time and the full tilt of the first-person cup while
    /// sipping.
    /// </summary>
    private const float HoldSeconds = 2.5f;
    private const float WorldVisualScale = 0.48f;
    private const float HeldVisualScale = 0.26f;
    /// <summary>
    /// Palm offset in hand-local space, used when no right-hand finger bones are found or the item
    /// holder stands in for the hand.
    /// </summary>
    private static readonly Vector3 DefaultPalmInset = new(0f, 0.06f, 0f);
    /// <summary>
    /// Handle position in cup-model space. It is scaled by HeldVisualScale and subtracted so the
    /// handle, not the model origin, lands on the palm.
    /// </summary>
    private static readonly Vector3 TeaHandleCenter = new(0.315f, 0.338f, 0f);
    /// <summary>
    /// One generator shared by every cup; only the server-side drink path draws from it.
    /// </summary>
    private static readonly System.Random Randomizer = new();
    /// <summary>
    /// Set on the server when a drink is accepted and on the drinking client by ConsumedClientRpc;
    /// once set, the cup never counts as being on the ground.
    /// </summary>
    private bool consumed;
    private bool holdingUse;
    /// <summary>
    /// Stays true after the request is sent, blocking further requests until a rejection RPC clears
    /// it.
    /// </summary>
    private bool sentDrink;
    private float pressedAt;
    /// <summary>
    /// Found by name in Start; when it is null, most visual handling becomes a no-op.
    /// </summary>
    private Transform cupModel;
    private Quaternion cupRestRotation = Quaternion.identity;
    private Vector3 originalVisualPosition = Vector3.zero;
    private Renderer[] worldRenderers = new Renderer[0];
    private Renderer[] floorRenderers = new Renderer[0];
    private GameObject floorVisual;
    /// <summary>
    /// Becomes true on the first equip, pocket or drop, and gates both floor-repair paths and the
    /// floor copy.
    /// </summary>
    private bool hasBeenCarried;
    private bool loggedFloorVisual;
    /// <summary>
    /// Starts at -1, which no bitmask value matches, so the first LateUpdate always logs.
    /// </summary>
    private int lastVisualAuditState = -1;
    /// <summary>
    /// Dropper's feet at discard time, used as a trusted reference by RepairExtremeDropFall.
    /// </summary>
    private Vector3 recentDropAnchor;
    private bool hasDropAnchor;
    /// <summary>
    /// These three fields describe a drop made inside the ship; the foot position counts for floor
    /// repair for ten seconds after lastShipDropTime.
    /// </summary>
    private bool lastDropFromShip;
    private Vector3 lastShipDropFeet;
    private float lastShipDropTime;
    private AudioSource sipSource;
    private GameObject firstPersonVisual;
    private Transform firstPersonHand;
    private bool firstPersonUsingHand;
    /// <summary>
    /// Time before which BuildFirstPersonVisual skips its hand search, throttling the search to
    /// once every 0.4 seconds.
    /// </summary>
    private float nextHandSearch;
    /// <summary>
    /// Stays false after equipping until the button has been seen released, so a press that is
    /// still down at equip time cannot start a sip.
    /// </summary>
    private bool allowNewMousePress;
    private float heldSince;
    private bool wasHeldLastFrame;
    /// <summary>
    /// Set by DiscardItem so the cup counts as on the ground even while playerHeldBy still points
    /// at the old holder.
    /// </summary>
    private bool droppedAndVisible;
    private bool loggedVisibilityRecovery;

    public override void OnNetworkSpawn()
    {
        // Normalizes the instance before base spawn logic runs.
        MuffetScrapVisibility.NormalizeInstance(gameObject, "tea-network-spawn");
        base.OnNetworkSpawn();
        syncedScrapValue.OnValueChanged += OnValueChanged;
        // Applies a value that was already set before this instance spawned, since the change
        // event fires only for later changes.
        if (syncedScrapValue.Value > 0) ApplyValue(syncedScrapValue.Value);
    }

    public override void OnNetworkDespawn()
    {
        // Tears down every local visual and returns the source cup to its rest pose before the
        // object goes away.
        StopSipping();
        DestroyFirstPersonVisual();
        DestroyFloorVisual();
        RestoreTeaVisual();
        if (NetworkObject != null)
        {
            // Removes this network id from every player's slots so no inventory keeps a reference
            // to a despawned object.
            var itemId = NetworkObject.NetworkObjectId;
            var manager = StartOfRound.Instance;
            if (manager != null && manager.allPlayerScripts != null)
                foreach (var player in manager.allPlayerScripts)
                    if (player != null && player.ItemSlots != null) MuffetInventoryRemoval.ClearReferences(player, -1, itemId, "tea-network-despawn");
        }
        // Unsubscribes before base despawn so no value-change callback reaches a despawned cup.
        syncedScrapValue.OnValueChanged -= OnValueChanged;
        base.OnNetworkDespawn();
    }

    private void OnDisable()
    {
        StopSipping();
        // The first-person copy survives only while the cup is still actively held, not pocketed.
        if (!isHeld || isPocketed) DestroyFirstPersonVisual();
        RestoreTeaVisual();
        // When the object is disabled while it should still be on the ground, the source renderers
        // are turned back on.
        if (!consumed && ShouldShowOnGround()) ShowWorldSource(true);
    }

    public override void OnDestroy()
    {
        DestroyFirstPersonVisual();
        DestroyFloorVisual();
        base.OnDestroy();
    }

    private void OnEnable()
    {
        // Runs only after Start has found the cup model; it puts the source back into its ground
        // pose when re-enabled on the floor.
        if (cupModel != null && ShouldShowOnGround())
        {
            RestoreTeaVisual();
            ShowWorldSource(true);
        }
    }

    /// <summary>
    /// Zero or negative values are ignored, so the reset default never overwrites a displayed
    /// value.
    /// </summary>
    private void OnValueChanged(int before, int after) { if (after > 0) ApplyValue(after); }

    /// <summary>
    /// Only the server writes the value. For example, 150 becomes 100, 10 becomes 70, and 85 stays
    /// 85; the server then applies it at once.
    /// </summary>
    public void AssignValueOnServer(int value)
    {
        if (!IsServer) return;
        syncedScrapValue.Value = Mathf.Clamp(value, 70, 100);
        ApplyValue(syncedScrapValue.Value);
    }

    private void ApplyValue(int amount)
    {
        SetScrapValue(amount);
        // The scan node is updated too, so scanning shows the same value as the item.
        var scan = GetComponentInChildren<ScanNodeProperties>(true);
        if (scan != null) scan.scrapValue = amount;
    }

    public override void Start()
    {
        base.Start();
        var animator = GetComponentInChildren<MuffetGltfAnimator>(true);
        // The sloshing clip loops only when the animator has a clip with exactly this name.
        if (animator != null && animator.HasClip("Tea_Sloshing_Seamless_4.8sec")) animator.Play("Tea_Sloshing_Seamless_4.8sec", true);
        foreach (var t in GetComponentsInChildren<Transform>(true))
            if (t.name == "Muffet_Original_Tea_Model") { cupModel = t; break; }
        if (cupModel != null)
        {
            worldRenderers = cupModel.GetComponentsInChildren<Renderer>(true);
            cupRestRotation = cupModel.localRotation;
            originalVisualPosition = cupModel.localPosition;
            // The cup model is reparented to the item root while keeping local values, so local
            // pose resets stay relative to the root.
            if (cupModel.parent != transform) cupModel.SetParent(transform, false);
        }
        sipSource = gameObject.AddComponent<AudioSource>();
        sipSource.playOnAwake = false;
        sipSource.loop = false;
        // A spatialBlend of 0 makes the sip sound fully 2D, so it plays at the same volume
        // regardless of position.
        sipSource.spatialBlend = 0.0f;
        sipSource.volume = 1.0f;
        sipSource.clip = MuffetSound.GetTeaSip();
        // Reapplies here in case the synced value arrived before Start ran.
        if (syncedScrapValue.Value > 0) ApplyValue(syncedScrapValue.Value);
        MuffetPlugin.Log.LogInfo("[MuffetTea51] Start: sourceRendererCount=" + worldRenderers.Length + "; rootActive=" + gameObject.activeInHierarchy);
    }

    public override void EquipItem()
    {
        // These drop flags are cleared before base equip so ship-floor repair and ground
        // visibility stop applying while the cup is held.
        lastDropFromShip = false;
        hasBeenCarried = true;
        droppedAndVisible = false;
        base.EquipItem();
        // Clears the throttle so the first-person copy can be built right away.
        nextHandSearch = 0;
        var localPlayer = GameNetworkManager.Instance == null ? null : GameNetworkManager.Instance.localPlayerController;
        // Only the local holder gets a first-person copy; other clients keep the source cup.
        if (localPlayer != null && playerHeldBy == localPlayer) BuildFirstPersonVisual(localPlayer);
        MuffetPlugin.Log.LogInfo("[MuffetTea51] EQUIP: player=" + (playerHeldBy != null ? playerHeldBy.actualClientId.ToString() : "none") + "; rootActive=" + gameObject.activeInHierarchy);
    }

    public override void PocketItem()
    {
        // Pocketing also counts as carried, and the cup no longer counts as dropped or visible.
        hasBeenCarried = true;
        droppedAndVisible = false;
        base.PocketItem();
        StopSipping();
        DestroyFirstPersonVisual();
        MuffetPlugin.Log.LogInfo("[MuffetTea51] POCKET: source mesh remains in world item root");
    }

    public override void DiscardItem()
    {
        // Capture the consumer's feet before vanilla floor resolution moves the item.
        hasDropAnchor = playerHeldBy != null;
        // Feet are read before base discard clears or moves holder state.
        if (hasDropAnchor) recentDropAnchor = playerHeldBy.transform.position;
        // A drop counts as a ship drop when the holder is flagged in the ship room or their feet
        // lie inside the ship bounds.
        lastDropFromShip = playerHeldBy != null && (playerHeldBy.isInHangarShipRoom || IsInsideVanillaShip(playerHeldBy.transform.position));
        if (lastDropFromShip)
        {
            lastShipDropFeet = playerHeldBy.transform.position;
            lastShipDropTime = Time.unscaledTime;
        }
        // Base discard computes the floor target; the ship confirmation and feet repair below need
        // that target, so they run after it.
        base.DiscardItem();
        ConfirmVanillaShipDrop();
        RepairShipDropFromOwnerFeet();
        hasBeenCarried = true;
        droppedAndVisible = true;
        StopSipping();
        DestroyFirstPersonVisual();
        RestoreTeaVisual();
        // The general extreme-fall repair runs first, then the ship floor check.
        RepairExtremeDropFall();
        RepairShipFloorDrop("discard");
        // Forces the source renderers on at once; LateUpdate may then swap them for the floor
        // copy.
        ShowWorldSource(true);
        MuffetPlugin.Log.LogInfo("[MuffetTea57] DROP_VISIBILITY_RESTORED: dropped=" + droppedAndVisible + " held=" + isHeld + " pocket=" + isPocketed + " holder=" + (playerHeldBy != null) + "; ");
        MuffetPlugin.Log.LogInfo("[MuffetTea51] DROP: cup restored to network scrap; network=" + (NetworkObject != null && NetworkObject.IsSpawned) + "; position=" + transform.position);
    }

    private static bool IsInsideVanillaShip(Vector3 point)
    {
        var sor = StartOfRound.Instance;
        // The check uses the full 3D ship bounds, so a point above or below the hull counts as
        // outside.
        return sor != null && sor.shipBounds != null && sor.shipBounds.bounds.Contains(point);
    }

    private void ConfirmVanillaShipDrop()
    {
        // Server only, and only for an unheld, unconsumed cup whose dropper's feet were inside the
        // ship.
        if (!IsServer || consumed || isHeld || isPocketed || !lastDropFromShip || !IsInsideVanillaShip(lastShipDropFeet)) return;
        // Marks the cup as being in the ship room and elevator and not in the factory.
        isInShipRoom = true;
        isInElevator = true;
        isInFactory = false;
        MuffetPlugin.Log.LogInfo("[MuffetSave62] SHIP_DROP_FLAGS net=" + (NetworkObject != null ? NetworkObject.NetworkObjectId.ToString() : "none") + " room=" + isInShipRoom + " elevator=" + isInElevator);
    }

    // Use the owner's feet as the floor anchor when the drop target inside the ship
    // ends up well below them.
    private void RepairShipDropFromOwnerFeet()
    {
        if (!lastDropFromShip || !IsInsideVanillaShip(lastShipDropFeet) || transform.parent == null || itemProperties == null) return;
        var currentFloor = transform.parent.TransformPoint(targetFloorPosition);
        var sorForBounds = StartOfRound.Instance;
        if (sorForBounds == null || sorForBounds.shipBounds == null) return;
        var shipBoundsForItem = sorForBounds.shipBounds.bounds;
        // Y is moved to the bounds centre so only the horizontal footprint is tested against the
        // ship.
        var sectionForItem = new Vector3(currentFloor.x, shipBoundsForItem.center.y, currentFloor.z);
        if (!shipBoundsForItem.Contains(sectionForItem)) return;
        var delta = new Vector2(currentFloor.x - lastShipDropFeet.x, currentFloor.z - lastShipDropFeet.z);
        // Repairs apply only within 4 m horizontally and at least 1.5 m below the feet. For
        // example, feet at y=0 with a target at y=-2 are repaired, while a target at y=-1 is left
        // alone.
        if (delta.sqrMagnitude > 16f || currentFloor.y >= lastShipDropFeet.y - 1.5f) return;
        var repairedFloor = new Vector3(currentFloor.x, lastShipDropFeet.y + itemProperties.verticalOffset, currentFloor.z);
        var repairedLocal = transform.parent.InverseTransformPoint(repairedFloor);
        // Target, start and current position are all set to the same point, and the fall is marked
        // finished, so the cup does not fall again.
        targetFloorPosition = repairedLocal;
        startFallingPosition = repairedLocal;
        transform.localPosition = repairedLocal;
        fallTime = 1f;
        reachedFloorTarget = true;
        MuffetPlugin.Log.LogWarning("[MuffetSave62] SHIP_DROP_TARGET_REPAIRED from=" + currentFloor + " to=" + repairedFloor + " (real floor, no duplicate item)");
    }

    /// <summary>
    /// Activation only defers to the base; drinking is driven by polling the mouse in Update.
    /// </summary>
    public override void ItemActivate(bool used, bool buttonDown = true)
    {
        base.ItemActivate(used, buttonDown);
    }

    private bool IsHeldByLocal()
    {
        var localPlayer = GameNetworkManager.Instance == null ? null : GameNetworkManager.Instance.localPlayerController;
        if (localPlayer == null || localPlayer.isPlayerDead || localPlayer.ItemSlots == null) return false;
        int slot = localPlayer.currentItemSlot;
        // The cup must be in the local player's current slot by reference, not just flagged as
        // held.
        if (slot < 0 || slot >= localPlayer.ItemSlots.Length || !ReferenceEquals(localPlayer.ItemSlots[slot], this)) return false;
        return isHeld && (playerHeldBy == localPlayer || localPlayer.currentlyHeldObjectServer == this);
    }

    private void BeginSipping()
    {
        // Returns early when a sip is already running, so a repeat press never resets the timer.
        if (consumed || sentDrink || holdingUse) return;
        holdingUse = true;
        // The game clock is used here; input gating in Update uses unscaled time.
        pressedAt = Time.time;
        if (sipSource != null && sipSource.clip != null)
            MuffetSound.BeginSip(sipSource);
        MuffetPlugin.Log.LogInfo("[MuffetTea48] SIP_START 2.5s hold, original MP3 beginning, value=" + scrapValue);
    }

    private void StopSipping()
    {
        // Safe to call repeatedly; it only clears the flag and ends the sound.
        holdingUse = false;
        if (sipSource != null) MuffetSound.EndSip(sipSource);
    }

    public override void Update()
    {
        // Rechecked every frame; it returns early unless the cup is an unheld, carried cup tied to
        // the ship.
        RepairShipFloorDrop("update");
        base.Update();
        bool held = IsHeldByLocal();
        var mouse = Mouse.current;
        bool button = mouse != null && mouse.leftButton.isPressed;
        bool pressed = mouse != null && mouse.leftButton.wasPressedThisFrame;

        if (held && !wasHeldLastFrame)
        {
            // When the cup is newly held, the button must first be seen released, and at least 0.2
            // s must pass, before a press can start a sip.
            heldSince = Time.unscaledTime;
            allowNewMousePress = false;
            StopSipping();
            MuffetPlugin.Log.LogInfo("[MuffetTea50] EQUIP: wait for LMB release; no auto sip or random effect.");
        }
        if (!held)
        {
            if (wasHeldLastFrame)
                MuffetPlugin.Log.LogInfo("[MuffetTea50] UNEQUIP/DROP: restore cup to its scrap root.");
            StopSipping();
            allowNewMousePress = false;
        }
        else
        {
            // For example, equipping at t=10 and releasing at t=10.1 unlocks input at t=10.2, the
            // first frame the button is up and 0.2 s have passed.
            if (!button && Time.unscaledTime - heldSince >= 0.2f) allowNewMousePress = true;
            if (allowNewMousePress && pressed && !consumed && !sentDrink)
                BeginSipping();
            // Releasing early cancels the sip; the next press starts timing again from zero.
            if (holdingUse && !button)
                StopSipping();
        }
        wasHeldLastFrame = held;
        // For example, pressing at 5.0 and holding until 7.5 sends one request; sentDrink then
        // blocks repeats until a rejection arrives.
        if (holdingUse && held && button && !consumed && !sentDrink && Time.time - pressedAt >= HoldSeconds)
        {
            sentDrink = true;
            StopSipping();
            MuffetPlugin.Log.LogInfo("[MuffetTea50] SIP_COMPLETE by held LMB -> SERVER_REQUEST");
            DrinkServerRpc();
        }
    }

    /// <summary>
    /// Scans every slot of every player by reference; true as soon as any slot holds this cup.
    /// </summary>
    private bool IsInAnyPlayerInventory()
    {
        var manager = StartOfRound.Instance;
        if (manager == null || manager.allPlayerScripts == null) return false;
        foreach (var player in manager.allPlayerScripts)
        {
            if (player == null || player.ItemSlots == null) continue;
            foreach (var item in player.ItemSlots)
                if (ReferenceEquals(item, this)) return true;
        }
        return false;
    }

    private bool ShouldShowOnGround()
    {
        // A consumed or held cup is never on the ground.
        if (consumed || isHeld) return false;
        // A fresh drop or a cup with no holder counts as on the ground without scanning
        // inventories.
        if (droppedAndVisible || playerHeldBy == null) return true;
        var manager = StartOfRound.Instance;
        // Otherwise an inventory scan decides; the pocket flag is used only when the player list
        // is unavailable.
        if (manager != null && manager.allPlayerScripts != null) return !IsInAnyPlayerInventory();
        return playerHeldBy == null && !isPocketed;
    }

    private void RestoreTeaVisual()
    {
        // Resets the source model to the root parent, its saved pose and world scale.
        if (cupModel == null) return;
        if (cupModel.parent != transform) cupModel.SetParent(transform, false);
        cupModel.localPosition = originalVisualPosition;
        cupModel.localRotation = cupRestRotation;
        cupModel.localScale = Vector3.one * WorldVisualScale;
    }

    private static bool IsFinite(float v) => !float.IsNaN(v) && !float.IsInfinity(v);

    /// <summary>
    /// Only a carried, unheld, uninventoried cup is checked, and only when the fall gap is at least
    /// 30 units. For example, a start at y=50 with a target at y=0 qualifies.
    /// </summary>
    private void RepairExtremeDropFall()
    {
        if (consumed || isHeld || isPocketed || IsInAnyPlayerInventory() || !hasBeenCarried || itemProperties == null) return;
        // A NaN or infinite component in either point stops the repair before any distance math
        // runs.
        if (!IsFinite(startFallingPosition.x) || !IsFinite(targetFloorPosition.x) || !IsFinite(startFallingPosition.y) || !IsFinite(targetFloorPosition.y) || !IsFinite(startFallingPosition.z) || !IsFinite(targetFloorPosition.z)) return;
        float distance = Vector3.Distance(startFallingPosition, targetFloorPosition);
        if (distance < 30f) return;

        // The anchor is the dropper's feet; a floor near it or near any living player finishes this drop.
        Vector3 candidateFloor = transform.parent == null ? targetFloorPosition : transform.parent.TransformPoint(targetFloorPosition);
        bool trustedFloor = hasDropAnchor && Vector3.Distance(candidateFloor, recentDropAnchor) < 9f;
        if (!trustedFloor)
        {
            var sor = StartOfRound.Instance;
            if (sor != null && sor.allPlayerScripts != null)
            {
                foreach (var player in sor.allPlayerScripts)
                    if (player != null && !player.isPlayerDead && Vector3.Distance(candidateFloor, player.transform.position) < 9f) { trustedFloor = true; break; }
            }
        }
        if (!trustedFloor) return;

        // Repairing means jumping to the target and marking the fall complete, rather than letting
        // the long fall play out.
        Vector3 wrongPosition = transform.position;
        startFallingPosition = targetFloorPosition;
        transform.localPosition = targetFloorPosition;
        fallTime = 1f;
        MuffetPlugin.Log.LogWarning("[MuffetTea60] REPAIRED_EXTREME_DROP from=" + wrongPosition + " to=" + transform.position + " distance=" + distance.ToString("F1") + " parent=" + (transform.parent == null ? "none" : transform.parent.name));
    }

    /// <summary>
    /// Returns true only when it changed the floor target.
    /// </summary>
    private bool RepairShipFloorDrop(string stage)
    {
        if (consumed || isHeld || isPocketed || IsInAnyPlayerInventory() || !hasBeenCarried || transform.parent == null) return false;
        var sor = StartOfRound.Instance;
        if (sor == null || sor.shipBounds == null) return false;
        // Only items dropped from the ship or flagged as inside it take this floor-repair path.
        if (!lastDropFromShip && !isInShipRoom && !isInElevator) return false;
        var shipBounds = sor.shipBounds.bounds;

        var currentFloor = transform.parent.TransformPoint(targetFloorPosition);
        var currentSection = new Vector3(currentFloor.x, shipBounds.center.y, currentFloor.z);
        // The target's horizontal position must lie inside the ship footprint.
        if (!shipBounds.Contains(currentSection)) return false;

        // Nearest feet: the recent dropper's, or those of any living player inside the ship.
        bool haveFoot = false;
        Vector3 foot = Vector3.zero;
        float best = 49.0f;  // 7m, squared
        // The dropper's feet are a candidate only within 10 s of the drop.
        if (lastDropFromShip && Time.unscaledTime - lastShipDropTime < 10.0f)
        {
            var candidateDelta = lastShipDropFeet - currentFloor;
            // Only horizontal distance counts; for example, feet 3 m away give 9, which beats the
            // 49 limit.
            float candidateDistanceSq = candidateDelta.x * candidateDelta.x + candidateDelta.z * candidateDelta.z;
            if (candidateDistanceSq < best) { foot = lastShipDropFeet; best = candidateDistanceSq; haveFoot = true; }
        }
        if (sor.allPlayerScripts != null)
        {
            foreach (var player in sor.allPlayerScripts)
            {
                if (player == null || player.isPlayerDead || !player.isInHangarShipRoom) continue;
                Vector3 pos = player.transform.position, delta = pos - currentFloor;
                float distanceSq = delta.x * delta.x + delta.z * delta.z;
                // Any living player in the ship room who is closer than the current best replaces
                // it.
                if (distanceSq < best) { foot = pos; best = distanceSq; haveFoot = true; }
            }
        }
        if (!haveFoot || !shipBounds.Contains(new Vector3(foot.x, shipBounds.center.y, foot.z))) return false;

        // Only act if the target floor or the item itself sits well below the foot plane.
        if (currentFloor.y >= foot.y - 1.65f && transform.position.y >= foot.y - 1.65f) return false;

        // Walls are not floors. Accept nearby real collider tops in this location's
        // section; otherwise snap to the consumer's feet with the normal offset.
        float repairedY = foot.y;
        float bestHitY = float.NegativeInfinity;
        // The ray starts 1.5 above the feet and runs 3.2 down, reaching 1.7 below them. Hits on
        // grabbable items or players are ignored.
        foreach (var hit in Physics.RaycastAll(new Vector3(currentFloor.x, foot.y + 1.5f, currentFloor.z), Vector3.down, 3.2f, ~0, QueryTriggerInteraction.Ignore))
        {
            var collider = hit.collider;
            if (collider == null || collider.GetComponentInParent<GrabbableObject>() != null || collider.GetComponentInParent<PlayerControllerB>() != null) continue;
            float dy = foot.y - hit.point.y;
            // Only surfaces from 0.9 below to 0.25 above the feet count, and the highest one wins.
            if (dy > 0.9f || dy < -0.25f || hit.point.y <= bestHitY) continue;
            bestHitY = hit.point.y;
        }
        if (!float.IsNegativeInfinity(bestHitY)) repairedY = bestHitY;
        // Uses the item's vertical offset, or 0.018 when item properties are missing.
        var repairedFloor = new Vector3(currentFloor.x, repairedY + (itemProperties == null ? 0.018f : itemProperties.verticalOffset), currentFloor.z);
        // A repaired point that leaves the ship footprint is discarded and nothing changes.
        if (!shipBounds.Contains(new Vector3(repairedFloor.x, shipBounds.center.y, repairedFloor.z))) return false;

        var repairedLocal = transform.parent.InverseTransformPoint(repairedFloor);
        var oldPosition = transform.position;
        targetFloorPosition = repairedLocal;
        // An item already below the foot plane moves straight to the repaired floor;
        // otherwise it falls there from where it is.
        if (oldPosition.y < foot.y - 1.65f)
        {
            transform.position = repairedFloor;
            startFallingPosition = repairedLocal;
            fallTime = 1f;
            reachedFloorTarget = true;
        }
        else
        {
            startFallingPosition = transform.localPosition;
            fallTime = 0f;
            reachedFloorTarget = false;
        }
        MuffetPlugin.Log.LogWarning("[MuffetTea61] SHIP_FLOOR_REPAIRED stage=" + stage + " from=" + oldPosition + " targetBefore=" + currentFloor + " targetAfter=" + repairedFloor + " feet=" + foot + " parent=" + transform.parent.name + " ship=" + isInShipRoom + "/" + isInElevator + " net=" + (NetworkObject != null && NetworkObject.IsSpawned));
        return true;
    }

    private void DestroyFloorVisual()
    {
        // Clears the renderer list as well, so later loops do not touch destroyed renderers.
        if (floorVisual != null) Destroy(floorVisual);
        floorVisual = null;
        floorRenderers = new Renderer[0];
    }

    // Visual-only copy of the cup for the floor. The NetworkObject and pickup
    // collider remain authoritative; the copy's colliders are disabled.
    private void EnsureFloorVisual()
    {
        // Built at most once; later calls return while a copy exists.
        if (floorVisual != null || cupModel == null) return;
        floorVisual = Instantiate(cupModel.gameObject, transform, false);
        floorVisual.name = "MuffetTea_FLOOR_VISUAL_ONLY";
        floorVisual.transform.localPosition = originalVisualPosition;
        floorVisual.transform.localRotation = cupRestRotation;
        floorVisual.transform.localScale = Vector3.one * WorldVisualScale;
        // Colliders are disabled and rigidbodies made kinematic, so the copy cannot block or
        // physically react.
        foreach (var collider in floorVisual.GetComponentsInChildren<Collider>(true)) collider.enabled = false;
        foreach (var rigid in floorVisual.GetComponentsInChildren<Rigidbody>(true)) rigid.isKinematic = true;
        floorRenderers = floorVisual.GetComponentsInChildren<Renderer>(true);
        foreach (var renderer in floorRenderers)
        {
            if (renderer == null) continue;
            renderer.enabled = true;
            renderer.forceRenderingOff = false;
        }
        MuffetPlugin.Log.LogInfo("[MuffetTea60] FLOOR_VISUAL_CREATED renderers=" + floorRenderers.Length + " net=" + (NetworkObject != null && NetworkObject.IsSpawned));
    }

    private void SetFloorVisual(bool visible)
    {
        // The copy is created only when needed to show it.
        if (visible && floorVisual == null) EnsureFloorVisual();
        if (floorVisual == null) return;
        if (floorVisual.activeSelf != visible) floorVisual.SetActive(visible);
        if (visible)
        {
            // Pose and renderer state are reapplied on every visible call, so outside changes to
            // the copy are undone each frame.
            floorVisual.transform.localPosition = originalVisualPosition;
            floorVisual.transform.localRotation = cupRestRotation;
            floorVisual.transform.localScale = Vector3.one * WorldVisualScale;
            foreach (var renderer in floorRenderers)
                if (renderer != null) { if (!renderer.enabled) renderer.enabled = true; if (renderer.forceRenderingOff) renderer.forceRenderingOff = false; }
            // Logs once per visible stretch; hiding resets the flag.
            if (!loggedFloorVisual)
            {
                loggedFloorVisual = true;
                MuffetPlugin.Log.LogInfo("[MuffetTea60] FLOOR_VISIBLE at=" + transform.position + " sourceRendererCount=" + worldRenderers.Length + " floorRendererCount=" + floorRenderers.Length);
            }
        }
        else loggedFloorVisual = false;
    }

    private void ShowWorldSource(bool visible)
    {
        if (cupModel == null) return;
        // Reactivates an inactive model when showing but never deactivates it when hiding.
        if (visible && !cupModel.gameObject.activeSelf) cupModel.gameObject.SetActive(true);
        foreach (Renderer renderer in worldRenderers)
        {
            if (renderer == null) continue;
            // Only renderer states are touched; colliders and scripts stay as they are.
            if (visible)
            {
                if ((!renderer.enabled || renderer.forceRenderingOff) && !loggedVisibilityRecovery)
                {
                    MuffetPlugin.Log.LogInfo("[MuffetTea59] RESTORE_WORLD_RENDERERS client=" + (NetworkManager.Singleton == null ? "none" : NetworkManager.Singleton.LocalClientId.ToString()) + " object=" + (NetworkObject == null ? "none" : NetworkObject.NetworkObjectId.ToString()));
                    loggedVisibilityRecovery = true;
                }
                if (!renderer.enabled) renderer.enabled = true;
                if (renderer.forceRenderingOff) renderer.forceRenderingOff = false;
            }
            else if (!renderer.forceRenderingOff) renderer.forceRenderingOff = true;
        }
        // The recovery log fires once per hidden-to-visible cycle.
        if (!visible) loggedVisibilityRecovery = false;
    }

    private static Transform FindFirstPersonRightHand(PlayerControllerB player)
    {
        if (player == null || player.localArmsTransform == null) return null;
        foreach (var t in player.localArmsTransform.GetComponentsInChildren<Transform>(true))
        {
            if (t == null) continue;
            // Bone names are matched case-insensitively, and the first match in hierarchy order
            // wins.
            if (t.name.Equals("hand.R", StringComparison.OrdinalIgnoreCase) ||
                t.name.Equals("hand_r", StringComparison.OrdinalIgnoreCase) ||
                t.name.Equals("RightHand", StringComparison.OrdinalIgnoreCase))
            {
                return t;
            }
        }
        // Falls back to the item holder when no named hand bone exists.
        return player.localItemHolder;
    }

    private static Vector3 FindPalmCenter(Transform hand)
    {
        if (hand == null) return DefaultPalmInset;
        Vector3 sum = Vector3.zero; int n = 0;
        foreach (var t in hand.GetComponentsInChildren<Transform>(true))
        {
            if (t == null || t == hand || !t.name.StartsWith("finger", StringComparison.OrdinalIgnoreCase) || !t.name.EndsWith(".R", StringComparison.OrdinalIgnoreCase)) continue;
            // Right-hand finger bones are averaged in hand-local space.
            sum += hand.InverseTransformPoint(t.position); n++;
        }
        // The palm is 60% of the way from the wrist to the finger average. For example, fingers
        // averaging (0, 0.1, 0.01) give (0, 0.06, 0.006).
        return n == 0 ? DefaultPalmInset : Vector3.Lerp(Vector3.zero, sum / n, 0.6f);
    }

    private static void SetLayerRecursively(Transform root, int layer)
    {
        if (root == null) return;
        foreach (var t in root.GetComponentsInChildren<Transform>(true))
            if (t != null) t.gameObject.layer = layer;
    }

    private void DestroyFirstPersonVisual()
    {
        // The object is deactivated before Destroy, which Unity defers to the end of the frame, so
        // the copy vanishes immediately.
        if (firstPersonVisual != null) { firstPersonVisual.SetActive(false); Destroy(firstPersonVisual); }
        firstPersonVisual = null; firstPersonHand = null; firstPersonUsingHand = false;
    }

    private void BuildFirstPersonVisual(PlayerControllerB player)
    {
        // Local-only copy. The source cup and its collider remain the networked item.
        if (cupModel == null || player == null || Time.unscaledTime < nextHandSearch) return;
        // The throttle is set before the search, so a missing hand is retried at most every 0.4 s.
        nextHandSearch = Time.unscaledTime + 0.4f;
        var hand = FindFirstPersonRightHand(player);
        if (hand == null) return;
        // The copy is rebuilt only when the resolved hand changes.
        if (firstPersonVisual != null && firstPersonHand == hand) return;
        DestroyFirstPersonVisual();
        firstPersonVisual = Instantiate(cupModel.gameObject, hand, false);
        firstPersonVisual.name = "MuffetTea_FirstPerson_VISUAL_ONLY";
        // firstPersonUsingHand is true only when a named bone was found; FindPalmCenter is used
        // only in that case.
        firstPersonHand = hand; firstPersonUsingHand = hand != player.localItemHolder;
        firstPersonVisual.transform.localScale = Vector3.one * HeldVisualScale;
        // Every child takes the hand's layer.
        SetLayerRecursively(firstPersonVisual.transform, hand.gameObject.layer);
        int hiddenSaucerRenderers = 0;
        foreach (var r in firstPersonVisual.GetComponentsInChildren<Renderer>(true))
        {
            bool deformingSaucer = false;
            // Walks up from each renderer to the copy root; anything under a Saucer_ node is
            // hidden.
            for (Transform s = r.transform; s != null && s != firstPersonVisual.transform; s = s.parent)
                if (s.name.StartsWith("Saucer_", StringComparison.OrdinalIgnoreCase)) { deformingSaucer = true; break; }
            r.enabled = !deformingSaucer; r.forceRenderingOff = deformingSaucer;
            if (deformingSaucer) hiddenSaucerRenderers++;
        }
        foreach (var c in firstPersonVisual.GetComponentsInChildren<Collider>(true)) c.enabled = false;
        foreach (var rb in firstPersonVisual.GetComponentsInChildren<Rigidbody>(true)) rb.isKinematic = true;
        firstPersonVisual.SetActive(true);
        MuffetPlugin.Log.LogInfo("[MuffetTea52] FP_MUG_ONLY: saucer renderers hidden=" + hiddenSaucerRenderers + "; visible cup renderers=" + (firstPersonVisual.GetComponentsInChildren<Renderer>(true).Length - hiddenSaucerRenderers));
        MuffetPlugin.Log.LogInfo("[MuffetTea51] FIRST_PERSON_CREATED: holder=" + hand.name + " layer=" + hand.gameObject.layer + " renderers=" + firstPersonVisual.GetComponentsInChildren<Renderer>(true).Length + " originalRendererCount=" + cupModel.GetComponentsInChildren<Renderer>(true).Length);
    }

    private void LateUpdate()
    {
        base.LateUpdate();
        if (cupModel == null) return;
        // Local hold, ground state and inventory membership are computed once and used for all
        // visibility choices below.
        bool held = IsHeldByLocal();
        bool onGround = ShouldShowOnGround();
        bool inInventory = IsInAnyPlayerInventory();
        // A pocketed flag counts only while the cup is not the holder's current slot;
        // otherwise inventory membership decides.
        bool inHolderSlot = playerHeldBy != null && playerHeldBy.ItemSlots != null && playerHeldBy.currentItemSlot >= 0 && playerHeldBy.currentItemSlot < playerHeldBy.ItemSlots.Length && ReferenceEquals(playerHeldBy.ItemSlots[playerHeldBy.currentItemSlot], this);
        // For example, a pocketed flag with the cup in the holder's current slot does not count as
        // pocketed.
        bool inventoryPocket = !onGround && ((isPocketed && !inHolderSlot) || (!isHeld && inInventory));
        // Held by someone, but not by the local player, and not pocketed.
        bool droppedHeld = isHeld && !held && !inventoryPocket;
        if (isHeld || inventoryPocket) hasBeenCarried = true;
        if (onGround && hasBeenCarried)
        {
            // Repair bad drop targets once the cup is back on the floor.
            RepairExtremeDropFall();
            RepairShipFloorDrop("late");
        }
        // Re-equipping clears the dropped flag.
        if (isHeld && playerHeldBy != null && droppedAndVisible) droppedAndVisible = false;
        if (held)
        {
            var localPlayer = GameNetworkManager.Instance == null ? null : GameNetworkManager.Instance.localPlayerController;
            BuildFirstPersonVisual(localPlayer);
        }
        else if (firstPersonVisual != null) DestroyFirstPersonVisual();

        // On the floor after being carried, the floor copy is shown instead of the source cup.
        bool recentlyCarried = onGround && hasBeenCarried;
        bool showFloorVisual = recentlyCarried;
        // && binds tighter than ||, so the source shows when on the ground and never carried, or
        // off the ground, not pocketed, and not locally held with a first-person copy.
        bool showWorldSource = onGround && !recentlyCarried || (!onGround && !inventoryPocket && (!held || firstPersonVisual == null));
        ShowWorldSource(showWorldSource);
        SetFloorVisual(showFloorVisual);
        // Once on the ground and out of every inventory, the dropped flag is cleared.
        if (onGround && !inInventory) droppedAndVisible = false;
        if (onGround) RestoreTeaVisual();
        if (!held || firstPersonVisual == null || firstPersonHand == null)
        {
            if (!inventoryPocket)
            {
                // For a remote holder, the source cup uses held scale, shifted so its handle sits
                // at the root.
                cupModel.localPosition = droppedHeld ? originalVisualPosition - TeaHandleCenter * HeldVisualScale : originalVisualPosition;
                cupModel.localRotation = cupRestRotation;
                cupModel.localScale = Vector3.one * (droppedHeld ? HeldVisualScale : WorldVisualScale);
            }
        }
        else
        {
            var tr = firstPersonVisual.transform;
            var localPlayer = GameNetworkManager.Instance == null ? null : GameNetworkManager.Instance.localPlayerController;
            var camera = localPlayer == null ? null : localPlayer.gameplayCamera;
            // Falls back from the camera's facing to the player's facing and then to world
            // forward, so the flattened direction is never zero-length.
            var face = camera != null ? camera.transform.forward : (localPlayer != null ? localPlayer.transform.forward : Vector3.forward);
            var flat = Vector3.ProjectOnPlane(face, Vector3.up);
            if (flat.sqrMagnitude < 0.0001f && localPlayer != null) flat = Vector3.ProjectOnPlane(localPlayer.transform.forward, Vector3.up);
            if (flat.sqrMagnitude < 0.0001f) flat = Vector3.forward;
            flat.Normalize();
            var baseRot = Quaternion.LookRotation(flat, Vector3.up);
            // The raise goes from 0 to 1 over the hold. For example, 1.25 s into a 2.5 s hold
            // gives 0.5, a pitch of -8.5 degrees.
            float raise = holdingUse ? Mathf.Clamp01((Time.time - pressedAt) / HoldSeconds) : 0f;
            var rot = baseRot * Quaternion.Euler(-17.0f * raise, 0f, 0f);
            var palm = firstPersonUsingHand ? FindPalmCenter(firstPersonHand) : DefaultPalmInset;
            // The handle offset is rotated with the cup and subtracted, so the handle lands on the
            // palm.
            var pos = firstPersonHand.TransformPoint(palm) - rot * (TeaHandleCenter * HeldVisualScale);
            tr.SetPositionAndRotation(pos, rot);
            tr.localScale = Vector3.one * HeldVisualScale;
        }

        // A bitmask of five visibility flags; a log entry is written only when it changes.
        int visualState = (held ? 1 : 0) | (isHeld ? 2 : 0) | (inventoryPocket ? 4 : 0) | (onGround ? 8 : 0) | (floorVisual != null && floorVisual.activeInHierarchy ? 16 : 0);
        if (visualState != lastVisualAuditState)
        {
            lastVisualAuditState = visualState;
            MuffetPlugin.Log.LogInfo("[MuffetTea61] VISUAL_CHANGE: held=" + isHeld + " locally=" + held + " pocket=" + inventoryPocket + " onFloor=" + onGround + " inventory=" + inInventory + " stalePocketFlag=" + isPocketed + " fp=" + (firstPersonVisual != null) + " sourceActive=" + cupModel.gameObject.activeInHierarchy + " sourceRenderers=" + cupModel.GetComponentsInChildren<Renderer>(true).Length + " floorVisible=" + (floorVisual != null && floorVisual.activeInHierarchy) + " floorRenderers=" + floorRenderers.Length + " fallGap=" + Vector3.Distance(startFallingPosition, targetFloorPosition).ToString("F1") + " network=" + (NetworkObject != null && NetworkObject.IsSpawned) + " position=" + transform.position);
        }
    }

    private static PlayerControllerB ResolveServerPlayer(ulong sender)
    {
        var manager = StartOfRound.Instance;
        if (manager != null && manager.allPlayerScripts != null)
        {
            // The player is looked up by client id first, then by network object owner, then by
            // the host's own controller.
            foreach (var player in manager.allPlayerScripts)
                if (player != null && player.actualClientId == sender) return player;
            foreach (var player in manager.allPlayerScripts)
                if (player != null && player.NetworkObject != null && player.NetworkObject.IsSpawned && player.NetworkObject.OwnerClientId == sender) return player;
        }
        if (GameNetworkManager.Instance != null && NetworkManager.Singleton != null && NetworkManager.Singleton.IsHost && sender == NetworkManager.Singleton.LocalClientId)
            return GameNetworkManager.Instance.localPlayerController;
        return null;
    }

    [ServerRpc(RequireOwnership = false)]
    private void DrinkServerRpc(ServerRpcParams rpc = default)
    {
        // consumed makes repeat requests after acceptance no-ops.
        if (!(IsServer && !consumed)) return;
        ulong sender = rpc.Receive.SenderClientId;
        var player = ResolveServerPlayer(sender);
        if (player == null || player.isPlayerDead || player.ItemSlots == null)
        {
            MuffetPlugin.Log.LogWarning("[MuffetTea43] SERVER_REJECT player sender=" + sender);
            DrinkRejectedClientRpc(sender);
            return;
        }
        // Resolve the consumer's actual slot here.
        int slot = Array.FindIndex(player.ItemSlots, it => ReferenceEquals(it, this));
        // Rejected unless the cup is in some slot and is either the current slot or the
        // server-side held object.
        if (slot < 0 || (player.currentItemSlot != slot && player.currentlyHeldObjectServer != this))
        {
            MuffetPlugin.Log.LogWarning("[MuffetTea43] SERVER_REJECT item or slot sender=" + sender + " slot=" + slot);
            DrinkRejectedClientRpc(sender);
            return;
        }
        // Set before effects run, so a second request arriving later is refused.
        consumed = true;
        var effect = MuffetRules.Roll(Randomizer);
        if (effect == TeaEffect.PriceUp || effect == TeaEffect.PriceDown)
            ApplyInventoryPriceChangeServer(player, effect == TeaEffect.PriceUp);
        // Heal is capped at 100; for example, 85 becomes 100.
        if (effect == TeaEffect.Heal30) player.health = Mathf.Min(100, player.health + 30);
        MuffetPlugin.Log.LogInfo("[MuffetTea66] SERVER_ACCEPT effect=" + effect + " sender=" + sender);
        // Only the drinking client acts on these RPCs; the heal sync follows the consume message.
        ConsumedClientRpc(sender, slot, (int)effect);
        if (effect == TeaEffect.Heal30) SyncHealClientRpc(sender, player.health);
        // Despawn waits 0.75 s after the consume message.
        StartCoroutine(FinishConsumption());
    }

    [ClientRpc]
    private void SyncHealClientRpc(ulong playerId, int newHealth)
    {
        var player = GameNetworkManager.Instance == null ? null : GameNetworkManager.Instance.localPlayerController;
        if (player == null || player.actualClientId != playerId) return;
        // Only the target client applies the heal, clamped to 1..100, and refreshes its HUD.
        player.health = Mathf.Clamp(newHealth, 1, 100);
        if (HUDManager.Instance != null) HUDManager.Instance.UpdateHealthUI(player.health, false);
        MuffetPlugin.Log.LogInfo("[MuffetTea66] HEAL_SYNC hp=" + player.health);
    }

    private void ApplyInventoryPriceChangeServer(PlayerControllerB drinker, bool increase)
    {
        if (!IsServer || drinker == null || drinker.ItemSlots == null) return;
        // Change only this player's other scrap, clamped to 1..9999, and sync
        // value and scan node to clients before the cup despawns.
        foreach (var held in drinker.ItemSlots)
        {
            // Skips this cup, null slots, non-scrap, unspawned items and zero-value items.
            if (held == null || ReferenceEquals(held, this) || held.itemProperties == null || !held.itemProperties.isScrap || held.NetworkObject == null || !held.NetworkObject.IsSpawned || held.scrapValue <= 0) continue;
            int before = held.scrapValue;
            // Values change by 25%. For example, 40 becomes 50 or 30, and 1 × 0.75 is clamped up
            // to 1.
            int after = Mathf.Clamp(Mathf.RoundToInt(before * (increase ? 1.25f : 0.75f)), 1, 9999);
            held.SetScrapValue(after);
            var scan = held.GetComponentInChildren<ScanNodeProperties>(true);
            if (scan != null) scan.scrapValue = after;
            // The server sets the value, then sends it to every client by network id.
            SyncInventoryValueClientRpc(held.NetworkObject.NetworkObjectId, after);
            MuffetPlugin.Log.LogInfo("[MuffetTea65] PRICE_SYNC netId=" + held.NetworkObject.NetworkObjectId + " from=" + before + " to=" + after);
        }
    }

    [ClientRpc]
    private void SyncInventoryValueClientRpc(ulong itemId, int adjusted)
    {
        var nm = NetworkManager.Singleton;
        if (nm == null || nm.SpawnManager == null) return;
        // Clients that cannot find the spawned id skip the update.
        if (!nm.SpawnManager.SpawnedObjects.TryGetValue(itemId, out var obj)) return;
        var held = obj.GetComponent<GrabbableObject>();
        if (held == null) return;
        held.SetScrapValue(adjusted);
        var scan = held.GetComponentInChildren<ScanNodeProperties>(true);
        if (scan != null) scan.scrapValue = adjusted;
    }

    [ClientRpc]
    private void DrinkRejectedClientRpc(ulong playerId)
    {
        var player = GameNetworkManager.Instance == null ? null : GameNetworkManager.Instance.localPlayerController;
        // Only the rejected client clears sentDrink, so its next press can try again.
        if (player == null || player.actualClientId != playerId) return;
        sentDrink = false;
        StopSipping();
        MuffetPlugin.Log.LogWarning("[MuffetTea43] SERVER_REJECT, input can retry");
    }

    private IEnumerator FinishConsumption()
    {
        yield return new WaitForSeconds(0.75f);
        // After the delay, only the server despawns, and only if the object is still spawned.
        if (IsServer && NetworkObject != null && NetworkObject.IsSpawned)
        {
            // Clear any remaining inventory references before despawning.
            // The client RPC already did the normal removal.
            var manager = StartOfRound.Instance;
            if (manager != null && manager.allPlayerScripts != null)
                foreach (var player in manager.allPlayerScripts)
                    if (player != null) MuffetInventoryRemoval.ClearReferences(player, -1, NetworkObject.NetworkObjectId, "tea-server-fallback");
            NetworkObject.Despawn(true);
        }
    }

    [ClientRpc]
    private void ConsumedClientRpc(ulong playerId, int slot, int effectIndex)
    {
        var player = GameNetworkManager.Instance == null ? null : GameNetworkManager.Instance.localPlayerController;
        // Only the drinking client runs removal and effects.
        if (player == null || player.actualClientId != playerId) return;
        consumed = true;
        StopSipping(); RestoreTeaVisual();
        ulong itemId = NetworkObject == null ? 0UL : NetworkObject.NetworkObjectId;
        // The vanilla removal is tried first; the reference clear then runs either way, using the
        // server's slot and this network id.
        bool vanillaRemoved = MuffetInventoryRemoval.TryVanillaRemoval(player, slot, itemId);
        MuffetInventoryRemoval.ClearReferences(player, slot, itemId, "drink");
        MuffetPlugin.Log.LogInfo("[MuffetTea46] DRINK_CONSUMED vanilla=" + vanillaRemoved + " slot=" + slot + " twoHanded=" + player.twoHanded + " isHoldingObject=" + player.isHoldingObject);
        // The effect index is cast back to TeaEffect and applied on the drinker's client.
        MuffetEffects.Apply((TeaEffect)effectIndex);
    }
}
