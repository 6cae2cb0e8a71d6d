/*
 * Dresses a live CadaverBloomAI as the Omega variant: it loads a rigged cosmetic under the bloom,
 * hides the vanilla skinned renderers, swaps in its own scan node, adds a wide trigger hitbox,
 * plays its own sounds and replaces vanilla death with a hit count, while the vanilla AI still
 * moves and attacks. Initialize must run first; after that, LateUpdate does the per-frame work and
 * spaces out retries for the scan node, pose, cosmetic and render repair. On the server,
 * RegisterWeaponHit counts damage and sends a sound kind through FloweyPlugin.BroadcastOmegaSound;
 * PlayOmegaSound treats kinds 1 and 2 as hits and kind 3 as death. BeginMetamorphosis starts a
 * timeline from metamorphosisAt: the cosmetic stays buried until MorphSeconds, then rises over
 * OmegaEmergenceSeconds. Hits and the wide hitbox only count from 7.6 s into that timeline.
 */
using System;
using System.IO;
using System.Reflection;
using BepInEx.Logging;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;

namespace BelbeZa.Flowey;

/// <summary>
/// Runtime cosmetic variant for an actual vanilla Cadaver Bloom enemy.
/// The original EnemyAI remains the server-authoritative patrol/attack body.
/// </summary>
public sealed class FloweyOmegaCadaverVariant : MonoBehaviour
{
    /// <summary>
    /// The vanilla enemy whose agent, animator, renderers and flags this component reads and
    /// overrides; if it becomes null, LateUpdate destroys this component.
    /// </summary>
    private CadaverBloomAI bloom;
    /// <summary>
    /// Identifier sent with every broadcast sound and written in logs.
    /// </summary>
    private ulong networkId;
    private bool initialized;
    private bool suitInitialized;
    /// <summary>
    /// Earliest time for the next RecoverVisuals pass, which LateUpdate spaces 0.5 s apart.
    /// </summary>
    private float nextRepair;
    /// <summary>
    /// Shared by the missing-renderer warning (every 10 s) and the visibility report (every 12 s),
    /// so each one also delays the other.
    /// </summary>
    private float nextDiagnostic;
    /// <summary>
    /// Set after the first reflective EnableEnemyMesh attempt whether it succeeded or not, so that
    /// call is made at most once.
    /// </summary>
    private bool engineMeshEnabled;
    /// <summary>
    /// Cleared again if the animator is later found back in UnburstedIdle, so the Walk pose is
    /// reapplied.
    /// </summary>
    private bool bloomPoseApplied;
    private float nextPoseCheck;
    private int poseAttempts;
    /// <summary>
    /// Makes sure the Burst trigger fires only once when the Walk state is missing.
    /// </summary>
    private bool burstRequested;
    private GameObject omegaCosmetic;
    private FloweyOmegaRigRuntime omegaRig;
    /// <summary>
    /// Set once by ApplyPersistentDeathState and never cleared; once set, hits, stun, hitbox and a
    /// second death are all blocked.
    /// </summary>
    private bool deathQueued;
    /// <summary>
    /// Once true, PlayOmegaSound does nothing and the corpse stays silent.
    /// </summary>
    private bool corpseSilenced;

    internal bool DeathSequenceStarted => deathQueued;
    /// <summary>
    /// Filled on the first HideOriginalBloomBody call, which only runs once the cosmetic exists, so
    /// the cosmetic's own renderers are in this list and have to be skipped there.
    /// </summary>
    private SkinnedMeshRenderer[] originalBloomSkinnedMeshes;
    private float nextOmegaLoadAttempt;
    private GameObject omegaScanObject;
    private float nextOmegaScanCheck;
    private GameObject omegaShovelHitboxObject;
    private BoxCollider omegaShovelHitboxCollider;
    private float nextHitboxSetupAttempt;

    /// <summary>
    /// Size of the extra trigger box in metres, in the bloom's local space.
    /// </summary>
    private const float ShovelOnlyWidth = 4.6f;
    private const float ShovelOnlyHeight = 3.1f;
    private const float ShovelOnlyDepth = 1.9f;

    private AudioSource omegaSfxSource;
    private AudioSource omegaCrawlSource;
    private AudioSource omegaEmergenceSource;
    private bool emergenceSoundStarted;

    /// <summary>
    /// True before any metamorphosis and for 7.6 s after it starts. For example, with
    /// metamorphosisAt = 100, a hit at time 105 (elapsed 5) is ignored and a hit at 108 counts.
    /// </summary>
    internal bool EmergenceInvulnerable => !metamorphosisStarted ||
        Time.time - metamorphosisAt < 7.6f;
    /// <summary>
    /// Zero until metamorphosis starts, and never negative after it.
    /// </summary>
    internal float MorphElapsed => metamorphosisStarted ? Mathf.Max(0f, Time.time - metamorphosisAt) : 0f;
    /// <summary>
    /// Alternates the hit sound kind between 1 and 2 on each counted hit.
    /// </summary>
    private bool nextHitUsesB;
    private float lastHitTime;
    /// <summary>
    /// Total damage needed for the variant death; shovelHits is capped at this value.
    /// </summary>
    private const int RequiredShovelHits = 10;
    private const float HitStunSeconds = 0.7f;
    /// <summary>
    /// Set to now + 0.3 s on the server by BeginHitStun and on each peer by PlayOmegaSound;
    /// UpdateCrawlAudio also reads it to lower the crawl volume.
    /// </summary>
    private float hitStunUntil;
    /// <summary>
    /// Shows that previousAgentStopped holds a real snapshot, so UpdateHitStun only restores the
    /// agent's stopped flag when this stun took it over.
    /// </summary>
    private bool ownsNavAgentStun;
    private bool stunPauseActive;
    private bool previousAgentStopped;
    /// <summary>
    /// The bloom's chase flag at the start of a stun chain, restored when the stun ends.
    /// </summary>
    private bool previousChasing;
    private int shovelHits;
    private bool metamorphosisStarted;
    private float metamorphosisAt;
    /// <summary>
    /// The flower object told to start morphing; ulong.MaxValue means there is none.
    /// </summary>
    private ulong morphFlowerId;
    private Vector3 _lastCrawlWorldPosition;
    private bool _hasLastCrawlWorldPosition;
    /// <summary>
    /// Crawl sound counts as moving until this time, which keeps it from stuttering between frames.
    /// </summary>
    private float _lastCrawlMotionUntil;
    /// <summary>
    /// Time of death, or -1 while alive; after CorpseSilenceSeconds, LateUpdate silences the
    /// corpse.
    /// </summary>
    private float omegaDiedAt = -1f;
    /// <summary>
    /// Full-path hash, so HasState and Play look up the Walk state on the base layer.
    /// </summary>
    private static readonly int WalkStateHash = Animator.StringToHash("Base Layer.Walk");

