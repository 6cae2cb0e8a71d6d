/*
 * Drives the idle look of a six-armed enemy from LateUpdate. It turns the whole body toward a
 * nearby visible player and sways the arms procedurally when the animator has no breathing idle
 * clip. It also moves two face morphs so the face glances left or right at the nearest player in
 * front, and plays a one-time first-sight cue for the local player. Initialise must supply the
 * owning AI first: with no owner every path returns early, and binding finds joints by child name,
 * retrying once a second until it succeeds. The server picks the body-turn target and publishes
 * the yaw, while clients ease toward the synced yaw. Public hooks freeze the gaze during a clip,
 * play a short head wobble after a trade, or force the body to face a player.
 */
using BepInEx;
using BepInEx.Configuration;
using GameNetcodeStuff;
using HarmonyLib;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AI;

namespace MuffetMod
{
    /// <summary>
    /// Idle arms and social front gaze.
    /// Face morphs 5/6 are used for left/right glances.
    /// </summary>
    public sealed class MuffetIdleGaze : MonoBehaviour
    {
        private void LateUpdate()
        {
            // Body turning runs before every gaze gate, so it still happens while gaze is
            // disallowed or suppressed; on the server it does its own readiness check.
            UpdateBodyTurn();
            // reactionUntil starts at -1, so with no trade reaction running only GazeAllowed
            // decides; a running reaction lets the wobble play even when gaze is otherwise off.
            if (owner == null || (!owner.GazeAllowed && Time.time >= reactionUntil))
            {
                return;
            }
            if (!ready)
            {
                // bindRetryAt starts at 0, so the first frame after a failed bind in Initialise
                // retries at once, and later retries are spaced one second apart.
                if (Time.time >= bindRetryAt)
                {
                    bindRetryAt = Time.time + 1f;
                    BindRig();
                }
                if (!ready)
                {
                    return;
                }
            }

            // During the window set by SuspendGazeForFifthClip nothing below runs, so the morphs
            // stay at the zero that method wrote.
            if (Time.time < suppressGazeUntil)
            {
                return;
            }

            if (animator != null && animator.HasClip("Idle_6Arms_Breathing")
                && !animator.IsPlayingIdle)
            {
                // Attended first-encounter poses are direct GLB gestures. Never
                // overlay breathing or morph gaze on top of them from LateUpdate.
                return;
            }

            if (!reported)
            {
                reported = true;
                MuffetPlugin.Log.LogInfo(
                        "[MuffetIdle] Source GLB idle-only arms (no procedural overlay), front-only gaze and wall occlusion");
            }

            // Arms are animated here only when the GLB breathing clip is absent; when it is
            // present the animator alone poses them.
            bool rigSynthetic = animator == null
                || !animator.HasClip("Idle_6Arms_Breathing");
            if (rigSynthetic)
            {
                float t = Time.time;
                // Even indices (L_ arms) get sign -1 and odd ones (R_) get +1, which mirrors left
                // against right. pair 0/1/2 gives rates of 0.82/0.94/1.06, and i*1.17 offsets each
                // arm's phase. For example, i=3 (R_Middle) has sign +1, pair 1 and phase
                // t*0.94+3.51.
                for (int i = 0; i < 6; i++)
                {
                    float sign = (i % 2 == 0) ? -1f : 1f;
                    int pair = i / 2;
                    float phase = t * (0.82f + pair * 0.12f) + i * 1.17f;
                    // Drift amplitude grows with pair, from 12 degrees up to 15 for the lower
                    // arms, plus a slower 3.3 degree component. That gives a peak of about 18.3
                    // degrees for pair 2.
                    float drift = Mathf.Sin(phase) * (12f + 1.5f * pair)
                        + Mathf.Sin(phase * 0.57f + 0.6f) * 3.3f;
                    float  sway = Mathf.Sin(phase * 0.83f + 1.12f) * 5f;
                    float curl = Mathf.Sin(phase * 1.09f + 0.47f) * 8f;
                    if (shoulders[i] != null)
                    {
                        // Each joint gets its base pose multiplied by a small Euler offset.
                        // Shoulders roll by the full drift, yaw by 0.38 of it and pitch by 0.4 of
                        // the sway.
                        shoulders[i].localRotation = BasePose(shoulders[i],
                                shouldersAtBind[i]) * Quaternion.Euler(
                                    sway * 0.4f, sign * drift * 0.38f, sign * drift);
                    }
                    if (elbows[i] != null)
                    {
                        elbows[i].localRotation = BasePose(elbows[i],
                                elbowsAtBind[i]) * Quaternion.Euler(
                                    sign * curl * 0.25f, sign * curl * 0.45f, sign * curl * 0.48f);
                    }
                    // Wrists are optional for binding; a missing wrist is skipped here and its
                    // entry in wristsAtBind stays at the default rotation.
                    if (wrists[i] != null)
                    {
                        wrists[i].localRotation = BasePose(wrists[i],
                                wristsAtBind[i]) * Quaternion.Euler(0f,
                                    sign * sway * 0.28f, sign * curl * 0.28f);
                    }
                }
            }

            // The player scan runs at most every 0.15 s. Because the target can leave view between
            // scans, the front, range and line-of-sight tests are repeated every frame before the
            // target is used.
            if (Time.time >= scanAt)
            {
                scanAt = Time.time + 0.15f;
                FindVisiblePlayer();
            }
            float desired = 0f;
            if (target != null && InFrontAndNear(target) && ClearLineOfSight(target))
            {
                Vector3 toPlayer = target.transform.position - owner.transform.position;
                toPlayer.y = 0f;
                Vector3 forward = owner.transform.forward;
                forward.y = 0f;
                // Unity's SignedAngle about up is positive when the player is to the right. The
                // angle is clamped to ±MaxYaw, so a player 70 degrees to the right gives a desired
                // yaw of 50.
                desired = Mathf.Clamp(Vector3.SignedAngle(forward, toPlayer, Vector3.up),
                    -MaxYaw, MaxYaw);
            }
            // A trade reaction replaces the gaze with a wobble. Liked gives a slow, small one (±9
            // degrees at 7.5 rad/s); disliked gives a fast, wide shake (±15 degrees at 18.5
            // rad/s). The envelope fades it out over the last 0.5 s: with 0.25 s left it is 0.5.
            if (Time.time < reactionUntil)
            {
                float age = Time.time - reactionStart;
                float envelope = Mathf.Clamp01((reactionUntil - Time.time) * 2f);
                desired = (likedReaction
                        ? Mathf.Sin(age * 7.5f) * 9f
                        : Mathf.Sin(age * 18.5f) * 15f) * envelope;
            }
            // The head eases at 40 deg/s normally, so a full 50 degree glance takes 1.25 s. During
            // a reaction it moves at 170 deg/s, so the quick wobble is not flattened by the
            // easing.
            yaw = Mathf.MoveTowards(yaw, desired,
                    (Time.time < reactionUntil ? 170f : HeadTurnSpeed) * Time.deltaTime);
            // Indices 5 and 6 need at least seven morphs. Negative yaw feeds morph 5 and positive
            // yaw feeds morph 6, so at most one is non-zero; for example, yaw -25 sets morph 5 to
            // 0.5.
            if (face != null && face.FaceMorphCount >= 7)
            {
                face.SetFaceMorph(5, Mathf.Clamp01(-yaw / MaxYaw));
                face.SetFaceMorph(6, Mathf.Clamp01(yaw / MaxYaw));
            }
            // This fires at most once per component and only while encounter cues are allowed. It
            // tests the local player directly with the same range, front and line-of-sight rules,
            // whatever the current gaze target is. The fear component is added and initialised
            // only if the owner does not have one yet.
            if (!localFirstSightPlayed && MuffetSound.EncounterCuesAllowed)
            {
                var local = GameNetworkManager.Instance == null
                    ? null : GameNetworkManager.Instance.localPlayerController;
                if (local != null && InFrontAndNear(local) && ClearLineOfSight(local))
                {
                    localFirstSightPlayed = true;
                    MuffetSound.PlayFirstSight(owner.transform.position);
                    var fear = owner.GetComponent<MuffetFirstEncounterFear>();
                    if (fear == null)
                    {
                        fear = owner.gameObject.AddComponent<MuffetFirstEncounterFear>();
                        fear.Initialise(owner);
                    }
                    fear.PlayWithFirstSight(local);
                    MuffetPlugin.Log.LogInfo(
                        "[MuffetSight] Local player FIRST spotted: laugh 2 and vanilla fear together.");
                }
            }
        }

