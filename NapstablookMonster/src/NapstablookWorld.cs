/*
 * Spawns, drives and draws one ghost creature per landing, along with its tear puddles and visual
 * effects, and keeps clients in step with the host over named network messages. Each frame
 * NativeTick binds the message handlers and checks the round. The host then rolls for and places a
 * spawn, runs the mood state machine in Think and broadcasts state; clients ease toward the last
 * received pose. Mood rises over time and near players and falls under nearby boombox music, and
 * crying lays puddles that slow the local player. Long calm music evaporates the puddles in pairs.
 * When the round ends, Clear tears everything down, and the host tells clients to do the same.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using HarmonyLib;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.Rendering;

namespace NapstablookMonster
{
    internal sealed class NapstablookWorld : MonoBehaviour
    {
        /// <summary>
        /// Set in Awake and cleared in OnDestroy only while it still points at this instance, so
        /// destroying an older instance never erases a newer one's registration.
        /// </summary>
        public static NapstablookWorld Active;

        /// <summary>
        /// Channel names for the state, puddle, reset and purification packets. Host and clients
        /// must register identical strings, so a peer using a different name silently receives
        /// nothing on that channel.
        /// </summary>
        const string NetState="raldabex.napsta.state.2",NetWater="raldabex.napsta.water.2",NetReset="raldabex.napsta.clear.1",NetPurify="raldabex.napsta.purify.1";
        /// <summary>
        /// waterTemplate is loaded from disk once and cloned for each puddle. puddleLoadFailed
        /// latches after a missing or broken puddle file, so the error is logged once and puddles
        /// are never attempted again this session.
        /// </summary>
        NetworkManager network;GameObject ghost;GlbScene model,waterTemplate; bool puddleLoadFailed; Mesh heartShape;Material heartMaterial;float lastStarSpawn;bool warnedStarTemplate;float lastHeartSpawn; bool musicActive;
        /// <summary>
        /// PurificationPairInterval is the gap between successive puddle pairs starting to
        /// evaporate, and PurificationPairFadeDuration is how long one pair takes. The 2.2 value is
        /// also reused as the spawn fade length and as the collider's minimum length.
        /// </summary>
        AudioSource ambientSource,accentSource;MoodState previousAudioState=MoodState.Spawning;float nextHappySound;bool lastHappyMusic;float happyMusicTime;bool purificationActive;float purificationStarted;const float PurificationPairInterval=2.35f,PurificationPairFadeDuration=2.2f;float lastEvapMote;
        readonly List<HeartPop>hearts=new List<HeartPop>();readonly List<NativeStarPop>worldStars=new List<NativeStarPop>();readonly AudioClip[]soundClips=new AudioClip[4];readonly List<EvaporationMote>evaporationMotes=new List<EvaporationMote>();Material evaporationMaterial;Mesh evaporationMesh;
        /// <summary>
        /// puddles stays ordered oldest first: index 0 is evicted when the cap is reached and the
        /// last entry is the newest. Evicted puddles sit in fadingPuddles until their shrink ends.
        /// waterSequence hands out ids and never moves below any id received.
        /// </summary>
        List<PuddleStamp>puddles=new List<PuddleStamp>();readonly List<PuddleStamp>fadingPuddles=new List<PuddleStamp>();int waterSequence;
        /// <summary>
        /// mood stays in 0..100. phaseTime counts seconds since the last state change and drives
        /// both the timers and the animation time. elapsed only feeds the music sway. remoteTarget
        /// and remoteYaw are the client's interpolation goals.
        /// </summary>
        NavMeshAgent nav;BoxCollider obstruction;Mesh lyingColliderBakeMesh;float nextLyingColliderFit;Vector3 localTarget,remoteTarget;float mood,phaseTime,elapsed,lastSend,lastWater,lastTargetPick,remoteYaw,remoteMood,nextSyncAll,nextDevListScan;
        /// <summary>
        /// landedLast detects the frame on which the round ends. landingRollCompleted limits each
        /// landing to one spawn roll, and landingRollSucceeded stays true while a won roll still
        /// waits for a valid spawn point.
        /// </summary>
        MoodState state=MoodState.Wander;bool landedLast,localSpawned,devSpawned,landingRollCompleted,landingRollSucceeded;float nextNaturalSpawnAttempt,nextNaturalSpawnWarn;bool tickReported;
        /// <summary>
        /// Both dictionaries are keyed by player instance id. They hold the player's speed before
        /// the puddle slowdown and the slowed speed this code set, so the original is restored only
        /// when nothing else has changed the speed since.
        /// </summary>
        readonly Dictionary<int,float>speedBefore=new Dictionary<int,float>();readonly Dictionary<int,float>appliedSpeed=new Dictionary<int,float>();
        /// <summary>
        /// The fixed seed makes the host's spawn-point and effect randomness repeat identically
        /// each session. lastFrame stores the last frame NativeTick ran.
        /// </summary>
        System.Random random=new System.Random(38211);int lastFrame=-1;
        bool IsHost=>network!=null&&network.IsServer;
        /// <summary>
        /// True while the ship has landed and is not in ship phase, or whenever a dev spawn is
        /// active. It is always false while the ship is leaving or a round manager is absent, even
        /// for dev spawns.
        /// </summary>
        bool IsInRound{get{StartOfRound s=StartOfRound.Instance;
            if(s==null||RoundManager.Instance==null||s.shipIsLeaving)return false;
            return s.shipHasLanded&&!s.inShipPhase||devSpawned;}}

        void Awake()
        {
            Active=this;
            // The runtime object survives scene loads, so its state and handlers persist across
            // levels until it is destroyed.
            DontDestroyOnLoad(gameObject);
        }
        void OnDestroy()
        {
            // Releases everything this runtime owns: network handlers, scene objects, the puddle
            // template that was kept alive across scenes, and the runtime-created audio clips,
            // mesh and material.
            NapstablookPlugin.ModLogger?.LogWarning("[NAP DEV18] World runtime destroyed; next game/UI frame will recreate it.");
            if(Active==this)Active=null;
            Unbind();Clear();
            if(waterTemplate!=null)waterTemplate.Dispose();
            for(int i=0;i<soundClips.Length;i++)if(soundClips[i]!=null)Destroy(soundClips[i]);
            if(evaporationMaterial!=null)Destroy(evaporationMaterial);
            if(evaporationMesh!=null)Destroy(evaporationMesh);
        }
        void Unbind()
        {
            if(network==null)return;
            // Each unregister has its own try, so one failure cannot skip the rest. network is
            // then nulled, so Bind re-registers from scratch on a later frame.
            try{network.CustomMessagingManager.UnregisterNamedMessageHandler(NetState);}catch{}
            try{network.CustomMessagingManager.UnregisterNamedMessageHandler(NetWater);}catch{}
            try{network.CustomMessagingManager.UnregisterNamedMessageHandler(NetReset);}catch{}
            try{network.CustomMessagingManager.UnregisterNamedMessageHandler(NetPurify);}catch{}
            try{network.OnClientConnectedCallback-=ClientConnected;}catch{}
            network=null;
        }
        void Bind()
        {
            NetworkManager current=NetworkManager.Singleton;
            if(current==network&&(current==null||current.CustomMessagingManager!=null))return;
            Unbind();
            if(current==null||current.CustomMessagingManager==null)return;
            network=current;
            current.CustomMessagingManager.RegisterNamedMessageHandler(NetState,ReceiveState);
            current.CustomMessagingManager.RegisterNamedMessageHandler(NetWater,ReceiveWater);
            current.CustomMessagingManager.RegisterNamedMessageHandler(NetReset,ReceiveReset);
            current.CustomMessagingManager.RegisterNamedMessageHandler(NetPurify,ReceivePurify);
            // Hooks client connects so the host can push a full snapshot to each newcomer.
            current.OnClientConnectedCallback+=ClientConnected;
        }

        void Update()
        {
            NativeTick();
        }

        internal void NativeTick()
        {
            // Later calls within the same frame return here, so timers, spawn rolls and broadcasts
            // advance at most once per frame.
            if (lastFrame == Time.frameCount) return;
            lastFrame = Time.frameCount;
            if(!tickReported){tickReported=true;NapstablookPlugin.ModLogger?.LogInfo("[NAP v16] Persistent world frame running; landing chance rolls enabled.");}
            Bind();
            // Uses unscaled time so the 3 s rescan still runs while the game is paused, and the
            // dev dropdown patch is reapplied to whichever quick menu currently exists.
            if (Time.unscaledTime > nextDevListScan)
            {
                nextDevListScan = Time.unscaledTime + 3.0f;
                QuickMenuManager qmm = FindObjectOfType<QuickMenuManager>();
                if (qmm != null) NapstablookDevDropdownPatch.Ensure(qmm);
            }
            if (IsHost && NapstablookPlugin.EnableDebugHotkeys.Value && DevKeyReader.Pressed("f8Key"))
            {
                GameNetworkManager gnm = GameNetworkManager.Instance;
                GameNetcodeStuff.PlayerControllerB player = gnm != null ? gnm.localPlayerController : null;
                if (player == null)
                {
                    NapstablookPlugin.ModLogger.LogWarning("F8 spawn ignored: local player not ready.");
                }
                else
                {
                    // The F8 spawn goes 3 m ahead of the local player and snaps to the nearest
                    // NavMesh point within 6 m. If sampling fails, the raw point is used.
                    Vector3 spawnPos = player.transform.position + player.transform.forward * 3.0f;
                    NavMeshHit hit;
                    if (NavMesh.SamplePosition(spawnPos, out hit, 6.0f, NavMesh.AllAreas)) spawnPos = hit.position;
                    SpawnFromDev(spawnPos);
                    NapstablookPlugin.ModLogger.LogInfo("F8 manual DEV spawn requested at " + spawnPos);
                }
            }
            if (!IsInRound)
            {
                // Runs only on the first frame after the round ends: the host tells clients to
                // reset, and every peer clears. After that, landedLast stays false and later
                // frames just return.
                if (landedLast)
                {
                    if (IsHost) SendReset();
                    Clear();
                }

                landedLast = false;
                return;
            }

            landedLast = true;
            if (IsHost)
                HandleLandingSpawn();

            if (IsHost && NapstablookPlugin.EnableDebugHotkeys.Value && ghost != null)
            {
                if (DevKeyReader.Pressed("f6Key"))
                {
                    // Host debug keys step mood by 25 within 0..100 (for example 60 becomes 85,
                    // and 90 becomes 100) and broadcast at once instead of waiting for the 0.18 s
                    // send.
                    mood = Mathf.Clamp(mood + 25f, 0f, 100f);
                    SendState();
                }
                if (DevKeyReader.Pressed("f7Key"))
                {
                    mood = Mathf.Clamp(mood - 25f, 0f, 100f);
                    SendState();
                }
            }
            if (ghost == null) return;
            // Caps the frame step at 0.1 s so a hitch cannot jump timers: a 0.5 s frame advances
            // phaseTime by only 0.1.
            float dt = Mathf.Min(Time.deltaTime, 0.1f);
            elapsed += dt;
            phaseTime += dt;
            if (IsHost)
            {
                Think(dt);
                // State goes out about every 0.18 s, roughly 5.5 packets per second. Every 18 s
                // each remote client also gets the full snapshot ClientConnected sends, which
                // repairs anything a client missed.
                if (Time.time - lastSend > 0.18f)
                {
                    lastSend = Time.time;
                    SendState();
                }
                if (Time.time >= nextSyncAll)
                {
                    nextSyncAll = Time.time + 18.0f;
                    foreach (ulong id in network.ConnectedClientsIds)
                    {
                        if (id != network.LocalClientId)
                            ClientConnected(id);
                    }
                }
            }
            else
            {
                // A client moves a fraction of the remaining gap each frame, min(1, dt*7), about
                // 0.117 at 60 fps, so motion stays smooth between 0.18 s packets. Rotation eases
                // toward the host yaw at dt*5.
                ghost.transform.position = Vector3.Lerp(
                    ghost.transform.position,
                    remoteTarget,
                    Mathf.Min(1f, dt * 7f)
                );
                ghost.transform.rotation = Quaternion.Slerp(
                    ghost.transform.rotation,
                    Quaternion.Euler(0f, remoteYaw, 0f),
                    Mathf.Min(1f, dt * 5f)
                );
            }
            // These run on host and clients alike. Clients take state, phaseTime and musicActive
            // from packets, so their animation, sounds and effects follow the host.
            UpdateVisual(dt);
            UpdateHearts();
            UpdateNativeStars();
            UpdateAudio();
            AnimateWater();
            UpdateEvaporationMotes();
        }

        /// <summary>
        /// Host only. The first call creates the ghost and sets devSpawned, which keeps IsInRound
        /// true outside a landed round. Later calls move the existing ghost and restart its
        /// appearance from mood 0.
        /// </summary>
        public void SpawnFromDev(Vector3 location)
        {
            Bind();
            if (!IsHost) return;
            if (!localSpawned)
            {
                MakeGhost(location);
                localSpawned = true;
                devSpawned = true;
                mood = 0f;
                state = MoodState.Spawning;
                phaseTime = 0f;
                lastWater = Time.time;
                nextSyncAll = Time.time + 18.0f;
                NapstablookPlugin.ModLogger.LogInfo("DEV spawn requested at: " + location);
                SendState();
            }
            else
            {
                // Warp keeps an active agent and its transform consistent. When the agent is off
                // the NavMesh or disabled, the transform is moved directly.
                if (nav != null && nav.enabled && nav.isOnNavMesh) nav.Warp(location);
                else if (ghost != null) ghost.transform.position = location;
                mood = 0f;
                ChangeState(MoodState.Spawning);
                phaseTime = 0f;
                StopAI();
                NapstablookPlugin.ModLogger.LogInfo("DEV spawn repositioned existing Napstablook; appearance restarted");
                SendState();
            }
        }

        void HandleLandingSpawn()
        {
            StartOfRound start=StartOfRound.Instance;
            if(start==null||!start.shipHasLanded||start.inShipPhase||start.shipIsLeaving)
                return;
            // The roll happens once per landing, because landingRollCompleted resets only in
            // Clear. With natural spawning disabled, or when a ghost already exists, the roll
            // counts as done and failed.
            if(!landingRollCompleted)
            {
                landingRollCompleted=true;
                landingRollSucceeded=false;
                if(!NapstablookPlugin.EnableNaturalSpawn.Value)
                {
                    NapstablookPlugin.ModLogger.LogInfo("Natural Napstablook spawn disabled in config; DEV/F8 remains enabled.");
                    return;
                }
                if(localSpawned)
                {
                    NapstablookPlugin.ModLogger.LogInfo("Natural spawn skipped: Napstablook already exists (max 1).");
                    return;
                }
                // Random.value can return 1.0, so roll ranges over [0, 100]. The percent >= 100
                // check guarantees a spawn even when roll is exactly 100. At 15%, a roll of 14.3
                // spawns and 15.0 does not.
                int percent=Mathf.Clamp(NapstablookPlugin.LandingSpawnChancePercent.Value,0,100);
                float roll=UnityEngine.Random.value*100f;
                landingRollSucceeded=percent>=100||roll<percent;
                nextNaturalSpawnAttempt=Time.time+1f;
                nextNaturalSpawnWarn=Time.time+25f;
                NapstablookPlugin.ModLogger.LogInfo("Landing Napstablook roll: "+roll.ToString("F2")+" / "+percent+"% => "+(landingRollSucceeded?"selected; pending indoor spawn":"no spawn this landing"));
            }
            // After a won roll, the first attempt comes 1 s later, then retries follow every 2 s
            // until an interior point is found. A warning repeats every 25 s while the spawn is
            // pending.
            if(!landingRollSucceeded||localSpawned||Time.time<nextNaturalSpawnAttempt)return;
            nextNaturalSpawnAttempt=Time.time+2f;
            if(TrySpawn())
            {
                landingRollSucceeded=false;
                NapstablookPlugin.ModLogger.LogInfo("Natural Napstablook spawn completed (1 of 1 this landing).");
            }
            else if(Time.time>=nextNaturalSpawnWarn)
            {
                nextNaturalSpawnWarn=Time.time+25f;
                NapstablookPlugin.ModLogger.LogWarning("15% landing roll passed; waiting for a valid indoor NavMesh spawn node.");
            }
        }

        /// <summary>
        /// Matches the first branch of SpawnFromDev but leaves devSpawned false, so this ghost
        /// exists only while the landed-round conditions hold.
        /// </summary>
        bool TrySpawn()
        {
            if(!FindInteriorPoint(out Vector3 p))return false;
            MakeGhost(p);localSpawned=true;mood=0;state=MoodState.Spawning;phaseTime=0;lastWater=Time.time;nextSyncAll=Time.time+18.0f;
            NapstablookPlugin.ModLogger.LogInfo("Napstablook spawned indoors at "+p);
            SendState();
            return true;
        }

        /// <summary>
        /// Reads the round manager's interior node list by reflection, trying two field names and
        /// accepting GameObject or Transform items. If none are found, it falls back to objects
        /// tagged AINode whose names lack "outside". It then makes min(20, 3 × count) random picks,
        /// for example 12 for 4 nodes, and each must snap to NavMesh within 5 m. On failure pos
        /// stays zero.
        /// </summary>
        bool FindInteriorPoint(out Vector3 pos)
        {
            pos = Vector3.zero;
            RoundManager rm = RoundManager.Instance;
            if (rm == null) return false;
            List<Vector3> candidates = new List<Vector3>();

            try
            {
                BindingFlags flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
                FieldInfo insideField = typeof(RoundManager).GetField("insideAINodes", flags);
                object maybe = insideField?.GetValue(rm);
                if (maybe == null)
                {
                    FieldInfo allInside = typeof(RoundManager).GetField("allInsideAINodes", flags);
                    maybe = allInside?.GetValue(rm);
                }
                if (maybe is System.Collections.IEnumerable nodes)
                {
                    foreach (object item in nodes)
                    {
                        GameObject go = item as GameObject;
                        if (go != null)
                        {
                            candidates.Add(go.transform.position);
                            continue;
                        }
                        Transform t = item as Transform;
                        if (t != null) candidates.Add(t.position);
                    }
                }
            }
            catch { }

            if (candidates.Count == 0)
            {
                try
                {
                    // FindGameObjectsWithTag throws when the tag is undefined. The surrounding
                    // catch turns that case into an empty candidate list.
                    foreach (GameObject go in GameObject.FindGameObjectsWithTag("AINode"))
                    {
                        if (go == null || go.name.ToLowerInvariant().Contains("outside")) continue;
                        candidates.Add(go.transform.position);
                    }
                }
                catch { }
            }

            if (candidates.Count == 0) return false;
            for (int tries = 0; tries < Mathf.Min(20, candidates.Count * 3); tries++)
            {
                Vector3 candidate = candidates[random.Next(candidates.Count)];
                NavMeshHit hit;
                if (NavMesh.SamplePosition(candidate, out hit, 5f, NavMesh.AllAreas))
                {
                    pos = hit.position;
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Replaces any previous ghost. The agent is thin, ignores avoidance and has priority 99,
        /// the least important in Unity's scale, so other agents do not yield to it. Clients
        /// disable the agent because the host supplies their position. The blocking box starts
        /// disabled at 2.2 × 8 × 3.2. If the model load throws, the error is logged and the ghost
        /// keeps its agent, collider, audio and scan node.
        /// </summary>
        void MakeGhost(Vector3 pos)
        {
            DestroyGhostOnly();
            ghost = new GameObject("NAPSTABLOOK_MONSTER_AI");
            ghost.transform.position = pos;
            remoteTarget = pos;
            NavMeshAgent newNav = ghost.AddComponent<NavMeshAgent>();
            newNav.radius = 0.120f;
            newNav.height = 1.7f;
            newNav.speed = 1.18f;
            newNav.acceleration = 5f;
            newNav.angularSpeed = 240f;
            newNav.obstacleAvoidanceType = ObstacleAvoidanceType.NoObstacleAvoidance;
            newNav.avoidancePriority = 99;
            nav = newNav;
            if (!IsHost) nav.enabled = false;
            BoxCollider newObstruction = ghost.AddComponent<BoxCollider>();
            newObstruction.size = new Vector3(PurificationPairFadeDuration, 8f, 3.2f);
            newObstruction.center = new Vector3(0f, 3.85f, 0f);
            newObstruction.enabled = false;
            obstruction = newObstruction;
            // Must come after the ghost exists, because the audio sources are parented to
            // ghost.transform.
            InstallAudioSources();
            AddScanNode(ghost);
            try
            {
                string path = Path.Combine(NapstablookPlugin.Folder, "Napstablook_Animated.glb");
                model = GlbScene.Open(path, false);
                model.Root.transform.SetParent(ghost.transform, false);
                model.Root.transform.localRotation = Quaternion.Euler(0, 90, 0);
                model.Animate("01_Wander_Loop", 0, true);
                model.SetMoodVisual((int)MoodState.Spawning, 0f);
            }
            catch(Exception exception)
            {
                NapstablookPlugin.ModLogger.LogError("Could not load character GLB: " + exception);
            }
        }

        /// <summary>
        /// Adds a trigger child 1.05 up so players can scan the ghost from 1 to 22 units away with
        /// line of sight. The ScanNode layer is applied only if it exists, and any failure just
        /// logs a warning.
        /// </summary>
        static void AddScanNode(GameObject owner)
        {
            try
            {
                GameObject scanObject = new GameObject("ScanNode");
                scanObject.transform.SetParent(owner.transform, false);
                scanObject.transform.localPosition = new Vector3(0f, 1.05f, 0f);
                int scanLayer = LayerMask.NameToLayer("ScanNode");
                if (scanLayer >= 0) scanObject.layer = scanLayer;
                BoxCollider scanCollider = scanObject.AddComponent<BoxCollider>();
                scanCollider.isTrigger = true;
                scanCollider.size = new Vector3(0.9f, 1.8f, 0.9f);
                ScanNodeProperties scan = scanObject.AddComponent<ScanNodeProperties>();
                scan.headerText = NapstablookPlugin.ScanName;
                scan.subText = NapstablookPlugin.ScanDescription;
                scan.nodeType = 1;
                scan.minRange = 1;
                scan.maxRange = 22;
                scan.requiresLineOfSight = true;
                scan.creatureScanID = -1;
            }
            catch (Exception exception)
            {
                NapstablookPlugin.ModLogger.LogWarning("Napstablook scan node setup failed: " + exception.Message);
            }
        }

        /// <summary>
        /// Host only. The music check runs every tick and feeds musicActive, which is broadcast.
        /// Purification needs music, mood at or below 20, and Wander or Recovery state: after 5 s
        /// of that with puddles present it starts, and it finishes at (ceil(n/2) - 1) × 2.35 + 2.2
        /// + 0.1 s. For 5 puddles that is 2 × 2.35 + 2.3 = 7.0 s. Breaking any condition resets the
        /// timer and cancels.
        /// </summary>
        void Think(float dt)
        {
            if (ghost == null) return;
            bool music=MusicIsPlayingNearby();
            musicActive=music;
            if (music&&mood<=20f&&(state==MoodState.Wander||state==MoodState.Recovery))
            {
                happyMusicTime+=dt;
                if(happyMusicTime>=5f&&!purificationActive&&puddles.Count>0)BeginPurification();
                if(purificationActive&&Time.time-purificationStarted>=(Mathf.CeilToInt(puddles.Count/2f)-1)*PurificationPairInterval+PurificationPairFadeDuration+0.1f)FinishPurification();
            }
            else if(happyMusicTime>0f||purificationActive)
            {
                happyMusicTime=0f;
                if(purificationActive)CancelPurification();
            }
            // During Spawning the ghost holds still and mood is frozen, because the method returns
            // before the mood update. After 2.2 s, matching the visual fade-in, it switches to
            // Wander.
            if (state == MoodState.Spawning)
            {
                StopAI();
                if (phaseTime >= PurificationPairFadeDuration)
                    ChangeState(MoodState.Wander);
                return;
            }
            // Per second, mood gains MoodGain, plus NearbyMoodGain while a player is close, or
            // loses MusicReduction while music plays. With MoodGain 2 and NearbyMoodGain 3, ten
            // seconds beside a player add 50, which pushes Wander past 40 into Falling.
            float moodGain = NapstablookPlugin.MoodGain.Value + (HasNearbyPlayer() ? NapstablookPlugin.NearbyMoodGain.Value : 0f);
            mood = Mathf.Clamp(mood + (music ? -NapstablookPlugin.MusicReduction.Value : moodGain) * dt, 0f, 100f);
            // Music only pulls the ghost back once mood has dropped to 20 or below, and only from
            // Falling, Lying, Vanishing or Crying into Recovery.
            if (music && mood <= 20f && state != MoodState.Wander && state != MoodState.Recovery) ChangeState(MoodState.Recovery);
            switch (state)
            {
                // Wander at mood 70 or above goes to Crying, and at 40 or above to Falling.
                // Falling then leads to Lying or Crying, Lying to Vanishing, and Vanishing back to
                // Wander. Because mood keeps rising in these states, reaching 70 at any step
                // diverts to Crying.
                case MoodState.Wander:
                    MoveAI(1.18f);
                    if (mood >= 70f) ChangeState(MoodState.Crying);
                    else if (mood >= 40f) ChangeState(MoodState.Falling);
                    break;
                case MoodState.Falling:
                    StopAI();
                    if (phaseTime >= 2.8f) ChangeState(mood >= 70f ? MoodState.Crying : MoodState.Lying);
                    break;
                case MoodState.Lying:
                    StopAI();
                    if (mood >= 70f) ChangeState(MoodState.Crying);
                    else if (phaseTime >= 11.7f) ChangeState(MoodState.Vanishing);
                    break;
                case MoodState.Vanishing:
                    StopAI();
                    if (mood >= 70f) ChangeState(MoodState.Crying);
                    else if (phaseTime >= 1.5f)
                    {
                        // While fully transparent, relocate only within already-loaded indoor NavMesh/nodes.
                        if (FindInteriorPoint(out Vector3 restPoint))
                        {
                            if (nav != null && nav.enabled && nav.isOnNavMesh) nav.Warp(restPoint);
                            else ghost.transform.position = restPoint;
                        }
                        ChangeState(mood >= 70f ? MoodState.Crying : MoodState.Wander);
                    }
                    break;
                // This switch has no exit from Crying. Only the music rule above moves it to
                // Recovery.
                case MoodState.Crying:
                    MoveAI(0.78f);
                    // A new puddle needs at least 5 s since the last one and at least 2 m (squared
                    // distance 4) from the newest puddle, which sits at the end of the list.
                    // Crying in place therefore lays no further puddles.
                    if (Time.time - lastWater >= 5f && (puddles.Count == 0 || (puddles[puddles.Count - 1].Position - ghost.transform.position).sqrMagnitude >= 4f))
                    {
                        lastWater = Time.time;
                        AddWater(ghost.transform.position, NapstablookPlugin.PuddleSize.Value, true);
                    }
                    break;
                case MoodState.Recovery:
                    StopAI();
                    if (phaseTime >= 2.6f) ChangeState(MoodState.Wander);
                    break;
            }
        }

        /// <summary>
        /// Scans every boombox each host tick and compares squared distances, avoiding square
        /// roots. Lookup errors are logged only on frames divisible by 900.
        /// </summary>
        bool MusicIsPlayingNearby()
        {
            try
            {
                foreach (BoomboxItem box in FindObjectsOfType<BoomboxItem>())
                {
                    if (box == null || box.boomboxAudio == null || !box.boomboxAudio.isPlaying) continue;
                    if ((box.transform.position - ghost.transform.position).sqrMagnitude <= NapstablookPlugin.MusicRange.Value * NapstablookPlugin.MusicRange.Value)
                        return true;
                }
            }
            catch (Exception exception)
            {
                if (Time.frameCount % 900 == 0) NapstablookPlugin.ModLogger.LogWarning("Boombox lookup: " + exception.Message);
            }
            return false;
        }

        /// <summary>
        /// Only living, player-controlled characters within PlayerMoodRadius count. Any exception
        /// counts as no player nearby.
        /// </summary>
        bool HasNearbyPlayer()
        {
            try
            {
                StartOfRound roundStart = StartOfRound.Instance;
                if (roundStart == null || roundStart.allPlayerScripts == null) return false;
                float radiusSq = NapstablookPlugin.PlayerMoodRadius.Value * NapstablookPlugin.PlayerMoodRadius.Value;
                foreach (GameNetcodeStuff.PlayerControllerB player in roundStart.allPlayerScripts)
                {
                    if (player == null || !player.isPlayerControlled || player.isPlayerDead) continue;
                    if ((player.transform.position - ghost.transform.position).sqrMagnitude <= radiusSq) return true;
                }
            }
            catch (Exception exception)
            {
                if (Time.frameCount % 900 == 0) NapstablookPlugin.ModLogger.LogWarning("Nearby player scan: " + exception.Message);
            }
            return false;
        }

        /// <summary>
        /// Re-entering the current state is ignored, so phaseTime is not reset. Crying backdates
        /// lastWater by 2.6 s, so the first puddle comes after 2.4 s instead of 5. Wander zeroes
        /// lastTargetPick, forcing a new destination on the next MoveAI. Every change is broadcast
        /// at once.
        /// </summary>
        void ChangeState(MoodState next)
        {
            if (state == next) return;
            state = next;
            phaseTime = 0;
            if (state == MoodState.Spawning && model != null)
            {
                model.Animate("01_Wander_Loop", 0, true);
                model.SetMoodVisual((int)MoodState.Spawning, 0f);
            }
            if (state == MoodState.Crying)
            {
                lastWater = Time.time - 2.6f;
                happyMusicTime=0f;
                if(purificationActive)CancelPurification();
            }
            if (state == MoodState.Wander) lastTargetPick = 0;
            SendState();
        }

        /// <summary>
        /// Chooses a new interior destination when 7 s have passed, when there is no path, or when
        /// within 0.8 m of the goal. The ghost turns toward its velocity only above a small speed,
        /// which avoids jitter while nearly stopped.
        /// </summary>
        void MoveAI(float speed)
        {
            if (nav == null || !nav.enabled || !nav.isOnNavMesh) return;
            nav.speed = speed;
            nav.isStopped = false;
            if (Time.time - lastTargetPick > 7f || !nav.hasPath || nav.remainingDistance < 0.8f)
            {
                lastTargetPick = Time.time;
                if (FindInteriorPoint(out Vector3 target))
                {
                    localTarget = target;
                    nav.SetDestination(target);
                }
            }
            Vector3 v = nav.velocity;
            if (v.sqrMagnitude > 0.03f)
            {
                Quaternion look = Quaternion.LookRotation(v.normalized, Vector3.up);
                ghost.transform.rotation = Quaternion.Slerp(ghost.transform.rotation, look, Time.deltaTime * 2f);
            }
        }

        /// <summary>
        /// Stops the agent in place and zeroes its velocity, so it does not coast. An agent that is
        /// off the NavMesh is left alone.
        /// </summary>
        void StopAI()
        {
            if (nav != null && nav.enabled && nav.isOnNavMesh)
            {
                nav.isStopped = true;
                nav.velocity = Vector3.zero;
            }
        }

        /// <summary>
        /// Chooses the clip and its time from state and phaseTime. Falling compresses a 5.2 s clip
        /// into 2.8 s (phaseTime 1.4 plays at 2.6 s). Crying plays the puddle clip once for 7 s,
        /// then loops the cry clip from time phaseTime - 7.
        /// </summary>
        void UpdateVisual(float dt)
        {
            if (model != null)
            {
                float animTimeSeconds = phaseTime;
                string anim = "01_Wander_Loop";
                bool loop = true;
                switch (state)
                {
                    case MoodState.Spawning: anim = "01_Wander_Loop"; break;
                    case MoodState.Falling:
                        anim = "02_Sad_Fall_LieDown";
                        animTimeSeconds = phaseTime * 5.2f / 2.8f;
                        loop = false;
                        break;
                    case MoodState.Lying:
                        anim = "05_Sad_Lying_Loop";
                        break;
                    case MoodState.Vanishing:
                        anim = "05_Sad_Lying_Loop";
                        break;
                    case MoodState.Crying:
                        anim = phaseTime < 7f ? "03_Cry_Create_Puddle" : "04_Cry_Loop";
                        animTimeSeconds = phaseTime < 7f ? phaseTime : phaseTime - 7f;
                        loop = phaseTime >= 7f;
                        break;
                    case MoodState.Recovery: anim = "06_Recovery"; loop = false; break;
                }
                model.Animate(anim, animTimeSeconds, loop);
                bool spawning = state == MoodState.Spawning;
                // The spawn fade is a smoothstep over 2.2 s: at phaseTime 1.1 it is 0.5, which
                // puts the model at height -0.225 + 0.12 = -0.105 and scale 0.86, rising from
                // -0.45 and 0.72.
                float fade01 = Mathf.Clamp01(phaseTime / PurificationPairFadeDuration);
                float spawnFade = fade01 * fade01 * (3f - 2f * fade01);
                // While music plays in Wander or Recovery, the model rolls ±7° and bobs up to
                // 0.105 on a sine of elapsed × 9.
                bool licking = !spawning && musicActive && (state == MoodState.Wander || state == MoodState.Recovery);
                float lick = licking ? Mathf.Sin(elapsed * 9f) : 0f;
                model.Root.transform.localRotation =
                    Quaternion.Euler(0, 90, 0) *
                    Quaternion.Euler(0, 0, licking ? lick * 7f : 0f);
                model.Root.transform.localPosition = spawning
                    ? new Vector3(0f, -0.45f * (1f - spawnFade) + 0.12f * Mathf.Sin(spawnFade * Mathf.PI), 0f)
                    : new Vector3(0f, licking ? Mathf.Abs(lick) * 0.105f : 0f, 0f);
                model.Root.transform.localScale = Vector3.one * (spawning ? Mathf.Lerp(0.72f, 1.0f, spawnFade) : 1f);
                // Vanishing fades from 1 to 0 over 1.5 s, the moment Think relocates the ghost, so
                // the jump happens while it is invisible.
                float fade = spawning ? spawnFade : (state == MoodState.Vanishing ? Mathf.Clamp01(1f - phaseTime / 1.5f) : 1f);
                model.SetMoodVisual((int)state, fade);
            }
            if (obstruction != null)
            {
                // The body blocks movement throughout Lying, in the last 0.7 s of Falling (past
                // 2.1 of 2.8) and in the first second of Vanishing. The box is refit as soon as it
                // turns on, then at most every 0.2 s.
                bool blockingBody = state == MoodState.Lying || (state == MoodState.Falling && phaseTime > 2.1f) || (state == MoodState.Vanishing && phaseTime < 1f);
                if (blockingBody)
                {
                    if (!obstruction.enabled || Time.time >= nextLyingColliderFit)
                    {
                        nextLyingColliderFit = Time.time + 0.2f;
                        FitFullBodyLyingCollider();
                    }
                }
                obstruction.enabled = blockingBody;
            }
        }

        /// <summary>
        /// Finds the first enabled skinned renderer that has an ancestor named Ghost_Cloth_Skinned
        /// below the model root. It bakes that renderer's current pose into a mesh reused between
        /// calls, then moves the eight bounds corners into ghost space to get an axis-aligned
        /// footprint.
        /// </summary>
        void FitFullBodyLyingCollider()
        {
            if (model == null || model.Root == null || obstruction == null || ghost == null) return;
            try
            {
                // Sample the actual rendered skin, not a joint proxy. This is the cloth body itself.
                SkinnedMeshRenderer clothSkin = null;
                foreach (SkinnedMeshRenderer candidate in model.Root.GetComponentsInChildren<SkinnedMeshRenderer>())
                {
                    if (candidate == null || !candidate.enabled) continue;
                    Transform parent = candidate.transform;
                    while (parent != null && parent != model.Root.transform)
                    {
                        if (parent.name == "Ghost_Cloth_Skinned") { clothSkin = candidate; break; }
                        parent = parent.parent;
                    }
                    if (clothSkin != null) break;
                }
                if (clothSkin == null) return;
                if (lyingColliderBakeMesh == null) lyingColliderBakeMesh = new Mesh();
                clothSkin.BakeMesh(lyingColliderBakeMesh);
                Bounds skinBounds = lyingColliderBakeMesh.bounds;
                Vector3 skinMin = skinBounds.min;
                Vector3 skinMax = skinBounds.max;
                Vector3 localMin = new Vector3(float.PositiveInfinity, float.PositiveInfinity, float.PositiveInfinity);
                Vector3 localMax = new Vector3(float.NegativeInfinity, float.NegativeInfinity, float.NegativeInfinity);
                // Transform all eight skin-mesh corners, not just renderer bounds. This keeps the full cloth footprint.
                for (int x = 0; x < 2; x++)
                {
                    for (int y = 0; y < 2; y++)
                    {
                        for (int z = 0; z < 2; z++)
                        {
                            Vector3 bakedCorner = new Vector3(
                                x == 0 ? skinMin.x : skinMax.x,
                                y == 0 ? skinMin.y : skinMax.y,
                                z == 0 ? skinMin.z : skinMax.z);
                            Vector3 worldCorner = clothSkin.transform.TransformPoint(bakedCorner);
                            Vector3 localCorner = ghost.transform.InverseTransformPoint(worldCorner);
                            localMin = Vector3.Min(localMin, localCorner);
                            localMax = Vector3.Max(localMax, localCorner);
                        }
                    }
                }

                // Long horizontal side is the body direction; full vertical extent remains tall but finite.
                float desiredLength = Mathf.Clamp(localMax.x - localMin.x + 0.32f, PurificationPairFadeDuration, 7.0f);
                float desiredWidth = Mathf.Clamp(localMax.z - localMin.z + 0.32f, 3.2f, 8.0f);
                obstruction.size = new Vector3(desiredLength, 8.0f, desiredWidth);
                obstruction.center = new Vector3((localMin.x + localMax.x) * 0.5f, 3.85f, (localMin.z + localMax.z) * 0.5f);
            }
            catch (Exception exception)
            {
                NapstablookPlugin.ModLogger.LogWarning("Could not fit lying wall to cloth skin; using tall fallback: " + exception.Message);
                obstruction.size = new Vector3(PurificationPairFadeDuration, 8.0f, 3.2f);
                obstruction.center = new Vector3(0f, 3.85f, 0f);
            }
        }

        
        
        /// <summary>
        /// Slots are fixed by position: 0 wander, 1 lie down, 2 crying, 3 happy, as UpdateAudio
        /// indexes them. Only empty slots are loaded, so a failed file is retried on the next ghost
        /// creation. Loaded clips outlive ghosts and are destroyed in OnDestroy.
        /// </summary>
        void LoadAudioIfNeeded()
        {
            string[] files = new string[] { "wander.wav", "lie_down.wav", "crying.wav", "happy.wav" };
            for (int i = 0; i < files.Length; i++)
            {
                if (soundClips[i] != null) continue;
                try
                {
                    string path = Path.Combine(NapstablookPlugin.Folder, "sounds", files[i]);
                    soundClips[i] = NapstaWavLoader.Load(path);
                    if (soundClips[i] != null)
                        NapstablookPlugin.ModLogger.LogInfo("Audio ready: " + files[i] + " (" + soundClips[i].length.ToString("F2") + "s), " + path);
                }
                catch (Exception exception)
                {
                    NapstablookPlugin.ModLogger.LogError("Could not load sound " + files[i] + ": " + exception.Message);
                }
            }
        }

        /// <summary>
        /// Creates a fully 3D, linear-falloff source 0.9 above the ghost with no doppler shift.
        /// Callers override its loop, volume and distances.
        /// </summary>
        AudioSource MakeSpatialSource(string sourceName)
        {
            GameObject audioObject = new GameObject(sourceName);
            audioObject.transform.SetParent(ghost.transform, false);
            audioObject.transform.localPosition = Vector3.up * 0.9f;
            AudioSource source = audioObject.AddComponent<AudioSource>();
            source.playOnAwake = false;
            source.spatialBlend = 1f;
            source.rolloffMode = AudioRolloffMode.Linear;
            source.minDistance = 1.8f;
            source.maxDistance = 17f;
            source.dopplerLevel = 0f;
            source.volume = 0.65f;
            return source;
        }

        /// <summary>
        /// Both sources are children of the ghost, so they are destroyed with it. DestroyGhostOnly
        /// only drops the references, and UpdateAudio does nothing until new sources exist.
        /// </summary>
        void InstallAudioSources()
        {
            LoadAudioIfNeeded();
            ambientSource = MakeSpatialSource("Napstablook_Ambient_State_SFX");
            ambientSource.loop = true;
            ambientSource.volume = 0.8f;
            ambientSource.minDistance = 3.2f;
            ambientSource.maxDistance = 24f;
            accentSource = MakeSpatialSource("Napstablook_Action_SFX");
            accentSource.loop = false;
            accentSource.volume = 0.7f;
            previousAudioState = MoodState.Spawning;
            nextHappySound = 0f;
            lastHappyMusic = false;
        }

        /// <summary>
        /// The ambient loop plays the wander clip while wandering without music, the crying clip
        /// while crying, and nothing otherwise. It restarts only when the desired clip changes or
        /// playback has stopped.
        /// </summary>
        void UpdateAudio()
        {
            if (ambientSource == null || accentSource == null) return;
            AudioClip desired = (state == MoodState.Wander && !musicActive) ? soundClips[0] : (state == MoodState.Crying ? soundClips[2] : null);
            if (ambientSource.clip != desired)
            {
                ambientSource.Stop();
                ambientSource.clip = desired;
                if (desired != null) ambientSource.Play();
            }
            else if (desired != null && !ambientSource.isPlaying)
            {
                ambientSource.Play();
            }

            // The lie-down sound plays once, on the first audio frame in Falling, detected by
            // comparing against previousAudioState.
            if (state == MoodState.Falling && previousAudioState != MoodState.Falling && soundClips[1] != null)
                accentSource.PlayOneShot(soundClips[1]);

            bool happyMusic = musicActive && (state == MoodState.Recovery || state == MoodState.Wander);
            // The happy sound plays the moment music-happiness begins and then at most every 4.2
            // s. If its clip is missing, nextHappySound is not advanced.
            if (happyMusic)
            {
                if (!lastHappyMusic || Time.time >= nextHappySound)
                {
                    if (soundClips[3] != null)
                    {
                        accentSource.PlayOneShot(soundClips[3]);
                        nextHappySound = Time.time + 4.2f;
                    }
                }
            }
            lastHappyMusic = happyMusic;
            previousAudioState = state;
        }

        /// <summary>
        /// Traces the classic heart curve at 48 points, x = 16 sin³t and y = 13cos t - 5cos2t -
        /// 2cos3t - cos4t, scaled by 0.035 to about 1.1 units wide. It fans triangles from centre
        /// vertex 0, and the last segment wraps back to vertex 1.
        /// </summary>
        Mesh MakeHeartMesh()
        {
            const int segments = 48;
            Vector3[] vertices = new Vector3[segments + 1];
            vertices[0] = Vector3.zero;
            for (int i = 0; i < segments; i++)
            {
                float t = (Mathf.PI * 2f) * i / segments;
                float sin = Mathf.Sin(t), cos = Mathf.Cos(t);
                float x = 16f * sin * sin * sin;
                float y = 13f * cos - 5f * Mathf.Cos(2f * t) - 2f * Mathf.Cos(3f * t) - Mathf.Cos(4f * t);
                vertices[i + 1] = new Vector3(x * 0.035f, y * 0.035f, 0f);
            }
            int[] triangles = new int[segments * 6];
            for (int i = 0; i < segments; i++)
            {
                int current = i + 1;
                int next = ((i + 1) % segments) + 1;
                // Each segment is written twice with opposite winding, so the flat heart shows
                // from both sides under back-face culling.
                triangles[i * 6] = 0;
                triangles[i * 6 + 1] = current;
                triangles[i * 6 + 2] = next;
                triangles[i * 6 + 3] = 0;
                triangles[i * 6 + 4] = next;
                triangles[i * 6 + 5] = current;
            }
            Mesh mesh = new Mesh { name = "Napstablook_MusicHeart_3D" };
            mesh.vertices = vertices;
            mesh.triangles = triangles;
            Vector3[] normals = new Vector3[vertices.Length];
            for (int i = 0; i < normals.Length; i++) normals[i] = Vector3.forward;
            mesh.normals = normals;
            return mesh;
        }

        /// <summary>
        /// The mesh and base material are shared, but each heart gets its own material copy so its
        /// opacity fades independently. That copy is destroyed with the heart. Hearts start 1.35 to
        /// 2.15 above the ghost, within ±0.6 horizontally.
        /// </summary>
        void SpawnHeart()
        {
            if (ghost == null) return;
            if (heartMaterial == null)
            {
                heartMaterial = NapstaRuntimeMaterials.Make(
                    "Napstablook_Pink_Music_Heart",
                    new Color(1f, 0.46f, 0.7f, 0.96f),
                    null,
                    true
                );
                if (heartMaterial == null) return;
            }
            if (heartShape == null) heartShape = MakeHeartMesh();
            GameObject heart = new GameObject("Napstablook_Music_Heart");
            heart.AddComponent<MeshFilter>().sharedMesh = heartShape;
            MeshRenderer renderer = heart.AddComponent<MeshRenderer>();
            Material instanceMaterial = new Material(heartMaterial);
            renderer.sharedMaterial = instanceMaterial;
            renderer.shadowCastingMode = ShadowCastingMode.Off;
            renderer.receiveShadows = false;
            HeartPop popped = new HeartPop
            {
                Object = heart,
                Material = instanceMaterial,
                Born = Time.time,
                Duration = 1.45f,
                Start = ghost.transform.position + Vector3.up * (1.35f + (float)random.NextDouble() * 0.8f) +
                    new Vector3((float)(random.NextDouble() - 0.5) * 1.2f, 0f, (float)(random.NextDouble() - 0.5) * 1.2f)
            };
            heart.transform.position = popped.Start;
            heart.transform.localScale = Vector3.one * 0.01f;
            hearts.Add(popped);
        }

        void UpdateHearts()
        {
            // While music is active, one heart appears every 0.36 s.
            if (ghost != null && musicActive && Time.time - lastHeartSpawn >= 0.36f)
            {
                lastHeartSpawn = Time.time;
                SpawnHeart();
            }
            // The loop runs backward, so RemoveAt does not skip the next entry. Each heart lives
            // 1.45 s: it rises 0.95, turns to face the main camera, pulses to a 0.28 scale at
            // mid-life and fades from 0.96 opacity to 0.
            for (int i = hearts.Count - 1; i >= 0; i--)
            {
                HeartPop popped = hearts[i];
                if (popped.Object == null) { hearts.RemoveAt(i); continue; }
                float progress = Mathf.Clamp01((Time.time - popped.Born) / popped.Duration);
                if (progress >= 1f)
                {
                    Destroy(popped.Object);
                    Destroy(popped.Material);
                    hearts.RemoveAt(i);
                    continue;
                }
                popped.Object.transform.position = popped.Start + Vector3.up * (progress * 0.95f);
                if (Camera.main != null) popped.Object.transform.rotation = Camera.main.transform.rotation;
                float pulse = 0.28f * Mathf.Sin(Mathf.PI * progress);
                popped.Object.transform.localScale = Vector3.one * Mathf.Max(0.001f, pulse);
                NapstaRuntimeMaterials.SetOpacity(popped.Material, 0.96f * (1f - progress));
            }
        }

        /// <summary>
        /// The trail runs only in Wander, with at most 45 stars and one every 0.065 s. The star
        /// mesh and material come from the model, and a missing template warns once per ghost
        /// because DestroyGhostOnly resets the flag.
        /// </summary>
        void UpdateNativeStars()
        {
            if (ghost != null && model != null && state == MoodState.Wander &&
                worldStars.Count < 45 && Time.time - lastStarSpawn >= 0.065f)
            {
                lastStarSpawn = Time.time;
                Mesh starMesh;
                Material starMaterial;
                if (model.TryGetNativeStarTemplate(out starMesh, out starMaterial))
                {
                    GameObject star = new GameObject("OriginalGLB_Star_Trail");
                    star.AddComponent<MeshFilter>().sharedMesh = starMesh;
                    MeshRenderer renderer = star.AddComponent<MeshRenderer>();
                    Material instanceMaterial = new Material(starMaterial);
                    renderer.sharedMaterial = instanceMaterial;
                    renderer.shadowCastingMode = ShadowCastingMode.Off;
                    renderer.receiveShadows = false;
                    // Stars start 0.28 behind the direction of travel, or behind the facing when
                    // nearly still, with random scatter 0.3 to 1.8 up and ±0.5 sideways.
                    Vector3 behind = nav != null && nav.velocity.sqrMagnitude > 0.02f
                        ? -nav.velocity.normalized * 0.28f
                        : -ghost.transform.forward * 0.28f;
                    Vector3 scatter = new Vector3((float)(random.NextDouble() - 0.5) * 1.0f, 0.30f + (float)random.NextDouble() * 1.5f, (float)(random.NextDouble() - 0.5) * 1.0f);
                    NativeStarPop popped = new NativeStarPop
                    {
                        Object = star,
                        Material = instanceMaterial,
                        Start = ghost.transform.position + behind + scatter,
                        Born = Time.time,
                        Life = 1.1f + (float)random.NextDouble() * 0.85f,
                        Size = 0.04f + (float)random.NextDouble() * 0.045f
                    };
                    star.transform.position = popped.Start;
                    star.transform.rotation = Quaternion.Euler(0f, (float)random.NextDouble() * 360f, 0f);
                    star.transform.localScale = Vector3.one * 0.001f;
                    worldStars.Add(popped);
                }
                else if (!warnedStarTemplate)
                {
                    warnedStarTemplate = true;
                    NapstablookPlugin.ModLogger.LogWarning("No original 3D star mesh found in animated GLB; trail disabled.");
                }
            }

            // Each star rises 0.26 over its 1.1 to 1.95 s life. Its scale and opacity follow a
            // sine arch, with a 24 rad twinkle on the scale.
            for (int i = worldStars.Count - 1; i >= 0; i--)
            {
                NativeStarPop popped = worldStars[i];
                if (popped.Object == null) { worldStars.RemoveAt(i); continue; }
                float progress = Mathf.Clamp01((Time.time - popped.Born) / popped.Life);
                if (progress >= 1f)
                {
                    Destroy(popped.Object);
                    Destroy(popped.Material);
                    worldStars.RemoveAt(i);
                    continue;
                }
                popped.Object.transform.position = popped.Start + Vector3.up * (progress * 0.26f);
                float fade = Mathf.Sin(progress * Mathf.PI);
                float twinkle = 0.78f + 0.22f * Mathf.Sin(progress * 24f);
                popped.Object.transform.localScale = Vector3.one * (popped.Size * Mathf.Max(0.001f, fade * twinkle));
                NapstaRuntimeMaterials.SetOpacity(popped.Material, 0.86f * fade);
            }
        }

        /// <summary>
        /// Sends a command byte (1 start, 2 cancel, 3 finish) plus the seconds elapsed, which lets
        /// late joiners line up. The 5-byte payload fits the 12-byte buffer. Only the host sends.
        /// </summary>
        void SendPurification(byte command,float elapsedSeconds=0f,ulong? only=null)
        {
            if(!IsHost||network==null)return;
            using(FastBufferWriter writer=new FastBufferWriter(12,Allocator.Temp))
            {
                writer.WriteValueSafe(command);
                writer.WriteValueSafe(elapsedSeconds);
                Send(NetPurify,writer,only);
            }
        }

        /// <summary>
        /// Numbers puddles by list position, oldest first, so orders 0 and 1 form the first pair, 2
        /// and 3 the second, and so on.
        /// </summary>
        void BeginPurification()
        {
            if(purificationActive||puddles.Count==0)return;
            purificationActive=true;purificationStarted=Time.time;
            for(int i=0;i<puddles.Count;i++)puddles[i].PurificationOrder=i;
            SendPurification(1);
            NapstablookPlugin.ModLogger.LogInfo("Tear water purification started; puddles evaporate upward in age order.");
        }

        /// <summary>
        /// Order -1 makes PurificationProgress return 0, so cancelled puddles snap back to full
        /// size and again slow players.
        /// </summary>
        void CancelPurification()
        {
            if(!purificationActive)return;
            purificationActive=false;
            for(int i=0;i<puddles.Count;i++)puddles[i].PurificationOrder=-1;
            ClearEvaporationMotes();SendPurification(2);
        }

        /// <summary>
        /// Removes every active puddle and its material instances. Puddles already fading from
        /// eviction are left to finish.
        /// </summary>
        void FinishPurification()
        {
            if(!purificationActive)return;
            purificationActive=false;
            foreach(PuddleStamp puddle in puddles)if(puddle.WaterObject!=null)Destroy(puddle.WaterObject);
            foreach(PuddleStamp puddle in puddles)foreach(Material material in puddle.Materials)Destroy(material);
            puddles.Clear();
            ClearEvaporationMotes();SendPurification(3);
            NapstablookPlugin.ModLogger.LogInfo("Tear water fully purified by boombox music.");
        }

        /// <summary>
        /// Accepted only on clients and only from the server. A start is backdated by the host's
        /// elapsed time, so a client joining mid-purification sees the same pair progress, with
        /// pairs numbered by the client's own list order.
        /// </summary>
        void ReceivePurify(ulong sender,FastBufferReader reader)
        {
            if(IsHost||network==null||sender!=NetworkManager.ServerClientId)return;
            reader.ReadValueSafe(out byte command);reader.ReadValueSafe(out float elapsed);
            if(command==1)
            {
                purificationActive=true;
                purificationStarted=Time.time-Mathf.Max(0f,elapsed);
                for(int i=0;i<puddles.Count;i++)puddles[i].PurificationOrder=i;
            }
            else if(command==2)
            {
                purificationActive=false;
                for(int i=0;i<puddles.Count;i++)puddles[i].PurificationOrder=-1;
                ClearEvaporationMotes();
            }
            else if(command==3)
            {
                purificationActive=false;
                foreach(PuddleStamp puddle in puddles)if(puddle.WaterObject!=null)Destroy(puddle.WaterObject);
                foreach(PuddleStamp puddle in puddles)foreach(Material material in puddle.Materials)Destroy(material);
                puddles.Clear();ClearEvaporationMotes();
            }
        }

        /// <summary>
        /// Pair k starts at k × 2.35 s and takes 2.2 s, eased by smoothstep. Order 3 is pair 1,
        /// which starts at 2.35 and is at 0.5 by 3.45 s. Because 2.2 &lt; 2.35, each pair finishes
        /// before the next begins.
        /// </summary>
        float PurificationProgress(PuddleStamp puddle)
        {
            if(!purificationActive||puddle.PurificationOrder<0)return 0f;
            int pair=puddle.PurificationOrder/2;
            float pairStart=pair*PurificationPairInterval;
            float t=Mathf.Clamp01((Time.time-purificationStarted-pairStart)/PurificationPairFadeDuration);
            return t*t*(3f-2f*t);
        }

        void ClearEvaporationMotes()
        {
            foreach(EvaporationMote mote in evaporationMotes)
            {
                if(mote.Object!=null)Destroy(mote.Object);
                if(mote.Material!=null)Destroy(mote.Material);
            }
            evaporationMotes.Clear();
        }

        /// <summary>
        /// At most 75 motes exist at once. The shared material and a sphere mesh copied from a
        /// temporary primitive are made lazily and kept until OnDestroy. Motes start 0.08 above the
        /// puddle, jittered by up to ±0.55 × Size.
        /// </summary>
        void SpawnEvaporationMote(PuddleStamp puddle)
        {
            if(evaporationMotes.Count>=75||puddle.WaterObject==null)return;
            if(evaporationMaterial==null)
            {
                evaporationMaterial=NapstaRuntimeMaterials.Make("Napstablook_Rising_Tear",new Color(0.49f,0.84f,1f,0.75f),null,true);
                if(evaporationMaterial==null)return;
            }
            if(evaporationMesh==null)
            {
                GameObject temp=GameObject.CreatePrimitive(PrimitiveType.Sphere);
                evaporationMesh=UnityEngine.Object.Instantiate(temp.GetComponent<MeshFilter>().sharedMesh);
                UnityEngine.Object.Destroy(temp);
            }
            GameObject mote=new GameObject("Tear_Droplet_Evaporating_Upward");
            mote.AddComponent<MeshFilter>().sharedMesh=evaporationMesh;
            MeshRenderer renderer=mote.AddComponent<MeshRenderer>();
            Material instance=new Material(evaporationMaterial);renderer.sharedMaterial=instance;
            renderer.shadowCastingMode=ShadowCastingMode.Off;renderer.receiveShadows=false;
            Vector3 origin=puddle.Position+Vector3.up*0.08f;
            float radius=puddle.Size*1.1f;
            origin+=new Vector3(((float)random.NextDouble()-0.5f)*radius,0f,((float)random.NextDouble()-0.5f)*radius);
            EvaporationMote evaporating=new EvaporationMote
            {
                Object=mote,Material=instance,Origin=origin,
                Born=Time.time,Duration=1.0f+(float)random.NextDouble()*0.7f,
                Size=0.045f+(float)random.NextDouble()*0.055f
            };
            mote.transform.position=origin;
            evaporationMotes.Add(evaporating);
        }

        /// <summary>
        /// Every 0.13 s, one mote is spawned per puddle whose progress lies between 0.05 and 0.98,
        /// that is, only while it visibly evaporates. Motes rise 1.1, wobble 0.07 sideways, stretch
        /// vertically, shrink and fade over their 1.0 to 1.7 s life.
        /// </summary>
        void UpdateEvaporationMotes()
        {
            if(purificationActive&&Time.time-lastEvapMote>=0.13f)
            {
                lastEvapMote=Time.time;
                foreach(PuddleStamp puddle in puddles)
                {
                    float p=PurificationProgress(puddle);
                    if(p>0.05f&&p<0.98f)SpawnEvaporationMote(puddle);
                }
            }
            for(int i=evaporationMotes.Count-1;i>=0;i--)
            {
                EvaporationMote mote=evaporationMotes[i];
                if(mote.Object==null){evaporationMotes.RemoveAt(i);continue;}
                float t=Mathf.Clamp01((Time.time-mote.Born)/mote.Duration);
                if(t>=1f)
                {
                    Destroy(mote.Object);Destroy(mote.Material);evaporationMotes.RemoveAt(i);continue;
                }
                mote.Object.transform.position=mote.Origin+Vector3.up*(t*1.1f)+new Vector3(Mathf.Sin(t*5f+i)*0.07f,0f,Mathf.Cos(t*4f+i)*0.07f);
                mote.Object.transform.localScale=new Vector3(mote.Size*0.7f,mote.Size*1.6f,mote.Size*0.7f)*Mathf.Max(0.001f,1f-t);
                NapstaRuntimeMaterials.SetOpacity(mote.Material,0.78f*(1f-t));
            }
        }

        /// <summary>
        /// A negative id makes the host assign the next sequence number, and a received id raises
        /// waterSequence to at least that id. A duplicate id returns early, so the 18 s resync
        /// never doubles puddles. At the clamped cap (1 to 20), the oldest puddle moves to the
        /// fading list before the new one is added.
        /// </summary>
        void AddWater(Vector3 position,float scale,bool broadcast,int id=-1)
        {
            if(id<0)id=++waterSequence;else waterSequence=Math.Max(waterSequence,id);
            if(puddles.Any(p=>p.Id==id))return;
            if(puddleLoadFailed)return;
            string puddlePath=Path.Combine(NapstablookPlugin.Folder,"Napstablook_Puddle.glb");
            if(waterTemplate==null&&!File.Exists(puddlePath))
            {
                puddleLoadFailed=true;
                NapstablookPlugin.ModLogger.LogError("[NAP ASSETS20] Puddle GLB missing; puddle visuals disabled for this session (reported once): "+puddlePath+". Install the full READY_TO_INSTALL\\NapstablookMonster folder, not only the DLL.");
                return;
            }
            int maxPuddles=Mathf.Clamp(NapstablookPlugin.MaxPuddles.Value,1,20);
            if(puddles.Count>=maxPuddles)
            {
                PuddleStamp oldest=puddles[0];
                puddles.RemoveAt(0);
                oldest.FadeStarted=Time.time;
                fadingPuddles.Add(oldest);
            }
            PuddleStamp p = new PuddleStamp { Id=id, Position = position, Size = scale, Born = Time.time };
            try
            {
                // The template loads once, stays inactive and survives scene loads. Clones are
                // placed 0.045 up to avoid z-fighting with the floor and start tiny for the
                // grow-in.
                if (waterTemplate == null)
                {
                    waterTemplate = GlbScene.Open(puddlePath, true);
                    waterTemplate.Root.SetActive(false);
                    DontDestroyOnLoad(waterTemplate.Root);
                }
                p.WaterObject = Instantiate(waterTemplate.Root, position + Vector3.up * 0.045f, Quaternion.identity);
                p.WaterObject.SetActive(true);
                p.WaterObject.transform.localScale = Vector3.one * 0.001f;
                p.Renderers = p.WaterObject.GetComponentsInChildren<Renderer>();
                List<Material> materialsForFade = new List<Material>();
                foreach (Renderer renderer in p.Renderers)
                {
                    // Reading renderer.materials gives each clone its own material instances,
                    // which are kept so they can be faded and later destroyed.
                    foreach (Material material in renderer.materials)
                    {
                        if (material != null) materialsForFade.Add(material);
                    }
                }
                p.Materials = materialsForFade.ToArray();
            }
            catch (Exception exception)
            {
                if(!puddleLoadFailed)NapstablookPlugin.ModLogger.LogError("[NAP ASSETS20] Puddle GLB failed to load; disabled for this session: " + exception);
                puddleLoadFailed=true;
                return;
            }
            puddles.Add(p);
            // Only host-created puddles are broadcast. Received ones come in with broadcast false,
            // so they are not echoed.
            if (broadcast) SendWater(p);
        }

        void AnimateWater()
        {
            foreach (PuddleStamp puddle in puddles)
            {
                if (puddle.WaterObject != null)
                {
                    // Grows from 0.001 to Size over 2.3 s. Purification shrinks the radius to 12%
                    // and the height to 10%, and hides the renderers at 0.999. Height is never
                    // scaled by Size.
                    float birth01 = Mathf.Clamp01((Time.time - puddle.Born) / 2.3f);
                    float birthSize = Mathf.SmoothStep(0.001f, puddle.Size, birth01);
                    float purify = PurificationProgress(puddle);
                    float radius = Mathf.Lerp(1f, 0.12f, purify);
                    float height = Mathf.Lerp(1f, 0.10f, purify);
                    puddle.WaterObject.transform.localScale = new Vector3(
                        birthSize * radius,
                        height,
                        birthSize * radius);
                    bool visible = purify < 0.999f;
                    if (puddle.Renderers != null)
                        foreach (Renderer renderer in puddle.Renderers) if (renderer != null) renderer.enabled = visible;
                    if (puddle.Materials != null)
                        foreach (Material material in puddle.Materials) NapstaRuntimeMaterials.SetOpacity(material, Mathf.Max(0f, 1f - purify));
                }
            }
            for (int i = fadingPuddles.Count - 1; i >= 0; i--)
            {
                PuddleStamp puddle = fadingPuddles[i];
                // Evicted puddles shrink and fade over 1.5 s, then are destroyed along with their
                // material instances.
                float fade = Mathf.Clamp01((Time.time - puddle.FadeStarted) / 1.5f);
                if (puddle.WaterObject != null)
                {
                    float scale = puddle.Size * Mathf.Max(0.001f, 1f - fade);
                    puddle.WaterObject.transform.localScale = new Vector3(scale, 1f, scale);
                    foreach (Renderer renderer in puddle.WaterObject.GetComponentsInChildren<Renderer>())
                    {
                        foreach (Material m in renderer.materials) NapstaRuntimeMaterials.SetOpacity(m, 1f - fade);
                    }
                }
                if (fade >= 1f)
                {
                    if (puddle.WaterObject != null) Destroy(puddle.WaterObject);
                    foreach (Material material in puddle.Materials) Destroy(material);
                    fadingPuddles.RemoveAt(i);
                }
            }
        }

        /// <summary>
        /// Tears down only the ghost and its per-ghost effects. Puddles survive, so MakeGhost can
        /// replace the ghost without losing water. The heart mesh and material are destroyed here
        /// and rebuilt lazily.
        /// </summary>
        void DestroyGhostOnly()
        {
            if (model != null) { model.Dispose(); model = null; }
            if (ghost != null) Destroy(ghost);
            ghost = null;
            nav = null;
            obstruction = null;
            foreach (HeartPop heart in hearts)
            {
                if (heart.Object != null) Destroy(heart.Object);
                if (heart.Material != null) Destroy(heart.Material);
            }
            hearts.Clear();
            foreach (NativeStarPop star in worldStars)
            {
                if (star.Object != null) Destroy(star.Object);
                if (star.Material != null) Destroy(star.Material);
            }
            worldStars.Clear();
            warnedStarTemplate = false;
            if (heartMaterial != null) { Destroy(heartMaterial); heartMaterial = null; }
            if (heartShape != null) { Destroy(heartShape); heartShape = null; }
            musicActive = false;
            ambientSource = null;
            accentSource = null;
            lastHappyMusic = false;
        }

        /// <summary>
        /// Returns everything to the pre-landing state so the next landing rolls again. State goes
        /// back to Wander, and every spawn path sets Spawning itself.
        /// </summary>
        void Clear()
        {
            DestroyGhostOnly();
            if (lyingColliderBakeMesh != null) { Destroy(lyingColliderBakeMesh); lyingColliderBakeMesh = null; }
            foreach (PuddleStamp puddle in puddles) if (puddle.WaterObject != null) Destroy(puddle.WaterObject);
            foreach (PuddleStamp puddle in fadingPuddles) if (puddle.WaterObject != null) Destroy(puddle.WaterObject);
            foreach (PuddleStamp puddle in puddles.Concat(fadingPuddles)) foreach (Material material in puddle.Materials) Destroy(material);
            puddles.Clear();
            fadingPuddles.Clear();
            waterSequence=0;purificationActive=false;happyMusicTime=0f;ClearEvaporationMotes();
            mood = 0; elapsed = 0; phaseTime = 0; localSpawned = false; devSpawned = false; landingRollCompleted=false;landingRollSucceeded=false;nextNaturalSpawnAttempt=0;nextNaturalSpawnWarn=0; state = MoodState.Wander;
            try
            {
                GameNetcodeStuff.PlayerControllerB local = GameNetworkManager.Instance != null ? GameNetworkManager.Instance.localPlayerController : null;
                if (local != null)
                {
                    int id = local.GetInstanceID();
                    float before;
                    float applied;
                    if (speedBefore.TryGetValue(id, out before) &&
                        appliedSpeed.TryGetValue(id, out applied) &&
                        Mathf.Abs(local.movementSpeed - applied) < 0.025f)
                    {
                        local.movementSpeed = before;
                    }
                }
            }
            catch { }
            speedBefore.Clear();
            appliedSpeed.Clear();
        }

        /// <summary>
        /// Acts only on the locally owned, living player. Puddles past 0.02 purification, and
        /// fading puddles, do not count. The test is a cylinder of radius 1.55 × Size and
        /// half-height 1.7: with Size 1, dx = 1 and dz = 1 give 2 &lt; 2.4025, so the player is
        /// inside.
        /// </summary>
        public void ApplySlowdown(GameNetcodeStuff.PlayerControllerB player)
        {
            if (player == null || !player.IsOwner || !player.isPlayerControlled || player.isPlayerDead) return;
            int id = player.GetInstanceID();
            bool inside = false;
            if (IsInRound)
            {
                foreach (PuddleStamp puddle in puddles)
                {
                    if(PurificationProgress(puddle)>0.02f)continue;
                    Vector3 delta = player.transform.position - puddle.Position;
                    float radius = puddle.Size * 1.55f;
                    if (Mathf.Abs(delta.y) < 1.7f && (delta.x * delta.x + delta.z * delta.z) < radius * radius)
                    { inside = true; break; }
                }
            }

            if (inside)
            {
                // The pre-slow speed is captured only on entry. The target is that speed times the
                // multiplier clamped to 0.1..1, and Min keeps any stronger slowdown already
                // applied.
                if (!speedBefore.ContainsKey(id)) speedBefore[id] = player.movementSpeed;
                float want = speedBefore[id] * Mathf.Clamp(NapstablookPlugin.WaterMultiplier.Value, 0.1f, 1f);
                player.movementSpeed = Mathf.Min(player.movementSpeed, want);
                appliedSpeed[id] = want;
            }
            else if (speedBefore.TryGetValue(id, out float original))
            {
                float applied;
                if (appliedSpeed.TryGetValue(id, out applied) && Mathf.Abs(player.movementSpeed - applied) < 0.025f)
                    player.movementSpeed = original;
                speedBefore.Remove(id);
                appliedSpeed.Remove(id);
            }
        }
        /// <summary>
        /// Packet order is x, y, z, yaw, state byte, phaseTime, mood, music bool, 26 bytes in
        /// total. ReceiveState reads the same fields in the same order, so both must change
        /// together.
        /// </summary>
        void SendState(ulong? only = null)
        {
            if (!IsHost || ghost == null) return;
            using FastBufferWriter w = new FastBufferWriter(64, Allocator.Temp);
            Vector3 pos = ghost.transform.position; w.WriteValueSafe(ref pos.x); w.WriteValueSafe(ref pos.y); w.WriteValueSafe(ref pos.z);
            float yaw = ghost.transform.eulerAngles.y; w.WriteValueSafe(ref yaw);
            byte moodState = (byte)state; w.WriteValueSafe(ref moodState);
            w.WriteValueSafe(ref phaseTime);
            w.WriteValueSafe(ref mood);
            w.WriteValueSafe(ref musicActive);
            Send(NetState, w, only);
        }

        /// <summary>
        /// Payload is the int id, position and size, 20 bytes, in the order ReceiveWater reads
        /// them.
        /// </summary>
        void SendWater(PuddleStamp p, ulong? only = null)
        {
            if (!IsHost) return;
            using FastBufferWriter w = new FastBufferWriter(48, Allocator.Temp);
            w.WriteValueSafe(ref p.Id); w.WriteValueSafe(ref p.Position.x); w.WriteValueSafe(ref p.Position.y); w.WriteValueSafe(ref p.Position.z); w.WriteValueSafe(ref p.Size);
            Send(NetWater, w, only);
        }

        /// <summary>
        /// The one-byte payload is never read by ReceiveReset; receiving the message is the signal.
        /// </summary>
        void SendReset()
        {
            if (!IsHost) return;
            using FastBufferWriter w = new FastBufferWriter(2, Allocator.Temp);
            byte v = 1; w.WriteValueSafe(ref v);
            Send(NetReset, w);
        }

        /// <summary>
        /// Never sends to the local client, so a targeted send to the host itself does nothing.
        /// ReliableSequenced delivers in order and is not dropped.
        /// </summary>
        void Send(string message, FastBufferWriter w, ulong? only = null)
        {
            if (network == null || network.CustomMessagingManager == null) return;
            if (only.HasValue)
            {
                if (only.Value != network.LocalClientId)
                    network.CustomMessagingManager.SendNamedMessage(message, only.Value, w, NetworkDelivery.ReliableSequenced);
            }
            else
            {
                foreach (ulong id in network.ConnectedClientsIds) if (id != network.LocalClientId) network.CustomMessagingManager.SendNamedMessage(message, id, w, NetworkDelivery.ReliableSequenced);
            }
        }
        /// <summary>
        /// Pushes a full snapshot: state, every active puddle, and any running purification with
        /// its elapsed time. The 18 s resync calls this too.
        /// </summary>
        void ClientConnected(ulong id)
        {
            if (!IsHost || ghost == null || id == network.LocalClientId) return;
            SendState(id);
            foreach (PuddleStamp p in puddles) SendWater(p, id);
            if(purificationActive)SendPurification(1,Time.time-purificationStarted,id);
        }
        /// <summary>
        /// Accepted only on clients, only from the server and not while the ship leaves. The first
        /// packet creates the client's ghost. State is assigned directly, bypassing ChangeState and
        /// its side effects. Setting devSpawned keeps IsInRound true on the client, so its ghost
        /// keeps updating.
        /// </summary>
        void ReceiveState(ulong sender, FastBufferReader r)
        {
            if (IsHost || network == null || sender != NetworkManager.ServerClientId || StartOfRound.Instance == null || StartOfRound.Instance.shipIsLeaving) return;
            r.ReadValueSafe(out float x); r.ReadValueSafe(out float y); r.ReadValueSafe(out float z); r.ReadValueSafe(out float yaw); r.ReadValueSafe(out byte s); r.ReadValueSafe(out float t);
            r.ReadValueSafe(out float hostMood);
            r.ReadValueSafe(out bool hostMusic);
            remoteTarget = new Vector3(x, y, z); remoteYaw = yaw; remoteMood = hostMood; musicActive = hostMusic;
            MoodState newState = (MoodState)s;
            if (ghost == null) MakeGhost(remoteTarget);
            if (newState != state)
                    state = newState;
            // Adopting the host's phaseTime keeps animation and fades aligned. Between packets it
            // advances locally by dt.
            phaseTime = t;
            localSpawned = true; devSpawned = true;
        }

        void ReceiveWater(ulong sender, FastBufferReader r)
        {
            if (IsHost || network == null || sender != NetworkManager.ServerClientId || StartOfRound.Instance == null || StartOfRound.Instance.shipIsLeaving) return;
            r.ReadValueSafe(out int id);r.ReadValueSafe(out float x); r.ReadValueSafe(out float y); r.ReadValueSafe(out float z); r.ReadValueSafe(out float size);
            // The host's id is passed through, so puddles repeated by the resync are ignored as
            // duplicates.
            AddWater(new Vector3(x, y, z), size, false, id);
        }

        void ReceiveReset(ulong sender, FastBufferReader r)
        {
            if (IsHost || network == null || sender != NetworkManager.ServerClientId) return;
            Clear();
            // Clearing landedLast stops the client's own end-of-round check from clearing a second
            // time.
            landedLast = false;
        }
    }
}