    internal void Initialize(CadaverBloomAI activeBloom, ulong id)
    {
        // Only the first call takes effect; later calls keep the first bloom and id.
        if (initialized)
            return;
        initialized = true;
        bloom = activeBloom;
        networkId = id;
        FloweyPlugin.Log.LogInfo(
            $"FLOWEY OMEGA variant attached (network id={id}, server={NetworkManager.Singleton != null && NetworkManager.Singleton.IsServer})");
        // Marks the bloom as already burst and outside any special animation before the visuals
        // are set up.
        bloom.hasBurst = true;
        bloom.inSpecialAnimation = false;
        EnsureOmegaCosmetic();
        // The vanilla renderer is only repaired here when no cosmetic could be loaded, or when a
        // load attempt is still being held back by its 3 s wait.
        if (omegaCosmetic == null)
            RecoverVisuals();
        RecoverFullBloomPose();
    }


    internal void RegisterWeaponHit(PlayerControllerB player, int hitPoints, bool shotgun)
    {
        // Skipped when there is no damage, when dead or dying, and during the invulnerable window,
        // which includes all time before metamorphosis.
        if (bloom == null || bloom.isEnemyDead || deathQueued || hitPoints <= 0 || EmergenceInvulnerable)
            return;
        // Only the server counts hits; clients learn about them through the broadcast sound.
        if (NetworkManager.Singleton == null || !NetworkManager.Singleton.IsServer)
            return;
        // After the first counted hit, any hit within 0.32 s of the last counted one is dropped
        // and does not reset the timer.
        if (shovelHits > 0 && Time.time - lastHitTime < 0.32f)
            return;
        lastHitTime = Time.time;

        // Damage adds up and is capped. For example, 8 hits plus a 3-point hit gives min(10, 11) =
        // 10: no stun, the hit sound still goes out, then death.
        shovelHits = Mathf.Min(RequiredShovelHits, shovelHits + hitPoints);
        // Counted hits send kinds 1, 2, 1, 2 in turn; PlayOmegaSound treats both as hits.
        byte kind = nextHitUsesB ? (byte)2 : (byte)1;
        nextHitUsesB = !nextHitUsesB;
        if (shovelHits < RequiredShovelHits)
            BeginHitStun();
        FloweyPlugin.BroadcastOmegaSound(networkId, kind);
        FloweyPlugin.Log.LogInfo(
            $"FLOWEY Omega {(shotgun ? "shotgun" : "shovel")} hit ({hitPoints} damage): {shovelHits}/{RequiredShovelHits}" +
            (shovelHits < RequiredShovelHits ? " (0.30s stagger)" : " (fatal)"));
        // Checked after the hit broadcast, so the hit sound is sent before the death broadcast of
        // kind 3.
        if (shovelHits >= RequiredShovelHits)
            HandleVariantDeath();
    }

    private void EnsureExpandedShovelHitbox()
    {
        // No hitbox work while dead or dying; ApplyPersistentDeathState has already turned the box
        // off.
        if (bloom == null || deathQueued || bloom.isEnemyDead)
            return;
        if (omegaShovelHitboxObject == null && Time.time >= nextHitboxSetupAttempt)
        {
            // The wait is set before the attempt, so both a missing detector and an exception
            // retry 3 s later.
            nextHitboxSetupAttempt = Time.time + 3f;
            try
            {
                EnemyAICollisionDetect detect =
                    bloom.GetComponentInChildren<EnemyAICollisionDetect>(true);
                // Without the vanilla detector there is no layer to copy, so nothing is created
                // this time.
                if (detect == null)
                {
                    FloweyPlugin.Log.LogWarning(
                        "FLOWEY Omega hitbox: original EnemyAICollisionDetect missing; retrying");
                    return;
                }

                // A child with identity local transform, so the box centre and size below follow
                // the bloom's position and facing.
                GameObject holder = new GameObject("FLOWEY_Omega_ShoveLOnly_ExpandedHitbox");
                holder.transform.SetParent(bloom.transform, false);
                holder.transform.localPosition = Vector3.zero;
                holder.transform.localRotation = Quaternion.identity;
                holder.transform.localScale = Vector3.one;
                // Copies the vanilla detector's layer, and its tag where Unity allows it, onto the
                // new holder.
                holder.layer = detect.gameObject.layer;
                try { holder.tag = detect.gameObject.tag; } catch { }
                holder.AddComponent<FloweyOmegaShovelOnlyHitboxMarker>();

                // A kinematic body without gravity lets the trigger report contacts while it just
                // follows its parent.
                Rigidbody body = holder.AddComponent<Rigidbody>();
                body.isKinematic = true;
                body.useGravity = false;
                body.detectCollisions = true;

                BoxCollider box = holder.AddComponent<BoxCollider>();
                box.isTrigger = true;
                // With height 3.1, a centre at 1.55 makes the box run from the bloom's origin up
                // to 3.1 m; it is 4.6 m wide and 1.9 m deep.
                box.center = new Vector3(0f, 1.55f, 0f);
                box.size = new Vector3(
                    ShovelOnlyWidth, ShovelOnlyHeight, ShovelOnlyDepth);
                // Created switched off; the block at the end of this method decides when it is
                // enabled.
                box.enabled = false;

                EnemyAICollisionDetect copy =
                    holder.AddComponent<EnemyAICollisionDetect>();
                // The copied detector points at the same bloom, so contacts with the wide box
                // reach the same enemy script.
                copy.mainScript = bloom;

                omegaShovelHitboxObject = holder;
                omegaShovelHitboxCollider = box;
                FloweyPlugin.Log.LogInfo(
                    $"FLOWEY Omega shovel-only hitbox ready (width=4.60m, height=3.10m, depth=1.90m, layer={holder.layer}); original collision/attack range preserved");
            }
            catch (Exception ex)
            {
                FloweyPlugin.Log.LogWarning(
                    $"FLOWEY Omega hitbox setup failed: {ex.Message}");
                // A half-built holder is destroyed and both references cleared, so the next
                // attempt starts from nothing.
                if (omegaShovelHitboxObject != null)
                    UnityEngine.Object.Destroy(omegaShovelHitboxObject);
                omegaShovelHitboxObject = null;
                omegaShovelHitboxCollider = null;
            }
        }

        if (omegaShovelHitboxCollider != null)
        {
            // Turns on at the same 7.6 s mark where EmergenceInvulnerable ends, so the wider box
            // only exists while hits can count.
            bool morphExpanded = metamorphosisStarted &&
                Time.time - metamorphosisAt >= 7.6f;
            omegaShovelHitboxCollider.enabled = morphExpanded;
        }
    }