        /// <summary>
        /// The joint arrays are indexed like ArmNames. The *AtBind arrays hold the local rotations
        /// captured at bind time, which BasePose falls back to when the animator offers no sampled
        /// pose.
        /// </summary>
        private readonly Transform[] shoulders = new Transform[6];
        private readonly Transform[] elbows = new Transform[6];
        private readonly Transform[] wrists = new Transform[6];
        private readonly Quaternion[] shouldersAtBind = new Quaternion[6];
        private readonly Quaternion[] elbowsAtBind = new Quaternion[6];
        private readonly Quaternion[] wristsAtBind = new Quaternion[6];
        /// <summary>
        /// -1 lies below any Time.time, so both windows start out closed.
        /// </summary>
        private float reactionUntil = -1f;
        private float suppressGazeUntil = -1f;
        /// <summary>
        /// The order fixes the indices used in LateUpdate: even is left, odd is right, and i/2
        /// gives upper, middle and lower.
        /// </summary>
        private static readonly string[] ArmNames = new string[]
        {
            "L_Upper", "R_Upper", "L_Middle", "R_Middle", "L_Lower", "R_Lower"
        };

        /// <summary>
        /// Searches every child transform, inactive ones included, under originalVisual if it is
        /// set and under the owner otherwise. Names must match exactly, and if a name occurs twice
        /// the later one in traversal order wins. The arrays are never cleared, so joints found by
        /// an earlier attempt carry over to retries. ready needs all six shoulder/elbow pairs and
        /// the head; wrists are optional.
        /// </summary>
        private void BindRig()
        {
            if (owner == null)
            {
                return;
            }
            animator = owner.GetComponentInChildren<MuffetGltfAnimator>(true);
            face = owner.GetComponentInChildren<MuffetSourceSkin>(true);
            var transforms = (owner.originalVisual != null ? owner.originalVisual.transform
                        : owner.transform).GetComponentsInChildren<Transform>(true);
            foreach (Transform t in transforms)
            {
                if (t.name == "Head")
                {
                    head = t;
                }
                for (int p = 0; p < 6; p++)
                {
                    if (t.name == ArmNames[p] + "_Shoulder")
                    {
                        shoulders[p] = t;
                    }
                    else if (t.name == ArmNames[p] + "_Elbow")
                    {
                        elbows[p] = t;
                    }
                    else if (t.name == ArmNames[p] + "_Wrist")
                    {
                        wrists[p] = t;
                    }
                }
            }
            int found = 0;
            for (int i = 0; i < 6; i++)
            {
                if (shoulders[i] == null || elbows[i] == null) continue;
                shouldersAtBind[i] = shoulders[i].localRotation;
                elbowsAtBind[i] = elbows[i].localRotation;
                if (wrists[i] != null) wristsAtBind[i] = wrists[i].localRotation;
                found++;
            }
            ready = found == 6 && head != null;
            if (head != null)
            {
                headAtBind = head.localRotation;
            }
            if (ready)
            {
                MuffetPlugin.Log.LogInfo("[MuffetIdle] Rig ready: shoulders/elbows=" + found
                        + "/6, GLB clip loaded=" + (animator != null
                            && animator.HasClip("Idle_6Arms_Breathing"))
                        + ", root stationary, legs untouched");
            }
        }

