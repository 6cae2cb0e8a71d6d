/*
 * Applies a random penalty to the local player when a flower is picked up, and remembers which
 * flowers have already triggered one. GetOrAdd attaches or reuses one component per player.
 * TryRegisterFirstPickup returns true once per flower, keyed by network id or instance id, and
 * resets when the NetworkManager changes. RollPickupEffect chooses poison, exhaustion or nothing.
 * Update then runs the remaining poison ticks every 1.8 s, checks 0.2 s after each hit that 4 HP
 * were really lost and removes any shortfall, and holds the sprint meter down while fatigue lasts.
 * All of this runs only for the local player, and death clears the timers.
 */
using System.Collections.Generic;
using BepInEx.Logging;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;

namespace BelbeZa.Flowey;

internal sealed class FloweyPickupHazards : MonoBehaviour
{
    private PlayerControllerB player;
    /// <summary>
    /// Counts the ticks after the immediate hit, so a poison roll deals 6 hits of 4 HP.
    /// </summary>
    private int poisonTicksRemaining;
    private float nextPoisonTick;
    private float fatigueEndsAt;
    /// <summary>
    /// Snapshot for a single pending check: health before the last hit, damage expected and when to
    /// compare.
    /// </summary>
    private bool poisonDamageVerificationPending;
    private float poisonDamageVerifyAt;
    private int poisonHealthBeforeTick;
    private int poisonDamageExpected;
    private const float PoisonVerifyDelay = .2f;
    private const int PoisonTickDamage = 4;
    private const int PoisonTickCount = 6;
    private const float FatigueDuration = 8f;
    /// <summary>
    /// Spawned flowers are keyed by network object id and unspawned ones by instance id, and both
    /// sets clear when the session object changes, so old ids cannot block new flowers.
    /// </summary>
    private readonly HashSet<ulong> notifiedFlowerNetworkIds = new();
    private readonly HashSet<int> notifiedUnspawnedFlowerInstanceIds = new();
    private NetworkManager rememberedNetworkSession;

    internal bool TryRegisterFirstPickup(FloweyItem flower)
    {
        if (flower == null)
        {
            return false;
        }
        NetworkManager active = NetworkManager.Singleton;
        if (active != rememberedNetworkSession)
        {
            notifiedFlowerNetworkIds.Clear();
            notifiedUnspawnedFlowerInstanceIds.Clear();
            rememberedNetworkSession = active;
        }
        NetworkObject networked = flower.NetworkObject;
        // HashSet.Add returns false on a duplicate, so only the first call for a given flower
        // returns true.
        return networked != null && networked.IsSpawned
            ? notifiedFlowerNetworkIds.Add(networked.NetworkObjectId)
            : notifiedUnspawnedFlowerInstanceIds.Add(flower.GetInstanceID());
    }

    internal static FloweyPickupHazards GetOrAdd(PlayerControllerB localPlayer)
    {
        FloweyPickupHazards component = localPlayer.GetComponent<FloweyPickupHazards>();
        if (component == null)
        {
            component = localPlayer.gameObject.AddComponent<FloweyPickupHazards>();
        }
        // Reassigned on every call, even when the component already existed.
        component.player = localPlayer;
        return component;
    }

    internal void RollPickupEffect(FloweyItem flower)
    {
        // Range with int bounds gives 0–99, so below 35 is 35 values, 35–59 is 25 and 60–99 is 40.
        int roll = UnityEngine.Random.Range(0, 100);
        if (roll < 35)
        {
            // A new poison roll restarts the count rather than adding to it; ticks at 1.8 s
            // spacing end 9 s later.
            poisonTicksRemaining = 5;
            nextPoisonTick = Time.time + 1.8f;
            Tip("POISONED! -4 HP now, -20 HP over 9 seconds.");
            FloweyPlugin.PlayNegativePickupLaugh(flower);
            ApplyPoisonDamage();
            FloweyPlugin.Log.LogInfo("FLOWEY pickup: poison 35% roll=" + roll);
        }
        else if (roll < 60)
        {
            // Max means a new roll never shortens fatigue that would last longer.
            fatigueEndsAt = Mathf.Max(fatigueEndsAt, Time.time + FatigueDuration);
            // Drops the meter at once; Update then holds it at 0.08 or below.
            player.sprintMeter = Mathf.Min(player.sprintMeter, .1f);
            player.isExhausted = true;
            Tip("EXHAUSTED! No sprint for 8 seconds.");
            FloweyPlugin.PlayNegativePickupLaugh(flower);
            FloweyPlugin.Log.LogInfo("FLOWEY pickup: exhaustion 25% roll=" + roll);
        }
        else
        {
            Tip("SAFE THIS TIME. No negative effect.");
            FloweyPlugin.Log.LogInfo("FLOWEY pickup: no effect 40% roll=" + roll);
        }
    }