    private void BeginHitStun()
    {
        if (deathQueued || bloom == null)
            return;
        // Each counted hit pushes the stun end to 0.3 s from now, so quick hits extend the stun
        // rather than add to it.
        hitStunUntil = Time.time + 0.3f;
        // Only the first stun in a chain saves the chase flag; a later hit would otherwise save
        // the false value the pause just wrote.
        if (!stunPauseActive)
        {
            previousChasing = bloom.movingTowardsTargetPlayer;
            stunPauseActive = true;
        }
        PauseOmegaChase();
    }

    /// <summary>
    /// Stops the agent and clears the chase flag. UpdateHitStun calls it every frame during a stun,
    /// so any change the vanilla AI makes in between is undone.
    /// </summary>
    private void PauseOmegaChase()
    {
        if (bloom == null || bloom.isEnemyDead)
            return;
        if (bloom.agent != null && bloom.agent.isActiveAndEnabled && bloom.agent.isOnNavMesh)
        {
            // The agent's own stopped state is saved only once per stun, for the same reason the
            // chase flag is.
            if (!ownsNavAgentStun)
            {
                previousAgentStopped = bloom.agent.isStopped;
                ownsNavAgentStun = true;
            }

            bloom.agent.isStopped = true;
            // Zeroing the velocity stops the body at once instead of letting it slide to a halt.
            bloom.agent.velocity = Vector3.zero;
        }
        bloom.movingTowardsTargetPlayer = false;
    }

    private void UpdateHitStun()
    {
        NetworkManager nm = NetworkManager.Singleton;
        // Clients never change the agent here; they only keep the local stun timer that the crawl
        // sound and rig use.
        if (nm == null || !nm.IsServer || bloom == null || bloom.isEnemyDead)
            return;

        bool stillStunned = Time.time < hitStunUntil;
        if (stillStunned)
        {
            PauseOmegaChase();
            return;
        }

        // Runs once, on the first frame after a stun this component started has expired.
        if (!stunPauseActive)
            return;
        if (ownsNavAgentStun && bloom.agent != null && bloom.agent.isActiveAndEnabled && bloom.agent.isOnNavMesh)
            bloom.agent.isStopped = previousAgentStopped;
        // Chasing resumes only if it was on before the stun and a target still exists.
        if (bloom.targetPlayer != null && previousChasing)
            bloom.movingTowardsTargetPlayer = true;
        ownsNavAgentStun = false;
        stunPauseActive = false;
    }

    internal void HandleVanillaDeathAttempt()
    {
        // A vanilla death attempt does nothing here unless the hit count has already reached the
        // threshold.
        if (shovelHits >= RequiredShovelHits)
            HandleVariantDeath();
    }


    internal void BeginMetamorphosis(ulong flowerId, float alreadyElapsed = 0f)
    {
        // Only the first call starts the timeline; later calls, including ones with another flower
        // id, are ignored.
        if (metamorphosisStarted || bloom == null)
            return;
        metamorphosisStarted = true;
        // Late clients resume the local timeline from the host-relative
        // elapsed time instead of replaying the full animation.
        metamorphosisAt = Time.time - Mathf.Clamp(
            alreadyElapsed, 0f,
            FloweyPlugin.MorphSeconds + FloweyPlugin.OmegaEmergenceSeconds);
        morphFlowerId = flowerId;

        // Puts the cosmetic back into its buried position for the start of the timeline.
        if (omegaCosmetic != null)
        {
            omegaCosmetic.transform.localPosition = new Vector3(0f, -4.2f, 0);
            omegaCosmetic.transform.localScale = Vector3.one;
        }
        TryStartSourceFlowerMorph();
    }