        /// <summary>
        /// Passes when the 3D distance is at most 8 m and more than about 0.32 m (the square root
        /// of 0.1), and the horizontal direction lies within 60 degrees of facing. The dot product
        /// is compared with cos 60 = 0.5, so a player 45 degrees off forward (dot 0.707) passes.
        /// </summary>
        private bool InFrontAndNear(PlayerControllerB p)
        {
            if (owner == null || p == null || p.isPlayerDead)
            {
                return false;
            }
            Vector3 toPlayer = p.transform.position - owner.transform.position;
            if (toPlayer.sqrMagnitude > DetectionRange * DetectionRange
                || toPlayer.sqrMagnitude < 0.1f)
            {
                return false;
            }
            toPlayer.y = 0f;
            Vector3 forward = owner.transform.forward;
            forward.y = 0f;
            // Rejects a player straight above or below, or an owner whose forward points
            // vertically, because normalizing a near-zero vector would give a meaningless
            // direction.
            if (toPlayer.sqrMagnitude < 0.01f || forward.sqrMagnitude < 0.01f)
            {
                return false;
            }
            return Vector3.Dot(forward.normalized, toPlayer.normalized)
                >= Mathf.Cos(HalfFieldOfView * Mathf.Deg2Rad);
        }

        // Walls block her gaze: a straight ray from her head to the
        // player's eyes must not cross any solid level geometry.
        private bool ClearLineOfSight(PlayerControllerB player)
        {
            if (head == null || player == null)
            {
                return false;
            }
            Vector3 from = head.position;
            // The target is the player's camera, or 1.5 m above the player's feet when the player
            // has no camera.
            Vector3 to = player.gameplayCamera != null
                        ? player.gameplayCamera.transform.position
                        : player.transform.position + Vector3.up * 1.5f;
            Vector3 delta = to - from;
            float dist = delta.magnitude;
            // Points under 8 cm apart count as visible without casting a ray.
            if (dist < 0.08f)
            {
                return true;
            }
            // RaycastAll returns every hit along the segment, not just the nearest one. That lets
            // hits on her own body, the target, other players, enemies or items be skipped while
            // any other collider blocks the view, whatever order the hits come in. Trigger
            // colliders are ignored.
            var hits = Physics.RaycastAll(from, delta / dist, dist,
                -5, QueryTriggerInteraction.Ignore);
            foreach (RaycastHit h in hits)
            {
                Collider col = h.collider;
                if (col == null)
                {
                    continue;
                }
                Transform t = col.transform;
                if (t.IsChildOf(owner.transform) || t.IsChildOf(player.transform)
                        || col.GetComponentInParent<PlayerControllerB>() != null
                        || col.GetComponentInParent<EnemyAI>() != null
                        || col.GetComponentInParent<GrabbableObject>() != null)
                {
                    continue;
                }
                return false;
            }
            return true;
        }