    /// <summary>
    /// HUD failures are only logged, so the effect still applies.
    /// </summary>
    private static void Tip(string message)
    {
        try
        {
            if (HUDManager.Instance != null)
            {
                HUDManager.Instance.DisplayTip("FLOWEY", message);
            }
        }
        catch (System.Exception exception)
        {
            FloweyPlugin.Log?.LogWarning("FLOWEY pickup tip failed: " + exception.Message);
        }
    }

    private void ApplyPoisonDamage()
    {
        if (player == null || player.isPlayerDead)
        {
            return;
        }
        // The snapshot is recorded before the damage call, so the check still runs if that call
        // throws.
        poisonHealthBeforeTick = player.health;
        poisonDamageExpected = PoisonTickDamage;
        poisonDamageVerifyAt = Time.time + PoisonVerifyDelay;
        poisonDamageVerificationPending = true;
        try
        {
            player.DamagePlayer(PoisonTickDamage, true, true, CauseOfDeath.Unknown, 0);
            FloweyPlugin.Log.LogInfo("FLOWEY poison tick: requested 4 HP, before="
                + poisonHealthBeforeTick + ", immediatelyAfter=" + player.health);
        }
        catch (System.Exception exception)
        {
            FloweyPlugin.Log.LogWarning("FLOWEY vanilla poison tick failed; verification queued: "
                + exception.Message);
        }
    }

    private void VerifyPoisonDamage()
    {
        if (!poisonDamageVerificationPending || Time.time < poisonDamageVerifyAt)
        {
            return;
        }
        poisonDamageVerificationPending = false;
        if (player == null || player.isPlayerDead)
        {
            return;
        }

        // Clamping stops over-correction: for example health 100 before and 98 now gives 2 dealt
        // and 2 missing, while higher health now counts as 0 dealt and all 4 missing.
        int actualDealt = Mathf.Clamp(poisonHealthBeforeTick - player.health, 0, poisonDamageExpected);
        int missing = poisonDamageExpected - actualDealt;
        if (missing <= 0)
        {
            FloweyPlugin.Log.LogInfo("FLOWEY poison tick verified: health="
                + poisonHealthBeforeTick + " -> " + player.health + " (4 HP dealt)");
            return;
        }

        try
        {
            int beforeCorrection = player.health;
            // When the shortfall would take health to zero or below, the player is killed instead.
            int corrected = Mathf.Max(0, beforeCorrection - missing);
            if (corrected <= 0)
            {
                player.KillPlayer(Vector3.zero);
                FloweyPlugin.Log.LogInfo("FLOWEY poison: fatal missing " + missing + " HP applied");
            }
            else
            {
                // Sets local health, refreshes the HUD with the critical flag at 20 or less, and
                // sends the missing damage and new health by server RPC.
                player.health = corrected;
                if (HUDManager.Instance != null)
                {
                    HUDManager.Instance.UpdateHealthUI(corrected, corrected <= 20);
                }
                player.DamagePlayerServerRpc(missing, corrected);
                FloweyPlugin.Log.LogInfo("FLOWEY poison: vanilla hit was blocked/partial; corrected "
                    + missing + " HP (" + beforeCorrection + " -> " + corrected + ")");
            }
        }
        catch (System.Exception exception)
        {
            FloweyPlugin.Log.LogError("FLOWEY poison health correction FAILED: " + exception);
        }
    }

    private void Update()
    {
        GameNetworkManager gnm = GameNetworkManager.Instance;
        // Components on other players' objects do nothing.
        if (player == null || gnm == null || gnm.localPlayerController != player)
        {
            return;
        }
        if (player.isPlayerDead)
        {
            poisonTicksRemaining = 0;
            poisonDamageVerificationPending = false;
            fatigueEndsAt = 0f;
            return;
        }
        // Runs before the tick below, so a due check reads the previous hit's snapshot before
        // ApplyPoisonDamage replaces it.
        VerifyPoisonDamage();
        if (poisonTicksRemaining > 0 && Time.time >= nextPoisonTick)
        {
            // Steps from the scheduled time rather than the current time, keeping a 1.8 s rhythm,
            // with at most one tick per frame.
            nextPoisonTick += 1.8f;
            poisonTicksRemaining--;
            ApplyPoisonDamage();
        }
        if (Time.time < fatigueEndsAt)
        {
            // Reapplied every frame until fatigueEndsAt passes.
            player.sprintMeter = Mathf.Min(player.sprintMeter, .08f);
            player.isExhausted = true;
        }
    }
}