    internal bool TryGetForestKeeperEmergence(out float progress)
    {
        progress = 0f;
        // Reports progress only inside the emergence phase and only while the bloom is alive.
        if (!metamorphosisStarted || bloom == null || bloom.isEnemyDead)
            return false;
        float elapsed = Time.time - metamorphosisAt;
        if (elapsed < FloweyPlugin.MorphSeconds ||
            elapsed >= FloweyPlugin.MorphSeconds + FloweyPlugin.OmegaEmergenceSeconds)
            return false;
        // Maps the emergence phase onto 0 to 1. For example, with MorphSeconds 5 and
        // OmegaEmergenceSeconds 4, elapsed 7 gives (7 − 5) / 4 = 0.5.
        progress = Mathf.Clamp01((elapsed - FloweyPlugin.MorphSeconds) /
                                 FloweyPlugin.OmegaEmergenceSeconds);
        return true;
    }

    private void TryStartSourceFlowerMorph()
    {
        // ulong.MaxValue marks that there is no source flower.
        if (morphFlowerId == ulong.MaxValue)
            return;
        NetworkManager nm = NetworkManager.Singleton;
        if (nm == null || nm.SpawnManager == null)
            return;
        // If the flower has not spawned yet, nothing happens; LateUpdate calls this every frame of
        // the morph phase, so the lookup is repeated.
        if (nm.SpawnManager.SpawnedObjects.TryGetValue(morphFlowerId, out NetworkObject flowerObject) &&
            flowerObject != null)
        {
            FloweyItem flower = flowerObject.GetComponent<FloweyItem>();
            if (flower != null)
                flower.BeginMetamorphosis();
        }
    }

    /// <summary>
    /// Fully 3D sound with linear falloff from 2.5 m out to maxDistance.
    /// </summary>
    private static void SetupSpatial(AudioSource source, float volume,
        float maxDistance, bool loop)
    {
        source.playOnAwake = false;
        source.loop = loop;
        source.spatialBlend = 1f;
        source.rolloffMode = AudioRolloffMode.Linear;
        source.minDistance = 2.5f;
        source.maxDistance = maxDistance;
        source.volume = volume;
    }

    private void PlayEmergenceSound()
    {
        if (emergenceSoundStarted)
            return;
        // The flag is set before the clip check, so a missing clip is not looked for again.
        emergenceSoundStarted = true;
        if (FloweyPlugin.OmegaEmergence == null)
            return;

        omegaEmergenceSource = gameObject.AddComponent<AudioSource>();
        SetupSpatial(omegaEmergenceSource, 0.78f, 48f, false);
        omegaEmergenceSource.clip = FloweyPlugin.OmegaEmergence;
        // Speeds the clip up to fit the emergence window. For example, a 3 s clip over a 4 s
        // window plays at pitch 0.75; longer clips play at pitch 1 and may run past the window,
        // and very short ones are held at 0.45.
        omegaEmergenceSource.pitch = Mathf.Clamp(
            omegaEmergenceSource.clip.length / FloweyPlugin.OmegaEmergenceSeconds,
            0.45f, 1f);
        omegaEmergenceSource.Play();
    }

    private void StopCrawlAudio()
    {
        if (omegaCrawlSource != null && omegaCrawlSource.isPlaying)
            omegaCrawlSource.Stop();
    }

    private void UpdateCrawlAudio()
    {
        // Silent when dead or dying, and for the whole morph and emergence time.
        if (bloom == null || bloom.isEnemyDead || deathQueued ||
            (metamorphosisStarted && Time.time - metamorphosisAt <
                FloweyPlugin.MorphSeconds + FloweyPlugin.OmegaEmergenceSeconds))
        {
            StopCrawlAudio();
            return;
        }
        if (FloweyPlugin.OmegaCrawl == null)
            return;

        if (omegaCrawlSource == null)
        {
            omegaCrawlSource = gameObject.AddComponent<AudioSource>();
            // Created at volume 0, so the first movement fades the loop in instead of starting it
            // loudly.
            SetupSpatial(omegaCrawlSource, 0f, 38f, true);
            omegaCrawlSource.clip = FloweyPlugin.OmegaCrawl;
        }

        // Prefer the AI intent; positional motion is a fallback.
        bool aiMoving = bloom.currentBehaviourStateIndex == 1 && bloom.targetPlayer != null;
        if (bloom.agent != null && bloom.agent.isActiveAndEnabled)
            aiMoving |= bloom.agent.velocity.sqrMagnitude > 0.012f;
        // Any movement of more than 1 mm since the last frame also counts, which covers positions
        // the server sends to clients.
        if (_hasLastCrawlWorldPosition &&
            (transform.position - _lastCrawlWorldPosition).sqrMagnitude > 1e-6f)
            aiMoving = true;
        _lastCrawlWorldPosition = transform.position;
        _hasLastCrawlWorldPosition = true;
        // Each sign of motion keeps the sound in moving mode for another 0.75 s.
        if (aiMoving)
            _lastCrawlMotionUntil = Time.time + 0.75f;
        bool moving = Time.time < _lastCrawlMotionUntil;

        // Targets are 0.025 while stunned, 0.72 while moving and 0.085 at rest. At 1.1 per second,
        // going from rest to moving takes about (0.72 − 0.085) / 1.1 ≈ 0.58 s.
        float target = Time.time < hitStunUntil ? 0.025f :
            moving ? 0.72f : 0.085f;
        if (!omegaCrawlSource.isPlaying)
            omegaCrawlSource.Play();
        omegaCrawlSource.volume = Mathf.MoveTowards(
            omegaCrawlSource.volume, target, Time.deltaTime * 1.1f);
        omegaCrawlSource.pitch = 1f;
    }


    internal void RestoreCorpseFromNetwork()
    {
        // Does nothing if this peer has already started the death.
        if (deathQueued)
            return;
        ApplyPersistentDeathState();

        // Late-joining clients reconstruct the existing limp corpse rather
        // than replaying the whole death sequence.
        omegaDiedAt = Time.time - FloweyPlugin.CorpseSilenceSeconds;
        if (omegaCosmetic != null)
            omegaCosmetic.transform.localPosition = new Vector3(0f, -0.015f, 0);
        if (omegaRig != null)
            omegaRig.LockCorpseImmediately();
        SilenceCorpseAudio();
    }