        /// <summary>
        /// target is reset first, so it stays null when no player qualifies. Among the qualifying
        /// players the nearest wins, and a tie keeps the earlier entry in allPlayerScripts. A null
        /// entry fails InFrontAndNear and is skipped.
        /// </summary>
        private void FindVisiblePlayer()
        {
            target = null;
            var start = StartOfRound.Instance;
            if (start == null || start.allPlayerScripts == null)
            {
                return;
            }
            float best = DetectionRange * DetectionRange;
            foreach (var p in start.allPlayerScripts)
            {
                if (!InFrontAndNear(p) || !ClearLineOfSight(p)) continue;
                float d = (p.transform.position - owner.transform.position).sqrMagnitude;
                if (d < best)
                {
                    best = d;
                    target = p;
                }
            }
        }

        // Animator sampled local pose, falling back to bind pose. Every joint
        // is driven from the SAME base every frame: multiplying onto whatever
        // was written last frame let curl/sway compose into wild spins.
        private Quaternion BasePose(Transform joint, Quaternion fallback)
        {
            Quaternion sampled;
            if (animator != null && animator.TryGetSampledLocalRotation(joint, out sampled))
            {
                return sampled;
            }
            return fallback;
        }
        /// <summary>
        /// Clients ease a local yaw toward the server's synced yaw at 140 deg/s. That yaw is seeded
        /// once from the current heading, so the body does not snap the first time. The server
        /// picks a target and waits out a notice delay before it starts turning. It then
        /// accelerates, stops within 8 degrees, and publishes the yaw on every step.
        /// </summary>
        private void UpdateBodyTurn()
        {
            if (owner == null || !owner.FollowsSyncedBodyYaw)
            {
                return;
            }
            if (!owner.IsServer)
            {
                float syncedYaw = owner.SyncedBodyYaw;
                if (!MuffetEnemyAI.HasBodyYaw(syncedYaw))
                {
                    return;
                }
                if (!clientYawInitialised)
                {
                    clientYaw = owner.transform.eulerAngles.y;
                    clientYawInitialised = true;
                }
                clientYaw = Mathf.MoveTowardsAngle(clientYaw, syncedYaw,
                        ClientFollowSpeed * Time.deltaTime);
                owner.ApplyBodyYaw(clientYaw);
                return;
            }
            bool angry = owner.InAngryPhase;
            // Turning needs a bound rig and the owner's permission. An angry owner then always
            // turns; otherwise turning also needs no gaze suppression and no non-idle GLB gesture.
            // While blocked, the turn state and speed reset, so the next turn starts from rest.
            bool canTurn = ready && owner.CanTurnBody && (angry
                        || (Time.time >= suppressGazeUntil
                            && (animator == null
                                || !animator.HasClip("Idle_6Arms_Breathing")
                                || animator.IsPlayingIdle)));
            if (!canTurn)
            {
                bodyTurning = false;
                bodySpeed = 0f;
                return;
            }
            // Scans run every 0.2 s. A different candidate restarts the 0.55 s notice delay, and a
            // scan with no candidate starts a loss timer. The target is dropped only after more
            // than 1.2 s without a candidate, and any sighting before then cancels the timer.
            if (Time.time >= bodyScanAt)
            {
                bodyScanAt = Time.time + 0.2f;
                var candidate = FindBodyTurnTarget();
                if (candidate != null)
                {
                    bodyLostSince = -1f;
                    if (candidate != bodyTarget)
                    {
                        bodyTarget = candidate;
                        bodyNoticeAt = Time.time + BodyNoticeDelay;
                    }
                }
                else if (bodyTarget != null)
                {
                    if (bodyLostSince < 0f) bodyLostSince = Time.time;
                    else if (Time.time - bodyLostSince > BodyForgetSeconds)
                    {
                        bodyTarget = null;
                        bodyTurning = false;
                    }
                }
            }
            // With no target, during the notice delay or with a dead target, the speed decays at
            // 160 deg/s² and no yaw is applied.
            if (bodyTarget == null || Time.time < bodyNoticeAt || bodyTarget.isPlayerDead)
            {
                bodySpeed = Mathf.MoveTowards(bodySpeed, 0f,
                        BodyAcceleration * Time.deltaTime);
                return;
            }
            Vector3 toTarget = bodyTarget.transform.position - owner.transform.position;
            toTarget.y = 0f;
            Vector3 forward = owner.transform.forward;
            forward.y = 0f;
            if (toTarget.sqrMagnitude < 0.01f || forward.sqrMagnitude < 0.01f)
            {
                return;
            }
            float remaining = Vector3.SignedAngle(forward, toTarget, Vector3.up);
            if (!bodyTurning)
            {
                // The thresholds form a hysteresis: a turn starts only past 40 degrees but
                // continues down to 8. forceFace, set by ServerFocusOn, lowers the start threshold
                // to 8 degrees so even small offsets are turned.
                if (Mathf.Abs(remaining) > (forceFace ? BodySettleAngle : BodyStartAngle))
                {
                    bodyTurning = true;
                    MuffetPlugin.Log.LogInfo("[MuffetTurn71] Turning toward player "
                            + bodyTarget.playerUsername + " (" + remaining.ToString("0") + " deg)");
                }
            }
            if (!bodyTurning)
            {
                return;
            }
            // On settling, the final heading is published once more so that clients converge on
            // the rest yaw.
            if (Mathf.Abs(remaining) <= BodySettleAngle)
            {
                bodyTurning = false;
                forceFace = false;
                bodySpeed = 0f;
                owner.ServerPublishBodyYaw(owner.transform.eulerAngles.y);
                return;
            }
            // The target speed is 1.6 times the remaining angle, clamped to 18-95 deg/s, or to
            // 27-142.5 when angry. A calm 30 degree gap gives 48 deg/s, and a 10 degree gap gives
            // 16, which is raised to 18.
            float gazeScale = angry ? 1.5f : 1f;
            float desired = Mathf.Clamp(
                    Mathf.Abs(remaining) * 1.6f * gazeScale, BodyMinSpeed,
                    BodyMaxSpeed * gazeScale);
            // Speed rises at 160 deg/s², but the next line caps it at desired at once, so slowing
            // down near the target is immediate rather than gradual.
            bodySpeed = Mathf.MoveTowards(bodySpeed, desired, BodyAcceleration * Time.deltaTime);
            if (bodySpeed > desired) bodySpeed = desired;
            // The step never overshoots the remaining angle; at 48 deg/s and a frame time of 0.02
            // s it is 0.96 degrees.
            float step = Mathf.Sign(remaining)
                    * Mathf.Min(Mathf.Abs(remaining), bodySpeed * Time.deltaTime);
            float yawToApply = owner.transform.eulerAngles.y + step;
            owner.ApplyBodyYaw(yawToApply);
            owner.ServerPublishBodyYaw(yawToApply);
        }

