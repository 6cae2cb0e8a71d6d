/*
 * Runs a stationary spider NPC that trades with players and turns hostile when struck with a
 * shovel, keeping its state in sync over Netcode. A replicated integer rage phase drives the state
 * machine: 0 is neutral trading, 1 is angry after a first shovel hit, 4 is a timed deformation
 * after the second hit, 2 is a NavMesh chase, and 3 is dead. Only the server advances the phase,
 * and OnRagePhaseChanged applies the matching visuals wherever the value changes. An offer starts
 * from local input and goes to a server RPC, which checks the player, distance and held item and
 * then consumes the item; a donut, or two valuable items, leads to a tea pour, a reward spawn, and
 * a despawn once the reward is picked up. Spawn builds a web that is detached into world space on
 * transformation, and it also places a linked donut on the NavMesh after removing overlapping
 * duplicate actors.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using BepInEx;
using HarmonyLib;
using GameNetcodeStuff;
using LethalLib.Modules;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AI;

namespace MuffetMod;

public sealed class MuffetEnemyAI : EnemyAI
{
    /// <summary>
    /// Sentinel for an unpublished yaw; it sits far below any real angle, and HasBodyYaw treats any
    /// value above -999 as a published yaw.
    /// </summary>
    private const float NoBodyYaw = -1000f;
    /// <summary>
    /// Rage state shared by all peers: 0 neutral, 1 angry, 4 transforming, 2 chasing, 3 dead. Only
    /// server code writes it, and each write triggers OnRagePhaseChanged.
    /// </summary>
    private readonly NetworkVariable<int> ragePhase = new(0);
    /// <summary>
    /// World position captured on the server at spawn. EnsureWeb places a detached web here in
    /// phases 2 and 4, and falls back to the current position while the value is still zero.
    /// </summary>
    private readonly NetworkVariable<Vector3> silkOrigin = new(Vector3.zero);
    /// <summary>
    /// Published body yaw in degrees, within [0, 360). It starts at NoBodyYaw so readers can tell
    /// when nothing has been published yet.
    /// </summary>
    private readonly NetworkVariable<float> bodyYaw = new(NoBodyYaw);
    public InteractTrigger tradeTrigger;
    public BoxCollider rageHitbox;
    public GameObject originalVisual;
    public GameObject transformedVisual;
    public MuffetGltfAnimator transformedAnimator;
    /// <summary>
    /// World rotation of the web, captured when it is parented to this actor, so ApplyBodyYaw can
    /// put the silk back after the body turns.
    /// </summary>
    Quaternion webWorldRotation;
    bool webRotationSaved;
    /// <summary>
    /// Shovel hits taken before transformation: one hit moves to phase 1 and two hits start phase
    /// 4. ForgiveFirstHit resets it to zero.
    /// </summary>
    int neutralShovelHits;
    Coroutine pursuitRoutine;
    /// <summary>
    /// Time.time before which the chase loop makes no new contact attack; each attack pushes it
    /// forward by SpiderHitCooldownSeconds.
    /// </summary>
    float nextSpiderAttack;
    /// <summary>
    /// Counter raised by each attack animation and by StopSpiderChase, so a delayed
    /// ReturnToSpiderChaseAnimation can tell that it is stale.
    /// </summary>
    int spiderAttackVisualSequence;
    /// <summary>
    /// FindSpiderContactPlayer treats a player as touching when they are inside a vertical cylinder
    /// of this radius and half-height around the actor.
    /// </summary>
    const float SpiderContactHorizontalRange = 1.55f;
    const float SpiderContactVerticalRange = 1.65f;
    const float SpiderHitCooldownSeconds = 1f;
    /// <summary>
    /// Hits the transformed spider can take. Each server-accepted shovel hit in phase 2 removes
    /// one, so the fifth hit kills it, and lower values speed up the chase.
    /// </summary>
    int spiderHealth = 5;
    /// <summary>
    /// Client id of the most recent accepted shovel hitter, since every accepted hit overwrites it.
    /// ulong.MaxValue means nobody. ChooseSpiderVictim prefers this player.
    /// </summary>
    ulong firstAttacker = ulong.MaxValue;
    /// <summary>
    /// Server-side Time.time of each client's last counted shovel hit, used to drop repeat reports
    /// of one swing.
    /// </summary>
    readonly Dictionary<ulong, float> lastHitPerPlayer = new();
    /// <summary>
    /// Server coroutine that moves phase 4 on to phase 2. It is kept so a new transformation or a
    /// despawn can stop it.
    /// </summary>
    Coroutine horrorTransformServer;
    /// <summary>
    /// Per-peer coroutine that deforms the original mesh during phase 4.
    /// </summary>
    Coroutine horrorTransformVisual;
    /// <summary>
    /// Set while the original visual's base pose is stored. It stops a second save from capturing
    /// an already deformed pose.
    /// </summary>
    bool originalVisualPoseSaved;
    Vector3 originalVisualBasePosition;
    Vector3 originalVisualBaseScale;
    Quaternion originalVisualBaseRotation;
    const float HorrorTransformationSeconds = 2.8f;
    MuffetWeb web;
    MuffetProgressLabel progressLabel;
    /// <summary>
    /// True once payment is complete. The server sets it in FinishPayment and clients set it in
    /// FadeWebClientRpc; a shovel hit on the server clears it.
    /// </summary>
    bool settled;
    /// <summary>
    /// Server flag that blocks new offers while an accepted trade is being processed.
    /// </summary>
    bool busy;
    /// <summary>
    /// Count of accepted items worth at least 50. The server increments it, and ProgressClientRpc
    /// mirrors it to clients; two of them complete payment.
    /// </summary>
    int valuableDonations;
    /// <summary>
    /// Guards the linked donut spawn so it is queued at most once per instance.
    /// </summary>
    bool donutQueued;
    /// <summary>
    /// Tea reward spawned for the paying player. CompleteTeaCeremony waits until this exact object
    /// shows up in their inventory.
    /// </summary>
    MuffetTea pendingTeaReward;
    /// <summary>
    /// Server flag set when the web fade begins. HitEnemy and ProcessShovelHit then ignore hits,
    /// because the actor is about to despawn.
    /// </summary>
    bool startedFade;
    /// <summary>
    /// Static, so one icon lookup or creation serves every instance.
    /// </summary>
    static Sprite cachedHandIcon;
    static Sprite transparentHoverIcon;
    const string AngryFirstHitLine = "지금 뭐하는거야?";
    /// <summary>
    /// Frame number of the last local offer. The trigger listener and the E fallback both call
    /// TryOfferFromLocalInput, and only one offer per frame gets through.
    /// </summary>
    int lastLocalOfferFrame = -1;

    /// <summary>
    /// True only while spawned and in phase 2.
    /// </summary>
    public bool IsSpiderChasing => IsSpawned && ragePhase.Value == 2;
    internal bool HasTransformed => ragePhase.Value is 2 or 3;
    internal bool IsHostileOrDead => ragePhase.Value != 0;
    /// <summary>
    /// Also true in phases 2, 3 and 4, because any phase above 1 counts.
    /// </summary>
    internal bool IsTradingOrSettled => settled || busy || ragePhase.Value > 1;

    public override void OnNetworkSpawn()
    {
        base.OnNetworkSpawn();
        ragePhase.OnValueChanged += OnRagePhaseChanged;
        // Only the server writes the origin. Clients read the replicated value later, when a
        // detached web is built.
        if (IsServer) silkOrigin.Value = transform.position;
        // Spawn facing is decided once, on the server, and only for a neutral actor; clients
        // receive it through bodyYaw.
        if (IsServer && ragePhase.Value == 0) FaceOpenSpaceOnSpawn();
        if (ragePhase.Value > 0) ApplyRageVisuals(ragePhase.Value);
        MuffetSound.BeginNewEncounter();
        // Web creation is deferred by a frame and also attempted in Start; EnsureWeb returns early
        // once a web exists, so only one is built.
        StartCoroutine(EnsureWebAfterNetworkSpawn());
        EnsureFirstEncounterFear();
        // Server only, because the donut is a networked item. The flag stops a repeated spawn
        // callback from queuing a second donut.
        if (IsServer && !donutQueued)
        {
            donutQueued = true;
            StartCoroutine(SpawnBundledDonutIfUnique());
        }
    }

    /// <summary>
    /// Stops every coroutine that touches the body, agent or visuals, puts the original mesh back
    /// to its saved pose, and destroys the web. The web is destroyed explicitly because it may have
    /// been detached from this object in phases 2 to 4.
    /// </summary>
    public override void OnNetworkDespawn()
    {
        ragePhase.OnValueChanged -= OnRagePhaseChanged;
        if (pursuitRoutine != null) StopCoroutine(pursuitRoutine);
        if (horrorTransformServer != null) StopCoroutine(horrorTransformServer);
        if (horrorTransformVisual != null) StopCoroutine(horrorTransformVisual);
        RestoreOriginalVisualPose();
        if (web != null) Destroy(web.gameObject);
        base.OnNetworkDespawn();
    }

    IEnumerator EnsureWebAfterNetworkSpawn()
    {
        // Wait one frame before building the web.
        yield return null;
        // A dead actor gets no web.
        if (ragePhase.Value == 3) yield break;
        try { EnsureWeb(); } catch (Exception exception) { MuffetPlugin.Log.LogError("[Muffet] OnNetworkSpawn web failure: " + exception); }
    }

    /// <summary>
    /// Looks up a hand icon in three passes: trigger icons with "Hand" but not "Ladder" in the
    /// name, then sprites named HandIcon or HandIconPoint, then any trigger icon at all. If nothing
    /// matches or the search throws, it builds a 1x1 fully transparent sprite. The result is cached
    /// for all instances.
    /// </summary>
    static Sprite FindVanillaHandIcon()
    {
        if (cachedHandIcon != null) return cachedHandIcon;
        try
        {
            foreach (InteractTrigger trigger in Resources.FindObjectsOfTypeAll<InteractTrigger>())
            {
                if (trigger == null || trigger.hoverIcon == null) continue;
                string name = trigger.hoverIcon.name;
                if (name.IndexOf("Hand", StringComparison.OrdinalIgnoreCase) >= 0 &&
                    name.IndexOf("Ladder", StringComparison.OrdinalIgnoreCase) < 0)
                {
                    cachedHandIcon = trigger.hoverIcon;
                    return cachedHandIcon;
                }
            }
            foreach (Sprite sprite in Resources.FindObjectsOfTypeAll<Sprite>())
            {
                if (sprite != null && (sprite.name == "HandIcon" || sprite.name == "HandIconPoint"))
                {
                    cachedHandIcon = sprite;
                    return cachedHandIcon;
                }
            }
            foreach (InteractTrigger trigger in Resources.FindObjectsOfTypeAll<InteractTrigger>())
            {
                if (trigger != null && trigger.hoverIcon != null)
                {
                    cachedHandIcon = trigger.hoverIcon;
                    return cachedHandIcon;
                }
            }
        }
        catch (Exception exception) { MuffetPlugin.Log.LogWarning("[MuffetHover71] Icon search failed: " + exception.Message); }
        Texture2D transparent = new(1, 1, TextureFormat.RGBA32, false);
        transparent.SetPixel(0, 0, new Color(0, 0, 0, 0));
        transparent.Apply();
        cachedHandIcon = Sprite.Create(transparent, new Rect(0, 0, 1, 1), new Vector2(0.5f, 0.5f));
        cachedHandIcon.name = "Muffet_TransparentHoverIcon";
        return cachedHandIcon;
    }

    /// <summary>
    /// Creates a 1x1 fully transparent sprite once and reuses it, so trade triggers show no visible
    /// hover icon.
    /// </summary>
    static Sprite TransparentHoverIcon()
    {
        if (transparentHoverIcon != null) return transparentHoverIcon;
        Texture2D t = new(1, 1, TextureFormat.RGBA32, false);
        t.SetPixel(0, 0, new Color(0, 0, 0, 0));
        t.Apply();
        transparentHoverIcon = Sprite.Create(t, new Rect(0, 0, 1, 1), new Vector2(0.5f, 0.5f));
        transparentHoverIcon.name = "Muffet_TransparentHoverIcon";
        return transparentHoverIcon;
    }

    /// <summary>
    /// Chooses the dialogue mood for a player entering the web. Null means no dialogue, which is
    /// the case in phases 2, 3 and 4. Otherwise it uses angry for phase 1, paid for two valuable
    /// donations, half-paid for one, and normal before spawn or with no donations.
    /// </summary>
    internal MuffetWebDialogue.Mood? EntryDialogueMood()
    {
        if (!IsSpawned) return MuffetWebDialogue.Mood.Normal;
        int phase = ragePhase.Value;
        if (phase >= 2) return null;
        if (phase == 1) return MuffetWebDialogue.Mood.Angry;
        if (valuableDonations >= 2) return MuffetWebDialogue.Mood.Paid;
        if (valuableDonations == 1) return MuffetWebDialogue.Mood.HalfPaid;
        return MuffetWebDialogue.Mood.Normal;
    }

    /// <summary>
    /// Compares squared distances, which is enough to order them, and skips unspawned actors.
    /// Returns null when none are spawned.
    /// </summary>
    internal static MuffetEnemyAI NearestTo(Vector3 position)
    {
        MuffetEnemyAI best = null;
        float bestDistance = float.MaxValue;
        foreach (MuffetEnemyAI muffet in UnityEngine.Object.FindObjectsOfType<MuffetEnemyAI>())
        {
            if (muffet == null || !muffet.IsSpawned) continue;
            float distance = (muffet.transform.position - position).sqrMagnitude;
            if (distance < bestDistance) { best = muffet; bestDistance = distance; }
        }
        return best;
    }

    internal bool InAngryPhase => IsSpawned && ragePhase.Value == 1;
    /// <summary>
    /// Gaze runs only before a trade starts or settles, and only in phases 0 and 1.
    /// </summary>
    internal bool GazeAllowed => !settled && !busy && (ragePhase.Value == 0 || ragePhase.Value == 1);
    internal bool CanTurnBody => IsSpawned && GazeAllowed;

    /// <summary>
    /// In phases 0 and 1 the body follows the server-published yaw; later phases have their own
    /// rotation handling.
    /// </summary>
    internal bool FollowsSyncedBodyYaw => IsSpawned && (ragePhase.Value == 0 || ragePhase.Value == 1);
    internal float SyncedBodyYaw => bodyYaw.Value;

    internal static bool HasBodyYaw(float yaw) => yaw > -999f;

    /// <summary>
    /// Changes only yaw and keeps pitch and roll. When the web is still a child, its saved world
    /// rotation is written back, so turning the body does not turn the silk.
    /// </summary>
    internal void ApplyBodyYaw(float yaw)
    {
        Vector3 euler = transform.eulerAngles;
        transform.rotation = Quaternion.Euler(euler.x, yaw, euler.z);
        if (webRotationSaved && web != null && web.transform.parent == transform) web.transform.rotation = webWorldRotation;
    }

    /// <summary>
    /// Normalizes the yaw with Repeat and writes it only when it differs from the published value
    /// by at least 1.5 degrees, which limits network updates. For example, with 10 published, 11 is
    /// skipped, 370 becomes 10 and is skipped, and 12 is written.
    /// </summary>
    internal void ServerPublishBodyYaw(float yaw)
    {
        if (!IsServer) return;
        yaw = Mathf.Repeat(yaw, 360f);
        if (!HasBodyYaw(bodyYaw.Value) || Mathf.Abs(Mathf.DeltaAngle(bodyYaw.Value, yaw)) >= 1.5f) bodyYaw.Value = yaw;
    }

    /// <summary>
    /// Casts rays in 16 sectors of 22.5 degrees from 1.2 m above the actor, each capped at 15 m,
    /// ignoring the actor's own colliders, players, items and other enemies. It then turns the body
    /// toward open space, unless its current front is already nearly as open.
    /// </summary>
    void FaceOpenSpaceOnSpawn()
    {
        try
        {
            const int sectors = 16;
            float[] distance = new float[sectors];
            Vector3 origin = transform.position + Vector3.up * 1.2f;
            for (int s = 0; s < sectors; s++)
            {
                Vector3 direction = Quaternion.Euler(0f, s * 360f / sectors, 0f) * Vector3.forward;
                distance[s] = 15f;
                // The mask excludes layer 2, which Unity reserves for Ignore Raycast, and triggers
                // are ignored. The shortest remaining hit sets the sector's clear distance.
                foreach (RaycastHit hit in Physics.RaycastAll(origin, direction, 15f, ~(1 << 2), QueryTriggerInteraction.Ignore))
                {
                    Collider collider = hit.collider;
                    if (collider == null || collider.transform.IsChildOf(transform)) continue;
                    if (collider.GetComponentInParent<PlayerControllerB>() != null || collider.GetComponentInParent<GrabbableObject>() != null || collider.GetComponentInParent<EnemyAI>() != null) continue;
                    distance[s] = Mathf.Min(distance[s], hit.distance);
                }
            }
            // Prefer the middle of the largest open corridor, not merely the
            // single farthest ray.
            int best = 0;
            float bestScore = -1f;
            for (int s = 0; s < sectors; s++)
            {
                // Weights the centre ray twice and adds its two neighbours, wrapping at the ends.
                // For example, 15, 15 and 15 score 60, while 15 with two 2 m neighbours scores
                // only 34.
                float score = distance[s] * 2f + distance[(s + 1) % sectors] + distance[(s + sectors - 1) % sectors];
                if (score > bestScore) { bestScore = score; best = s; }
            }
            // Keep the original body orientation when its front is already
            // within 15% of the best corridor score.
            float originalYaw = transform.eulerAngles.y;
            // Rounds the current yaw to its nearest sector. For example, 350 / 22.5 = 15.56 rounds
            // to 16, which wraps to sector 0.
            int originalSector = Mathf.RoundToInt(Mathf.Repeat(originalYaw, 360f) / (360f / sectors)) % sectors;
            float originalScore = distance[originalSector] * 2f + distance[(originalSector + 1) % sectors] + distance[(originalSector + sectors - 1) % sectors];
            // With a best score of 60, an original score of 51 or more keeps the current yaw (the
            // threshold is 60 * 0.85 = 51). Otherwise the body snaps to the centre angle of the
            // best sector.
            float yaw = originalScore >= bestScore * 0.85f ? originalYaw : best * 360f / sectors;
            ApplyBodyYaw(yaw);
            // Applied locally right away and published, so clients that follow bodyYaw match the
            // server.
            ServerPublishBodyYaw(yaw);
            MuffetPlugin.Log.LogInfo("[MuffetTurn71] Spawn facing: front clear " + distance[originalSector].ToString("0.0") + "m -> yaw " + yaw.ToString("0") + " (best open " + distance[best].ToString("0.0") + "m)");
        }
        catch (Exception exception) { MuffetPlugin.Log.LogError("[MuffetTurn71] Spawn facing failed: " + exception); }
    }

    /// <summary>
    /// Reuses an existing component or adds one. It is called from both OnNetworkSpawn and Start,
    /// so Initialise can run more than once on the same component.
    /// </summary>
    void EnsureFirstEncounterFear()
    {
        MuffetFirstEncounterFear fear = GetComponent<MuffetFirstEncounterFear>();
        if (fear == null) fear = gameObject.AddComponent<MuffetFirstEncounterFear>();
        fear.Initialise(this);
    }

    /// <summary>
    /// Builds the web once per actor and never in phase 3. In phases 0 and 1 the web is a child at
    /// the actor's origin; in phases 2 and 4 it is placed in world space at the replicated silk
    /// origin.
    /// </summary>
    void EnsureWeb()
    {
        if (ragePhase.Value == 3 || web != null) return;
        GameObject webObject = new("Muffet_BunkerSpiderWeb_20m");
        // After the transformation, silk remains where the original Muffet
        // stood; it is placed at the replicated silkOrigin, not parented.
        if (ragePhase.Value is 2 or 4)
            webObject.transform.position = silkOrigin.Value == Vector3.zero ? transform.position : silkOrigin.Value;
        else
        {
            // Parented without keeping world space, so the web follows the body's position; its
            // world rotation is recorded for ApplyBodyYaw.
            webObject.transform.SetParent(transform, false);
            webObject.transform.localPosition = Vector3.zero;
            webWorldRotation = webObject.transform.rotation;
            webRotationSaved = true;
        }
        MuffetWeb newWeb = webObject.AddComponent<MuffetWeb>();
        // Web radius comes from the plugin config entry.
        newWeb.Initialise(MuffetPlugin.WebRadius.Value);
        web = newWeb;
    }

    /// <summary>
    /// After 0.25 s, checks for other spawned actors within 2 m. The one with the higher
    /// NetworkObjectId despawns before it spawns any donut, so only the oldest actor of an
    /// overlapping group gets a linked donut.
    /// </summary>
    IEnumerator SpawnBundledDonutIfUnique()
    {
        yield return new WaitForSeconds(0.25f);
        if (!IsServer || !IsSpawned || NetworkObject == null) yield break;
        foreach (MuffetEnemyAI existing in FindObjectsOfType<MuffetEnemyAI>())
        {
            if (existing == null || existing == this || existing.NetworkObject == null || NetworkObject == null || !existing.NetworkObject.IsSpawned) continue;
            if (Vector3.Distance(transform.position, existing.transform.position) > 2f) continue;
            // Duplicate detection must happen before the Spider Donut is
            // spawned: remove the newer duplicate first.
            if (NetworkObject.NetworkObjectId > existing.NetworkObject.NetworkObjectId)
            {
                MuffetPlugin.Log.LogWarning("[MuffetModel36] Overlapping Muffet duplicate detected: " + NetworkObject.NetworkObjectId + " versus " + existing.NetworkObject.NetworkObjectId + "; despawning newer actor BEFORE linked donut spawn.");
                NetworkObject.Despawn();
                yield break;
            }
        }
        yield return SpawnBundledDonutForThisMuffet();
    }

    /// <summary>
    /// After a further 0.6 s, picks a spot for a networked donut pickup and spawns it. The first
    /// choice is a random indoor AI node; if there is none, it tries random NavMesh points nearby,
    /// and it gives up with a warning if both fail.
    /// </summary>
    IEnumerator SpawnBundledDonutForThisMuffet()
    {
        yield return new WaitForSeconds(0.6f);
        if (!IsServer || !IsSpawned) yield break;
        if (MuffetPlugin.DonutItem == null || MuffetPlugin.DonutItem.spawnPrefab == null)
        {
            MuffetPlugin.Log.LogError("[Muffet] Bundled Spider Donut prefab missing; cannot spawn linked donut.");
            yield break;
        }
        Vector3 center = transform.position;
        Vector3 position = center + transform.forward * 5f;
        bool found = false;
        try
        {
            // Prefer a real indoor AI node 4.5-110 meters from this Muffet,
            // sampled onto the NavMesh.
            RoundManager roundManager = RoundManager.Instance;
            // Reads RoundManager's insideAINodes field through reflection and accepts array
            // elements that are GameObjects, Transforms or other Components.
            FieldInfo nodesField = roundManager == null ? null : AccessTools.Field(roundManager.GetType(), "insideAINodes");
            Array nodes = nodesField == null ? null : nodesField.GetValue(roundManager) as Array;
            if (nodes != null && nodes.Length > 0)
            {
                List<Vector3> candidates = new();
                foreach (object nodeValue in nodes)
                {
                    Vector3 nodePosition;
                    if (nodeValue is GameObject nodeObject) nodePosition = nodeObject.transform.position;
                    else if (nodeValue is Transform nodeTransform) nodePosition = nodeTransform.position;
                    else if (nodeValue is Component nodeComponent) nodePosition = nodeComponent.transform.position;
                    else continue;
                    float distance = Vector3.Distance(nodePosition, center);
                    // Only nodes between 4.5 m and 110 m from the actor qualify, and each is
                    // snapped to the NavMesh within 2.5 m.
                    if (distance < 4.5f || distance > 110f) continue;
                    if (NavMesh.SamplePosition(nodePosition, out NavMeshHit navMeshHit, 2.5f, NavMesh.AllAreas)) candidates.Add(navMeshHit.position);
                }
                if (candidates.Count > 0)
                {
                    // Picks uniformly among all qualifying snapped positions.
                    position = candidates[UnityEngine.Random.Range(0, candidates.Count)];
                    found = true;
                }
            }
        }
        catch (Exception exception) { MuffetPlugin.Log.LogWarning("[Muffet] Indoor spawn node lookup failed: " + exception.Message); }
        if (!found)
        {
            // Otherwise choose a nearby NavMesh point at least 3.5m away.
            for (int attempt = 0; attempt < 24; attempt++)
            {
                // Fallback: up to 24 tries at a random direction and a radius of 4 to 10 m. Each
                // try is snapped to the NavMesh within 3 m and kept only if the snapped point is
                // still at least 3.5 m from the actor.
                Vector2 circle = UnityEngine.Random.insideUnitCircle.normalized * UnityEngine.Random.Range(4f, 10f);
                if (NavMesh.SamplePosition(center + new Vector3(circle.x, 0f, circle.y), out NavMeshHit navMeshHit, 3f, NavMesh.AllAreas) && Vector3.Distance(navMeshHit.position, center) >= 3.5f)
                {
                    position = navMeshHit.position;
                    found = true;
                    break;
                }
            }
        }
        if (!found)
        {
            MuffetPlugin.Log.LogWarning("[Muffet] No valid indoor NavMesh for linked Spider Donut; one was not spawned.");
            yield break;
        }
        GameObject instance = null;
        try
        {
            // Spawned 0.25 m above the chosen NavMesh point.
            instance = Instantiate(MuffetPlugin.DonutItem.spawnPrefab, position + Vector3.up * 0.25f, Quaternion.identity);
            MuffetScrapVisibility.NormalizeInstance(instance, "donut-instance");
            instance.SetActive(true);
            GrabbableObject grabbable = instance.GetComponent<GrabbableObject>();
            NetworkObject networkObject = instance.GetComponent<NetworkObject>();
            // Throwing here sends control to the catch, which destroys the half-built instance so
            // no unspawned copy is left behind.
            if (grabbable == null || networkObject == null) throw new InvalidOperationException("Spider Donut instance lacks PhysicsProp or NetworkObject.");
            // Item properties, grabbability, the indoor flag and a scrap value of 50 are all set
            // before Spawn, so they are in place when the object is replicated.
            grabbable.itemProperties = MuffetPlugin.DonutItem;
            grabbable.grabbable = true;
            grabbable.isInFactory = true;
            grabbable.SetScrapValue(50);
            networkObject.Spawn(true);
            MuffetPlugin.Log.LogInfo("[MuffetDonut] Spawned pickup at " + position + "; network=" + networkObject.IsSpawned + "; grabbable=" + grabbable.grabbable + "; isInFactory=" + grabbable.isInFactory + "; propsLayer=" + instance.layer + "; collider=" + (instance.GetComponent<Collider>() != null) + "; item=" + (grabbable.itemProperties != null ? grabbable.itemProperties.itemName : "NULL") + "; netId=" + networkObject.NetworkObjectId);
        }
        catch (Exception exception)
        {
            if (instance != null) Destroy(instance);
            MuffetPlugin.Log.LogError("[Muffet] Linked Spider Donut spawn failed: " + exception);
        }
    }

    /// <summary>
    /// Runs three setup stages in separate try blocks: agent and web, trade input, and rig and
    /// gaze. A failure in one stage is logged and does not skip the others.
    /// </summary>
    public override void Start()
    {
        base.Start();
        try
        {
            // Stationary actor: keep it bound to NavMesh and disable locomotion.
            if (agent != null && agent.enabled && ragePhase.Value != 2)
            {
                agent.isStopped = true;
                agent.speed = 0f;
                agent.angularSpeed = 0f;
                agent.updateRotation = false;
            }
            EnsureWeb();
            EnsureFirstEncounterFear();
        }
        catch (Exception exception) { MuffetPlugin.Log.LogError("[Muffet] Could not initialise floor/air web: " + exception); }
        try
        {
            // Uses the assigned trigger or, failing that, the first InteractTrigger among the
            // children.
            tradeTrigger = tradeTrigger != null ? tradeTrigger : GetComponentInChildren<InteractTrigger>();
            if (tradeTrigger != null)
            {
                if (tradeTrigger.onInteract == null) tradeTrigger.onInteract = new InteractEvent();
                tradeTrigger.interactable = true;
                tradeTrigger.hoverTip = MuffetText.T("머펫에게 아이템 주기");
                // Never borrow the scene's ladder icon; use a transparent hover icon.
                Sprite hand = TransparentHoverIcon();
                if (hand != null) { tradeTrigger.hoverIcon = hand; tradeTrigger.disabledHoverIcon = hand; }
                MuffetPlugin.Log.LogInfo("[MuffetHover71] Trade hover icon = " + (hand != null ? hand.name : "transparent fallback"));
                // Interaction through the trigger leads to TryOfferFromLocalInput.
                tradeTrigger.onInteract.AddListener(LocalInteract);
            }
            // Adds a second input path that calls the same offer method. The frame guard in
            // TryOfferFromLocalInput keeps the two paths from sending duplicate offers.
            MuffetTradeInput input = GetComponent<MuffetTradeInput>();
            if (input == null) input = gameObject.AddComponent<MuffetTradeInput>();
            input.Initialise(this);
            MuffetPlugin.Log.LogInfo("[MuffetTrade39] E fallback installed, trigger=" + (tradeTrigger != null));
            if (progressLabel == null)
            {
                progressLabel = gameObject.GetComponent<MuffetProgressLabel>();
                if (progressLabel == null) progressLabel = gameObject.AddComponent<MuffetProgressLabel>();
            }
            // Resets the label to zero donations on this peer; ProgressClientRpc updates it later.
            progressLabel.SetProgress(0);
        }
        catch (Exception exception) { MuffetPlugin.Log.LogError("[Muffet] Trade trigger setup failed: " + exception); }
        try
        {
            MuffetGltfAnimator renderer = GetComponentInChildren<MuffetGltfAnimator>(true);
            if (renderer != null)
            {
                // The looping idle clip is started only for a neutral actor; other phases get
                // their clips from ApplyRageVisuals.
                if (ragePhase.Value == 0) renderer.Play("Idle_6Arms_Breathing", true);
                MuffetPlugin.Log.LogInfo("[Muffet] GLB Idle_6Arms_Breathing started on spawned actor");
                int bodyCount = GetComponentsInChildren<MuffetSourceSkin>(true).Length;
                int rigCount = GetComponentsInChildren<MuffetGltfAnimator>(true).Length;
                MuffetPlugin.Log.LogInfo("[MuffetModel36] Actor NetId=" + (NetworkObject == null ? "unknown" : NetworkObject.NetworkObjectId.ToString()) + " rigCount=" + rigCount + " fullBodySkinCount=" + bodyCount + " userAsset=MUFFET_07.glb (one body, six original arms, two legs)");
            }
            else MuffetPlugin.Log.LogError("[Muffet] Missing GLB rig animator on spawned actor");
            MuffetIdleGaze idle = gameObject.GetComponent<MuffetIdleGaze>();
            if (idle == null) idle = gameObject.AddComponent<MuffetIdleGaze>();
            idle.Initialise(this);
            // A late joiner that arrives during transformation, chase or death gets no idle gaze.
            if (ragePhase.Value is 2 or 3 or 4) idle.enabled = false;
        }
        catch (Exception exception) { MuffetPlugin.Log.LogError("[Muffet] Idle rig setup failed: " + exception); }
        MuffetPlugin.Log.LogInfo("[Muffet] STATIONARY actor ready: trade=" + (tradeTrigger != null) + " floorWeb=" + (web != null) + " (Muffet 0.15.0)");
    }

    /// <summary>
    /// Outside phase 2, the agent's speed is zeroed and it is stopped on every AI tick, and the
    /// base AI logic is skipped.
    /// </summary>
    public override void DoAIInterval()
    {
        // The base EnemyAI locomotion would make Muffet drift and turn toward
        // players. Disable it entirely unless the spider pursuit is active.
        if (ragePhase.Value != 2)
        {
            if (agent != null && agent.enabled) { agent.speed = 0f; agent.isStopped = true; }
            return;
        }

        // Both base movement flags are cleared so the base update does not steer the agent;
        // SpiderChaseServer sets destinations itself.
        moveTowardsDestination = false;
        movingTowardsTargetPlayer = false;
        base.DoAIInterval();
    }

    /// <summary>
    /// Empty override, so the base contact behaviour does not run; the chase loop's contact check
    /// deals all spider damage.
    /// </summary>
    public override void OnCollideWithPlayer(Collider other) { }

    /// <summary>
    /// Ignores hits before spawn, after death, during phase 4, and once the fade has started
    /// (server) or the trade has settled (client). When no hitter is given, it assumes the local
    /// player, and only shovel hits count. The server handles the hit directly; a client forwards
    /// it by RPC.
    /// </summary>
    public override void HitEnemy(int force = 1, PlayerControllerB playerWhoHit = null, bool playHitSFX = false, int hitID = -1)
    {
        bool killerResolved = IsServer ? startedFade : settled;
        if (!IsSpawned || ragePhase.Value is 3 or 4 || killerResolved) return;
        if (playerWhoHit == null) playerWhoHit = GameNetworkManager.Instance == null ? null : GameNetworkManager.Instance.localPlayerController;
        if (playerWhoHit == null || !IsHoldingShovel(playerWhoHit)) return;

        if (IsServer)
        {
            ProcessShovelHit(playerWhoHit.actualClientId);
            return;
        }

        if (IsClient) ShovelStrikeServerRpc();
    }

    /// <summary>
    /// Counts an item as a shovel when its class name or its item name contains "shovel", compared
    /// without regard to case. An empty or out-of-range slot returns false.
    /// </summary>
    static bool IsHoldingShovel(PlayerControllerB player)
    {
        if (player == null || player.ItemSlots == null) return false;
        int slot = player.currentItemSlot;
        if (slot < 0 || slot >= player.ItemSlots.Length) return false;
        GrabbableObject held = player.ItemSlots[slot];
        if (held == null) return false;
        string className = held.GetType().Name;
        string itemName = held.itemProperties == null ? "" : held.itemProperties.itemName;
        return className.IndexOf("Shovel", StringComparison.OrdinalIgnoreCase) >= 0 ||
               (!string.IsNullOrEmpty(itemName) && itemName.IndexOf("shovel", StringComparison.OrdinalIgnoreCase) >= 0);
    }

    /// <summary>
    /// Any client may call this. The hitter is taken from the RPC sender id, and the server checks
    /// everything again instead of relying on the client's checks.
    /// </summary>
    [ServerRpc(RequireOwnership = false)]
    void ShovelStrikeServerRpc(ServerRpcParams rpc = default)
    {
        if (!IsServer) return;
        ProcessShovelHit(rpc.Receive.SenderClientId);
    }

    /// <summary>
    /// Server-side hit processing. The hitter must resolve to a living player, hold a shovel and
    /// stand within 5 m. Hits raise the rage phase before transformation and drain spider health
    /// afterwards; phases 3 and 4 and a started fade ignore hits.
    /// </summary>
    void ProcessShovelHit(ulong clientId)
    {
        if (!IsServer || ragePhase.Value == 3 || ragePhase.Value == 4 || startedFade) return;
        PlayerControllerB attacker = ResolveTradePlayer(clientId, out _);
        if (attacker == null || attacker.isPlayerDead || !IsHoldingShovel(attacker)) return;
        if (Vector3.Distance(transform.position, attacker.transform.position) > 5f) return;
        // A single swing can be reported more than once; count it only once
        // per player within a short window.
        if (lastHitPerPlayer.TryGetValue(clientId, out float lastHit) && Time.time - lastHit < 0.43f) return;
        lastHitPerPlayer[clientId] = Time.time;
        // A shovel strike after a finished trade ends the peaceful state and
        // transforms Muffet immediately.
        bool wasSettled = settled;
        // A settled actor that gets hit is no longer settled, so trade guards and
        // IsTradingOrSettled change, and a running CompleteTeaCeremony sees the phase change and
        // stops.
        if (settled) { settled = false; MuffetPlugin.Log.LogInfo("[MuffetRage762] Shovel hit after a finished trade -> no longer peaceful."); }
        // Emit the hit presentation on all listening clients.
        MuffetHitSoundClientRpc();
        // Overwritten on every counted hit, so the chase starts on whoever struck last.
        firstAttacker = clientId;
        if (ragePhase.Value < 2)
        {
            // Normal case: the first hit makes the counter 1 (phase 1) and the second makes it 2
            // (phase 4). If the actor was settled, a first hit still gives 1, but it is forced to
            // 2, so it goes straight to phase 4.
            neutralShovelHits++;
            if (wasSettled && neutralShovelHits < 2)
            {
                neutralShovelHits = 2;
                MuffetPlugin.Log.LogInfo("[MuffetRage764] Hit after finished trade -> transform immediately.");
            }
            MuffetPlugin.Log.LogInfo("[MuffetRage53] SHOVEL HIT " + neutralShovelHits + "/2 client=" + clientId);
            if (neutralShovelHits == 1)
            {
                ragePhase.Value = 1;
                MuffetIdleGaze gaze = GetComponent<MuffetIdleGaze>();
                if (gaze != null) gaze.ServerFocusOn(attacker);
                AngryFirstHitLineClientRpc();
            }
            else
            {
                ragePhase.Value = 4;
                if (horrorTransformServer != null) StopCoroutine(horrorTransformServer);
                // Any earlier promotion timer is stopped first, so only one timer can move phase 4
                // on to 2.
                horrorTransformServer = StartCoroutine(FinishHorrorTransformation());
                MuffetPlugin.Log.LogInfo("[MuffetRage54] HIT 2/2 -> horror transformation; silk STAYS.");
            }
            return;
        }

        // Reached only in phase 2. Starting from 5, the fifth counted hit brings health to 0,
        // which stops the chase and sets phase 3.
        spiderHealth--;
        MuffetPlugin.Log.LogInfo("[MuffetRage53] SPIDER HP " + spiderHealth + "/5");
        if (spiderHealth <= 0)
        {
            StopSpiderChase();
            ragePhase.Value = 3;
            MuffetPlugin.Log.LogInfo("[MuffetRage54] SPIDER DEAD -> death animation, corpse nonblocking, web removed.");
        }
    }

    /// <summary>
    /// A gift accepted while angry returns the phase to 0 and clears the hit count, so the next hit
    /// counts as a first hit again.
    /// </summary>
    void ForgiveFirstHit()
    {
        if (!IsServer || ragePhase.Value != 1) return;
        ragePhase.Value = 0;
        neutralShovelHits = 0;
        MuffetPlugin.Log.LogInfo("[MuffetRage765] Gift accepted while angry -> calmed down, hits reset.");
    }

    /// <summary>
    /// Shown only to living local players within the web radius plus 5 m, or within 25 m when the
    /// config entry is missing.
    /// </summary>
    [ClientRpc]
    void AngryFirstHitLineClientRpc()
    {
        PlayerControllerB local = GameNetworkManager.Instance == null ? null : GameNetworkManager.Instance.localPlayerController;
        if (local == null || local.isPlayerDead) return;
        float range = MuffetPlugin.WebRadius == null ? 25f : MuffetPlugin.WebRadius.Value + 5f;
        if (Vector3.Distance(local.transform.position, transform.position) > range) return;
        MuffetWebDialogue.ShowTradeReaction(MuffetText.T(AngryFirstHitLine));
        MuffetPlugin.Log.LogInfo("[MuffetAngry73] First shovel hit line shown: 지금 뭐하는거야?");
    }

    /// <summary>
    /// Plays both hit sounds at the actor on every client, once per counted hit.
    /// </summary>
    [ClientRpc]
    void MuffetHitSoundClientRpc()
    {
        MuffetSound.PlaySpiderHitBody(transform.position);
        MuffetSound.PlayShovelHit(transform.position);
    }

    /// <summary>
    /// Runs wherever the replicated phase changes, which keeps the visuals on every peer following
    /// the server's phase.
    /// </summary>
    void OnRagePhaseChanged(int oldPhase, int newPhase)
    {
        ApplyRageVisuals(newPhase);
    }

    /// <summary>
    /// After 2.8 s, moves on to the chase only if the actor is still spawned and still in phase 4.
    /// </summary>
    IEnumerator FinishHorrorTransformation()
    {
        yield return new WaitForSeconds(HorrorTransformationSeconds);
        horrorTransformServer = null;
        if (!IsServer || !IsSpawned || ragePhase.Value != 4) yield break;
        ragePhase.Value = 2;
        BeginSpiderChase();
        MuffetPlugin.Log.LogInfo("[MuffetRage54] GLB SWAP COMPLETE after 2.8sec -> Chase; WEB PRESERVED.");
    }

    /// <summary>
    /// Saves the original mesh's local pose once; RestoreOriginalVisualPose clears the flag, so a
    /// later save captures a fresh pose.
    /// </summary>
    void SaveOriginalVisualPose()
    {
        if (originalVisual == null || originalVisualPoseSaved) return;
        originalVisualPoseSaved = true;
        originalVisualBasePosition = originalVisual.transform.localPosition;
        originalVisualBaseRotation = originalVisual.transform.localRotation;
        originalVisualBaseScale = originalVisual.transform.localScale;
    }

    void RestoreOriginalVisualPose()
    {
        if (originalVisual == null || !originalVisualPoseSaved) return;
        originalVisual.transform.localPosition = originalVisualBasePosition;
        originalVisual.transform.localRotation = originalVisualBaseRotation;
        originalVisual.transform.localScale = originalVisualBaseScale;
        originalVisualPoseSaved = false;
    }

    /// <summary>
    /// Runs on each peer when phase 4 arrives. It saves the pose, keeps the original body visible,
    /// disables gaze, blinking and trading, and plays the enraged clip once. It then applies a fear
    /// jolt to a nearby local player and starts the deformation coroutine.
    /// </summary>
    void BeginHorrorTransformation()
    {
        if (originalVisual == null) return;
        SaveOriginalVisualPose();
        if (originalVisual != null) originalVisual.SetActive(true);
        if (transformedVisual != null) transformedVisual.SetActive(false);

        MuffetIdleGaze gaze = GetComponent<MuffetIdleGaze>();
        if (gaze != null) gaze.enabled = false;
        MuffetEyeBlink blink = GetComponentInChildren<MuffetEyeBlink>(true);
        if (blink != null) blink.enabled = false;
        if (tradeTrigger != null) tradeTrigger.interactable = false;
        MuffetSound.BeginTradeSequence();
        MuffetWebDialogue.InterruptWebForTrade();

        MuffetGltfAnimator animator = originalVisual.GetComponentInChildren<MuffetGltfAnimator>(true);
        if (animator != null) animator.Play("Enraged_EyesRed_6Arms", false);

        GameNetworkManager network = GameNetworkManager.Instance;
        PlayerControllerB player = network == null ? null : network.localPlayerController;
        // Only a living local player within 18 m gets the fear effect; a failure there is logged
        // as a warning and the transformation carries on.
        if (player != null && !player.isPlayerDead && Vector3.Distance(player.transform.position, transform.position) <= 18f)
        {
            // Vanilla fear effect.
            try { player.JumpToFearLevel(1.15f, true); }
            catch (Exception exception) { MuffetPlugin.Log.LogWarning("[MuffetRage54] Fear effect: " + exception.Message); }
        }
        if (horrorTransformVisual != null) StopCoroutine(horrorTransformVisual);
        horrorTransformVisual = StartCoroutine(HorrorTransformationVisual());
        MuffetPlugin.Log.LogInfo("[MuffetRage54] HORROR FX START: red eyes, unnatural shaking, compression, collapse; GLB bytes untouched.");
    }

    /// <summary>
    /// Deforms the original mesh each frame for up to 2.8 s, or until the phase leaves 4. The shake
    /// amplitude grows from 0.025 to 0.1, and squash pulses grow with progress t.
    /// </summary>
    IEnumerator HorrorTransformationVisual()
    {
        float elapsed = 0f;
        while (ragePhase.Value == 4 && elapsed < HorrorTransformationSeconds && originalVisual != null)
        {
            elapsed += Time.deltaTime;
            float t = Mathf.Clamp01(elapsed / HorrorTransformationSeconds);
            float amplitude = 0.025f + 0.075f * t;
            float x = Mathf.Sin(elapsed * (29f + 25f * t)) * amplitude;
            float z = Mathf.Sin(elapsed * 41f + 1.7f) * amplitude;
            // The collapse starts at 64% progress and eases to 1 at the end. For example, t = 0.82
            // gives (0.82 - 0.64) / 0.36 = 0.5, which SmoothStep maps to 0.5.
            float collapse = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((t - 0.64f) / 0.36f));
            // Squash/stretch pulse that grows stronger, plus an end-state flattening.
            float pulse = Mathf.Sin(elapsed * (16f + 23f * t));
            // Near the end, with t and collapse both at 1, height shrinks to about 0.31 of base,
            // plus or minus 0.14, while width grows by about 0.38, and the mesh sinks up to 0.4 m.
            Vector3 chaosScale = new(
                1f + 0.11f * t * pulse + collapse * 0.38f,
                1f - 0.14f * t * pulse - collapse * 0.69f,
                1f + 0.06f * t * pulse + collapse * 0.30f);
            originalVisual.transform.localScale = Vector3.Scale(originalVisualBaseScale, chaosScale);
            originalVisual.transform.localPosition = originalVisualBasePosition +
                new Vector3(x, -0.4f * collapse + Mathf.Abs(pulse) * 0.035f, z);
            originalVisual.transform.localRotation = originalVisualBaseRotation *
                Quaternion.Euler(7f * t * Mathf.Sin(elapsed * 31f), 8f * t * Mathf.Sin(elapsed * 18f),
                    18f * t * Mathf.Sin(elapsed * 22f));
            yield return null;
        }
        // The base pose is restored whether the loop timed out or the phase changed, so the
        // original visual is never left deformed.
        RestoreOriginalVisualPose();
        horrorTransformVisual = null;
    }

    /// <summary>
    /// Lets the web run its own removal over 1.25 s; nothing happens if there is no web.
    /// </summary>
    void ClearWebOnDeath()
    {
        if (web != null)
        {
            web.RemoveOnDeath(1.25f);
            MuffetPlugin.Log.LogInfo("[MuffetRage54] DEATH: web slow disabled immediately; silk dissolves 1.25 sec.");
        }
    }

    /// <summary>
    /// Turns off every collider, NavMesh obstacle, rigidbody collision check and the agent on the
    /// actor and its inactive children, so the corpse does not block players or pathing.
    /// </summary>
    void MakeCorpseNonBlocking()
    {
        int disabledColliders = 0;
        foreach (Collider collider in GetComponentsInChildren<Collider>(true))
        {
            if (collider == null) continue;
            collider.enabled = false;
            disabledColliders++;
        }
        foreach (NavMeshObstacle obstacle in GetComponentsInChildren<NavMeshObstacle>(true))
        {
            if (obstacle != null) obstacle.enabled = false;
        }
        foreach (UnityEngine.Rigidbody rigidbody in GetComponentsInChildren<UnityEngine.Rigidbody>(true))
        {
            if (rigidbody != null) rigidbody.detectCollisions = false;
        }
        if (agent != null && agent.enabled)
        {
            // Stopping and clearing the path require the agent to be on the NavMesh; the agent is
            // disabled either way.
            if (agent.isOnNavMesh)
            {
                agent.isStopped = true;
                agent.ResetPath();
            }
            agent.enabled = false;
        }
        MuffetPlugin.Log.LogInfo("[MuffetRage54] DEAD CORPSE NONBLOCKING; colliders disabled=" + disabledColliders);
    }

    /// <summary>
    /// Maps a phase to its visuals on this peer. Phase 1 plays the angry clip and phase 4 starts
    /// the deformation. Phases 2 and 3 swap to the transformed body, detach the web and resize
    /// hitboxes, and phase 3 also removes collisions and the web. Phase 0 changes nothing here.
    /// </summary>
    void ApplyRageVisuals(int phase)
    {
        // Neutral->angry does not swap the full-body rig; it plays the
        // enraged clip on the original body.
        if (phase == 1)
        {
            StartCoroutine(PlayAngryFirstHit());
            return;
        }
        // Hit 2 enters a short deterministic horror deformation on the
        // original mesh; the spider chase visual is applied afterwards.
        if (phase == 4)
        {
            BeginHorrorTransformation();
            return;
        }
        if (phase != 2 && phase != 3) return;
        // A deformation still running is stopped and the pose restored before the body swap, which
        // covers peers that never finished phase 4.
        if (horrorTransformVisual != null) { StopCoroutine(horrorTransformVisual); horrorTransformVisual = null; }
        RestoreOriginalVisualPose();

        // worldPositionStays keeps the silk where it is in the world once it is no longer a child
        // of the moving spider.
        if (web != null && web.transform.parent != null)
        {
            web.transform.SetParent(null, true); // keep the world silk anchor
            MuffetPlugin.Log.LogInfo("[MuffetRage53] Original spider web anchored in world at " + web.transform.position);
        }
        if (originalVisual != null) originalVisual.SetActive(false);
        if (transformedVisual != null) transformedVisual.SetActive(true);
        MuffetIdleGaze gaze = GetComponent<MuffetIdleGaze>();
        if (gaze != null) gaze.enabled = false;
        MuffetTradeReaction reaction = GetComponent<MuffetTradeReaction>();
        if (reaction != null) reaction.enabled = false;
        if (tradeTrigger != null) tradeTrigger.interactable = false;
        if (tradeTrigger != null)
        {
            Collider tradeCollider = tradeTrigger.GetComponent<Collider>();
            if (tradeCollider != null) tradeCollider.enabled = false;
        }
        if (rageHitbox != null)
        {
            // Enlarges the hit box to a 2.3 m cube centred 1.12 m up for the bigger transformed
            // body.
            rageHitbox.size = new Vector3(2.3f, 2.3f, 2.3f);
            rageHitbox.center = Vector3.up * 1.12f;
            // The dead spider no longer takes hits.
            if (phase == 3) rageHitbox.enabled = false;
        }
        CapsuleCollider bodyCollider = GetComponent<CapsuleCollider>();
        // Only the chase phase reshapes the body capsule, to a 0.9 m radius and a 2.25 m height.
        if (bodyCollider != null && phase == 2)
        {
            bodyCollider.radius = 0.9f;
            bodyCollider.height = 2.25f;
            bodyCollider.center = Vector3.up * 1.12f;
        }

        if (transformedAnimator != null)
        {
            if (phase == 2) transformedAnimator.Play("Chase", true);
            else if (phase == 3) transformedAnimator.Play("Death", false);
        }
        if (phase == 3)
        {
            MakeCorpseNonBlocking();
            ClearWebOnDeath();
        }
        MuffetPlugin.Log.LogInfo("[MuffetRage54] VISUAL_STATE=" + phase + " transformed=" + (transformedVisual != null && transformedVisual.activeSelf) + " sourceClip=" + (phase == 3 ? "Death" : "Chase"));
    }

    /// <summary>
    /// Plays the enraged clip once on the original body and suspends gaze for 2.15 s, just longer
    /// than the 2.1 s wait. Afterwards it goes back to the idle loop only if the actor is still in
    /// phase 1.
    /// </summary>
    IEnumerator PlayAngryFirstHit()
    {
        MuffetGltfAnimator neutralAnimator = originalVisual == null ? null : originalVisual.GetComponentInChildren<MuffetGltfAnimator>(true);
        if (neutralAnimator == null) yield break;
        // Do not fight the enraged clip with the idle gaze.
        MuffetIdleGaze gaze = GetComponent<MuffetIdleGaze>();
        if (gaze != null) gaze.SuspendGazeForFifthClip(2.15f);
        neutralAnimator.Play("Enraged_EyesRed_6Arms", false);
        yield return new WaitForSeconds(2.1f);
        if (ragePhase.Value == 1 && neutralAnimator != null)
            neutralAnimator.Play("Idle_6Arms_Breathing", true);
    }

    /// <summary>
    /// Server-only start of the chase; it does nothing if the chase is already running or the phase
    /// is not 2. It switches the agent to a chase profile and, when the actor is off the NavMesh,
    /// warps it to a point within 3 m if one exists.
    /// </summary>
    void BeginSpiderChase()
    {
        if (!IsServer || pursuitRoutine != null || ragePhase.Value != 2) return;
        if (agent != null)
        {
            // Spider chase profile.
            agent.radius = 0.85f;
            agent.height = 2.25f;
            agent.stoppingDistance = 0.2f;
            agent.acceleration = 9f;
            agent.angularSpeed = 360f;
            agent.updateRotation = true;
            moveTowardsDestination = false;
            movingTowardsTargetPlayer = false;
            syncMovementSpeed = 4.5f;
            updatePositionThreshold = 0.15f;
            if (!agent.isOnNavMesh && NavMesh.SamplePosition(transform.position, out NavMeshHit hit, 3f, NavMesh.AllAreas)) agent.Warp(hit.position);
            if (agent.isOnNavMesh)
            {
                // The base speed of 3.6 is applied only once the agent is on the NavMesh;
                // SpiderChaseServer changes it later based on health.
                agent.speed = 3.6f; agent.isStopped = false;
            }
            else MuffetPlugin.Log.LogWarning("[MuffetRage53] Enemy spawned off NavMesh; cannot path until on NavMesh.");
        }
        pursuitRoutine = StartCoroutine(SpiderChaseServer());
    }

    /// <summary>
    /// Stops the chase coroutine and halts the agent. Raising the sequence also makes any pending
    /// ReturnToSpiderChaseAnimation on this instance skip its clip switch.
    /// </summary>
    void StopSpiderChase()
    {
        if (pursuitRoutine != null) StopCoroutine(pursuitRoutine);
        pursuitRoutine = null;
        spiderAttackVisualSequence++;
        if (agent != null && agent.isOnNavMesh)
        {
            agent.isStopped = true;
            agent.ResetPath();
        }
    }

    /// <summary>
    /// Limits targets to living players within 55 m, since 3025 is 55 squared. It prefers the last
    /// hitter when that player is in range, otherwise takes the nearest, and returns null when
    /// nobody is in range.
    /// </summary>
    PlayerControllerB ChooseSpiderVictim()
    {
        StartOfRound round = StartOfRound.Instance;
        if (round == null || round.allPlayerScripts == null) return null;
        PlayerControllerB provoker = null, nearest = null;
        float nearestDistance = 3025f;
        foreach (PlayerControllerB player in round.allPlayerScripts)
        {
            if (player == null || player.isPlayerDead) continue;
            float distance = (player.transform.position - transform.position).sqrMagnitude;
            if (player.actualClientId == firstAttacker && distance < 3025f) provoker = player;
            if (distance < nearestDistance) { nearestDistance = distance; nearest = player; }
        }
        return provoker != null ? provoker : nearest;
    }

    /// <summary>
    /// Server loop every 0.05 s while the actor is spawned and in phase 2. It re-aims at the victim
    /// at most every 0.2 s, and when the cooldown allows, it makes a contact attack.
    /// </summary>
    IEnumerator SpiderChaseServer()
    {
        float nextDestination = 0f;
        while (IsServer && IsSpawned && ragePhase.Value == 2)
        {
            PlayerControllerB victim = ChooseSpiderVictim();
            if (victim != null && agent != null && agent.enabled && agent.isOnNavMesh && Time.time >= nextDestination)
            {
                if (agent.isStopped) agent.isStopped = false;
                // The injured spider moves faster.
                agent.speed = spiderHealth <= 1 ? 4.45f : spiderHealth <= 2 ? 4f : 3.6f;
                agent.SetDestination(victim.transform.position);
                nextDestination = Time.time + 0.2f;
            }
            if (Time.time >= nextSpiderAttack)
            {
                PlayerControllerB target = FindSpiderContactPlayer();
                if (target != null)
                {
                    // The cooldown starts only when a contact target exists, so the first contact
                    // after a gap is hit immediately.
                    nextSpiderAttack = Time.time + SpiderHitCooldownSeconds;
                    SpiderAttackAnimationClientRpc();
                    // Damage is sent as an RPC because each player's own client applies damage to
                    // its character.
                    SpiderDamageVictimClientRpc(target.actualClientId);
                    MuffetPlugin.Log.LogInfo("[MuffetSpider55] CONTACT_ATTACK target=" + target.actualClientId + " damage=90 cooldown=1.0s chaseContinues=True");
                }
            }
            yield return new WaitForSeconds(0.05f);
        }
        // Clearing the handle when the loop ends lets BeginSpiderChase start it again.
        pursuitRoutine = null;
    }

    /// <summary>
    /// Returns the closest living player whose feet are within 1.65 m vertically and 1.55 m
    /// horizontally. Squared distances are compared, so the limit is 2.4025.
    /// </summary>
    PlayerControllerB FindSpiderContactPlayer()
    {
        StartOfRound round = StartOfRound.Instance;
        if (round == null || round.allPlayerScripts == null) return null;
        PlayerControllerB best = null;
        float bestHorizontal = SpiderContactHorizontalRange * SpiderContactHorizontalRange;
        foreach (PlayerControllerB player in round.allPlayerScripts)
        {
            if (player == null || player.isPlayerDead) continue;
            Vector3 delta = player.transform.position - transform.position;
            if (Mathf.Abs(delta.y) > SpiderContactVerticalRange) continue;
            float horizontal = delta.x * delta.x + delta.z * delta.z;
            if (horizontal > bestHorizontal) continue;
            // Do not deal damage through walls: the player must be reachable
            // on the NavMesh without an obstruction.
            if (agent != null && agent.enabled && agent.isOnNavMesh &&
                (!NavMesh.SamplePosition(player.transform.position, out NavMeshHit targetOnNavMesh, 1f, NavMesh.AllAreas) ||
                 NavMesh.Raycast(agent.nextPosition, targetOnNavMesh.position, out _, NavMesh.AllAreas)))
                continue;
            bestHorizontal = horizontal;
            best = player;
        }
        return best;
    }

    /// <summary>
    /// Every client plays the one-shot attack clip and schedules a return to the chase clip, tagged
    /// with the new sequence number.
    /// </summary>
    [ClientRpc]
    void SpiderAttackAnimationClientRpc()
    {
        if (ragePhase.Value != 2 || transformedAnimator == null) return;
        int sequence = ++spiderAttackVisualSequence;
        transformedAnimator.Play("Attack", false);
        StartCoroutine(ReturnToSpiderChaseAnimation(sequence));
    }

    /// <summary>
    /// After 1.2 s, switches back to the looping chase clip. It does so only if no newer attack has
    /// started, the actor is still chasing, and the attack clip is still the one playing.
    /// </summary>
    System.Collections.IEnumerator ReturnToSpiderChaseAnimation(int sequence)
    {
        // Return to the chase clip without waiting for the full attack clip.
        yield return new WaitForSeconds(1.2f);
        // A later attack or the death animation must not be overwritten.
        if (sequence != spiderAttackVisualSequence) yield break;
        if (ragePhase.Value != 2 || transformedAnimator == null) yield break;
        if (transformedAnimator.IsPlayingClip("Attack"))
            transformedAnimator.Play("Chase", true);
    }

    /// <summary>
    /// Sent to all clients; only the target's own living client applies 90 damage, with sound and
    /// its own damage RPC.
    /// </summary>
    [ClientRpc]
    void SpiderDamageVictimClientRpc(ulong actualClientId)
    {
        GameNetworkManager network = GameNetworkManager.Instance;
        PlayerControllerB local = network == null ? null : network.localPlayerController;
        if (local != null && local.actualClientId == actualClientId && !local.isPlayerDead)
            local.DamagePlayer(90, hasDamageSFX: true, callRPC: true);
    }

    void LocalInteract(PlayerControllerB interactor) { TryOfferFromLocalInput(interactor); }

    /// <summary>
    /// Client-side offer: checks state and the local player, allows one offer per frame, and
    /// requires a spawned networked item in the selected slot. It sends only the slot and an object
    /// reference; the server checks both again.
    /// </summary>
    internal void TryOfferFromLocalInput(PlayerControllerB interactor)
    {
        if (!IsSpawned || settled || busy || ragePhase.Value > 1 || interactor == null)
        {
            MuffetPlugin.Log.LogInfo("[MuffetTrade40] LOCAL_E skipped: networkSpawned=" + IsSpawned + "; settled=" + settled + "; busy=" + busy + "; player=" + (interactor != null));
            return;
        }
        PlayerControllerB local = GameNetworkManager.Instance == null ? null : GameNetworkManager.Instance.localPlayerController;
        if (local == null || interactor != local || local.isPlayerDead)
        {
            MuffetPlugin.Log.LogInfo("[MuffetTrade40] LOCAL_E rejected: local player mismatch/dead");
            return;
        }
        // Both input paths can fire in the same frame; only the first one sends.
        if (lastLocalOfferFrame == Time.frameCount) return;
        lastLocalOfferFrame = Time.frameCount;
        int slot = local.currentItemSlot;
        if (local.ItemSlots == null || slot < 0 || slot >= local.ItemSlots.Length || local.ItemSlots[slot] == null)
        {
            MuffetPlugin.Log.LogInfo("[MuffetTrade38] E captured; empty selected item slot=" + slot);
            ShowLocalMessage("손에 든 아이템이 없습니다.");
            return;
        }
        GrabbableObject held = local.ItemSlots[slot];
        if (held.NetworkObject == null || !held.NetworkObject.IsSpawned)
        {
            MuffetPlugin.Log.LogWarning("[MuffetTrade38] E captured; held item has no spawned NetworkObject: " + (held.itemProperties == null ? "?" : held.itemProperties.itemName));
            ShowLocalMessage("머펫: 아직 물건을 확인할 수 없어요.");
            return;
        }
        MuffetPlugin.Log.LogInfo("[MuffetTrade40] RPC_REQUEST E: item=" + (held.itemProperties == null ? "?" : held.itemProperties.itemName) + "; value=" + MuffetRules.Value(held) + "; slot=" + slot + "; actor=" + NetworkObject.NetworkObjectId);
        RequestHeldOfferServerRpc(slot, new NetworkObjectReference(held.NetworkObject));
    }

    /// <summary>
    /// Shows a HUD tip with the translated text, after replacing every Hangul occurrence of the
    /// character name with "Muffet".
    /// </summary>
    static void ShowLocalMessage(string message)
    {
        if (HUDManager.Instance != null)
            HUDManager.Instance.DisplayTip("Muffet", MuffetText.T(message).Replace("머펫", "Muffet"), false, false, "LC_Tip1");
    }

    /// <summary>
    /// Maps an RPC sender to a player character. The sender must be connected. The lookup tries, in
    /// order: matching actualClientId, network ownership, the connection's player object, and
    /// finally the host's own local player. route names the match for logging, and null is returned
    /// when nothing matches.
    /// </summary>
    PlayerControllerB ResolveTradePlayer(ulong sender, out string route)
    {
        route = "missing";
        NetworkManager manager = NetworkManager;
        if (manager == null || manager.ConnectedClients == null || !manager.ConnectedClients.TryGetValue(sender, out var client) || client == null)
        {
            route = "not-connected";
            return null;
        }
        StartOfRound round = StartOfRound.Instance;
        if (round != null && round.allPlayerScripts != null)
        {
            foreach (PlayerControllerB candidate in round.allPlayerScripts)
                if (candidate != null && candidate.actualClientId == sender) { route = "StartOfRound.actualClientId"; return candidate; }
            foreach (PlayerControllerB candidate in round.allPlayerScripts)
                if (candidate != null && candidate.NetworkObject != null && candidate.NetworkObject.IsSpawned && candidate.NetworkObject.OwnerClientId == sender)
                { route = "StartOfRound.networkOwner"; return candidate; }
        }
        if (client.PlayerObject != null)
        {
            PlayerControllerB candidate = client.PlayerObject.GetComponent<PlayerControllerB>();
            if (candidate == null) candidate = client.PlayerObject.GetComponentInChildren<PlayerControllerB>();
            if (candidate != null && (candidate.actualClientId == sender || (candidate.NetworkObject != null && candidate.NetworkObject.OwnerClientId == sender)))
            { route = "ConnectedClients.PlayerObject"; return candidate; }
        }
        if (manager.IsHost && sender == manager.LocalClientId)
        {
            PlayerControllerB local = GameNetworkManager.Instance == null ? null : GameNetworkManager.Instance.localPlayerController;
            if (local != null && local.actualClientId == sender) { route = "host-local-player"; return local; }
        }
        route = "connected-but-no-character";
        return null;
    }

    /// <summary>
    /// Server-side trade. It checks state, the sender's living player, a distance within 3.2 m, the
    /// slot range, the item reference, that the slot holds that item, and that the item is
    /// selected. A correct donut pays at once; any other donut or anything worth under 50 is
    /// refused; other items count as valuable donations.
    /// </summary>
    [ServerRpc(RequireOwnership = false)]
    void RequestHeldOfferServerRpc(int slot, NetworkObjectReference itemReference, ServerRpcParams rpc = default)
    {
        if (!IsServer || settled || busy || ragePhase.Value > 1)
        {
            MuffetPlugin.Log.LogInfo("[MuffetTrade38] SERVER_SKIPPED: server=" + IsServer + "; settled=" + settled + "; busy=" + busy);
            return;
        }
        ulong sender = rpc.Receive.SenderClientId;
        MuffetPlugin.Log.LogInfo("[MuffetTrade40] SERVER_REQUEST sender=" + sender + "; slot=" + slot);
        string route;
        PlayerControllerB player = ResolveTradePlayer(sender, out route);
        MuffetPlugin.Log.LogInfo("[MuffetTrade41] SERVER_PLAYER_RESOLVE sender=" + sender + "; route=" + route + "; exists=" + (player != null) + "; dead=" + (player == null ? "n/a" : player.isPlayerDead.ToString()) + "; slots=" + (player == null || player.ItemSlots == null ? -1 : player.ItemSlots.Length));
        if (player == null || player.isPlayerDead)
        {
            MuffetPlugin.Log.LogWarning("[MuffetTrade41] SERVER_REJECT no living authenticated player " + sender + "; route=" + route);
            TradeMessageClientRpc(sender, "머펫: 플레이어를 확인할 수 없어요.");
            return;
        }
        float distance = Vector3.Distance(transform.position, player.transform.position);
        // Each refusal tells only the sender why, through TradeMessageClientRpc, and leaves all
        // state unchanged.
        if (distance > 3.2f)
        {
            MuffetPlugin.Log.LogInfo("[MuffetTrade38] SERVER_REJECT too far " + distance.ToString("F2"));
            TradeMessageClientRpc(sender, "머펫에게 조금 더 가까이 와주세요.");
            return;
        }

        if (player.ItemSlots == null || slot < 0 || slot >= player.ItemSlots.Length || !itemReference.TryGet(out NetworkObject itemObject) || itemObject == null || !itemObject.IsSpawned)
        {
            MuffetPlugin.Log.LogWarning("[MuffetTrade41] SERVER_REJECT missing slot or item reference; slot=" + slot + "; slots=" + (player.ItemSlots == null ? -1 : player.ItemSlots.Length));
            TradeMessageClientRpc(sender, "머펫: 물건이 보이지 않아요!");
            return;
        }
        GrabbableObject item = itemObject.GetComponent<GrabbableObject>();
        if (item == null || player.ItemSlots[slot] != item)
        {
            MuffetPlugin.Log.LogWarning("[MuffetTrade41] SERVER_REJECT held item mismatch; networkItem=" + (item != null && item.itemProperties != null ? item.itemProperties.itemName : "null") + "; slotItem=" + (player.ItemSlots[slot] != null && player.ItemSlots[slot].itemProperties != null ? player.ItemSlots[slot].itemProperties.itemName : "null"));
            TradeMessageClientRpc(sender, "머펫: 손에 든 물건만 받을게요!");
            return;
        }
        // Refused only when the slot is not the current one and the item is also not the server's
        // held object; either one is enough to pass.
        if (player.currentItemSlot != slot && player.currentlyHeldObjectServer != item)
        {
            MuffetPlugin.Log.LogWarning("[MuffetTrade41] SERVER_REJECT not selected; playerSlot=" + player.currentItemSlot + "; offeredSlot=" + slot);
            TradeMessageClientRpc(sender, "머펫: 그 물건을 손에 들어주세요!");
            return;
        }
        string itemName = item.itemProperties == null ? "?" : item.itemProperties.itemName;
        MuffetPlugin.Log.LogInfo("[MuffetTrade38] SERVER_VALIDATED item=" + itemName + "; value=" + MuffetRules.Value(item) + "; recognizedDonut=" + MuffetRules.IsCorrectDonut(item));
        if (MuffetRules.IsCorrectDonut(item))
        {
            MuffetPlugin.Log.LogInfo("[MuffetTrade40] SERVER_ACCEPT spider donut");
            // Accepting calms an angry actor first, and busy blocks further offers before the item
            // is consumed.
            ForgiveFirstHit();
            busy = true;
            PlayReactionClientRpc(true, false);
            TradeMessageClientRpc(sender, "그래, 이거야");
            ConsumeOfferedItem(player, slot, item);
            FinishPayment(player, slot);
            return;
        }
        // Checked after the correct-donut case, so only other donuts, and non-donuts worth less
        // than 50, reach this refusal.
        if (MuffetRules.IsAnyDonut(item) || MuffetRules.Value(item) < 50)
        {
            PlayReactionClientRpc(false, false);
            TradeMessageClientRpc(sender, "자기는 거미의 마음을 몰라");
            MuffetPlugin.Log.LogInfo("[MuffetTrade] REJECT item=" + itemName + ", value=" + MuffetRules.Value(item));
            return;
        }
        ForgiveFirstHit();
        busy = true;
        // The fifth-clip flag is true only for the first valuable donation.
        bool firstValuable = valuableDonations == 0;
        PlayReactionClientRpc(true, firstValuable);
        TradeMessageClientRpc(sender, "그래, 이거야");
        ConsumeOfferedItem(player, slot, item);
        valuableDonations++;
        ProgressClientRpc(valuableDonations);
        MuffetPlugin.Log.LogInfo("[MuffetTrade] accepted >=50 donation " + valuableDonations + "/2");
        // First valuable item: the count goes to 1 and busy is cleared for a second offer. For
        // example, an item worth 60 gives 1/2, and then one worth 80 gives 2/2 and moves on to
        // FinishPayment.
        if (valuableDonations == 1)
        {
            busy = false;
            return;
        }
        FinishPayment(player, slot);
    }

    /// <summary>
    /// Broadcast to all clients, but only the addressed client shows it. The two reaction lines go
    /// to the web dialogue, and every other message becomes a HUD tip.
    /// </summary>
    [ClientRpc]
    void TradeMessageClientRpc(ulong playerId, string message)
    {
        PlayerControllerB local = GameNetworkManager.Instance == null ? null : GameNetworkManager.Instance.localPlayerController;
        if (local != null && local.actualClientId == playerId)
        {
            if (message == "그래, 이거야" || message == "자기는 거미의 마음을 몰라") MuffetWebDialogue.ShowTradeReaction(MuffetText.T(message));
            else ShowLocalMessage(message);
        }
    }

    /// <summary>
    /// Marks every client as settled, disables its trigger and fades its web over the given time.
    /// </summary>
    [ClientRpc]
    void FadeWebClientRpc(float seconds)
    {
        settled = true;
        if (tradeTrigger != null) tradeTrigger.interactable = false;
        if (web != null) web.FadeOut(seconds);
    }

    /// <summary>
    /// Starts the tea-pour clip and its sound on every client once payment completes.
    /// </summary>
    [ClientRpc]
    void SettleAnimationClientRpc()
    {
        MuffetSound.BeginTradeSequence();
        MuffetWebDialogue.InterruptWebForTrade();
        MuffetGltfAnimator animator = GetComponentInChildren<MuffetGltfAnimator>(true);
        if (animator != null)
        {
            animator.Play("Serve_HotTea_Pour_WithSteam_FIXED", false);
            MuffetSound.PlayPour(transform.position);
            MuffetPlugin.Log.LogInfo("[MuffetAudio47] POUR original MP3 5.184sec started with GLB animation");
            MuffetPlugin.Log.LogInfo("[MuffetAnim45] SERVE IMMEDIATELY: no fifth animation for donut/final gift");
        }
    }

    /// <summary>
    /// Adds the reaction component on clients that lack it, then plays the liked or disliked
    /// reaction with a laugh or rejection sound.
    /// </summary>
    [ClientRpc]
    void PlayReactionClientRpc(bool liked, bool fifthClip)
    {
        MuffetSound.BeginTradeSequence();
        MuffetWebDialogue.InterruptWebForTrade();
        // Ensure the reaction component exists on every client that receives
        // the reaction RPC.
        MuffetTradeReaction reaction = GetComponent<MuffetTradeReaction>();
        if (reaction == null) reaction = gameObject.AddComponent<MuffetTradeReaction>();
        reaction.Play(liked, fifthClip);
        if (liked)
        {
            MuffetSound.PlayAcceptLaugh(transform.position);
            MuffetPlugin.Log.LogInfo("[MuffetAudio47] ACCEPT_LAUGH 100% source MP3, no edits");
        }
        else MuffetSound.PlayRejection(transform.position);
    }

    /// <summary>
    /// Asks the clients to remove the item first, then schedules a server fallback that clears the
    /// slot and despawns the item after 0.75 s.
    /// </summary>
    void ConsumeOfferedItem(PlayerControllerB player, int slot, GrabbableObject item)
    {
        if (player == null || item == null || item.NetworkObject == null) return;
        ulong itemId = item.NetworkObject.NetworkObjectId;
        MuffetPlugin.Log.LogInfo("[MuffetInventory46] DONATE_REQUEST player=" + player.actualClientId + " slot=" + slot + " itemNetId=" + itemId + " twoHanded=" + player.twoHanded);
        ConsumeOfferedItemClientRpc(player.actualClientId, slot, itemId);
        StartCoroutine(FinishOfferedItemRemoval(player, item, slot, itemId));
    }

    /// <summary>
    /// Only the owning client tries the vanilla removal; every client clears its own references to
    /// the item in that slot.
    /// </summary>
    [ClientRpc]
    void ConsumeOfferedItemClientRpc(ulong playerId, int slot, ulong itemId)
    {
        PlayerControllerB player = MuffetInventoryRemoval.FindPlayer(playerId);
        if (player == null) return;
        if ((GameNetworkManager.Instance == null ? null : GameNetworkManager.Instance.localPlayerController) == player)
        {
            bool vanillaRemoved = MuffetInventoryRemoval.TryVanillaRemoval(player, slot, itemId);
            MuffetPlugin.Log.LogInfo("[MuffetInventory46] DONATE_VANILLA result=" + vanillaRemoved + " slot=" + slot + " itemNetId=" + itemId);
        }
        MuffetInventoryRemoval.ClearReferences(player, slot, itemId, "donation-client");
    }

    /// <summary>
    /// Runs on the server. After the delay it clears the slot references again and despawns the
    /// item, but only if the same object id is still spawned.
    /// </summary>
    IEnumerator FinishOfferedItemRemoval(PlayerControllerB player, GrabbableObject item, int slot, ulong itemId)
    {
        yield return new WaitForSeconds(0.75f);
        if (!IsServer) yield break;
        // Server-side fallback: clear the slot and despawn the donated item.
        MuffetInventoryRemoval.ClearReferences(player, slot, itemId, "donation-server-fallback");
        if (item != null && item.NetworkObject != null && item.NetworkObject.IsSpawned && item.NetworkObject.NetworkObjectId == itemId)
            item.NetworkObject.Despawn();
    }

    /// <summary>
    /// Copies the server count to each client and updates the label; at one donation the hover tip
    /// is set again.
    /// </summary>
    [ClientRpc]
    void ProgressClientRpc(int total)
    {
        valuableDonations = total;
        if (progressLabel == null) progressLabel = GetComponent<MuffetProgressLabel>();
        if (progressLabel != null) progressLabel.SetProgress(total);
        if (tradeTrigger != null && total == 1) tradeTrigger.hoverTip = MuffetText.T("머펫에게 아이템 주기");
    }

    /// <summary>
    /// Marks the trade complete on the server, shows full progress, locks the trigger, starts the
    /// pour animation everywhere, and schedules the reward.
    /// </summary>
    void FinishPayment(PlayerControllerB player, int preferredSlot)
    {
        settled = true;
        ProgressClientRpc(2);
        if (tradeTrigger != null) tradeTrigger.interactable = false;
        SettleAnimationClientRpc();
        StartCoroutine(CompleteTeaCeremony(player));
    }

    /// <summary>
    /// Waits 5.3 s for the pour, then spawns tea for the payer, unless the actor was hit. It then
    /// checks the payer's slots every 0.3 s. Only when that exact tea is held does it fade the web
    /// for 3.6 s and despawn the actor 3.8 s later.
    /// </summary>
    IEnumerator CompleteTeaCeremony(PlayerControllerB player)
    {
        yield return new WaitForSeconds(5.3f);
        // Any phase change during the pour cancels the reward, leaving the actor and web in place.
        if (ragePhase.Value != 0) { MuffetPlugin.Log.LogInfo("[MuffetRage762] Tea ceremony cancelled: Muffet was hit during the pour."); yield break; }
        if (player == null || player.isPlayerDead)
        {
            // Preserve the trade state: if no valid player can receive the
            // reward, do not remove the web.
            MuffetPlugin.Log.LogWarning("[MuffetTrade] Paid, but player unavailable: preserving web and Muffet until reward delivery.");
            yield break;
        }
        pendingTeaReward = SpawnTeaReward(player);
        if (pendingTeaReward == null)
        {
            MuffetPlugin.Log.LogError("[MuffetTrade] Failed to create reward; silk/NPC are NOT removed.");
            yield break;
        }
        RewardClientRpc(pendingTeaReward.NetworkObject, player.actualClientId);
        MuffetPlugin.Log.LogInfo("[MuffetTrade] Tea spawned with random value " + pendingTeaReward.scrapValue + "; awaiting actual player pickup before fade.");

        // Confirm receipt only by finding this exact reward in the player's
        // item slots. Do not start the web fade merely because time elapsed.
        while (IsServer && NetworkObject != null && NetworkObject.IsSpawned && pendingTeaReward != null && !startedFade && ragePhase.Value == 0)
        {
            if (player != null && player.ItemSlots != null && System.Array.IndexOf(player.ItemSlots, pendingTeaReward) >= 0)
            {
                startedFade = true;
                FadeWebClientRpc(3.6f);
                MuffetPlugin.Log.LogInfo("[MuffetTrade] REWARD_CONFIRMED tea in inventory; fading silk 3.6s.");
                yield return new WaitForSeconds(3.8f);
                if (IsServer && NetworkObject != null && NetworkObject.IsSpawned) NetworkObject.Despawn();
                yield break;
            }
            yield return new WaitForSeconds(0.3f);
        }
    }

    /// <summary>
    /// Spawns a tea pickup 0.9 m in front of the player and 0.45 m up, under the scrap container
    /// when there is one. It sets the ship or factory flags from the ship bounds and gives a random
    /// value from 70 to 100. Returns null on any failure after destroying the partial instance.
    /// </summary>
    MuffetTea SpawnTeaReward(PlayerControllerB player)
    {
        if (MuffetPlugin.TeaItem == null || MuffetPlugin.TeaItem.spawnPrefab == null) return null;
        Vector3 forward = Vector3.ProjectOnPlane(player.transform.forward, Vector3.up);
        // A player looking straight up or down has almost no flat forward direction, so world
        // forward is used instead.
        if (forward.sqrMagnitude < 0.001f) forward = Vector3.forward;
        Vector3 position = player.transform.position + forward.normalized * 0.9f + Vector3.up * 0.45f;
        GameObject instance = null;
        try
        {
            Transform spawnParent = RoundManager.Instance == null ? null : RoundManager.Instance.spawnedScrapContainer;
            if (spawnParent == null) MuffetPlugin.Log.LogWarning("[MuffetSave62] No spawnedScrapContainer; using scene root for this spawn.");
            instance = Instantiate(MuffetPlugin.TeaItem.spawnPrefab, position, Quaternion.identity, spawnParent);
            MuffetScrapVisibility.NormalizeInstance(instance, "tea-trade-instance");
            instance.SetActive(true);
            MuffetTea reward = instance.GetComponent<MuffetTea>();
            if (reward == null || reward.NetworkObject == null) throw new InvalidOperationException("Tea prefab missing MuffetTea/NetworkObject.");
            reward.itemProperties = MuffetPlugin.TeaItem;
            reward.grabbable = true;
            StartOfRound round = StartOfRound.Instance;
            bool inShip = round != null && round.shipBounds != null && round.shipBounds.bounds.Contains(position);
            reward.isInFactory = !inShip;
            reward.isInElevator = inShip;
            reward.isInShipRoom = inShip;
            reward.NetworkObject.Spawn(true);
            // The integer Random.Range excludes its upper bound, so the value is 70 to 100
            // inclusive; it is assigned after Spawn.
            reward.AssignValueOnServer(UnityEngine.Random.Range(70, 101));
            return reward;
        }
        catch (Exception exception)
        {
            if (instance != null) Destroy(instance);
            MuffetPlugin.Log.LogError("[MuffetTrade] Tea reward spawn failed: " + exception);
            return null;
        }
    }

    /// <summary>
    /// Only the paying player's client reacts, and it just logs that the reward is waiting for a
    /// manual pickup.
    /// </summary>
    [ClientRpc]
    void RewardClientRpc(NetworkObjectReference teaRef, ulong playerId)
    {
        GameNetworkManager network = GameNetworkManager.Instance;
        PlayerControllerB local = network == null ? null : network.localPlayerController;
        if (local == null || local.actualClientId != playerId) return;
        MuffetPlugin.Log.LogInfo("[MuffetTea50] Reward spawned. E required for pickup; no automatic grab retry.");
    }
}