    private void SilenceCorpseAudio()
    {
        // Runs once; every AudioSource under this object is stopped and disabled, including the
        // ones this component added.
        if (corpseSilenced)
            return;
        corpseSilenced = true;
        StopCrawlAudio();

        foreach (AudioSource source in GetComponentsInChildren<AudioSource>(true))
        {
            if (source == null)
                continue;
            source.Stop();
            source.enabled = false;
        }

        // Turning off the vanilla animator keeps it from moving the corpse any further.
        if (bloom != null && bloom.creatureAnimator != null)
            bloom.creatureAnimator.enabled = false;
        if (omegaRig != null)
            omegaRig.LockCorpseImmediately();
        FloweyPlugin.Log.LogInfo("FLOWEY Omega: silent limp corpse after 5 seconds; audio and animator disabled");
    }

    private void ApplyPersistentDeathState()
    {
        if (bloom == null)
            return;

        // Keep the original death time for the fixed five-second freeze.
        if (!deathQueued)
            omegaDiedAt = Time.time;
        // Everything below runs on every call, but only the first call records the time of death.
        deathQueued = true;
        if (omegaShovelHitboxCollider != null)
            omegaShovelHitboxCollider.enabled = false;
        // Clears any stun so UpdateHitStun and PauseOmegaChase have nothing left to restore.
        hitStunUntil = 0f;
        ownsNavAgentStun = false;
        stunPauseActive = false;

        // Setting isEnemyDead also makes LateUpdate take its dead branch on later frames.
        bloom.isEnemyDead = true;
        bloom.targetPlayer = null;
        bloom.movingTowardsTargetPlayer = false;
        bloom.inSpecialAnimation = false;
        try
        {
            if (bloom.agent != null && bloom.agent.isActiveAndEnabled)
            {
                // The agent is stopped only while on the NavMesh and then disabled; failures are
                // logged so the rest of the death state is still applied.
                if (bloom.agent.isOnNavMesh)
                    bloom.agent.isStopped = true;
                bloom.agent.enabled = false;
            }
        }
        catch (Exception ex)
        {
            FloweyPlugin.Log.LogWarning($"FLOWEY Omega corpse: stop movement: {ex.Message}");
        }
        StopCrawlAudio();
        if (omegaEmergenceSource != null && omegaEmergenceSource.isPlaying)
            omegaEmergenceSource.Stop();
        if (omegaRig != null)
            omegaRig.TriggerDeath();
    }

    internal void PlayOmegaSound(byte kind)
    {
        // After the corpse is silent, no broadcast sound or state change takes effect.
        if (corpseSilenced)
            return;
        // Kind 3 is the death broadcast, so every peer that receives it also applies the death
        // state, not just the server.
        if (kind == 3)
            ApplyPersistentDeathState();
        // Hit kinds start the local stun timer and the rig's flinch, but not once dying has begun.
        if ((kind == 1 || kind == 2) && !deathQueued)
        {
            hitStunUntil = Time.time + 0.3f;
            if (omegaRig != null)
                omegaRig.TriggerHitStun();
        }
        // Unknown kinds give no clip and play nothing; kind 3 has already applied the death state
        // above.
        AudioClip clip = kind switch
        {
            3 => FloweyPlugin.OmegaDeath,
            2 => FloweyPlugin.OmegaHitB,
            1 => FloweyPlugin.OmegaHitA,
            _ => null,
        };
        if (clip == null)
            return;

        // A single shared source, made on first use; PlayOneShot lets hit and death sounds overlap
        // on it.
        if (omegaSfxSource == null)
        {
            omegaSfxSource = gameObject.AddComponent<AudioSource>();
            omegaSfxSource.playOnAwake = false;
            omegaSfxSource.spatialBlend = 1f;
            omegaSfxSource.rolloffMode = AudioRolloffMode.Linear;
            omegaSfxSource.minDistance = 2.5f;
            omegaSfxSource.maxDistance = 75f;
        }

        omegaSfxSource.PlayOneShot(clip, 1f);
        if (kind == 3)
            FloweyPlugin.Log.LogInfo(
                $"FLOWEY OMEGA: death SFX started ({clip.length:F2}s, corpse freezes 5s after death); original Death animation plays before freeze");
    }

    internal void HandleVariantDeath()
    {
        // Only the first call goes on; ApplyPersistentDeathState sets deathQueued for every later
        // caller.
        if (bloom == null || deathQueued)
            return;
        ApplyPersistentDeathState();

        // Only the server sends the death kind to other peers.
        if (NetworkManager.Singleton != null && NetworkManager.Singleton.IsServer)
            FloweyPlugin.BroadcastOmegaSound(networkId, 3);
        FloweyPlugin.Log.LogInfo(
            $"FLOWEY OMEGA: death pose and corpse retained (network id={networkId})");
    }