        private const float DetectionRange = 8f;
        private const float HalfFieldOfView = 60f; // degrees either side of front
        private const float MaxYaw = 50f;
        private const float HeadTurnSpeed = 40f;
        private MuffetEnemyAI owner;
        private MuffetGltfAnimator animator;
        private Transform head;
        private MuffetSourceSkin face;
        private bool localFirstSightPlayed;
        private Quaternion headAtBind;
        private PlayerControllerB target;
        private bool ready;
        private float scanAt;
        private float yaw;
        private float bindRetryAt;
        private bool reported;
        private float reactionStart;
        private bool likedReaction;
        /// <summary>
        /// Body turning uses its own 6.5 m range with no facing cone, so it can react to players
        /// behind her, unlike the 8 m front-only gaze.
        /// </summary>
        private const float BodyNoticeRange = 6.5f;
        private const float BodyStartAngle = 40f;
        private const float BodySettleAngle = 8f;
        private const float BodyNoticeDelay = 0.55f;
        private const float BodyMaxSpeed = 95f;
        private const float BodyMinSpeed = 18f;
        private const float BodyAcceleration = 160f;
        private const float BodyForgetSeconds = 1.2f;
        private const float ClientFollowSpeed = 140f;
        private PlayerControllerB bodyTarget;
        private float bodyNoticeAt;
        private float bodyScanAt;
        private float bodySpeed;
        private bool bodyTurning;
        private float clientYaw;
        private bool clientYawInitialised;
        private float bodyLostSince = -1f;
        private bool forceFace;
        public void SuspendGazeForFifthClip(float seconds)
        {
            // Max keeps the longer of two overlapping suppressions. The reaction is cancelled and
            // yaw is zeroed, so the gaze restarts from centre once the window ends.
            suppressGazeUntil = Mathf.Max(suppressGazeUntil, Time.time + seconds);
            yaw = 0f;
            reactionUntil = -1f;
            if (face == null)
            {
                // If binding has not found the face yet, this searches this component's own
                // children for it.
                face = GetComponentInChildren<MuffetSourceSkin>(true);
            }
            if (face != null && face.FaceMorphCount >= 7)
            {
                face.SetFaceMorph(5, 0f);
                face.SetFaceMorph(6, 0f);
            }
            MuffetPlugin.Log.LogInfo("[MuffetAnim45] Gaze frozen, look-left/right morphs cleared for clip #5");
        }
        public void PlayTradeGesture(bool liked)
        {
            // Calling again restarts the 1.75 s wobble. It gets past the GazeAllowed gate but
            // still stops for the suppression window, an unbound rig or a non-idle gesture.
            likedReaction = liked;
            reactionStart = Time.time;
            reactionUntil = Time.time + 1.75f;
        }
        public void Initialise(MuffetEnemyAI ai)
        {
            // Until this runs, owner is null and LateUpdate, body turning and the sight tests all
            // return early.
            owner = ai;
            BindRig();
        }