    private void LateUpdate()
    {
        // Without Initialize, or once the bloom is gone, the component removes itself.
        if (!initialized || bloom == null)
        {
            Destroy(this);
            return;
        }
        // Also runs on dead enemies, so the vanilla corpse scan node is kept off too.
        EnsureOmegaScanNode();
        if (bloom.isEnemyDead)
        {
            if (!deathQueued)
                ApplyPersistentDeathState();
            // Runs every frame while dead, along with hiding the vanilla body and stopping the
            // crawl.
            if (omegaRig != null)
                omegaRig.TriggerDeath();
            if (omegaCosmetic != null)
                HideOriginalBloomBody();
            StopCrawlAudio();
            // Waits CorpseSilenceSeconds after omegaDiedAt, then makes the body silent and still.
            if (omegaDiedAt >= 0f && Time.time - omegaDiedAt >=
                FloweyPlugin.CorpseSilenceSeconds)
                SilenceCorpseAudio();
            return;
        }
        UpdateHitStun();
        if (metamorphosisStarted)
        {
            float elapsed = Time.time - metamorphosisAt;
            // Negative during the morph phase and then clamped to 0; it reaches 1 when emergence
            // ends.
            float emergence = Mathf.Clamp01((elapsed - FloweyPlugin.MorphSeconds) /
                                            FloweyPlugin.OmegaEmergenceSeconds);
            if (omegaCosmetic != null)
            {
                omegaCosmetic.transform.localScale = Vector3.one;
                if (elapsed < FloweyPlugin.MorphSeconds)
                {
                    omegaCosmetic.transform.localPosition = new Vector3(0f, -4.2f, 0);
                    omegaCosmetic.transform.localRotation = Quaternion.identity;
                }
                else
                {
                    PlayEmergenceSound();
                    // Rising starts at 12% of emergence. Example: emergence 0.56 gives (0.56 −
                    // 0.12) / 0.88 = 0.5, SmoothStep gives 0.5, and y = −4.2 + 0.5 × 4.185 ≈
                    // −2.11.
                    float swim = Mathf.SmoothStep(0f, 1f,
                        Mathf.Clamp01((emergence - 0.12f) / 0.88f));
                    float y = Mathf.Lerp(-4.2f, -0.015f, swim);
                    // The wobble fades in between 16% and 32% and out between 79% and 100%; at
                    // 0.56 both factors are 1, so the full 13° tilt and 2.5 cm bob apply.
                    float visible = Mathf.SmoothStep(0f, 1f,
                        Mathf.Clamp01((emergence - 0.16f) / 0.16f)) *
                        (1f - Mathf.SmoothStep(0f, 1f,
                            Mathf.Clamp01((emergence - 0.79f) / 0.21f)));
                    float bodyY = y + 0.025f * visible *
                        Mathf.Sin(Time.time * 11.4f);
                    omegaCosmetic.transform.localPosition = new Vector3(
                        0f, bodyY, 0f);
                    omegaCosmetic.transform.localRotation = Quaternion.Euler(
                        13f * visible,
                        3.5f * visible * Mathf.Sin(Time.time * 4.4f),
                        3f * visible * Mathf.Sin(Time.time * 6.3f));
                }
            }
            // Keeps trying to start the flower's morph in case the flower object spawned late.
            if (elapsed < FloweyPlugin.MorphSeconds)
                TryStartSourceFlowerMorph();
            // Once emergence ends, the cosmetic is put at its final resting height with no tilt.
            if (emergence >= 1f && omegaCosmetic != null)
            {
                omegaCosmetic.transform.localScale = Vector3.one;
                omegaCosmetic.transform.localPosition = new Vector3(
                    0f, -0.015f, 0);
                omegaCosmetic.transform.localRotation = Quaternion.identity;
            }
        }
        EnsureExpandedShovelHitbox();
        UpdateCrawlAudio();
        if (omegaCosmetic != null)
            HideOriginalBloomBody();
        // The pose is checked once a second in case the animator has dropped back to the unburst
        // idle.
        if (Time.time >= nextPoseCheck)
        {
            nextPoseCheck = Time.time + 1f;
            RecoverFullBloomPose();
        }
        if (Time.time < nextRepair)
            return;
        nextRepair = Time.time + 0.5f;
        // The vanilla renderer is only repaired when there is no cosmetic; EnsureOmegaCosmetic
        // inside that repair also retries the load.
        if (omegaCosmetic == null)
            RecoverVisuals();
    }

    private void OnDestroy()
    {
        // Removes the helper objects this component added under the bloom.
        if (omegaShovelHitboxObject != null)
            UnityEngine.Object.Destroy(omegaShovelHitboxObject);
        if (omegaScanObject != null)
            UnityEngine.Object.Destroy(omegaScanObject);
    }

    private void RecoverFullBloomPose()
    {
        if (bloom == null || bloom.isEnemyDead)
            return;
        try
        {
            Animator animator = bloom.creatureAnimator;
            if (animator == null)
                animator = bloom.GetComponentInChildren<Animator>(true);
            // Waits until the animator is active and has a controller; warnings go out on attempts
            // 0, 10, 20 and so on.
            if (animator == null || !animator.isActiveAndEnabled ||
                !animator.gameObject.activeInHierarchy || animator.runtimeAnimatorController == null)
            {
                // The waiting, missing-Walk and exception paths all add to the same poseAttempts
                // counter, so they share one rate for warnings.
                if (poseAttempts++ % 10 == 0)
                    FloweyPlugin.Log.LogWarning(
                        $"FLOWEY OMEGA pose: waiting for the original animator, id={networkId}");
                return;
            }

            // Once applied, the pose is only applied again if the animator is found back in
            // UnburstedIdle.
            if (bloomPoseApplied)
            {
                if (!animator.GetCurrentAnimatorStateInfo(0)
                        .IsName("UnburstedIdle"))
                    return;
                bloomPoseApplied = false;
            }

            animator.SetBool("SproutLegs", true);
            animator.SetBool("FinishBurst", true);

            if (animator.HasState(0, WalkStateHash))
            {
                // Starts Walk from its beginning, and Update(0) applies that pose straight away
                // instead of on the next frame.
                animator.Play(WalkStateHash, 0, 0f);
                animator.Update(0f);
                bloomPoseApplied = true;
                int boneCount = bloom.thisSkinnedRenderer == null || bloom.thisSkinnedRenderer.bones == null
                    ? 0
                    : bloom.thisSkinnedRenderer.bones.Length;
                FloweyPlugin.Log.LogInfo(
                    $"FLOWEY OMEGA full-grown animation pose applied: Walk, id={networkId}, bones={boneCount}");
            }
            else
            {
                // Burst is triggered only once, on the first attempt that finds the animator
                // ready. Warnings are logged on every tenth attempt.
                if (!burstRequested)
                {
                    animator.SetTrigger("Burst");
                    burstRequested = true;
                }
                if (poseAttempts++ % 10 == 0)
                    FloweyPlugin.Log.LogWarning(
                        $"FLOWEY OMEGA pose: Walk state missing; Burst transition requested, id={networkId}");
            }
        }
        catch (Exception ex)
        {
            if (poseAttempts++ % 10 == 0)
                FloweyPlugin.Log.LogWarning(
                    $"FLOWEY OMEGA animation pose retry, id={networkId}: {ex.Message}");
        }
    }

    /// <summary>
    /// Turns off every vanilla skinned renderer under the bloom except the cosmetic's own;
    /// renderers that are already off are left as they are.
    /// </summary>
    private void HideOriginalBloomBody()
    {
        if (bloom == null || omegaCosmetic == null)
            return;
        if (originalBloomSkinnedMeshes == null)
            originalBloomSkinnedMeshes = bloom.GetComponentsInChildren<SkinnedMeshRenderer>(true);
        foreach (SkinnedMeshRenderer mesh in originalBloomSkinnedMeshes)
        {
            if (mesh == null)
                continue;
            if (omegaCosmetic != null && mesh.transform.IsChildOf(omegaCosmetic.transform))
                continue;
            if (mesh.enabled)
                mesh.enabled = false;
        }
    }

    private void EnsureOmegaScanNode()
    {
        // Runs at most once a second, before any death check, so the scan node stays replaced on
        // living and dead enemies alike.
        if (bloom == null || Time.time < nextOmegaScanCheck)
            return;
        nextOmegaScanCheck = Time.time + 1f;
        Transform bloomRoot = bloom.transform;
        NetworkObject netRoot = bloom.GetComponentInParent<NetworkObject>();
        // Searches from the network root, so scan nodes on parent-level children are also removed.
        Transform searchRoot = netRoot != null ? netRoot.transform : bloomRoot;
        foreach (ScanNodeProperties node in searchRoot.GetComponentsInChildren<ScanNodeProperties>(true))
        {
            if (node == null)
                continue;
            // Only this component's own node is kept; every other ScanNodeProperties is turned off
            // and destroyed on each pass.
            if (omegaScanObject != null && node.transform.IsChildOf(omegaScanObject.transform))
                continue;
            node.enabled = false;
            UnityEngine.Object.Destroy(node);
        }
        if (omegaScanObject != null)
            return;

        omegaScanObject = new GameObject("FLOWEY_Omega_ScanNode");
        omegaScanObject.transform.SetParent(bloomRoot, false);
        omegaScanObject.transform.localPosition = new Vector3(0f, 2.3f, 0);
        int layer = LayerMask.NameToLayer("ScanNode");
        // If the named layer does not exist, a fixed layer index is used instead.
        omegaScanObject.layer = layer >= 0 ? layer : 22;
        BoxCollider trigger = omegaScanObject.AddComponent<BoxCollider>();
        trigger.isTrigger = true;
        // The trigger is 2.9 by 3 by 2.5 m, centred 2.3 m above the bloom's origin.
        trigger.size = new Vector3(2.9f, 3f, 2.5f);
        ScanNodeProperties scanNode = omegaScanObject.AddComponent<ScanNodeProperties>();
        // Fixed header text, and the creature scan id is set to −1.
        scanNode.headerText = "오메가 플라위";
        scanNode.subText = "";
        scanNode.nodeType = 1;
        scanNode.minRange = 1;
        scanNode.maxRange = 18;
        scanNode.requiresLineOfSight = true;
        scanNode.creatureScanID = -1;
        FloweyPlugin.Log.LogInfo(
            "FLOWEY Omega: native monster scan name set to 오메가 플라위; vanilla corpse scan hidden on this enemy only");
    }

    private void EnsureOmegaCosmetic()
    {
        if (bloom == null || bloom.isEnemyDead)
            return;
        if (omegaCosmetic != null)
        {
            HideOriginalBloomBody();
            return;
        }
        if (Time.time < nextOmegaLoadAttempt)
            return;
        // The 3 s wait is set before the load, so a missing folder, a missing file and an
        // exception all retry on the same schedule.
        nextOmegaLoadAttempt = Time.time + 3.0f;
        try
        {
            // A missing asset folder returns without logging, unlike a missing file, which throws
            // and is logged below.
            if (string.IsNullOrEmpty(FloweyPlugin.AssetDir))
                return;
            string path = Path.Combine(FloweyPlugin.AssetDir, "FLOWEY_OmegaAnimated.flw2");
            if (!File.Exists(path))
                throw new FileNotFoundException(
                    "Omega animated skin asset not found", path);

            GameObject cosmetic = FloweyOmegaRigRuntime.Create(path, FloweyPlugin.AssetDir, bloom);
            cosmetic.name = "FLOWEY_OmegaNightmare_Cosmetic";
            cosmetic.transform.SetParent(bloom.transform, false);
            // Starts 4.2 m below the bloom's origin, and stays there until the metamorphosis
            // timeline or corpse restore moves it.
            cosmetic.transform.localPosition = new Vector3(0f, -4.2f, 0);
            cosmetic.transform.localRotation = Quaternion.identity;
            cosmetic.transform.localScale = Vector3.one;
            // Removes the ground child that comes with the loaded rig.
            var ground =
                cosmetic.transform.Find("FLOWEY_Ground");
            if (ground != null)
                UnityEngine.Object.Destroy(ground.gameObject);
            omegaCosmetic = cosmetic;
            if (metamorphosisStarted)
            {
                omegaCosmetic.transform.localScale = Vector3.one;
                omegaCosmetic.transform.localPosition = new Vector3(0f, -4.2f, 0);
            }
            omegaRig = cosmetic.GetComponent<FloweyOmegaRigRuntime>();
            // Hides the vanilla renderers as soon as the cosmetic is attached, which also builds
            // the renderer cache.
            HideOriginalBloomBody();
            FloweyPlugin.Log.LogInfo(
                "FLOWEY OMEGA: true animated Nightmare skin applied on network id=" + networkId + ", bones=" + omegaRig.JointCount + ", renderers=" + omegaRig.MeshCount + ", animations=" + omegaRig.ClipCount);
        }
        catch (Exception ex)
        {
            FloweyPlugin.Log.LogWarning($"FLOWEY OMEGA: cosmetic load retry: {ex}");
        }
    }