        internal void ServerFocusOn(PlayerControllerB player)
        {
            if (player == null)
            {
                return;
            }
            // The target is set directly with a short 0.15 s notice delay, and the next scan is
            // pushed 1.5 s out so a scan cannot replace the target straight away. forceFace makes
            // even an 8 degree offset start a turn. The turn still needs UpdateBodyTurn's canTurn
            // conditions.
            bodyTarget = player;
            bodyNoticeAt = Time.time + 0.15f;
            bodyLostSince = -1f;
            bodyScanAt = Time.time + 1.5f;
            forceFace = true;
            MuffetPlugin.Log.LogInfo("[MuffetTurn73] Glaring at attacker "
                    + player.playerUsername);
        }

        /// <summary>
        /// Picks the nearest living, controlled player within 6.5 m and at most 3 m above or below.
        /// The player must be further than about 0.32 m and in line of sight. No facing test is
        /// applied, and null is returned when nobody qualifies.
        /// </summary>
        private PlayerControllerB FindBodyTurnTarget()
        {
            var start = StartOfRound.Instance;
            if (start == null || start.allPlayerScripts == null)
            {
                return null;
            }
            PlayerControllerB best = null;
            float bestDistance = BodyNoticeRange * BodyNoticeRange;
            foreach (var player in start.allPlayerScripts)
            {
                if (player == null || player.isPlayerDead || !player.isPlayerControlled)
                {
                    continue;
                }
                Vector3 delta = player.transform.position - owner.transform.position;
                if (Mathf.Abs(delta.y) > 3f)
                {
                    continue;
                }
                float distance = delta.sqrMagnitude;
                if (distance > bestDistance || distance < 0.1f
                        || !ClearLineOfSight(player))
                {
                    continue;
                }
                bestDistance = distance;
                best = player;
            }
            return best;
        }
    }
}