    private void InitializeSuit()
    {
        // Stops after the first success; a failed SetSuit is tried again on the next repair pass.
        if (suitInitialized || bloom == null || bloom.thisSkinnedRenderer == null)
            return;
        StartOfRound start = StartOfRound.Instance;
        if (start == null || start.unlockablesList == null || start.allPlayerScripts == null)
            return;
        int suit = 0;
        // Uses the suit of the first living player who is controlled, or 0 if there is none.
        foreach (PlayerControllerB player in start.allPlayerScripts)
        {
            if (player == null || player.isPlayerDead || !player.isPlayerControlled)
                continue;
            suit = player.currentSuitID;
            break;
        }
        try
        {
            bloom.SetSuit(suit);
            suitInitialized = true;
            FloweyPlugin.Log.LogInfo($"FLOWEY OMEGA: original suit material initialized, suit={suit}");
        }
        catch (Exception ex)
        {
            FloweyPlugin.Log.LogWarning($"FLOWEY OMEGA suit initialization retry: {ex.Message}");
        }
    }

    private void RecoverVisuals()
    {
        if (bloom == null || bloom.isEnemyDead)
            return;
        try
        {
            // Also retries the cosmetic load, which has its own 3 s wait.
            EnsureOmegaCosmetic();
            if (!bloom.hasBurst)
                bloom.hasBurst = true;
            SkinnedMeshRenderer mesh = bloom.thisSkinnedRenderer;
            if (mesh == null)
                mesh = bloom.GetComponentInChildren<SkinnedMeshRenderer>(true);
            if (mesh == null)
            {
                if (Time.time >= nextDiagnostic)
                {
                    nextDiagnostic = Time.time + 10f;
                    FloweyPlugin.Log.LogWarning(
                        $"FLOWEY OMEGA: SkinnedMeshRenderer missing, id={networkId}");
                }
                return;
            }

            if (!engineMeshEnabled)
            {
                try
                {
                    MethodInfo enable = typeof(EnemyAI).GetMethod(
                        "EnableEnemyMesh",
                        BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
                    if (enable != null)
                        enable.Invoke(bloom, new object[] { true, false, true });
                    else
                        FloweyPlugin.Log.LogWarning(
                            "FLOWEY OMEGA: EnemyAI.EnableEnemyMesh not found; using renderer fallback");
                }
                catch (Exception ex)
                {
                    FloweyPlugin.Log.LogWarning(
                        $"FLOWEY OMEGA EnableEnemyMesh: {ex.Message}");
                }
                engineMeshEnabled = true;
            }

            if (!mesh.gameObject.activeSelf)
                mesh.gameObject.SetActive(true);
            if (!mesh.enabled)
                mesh.enabled = true;
            if (mesh.forceRenderingOff)
                mesh.forceRenderingOff = false;
            mesh.updateWhenOffscreen = true;
            InitializeSuit();

            // Renderer.materials gives this renderer's own material instances, so the alpha
            // changes below do not touch the shared materials.
            Material[] materials = mesh.materials;
            foreach (Material material in materials)
            {
                if (material == null)
                    continue;
                foreach (string colorProperty in new[] { "_BaseColor", "_Color", "_UnlitColor" })
                {
                    if (!material.HasProperty(colorProperty))
                        continue;
                    Color color = material.GetColor(colorProperty);
                    // Any colour with alpha below 0.99 on these known properties is made fully
                    // opaque.
                    if (color.a < 0.99f)
                    {
                        color.a = 1f;
                        material.SetColor(colorProperty, color);
                    }
                }
                // The same 0.99 limit applies to the float opacity properties.
                foreach (string alphaProperty in new[] { "_Alpha", "_Opacity", "_AlphaMultiplier" })
                {
                    if (material.HasProperty(alphaProperty) && material.GetFloat(alphaProperty) < 0.99f)
                        material.SetFloat(alphaProperty, 1f);
                }
            }

            if (Time.time >= nextDiagnostic)
            {
                nextDiagnostic = Time.time + 12f;
                Mesh shared = mesh.sharedMesh;
                string animation = bloom.creatureAnimator == null
                    ? "NULL"
                    : bloom.creatureAnimator.GetCurrentAnimatorStateInfo(0).shortNameHash.ToString();
                FloweyPlugin.Log.LogInfo(
                    $"FLOWEY OMEGA visibility: id={networkId} renderer={mesh.name} active={mesh.gameObject.activeInHierarchy} enabled={mesh.enabled} forceOff={mesh.forceRenderingOff} mesh={(shared == null ? "NULL" : shared.name)} bones={mesh.bones?.Length ?? 0} mats={mesh.sharedMaterials.Length} suit={suitInitialized} fullBloomPose={bloomPoseApplied} animation={animation}");
            }
            // When the cosmetic exists, the vanilla renderers turned on above are hidden again
            // here; only without a cosmetic do they stay visible.
            HideOriginalBloomBody();
        }
        catch (Exception ex)
        {
            FloweyPlugin.Log.LogWarning($"FLOWEY OMEGA render repair: {ex}");
        }
    }
}
