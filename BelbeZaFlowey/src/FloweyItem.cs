using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AI;

namespace BelbeZa.Flowey
{
    /// <summary>
    /// Sealed GrabbableObject whose behaviour is split by role: authority-only branches mutate
    /// dialogue, threat and bloom state, while non-authority clients only mirror the snapshot flags
    /// and play local sounds.
    /// </summary>
    public sealed class FloweyItem : GrabbableObject
    {
        /// <summary>
        /// Animated flower transform; Start looks up FLOWEY_Model/FLOWEY_Flower when unassigned.
        /// Sway, the hold pose and the metamorphosis all move it, and with no Visual LateUpdate
        /// only publishes state.
        /// </summary>
        public Transform Visual;
        /// <summary>
        /// Cloned once by SpawnStationaryGround into an unparented soil object, so the soil stays
        /// where the flower first spawned.
        /// </summary>
        public Transform GroundTemplate;
        /// <summary>
        /// Speech bubble root; hidden in Start and positioned, rotated and scaled every frame by
        /// UpdateSpeechBubble while it is open.
        /// </summary>
        public Transform SpeechBubble;
        public FloweyPixelDialogue PixelDialogue;

        /// <summary>
        /// Player the current conversation belongs to; null means no conversation on the authority.
        /// Clients set it to the nearest player within SharedDialogueViewDistance, and it is used
        /// only for facing the bubble.
        /// </summary>
        private GameNetcodeStuff.PlayerControllerB _dialogueListener;

        /// <summary>
        /// The player's music toggle; SetMusicState writes it, and every threat fade keeps volume
        /// at zero while it is false.
        /// </summary>
        public bool _musicOn = true;
        /// <summary>
        /// Incremented before each broadcast, so the first snapshot carries serial 1.
        /// </summary>
        private uint _dialogueSerial;
        /// <summary>
        /// Clients drop any snapshot whose serial is not above this once one has been accepted,
        /// which discards duplicates and out-of-order packets.
        /// </summary>
        private uint _latestHostSerial;
        /// <summary>
        /// Time gate for PublishDialogueState; setting it to 0 forces a send on the next
        /// LateUpdate.
        /// </summary>
        private float _nextDialogueStateSend;
        private bool _hasHostSnapshot;
        /// <summary>
        /// Bit 1 of the last snapshot; it replaces local proximity checks for bubble visibility on
        /// clients.
        /// </summary>
        private bool _hostDialogueActive;
        private bool _loggedRemoteDialogue;
        /// <summary>
        /// Players must be within 4.5 m (squared 20.25) to start or advance a conversation by
        /// clicking.
        /// </summary>
        const float DialogueClickDistance = 4.5f;
        /// <summary>
        /// The bubble is only drawn for a local player within 18 m, and clients pick their facing
        /// listener from that radius.
        /// </summary>
        const float SharedDialogueViewDistance = 18f;

        /// <summary>
        /// Index 0 to 16 are the normal talk, 17 to 19 the evil monologue that advances on its own,
        /// and 20 the death line that precedes the laugh. ApplyHostDialogueSnapshot clamps received
        /// indices into this array.
        /// </summary>
        public static readonly string[] DialogueLines = new string[]
        {
            "반가워.",
            "내 이름은 플라위.",
            "노란 꽃 플라위야!!",
            "나를 당장 집으로 데려가줘.",
            "헤 헤 헤 ...",
            ". . .",
            "뭐해 ?",
            "어서 날 집으로 데려가줘.",
            ". . .",
            "e 키로 날 집어.",
            "이봐 친구, 집으라니까?",
            "다시 해보자고 알았지 ?",
            ". . .",
            "장난치는거야?",
            "너 무뇌아니?",
            "날 집어. 집으라고. 식인꽃을.",
            ". . .",
            "눈치채고 있던거지?",
            "응?",
            "그저 날 괴롭히고 싶었을 뿐이었어.",
            "죽 어."
        };

        /// <summary>
        /// Line that receives the delayed word correction 0.7 s after it is fully typed.
        /// </summary>
        const int SlipLineIndex = 15;
        /// <summary>
        /// Normal talk ends here; clicking on this line ends the conversation and finishing it arms
        /// the threat countdown.
        /// </summary>
        const int LastNormalLineIndex = 16;
        const int FirstEvilLineIndex = 17;
        const int DeathLineIndex = 20;
        /// <summary>
        /// Pause in seconds between the death line finishing its typing and the laugh starting.
        /// </summary>
        const float DeathLineLinger = 0.42f;
        /// <summary>
        /// Threat timeline: music pitch and volume fall in the first 5 s, fall again in the next 5
        /// s, and at 10 s the sinister stage begins.
        /// </summary>
        const float ThreatFadeSeconds = 5f;
        const float ThreatFinalSeconds = 10f;
        const float OminousFinalPitch = 0.42f;
        /// <summary>
        /// For the first second of line index 6, both the voice blips and the music play at
        /// WhatTonePitch.
        /// </summary>
        const float WhatToneSeconds = 1f;
        const float WhatTonePitch = 0.891f; // about two semitones lower
        /// <summary>
        /// Base delay between typed letters; it is also the publish interval while any dialogue is
        /// live.
        /// </summary>
        const float CharacterInterval = 0.095f;

        /// <summary>
        /// Current line index, count of letters shown, and the time the next letter is due.
        /// </summary>
        int _dialogueLine;
        int _visibleLetters;
        float _nextCharacterTime;
        /// <summary>
        /// Start time of the threat countdown; -1 means not counting. PublishDialogueState turns it
        /// into a 0 to 1 fraction of ThreatFinalSeconds.
        /// </summary>
        private float _threatCountdownSince = -1f;
        private float _sinisterBeganAt = -1f;
        /// <summary>
        /// Time the current evil line (17 to 19) finished typing; -1 while it is still typing, and
        /// AdvanceEvilDialogueAutomatically waits on it.
        /// </summary>
        private float _evilLineCompletedAt = -1f;
        private float _lineStartedAt = -1f;
        /// <summary>
        /// Set when a conversation is closed by clicking past the last line or by HideSpeechBubble;
        /// while true no new conversation starts or advances.
        /// </summary>
        public bool _conversationEnded;
        /// <summary>
        /// Becomes true 0.7 s after the slip line is fully shown and is passed to
        /// PixelDialogue.SetDialogue as its third argument.
        /// </summary>
        private bool _finalWordCorrected;
        /// <summary>
        /// True once the last normal line is fully shown; UpdateOminousTransformation only counts
        /// the threat down while this is set.
        /// </summary>
        public bool _dialogueFinished;
        /// <summary>
        /// The evil stage: the flower's six meshes are swapped, grabbing is disabled, the bubble
        /// shakes and the monologue runs.
        /// </summary>
        public bool _sinisterActive;
        /// <summary>
        /// The six renderer children of Visual captured before the evil parts are moved in;
        /// CreateSinisterFlower clears both lists on failure.
        /// </summary>
        private readonly List<GameObject> _originalFlowerMeshes = new List<GameObject>();
        private readonly List<GameObject> _evilFlowerMeshes = new List<GameObject>();
        /// <summary>
        /// The two original smile parts that SetThreatFace hides while the frown is visible.
        /// </summary>
        private GameObject _happyMouthOutline;
        private GameObject _happyMouthWhiteInset;
        /// <summary>
        /// Separate tube mesh drawn as a frown; its vertex buffer is rewritten in place rather than
        /// reallocated.
        /// </summary>
        private GameObject _sadMouthObject;
        private Mesh _sadMouthMesh;
        /// <summary>
        /// Laid out ring-major: vertex ring * 8 + side.
        /// </summary>
        private Vector3[] _sadMouthVertices; // 41 × 8 reusable samples
        /// <summary>
        /// Last amount written into the frown mesh; -1 forces the next visible amount to rebuild
        /// it.
        /// </summary>
        private float _fearFaceAmount = -1f;
        private AudioSource _dialogueAudio;
        private AudioSource _laughAudio;
        /// <summary>
        /// Laugh progress: started, finished, and the end time taken from the clip length.
        /// </summary>
        private bool _laughStarted;
        private bool _laughCompleted;
        private float _laughEndsAt;
        /// <summary>
        /// Time at which the slip correction becomes due; -1 until the slip line is fully typed.
        /// </summary>
        private float _finalWordCorrectionAt = -1f;
        /// <summary>
        /// Time the death line finished typing; the laugh waits DeathLineLinger after this.
        /// </summary>
        private float _deathLineCompletedAt = -1f;
        /// <summary>
        /// In progress blocks overlapping spawns; succeeded stops further requests and laugh logic.
        /// </summary>
        private bool _bloomSpawnInProgress;
        private bool _bloomSpawnSucceeded;

        /// <summary>
        /// Bloom requests repeat every 4 s until one succeeds; the count only affects logging.
        /// </summary>
        private float _nextBloomRequestAt;
        private int _bloomRequestCount;
        /// <summary>
        /// Whether speech is currently active for this flower; it also picks which of the two
        /// bubble distances applies.
        /// </summary>
        private bool _nearPlayer;
        /// <summary>
        /// Whether a player is being looked at; it picks LookLeaveDistance over LookEnterDistance
        /// for hysteresis.
        /// </summary>
        private bool _trackingPlayer;
        /// <summary>
        /// Bubble open amount from 0 to 1, moved at 4.5 per second, so opening fully takes about
        /// 0.22 s.
        /// </summary>
        private float _bubbleProgress;
        /// <summary>
        /// Paired enter and leave radii stop flicker at the edge: a player at 3.2 m does not open a
        /// closed bubble (3.0 m) but keeps an open one (3.45 m).
        /// </summary>
        const float BubbleEnterDistance = 3.0f;
        const float BubbleLeaveDistance = 3.45f;
        const float LookEnterDistance = 5.0f;
        const float LookLeaveDistance = 5.5f;
        /// <summary>
        /// Soil clone placed once; it is never parented to the item.
        /// </summary>
        GameObject _groundInstance;

        /// <summary>
        /// Client ids of players who have used their one pickup roll on this flower; HashSet.Add
        /// returning false marks a repeat.
        /// </summary>
        readonly HashSet<ulong> _playersWhoTriedPickupEffect = new HashSet<ulong>();
        /// <summary>
        /// Every flower that ran Start; the static network lookups search this list by
        /// NetworkObjectId.
        /// </summary>
        static readonly List<FloweyItem> ActiveFlowers = new List<FloweyItem>();

        /// <summary>
        /// Client id that controls the conversation: the listener's actualClientId, else the local
        /// client id, else 0 with no NetworkManager.
        /// </summary>
        internal ulong DialogueControllerId
        {
            get
            {
                NetworkManager manager = NetworkManager.Singleton;
                return _dialogueListener != null ? _dialogueListener.actualClientId : (manager != null ? manager.LocalClientId : 0);
            }
        }

        /// <summary>
        /// Looping music source taken from this object with GetComponent and driven by
        /// SetMusicState and the threat curves.
        /// </summary>
        private AudioSource _music;
        /// <summary>
        /// Resting local pose and scale of Visual captured in Start; sway, the hold pose and the
        /// metamorphosis are all applied relative to these.
        /// </summary>
        private Vector3 _initialVisualPosition;
        private Quaternion _initialVisualRotation;
        /// <summary>
        /// Per-flower phase shift for the idle sway so nearby flowers do not move in step.
        /// </summary>
        private float _timeOffset;
        private Vector3 _normalVisualScale;
        /// <summary>
        /// Set while the hold pose is applied, so the resting pose is restored exactly once after
        /// the item is dropped.
        /// </summary>
        private bool _lastHeld;
        /// <summary>
        /// Frame number of the last music toggle, used to collapse repeated activate events in one
        /// frame.
        /// </summary>
        private int _lastToggleFrame = -1;
        /// <summary>
        /// Once set it is never cleared here; LateUpdate then only animates the sink and publishes
        /// state.
        /// </summary>
        private bool _metamorphosisActive;
        private float _metamorphosisStartedAt;
        private AudioSource _metamorphAudio;
        private AudioSource _pickupCurseAudio;

        /// <summary>
        /// Plays the pickup laugh locally; the 3D source is created on first use with a linear
        /// falloff from 1.8 m to 23 m. It does nothing without the clip or once the metamorphosis
        /// has begun.
        /// </summary>
        internal void PlayPickupCurseSoundLocal()
        {
            if (FloweyPlugin.PickupCurseLaugh == null || _metamorphosisActive) return;
            if (_pickupCurseAudio == null)
            {
                _pickupCurseAudio = gameObject.AddComponent<AudioSource>();
                _pickupCurseAudio.playOnAwake = false;
                _pickupCurseAudio.loop = false;
                _pickupCurseAudio.spatialBlend = 1f;
                _pickupCurseAudio.minDistance = 1.8f;
                _pickupCurseAudio.maxDistance = 23f;
                _pickupCurseAudio.rolloffMode = AudioRolloffMode.Linear;
                _pickupCurseAudio.dopplerLevel = 0f;
                _pickupCurseAudio.volume = 0.92f;
            }
            _pickupCurseAudio.Stop();
            _pickupCurseAudio.PlayOneShot(FloweyPlugin.PickupCurseLaugh);
        }

        /// <summary>
        /// Starts the sink animation at most once. It turns off grabbing for players and enemies,
        /// hides the bubble and silences the music and laugh before playing the sink clip. It is
        /// reached from SpawnBloomRoutine on the server and from snapshot flag 64 on clients.
        /// </summary>
        internal void BeginMetamorphosis()
        {
            if (_metamorphosisActive) return;
            _metamorphosisActive = true;
            _metamorphosisStartedAt = Time.time;
            grabbable = false;
            grabbableToEnemies = false;
            if (SpeechBubble != null) SpeechBubble.gameObject.SetActive(false);
            if (_music != null) _music.Stop();
            if (_laughAudio != null) _laughAudio.Stop();
            if (_metamorphAudio == null)
            {
                _metamorphAudio = gameObject.AddComponent<AudioSource>();
                _metamorphAudio.playOnAwake = false;
                _metamorphAudio.loop = false;
                _metamorphAudio.spatialBlend = 1f;
                _metamorphAudio.minDistance = 2.2f;
                _metamorphAudio.maxDistance = 42f;
                _metamorphAudio.rolloffMode = AudioRolloffMode.Linear;
                _metamorphAudio.volume = 0.77f;
            }
            if (FloweyPlugin.FlowerSink != null)
                _metamorphAudio.PlayOneShot(FloweyPlugin.FlowerSink);
        }

        /// <summary>
        /// Animates Visual from the start time with t running 0 to 1 over FloweyPlugin.MorphSeconds
        /// and a smoothstep ease; shaking peaks mid-way while the shake frequency rises from 17 to
        /// 32 rad/s.
        /// </summary>
        private void UpdateMetamorphosis()
        {
            if (Visual == null) return;
            float elapsed = Time.time - _metamorphosisStartedAt;
            float t = Mathf.Clamp01(elapsed / FloweyPlugin.MorphSeconds);
            float eased = t * t * (3f - 2f * t);
            float phase = elapsed * (17f + 15f * t);
            // Worked at t = 0.5: eased = 0.5, so shake = (0.27 + 1) * 0.5 = 0.635, size = 0.5 * (1
            // - 0.45) = 0.275, and the flower is 0.85 m down.
            float shakeStrength = (0.27f + Mathf.Sin(Mathf.PI * t)) * (1f - eased);
            // At t = 1 the size bottoms out at 0.018 of normal rather than zero, and the shake has
            // faded to nothing.
            float size = Mathf.Max(0.018f, (1f - eased) * (1f - 0.45f * Mathf.Sin(t * Mathf.PI)));
            Visual.localScale = Vector3.Scale(_normalVisualScale, new Vector3(
                size * (1f + shakeStrength * Mathf.Sin(phase * 0.82f) * 0.24f),
                size * (1f + 0.65f * Mathf.Sin(t * Mathf.PI)),
                size * (1f - 0.27f * eased)));
            // Total sink depth is 1.7 m below the resting position, reached when eased hits 1.
            float sink = 1.7f * eased;
            Visual.localPosition = _initialVisualPosition + new Vector3(
                0.06f * (1f - eased) * Mathf.Sin(phase * 1.1f),
                -sink + 0.045f * shakeStrength * Mathf.Cos(phase * 1.8f),
                0.045f * (1f - eased) * Mathf.Sin(phase * 0.9f));
            // The tilt ends at a fixed 70 degrees of yaw and 127 degrees of roll once the shake
            // has faded.
            Visual.localRotation = _initialVisualRotation * Quaternion.Euler(
                (40f + 27f * t) * shakeStrength * Mathf.Sin(phase),
                24f * shakeStrength * Mathf.Sin(phase * 0.75f) + 70f * eased,
                (45f + 15f * t) * shakeStrength * Mathf.Cos(phase * 1.3f) + 127f * eased);
        }

        /// <summary>
        /// Setup order matters: the Visual pose is captured before anything animates it, and
        /// CreateSinisterFlower must run after Visual is found, since it collects the original
        /// meshes before moving the evil ones under Visual.
        /// </summary>
        public override void Start()
        {
            base.Start();
            // Registration here is what lets the network lookups and TryAdvanceClosestConversation
            // find this flower.
            if (!ActiveFlowers.Contains(this)) ActiveFlowers.Add(this);

            // Strips any battery requirement so the item can be activated without charge.
            if (itemProperties != null) { itemProperties.requiresBattery = false; itemProperties.batteryUsage = 0f; }
            insertedBattery = null;

            Transform loadedModel = transform.Find("FLOWEY_Model");
            if (Visual == null && loadedModel != null) Visual = loadedModel.Find("FLOWEY_Flower");
            if (GroundTemplate == null && loadedModel != null) GroundTemplate = loadedModel.Find("FLOWEY_Ground");
            if (SpeechBubble == null) SpeechBubble = transform.Find("FLOWEY_SpeechBubble");
            if (SpeechBubble != null)
            {
                // The glyph renderer is searched under the bubble including inactive children,
                // because the bubble is hidden right after.
                if (PixelDialogue == null) PixelDialogue = SpeechBubble.GetComponentInChildren<FloweyPixelDialogue>(true);
                if (PixelDialogue != null) PixelDialogue.Initialize(FloweyPlugin.PixelGlyphAtlas);
                SpeechBubble.gameObject.SetActive(false);
            }
            // Voice blips carry only to 8 m with a linear falloff, so they stay local to players
            // near the flower.
            _dialogueAudio = gameObject.AddComponent<AudioSource>();
            _dialogueAudio.playOnAwake = false;
            _dialogueAudio.loop = false;
            _dialogueAudio.spatialBlend = 1f;
            _dialogueAudio.minDistance = 0.6f;
            _dialogueAudio.maxDistance = 8f;
            _dialogueAudio.rolloffMode = AudioRolloffMode.Linear;
            _dialogueAudio.volume = 0.95f;
            _dialogueAudio.ignoreListenerPause = false;
            // The laugh carries much further, out to 30 m, than the voice blips.
            _laughAudio = gameObject.AddComponent<AudioSource>();
            _laughAudio.playOnAwake = false;
            _laughAudio.loop = false;
            _laughAudio.spatialBlend = 1f;
            _laughAudio.volume = 1f;
            _laughAudio.minDistance = 2f;
            _laughAudio.maxDistance = 30f;
            _laughAudio.rolloffMode = AudioRolloffMode.Linear;
            _laughAudio.clip = FloweyPlugin.EvilLaugh;
            if (Visual != null)
            {
                _initialVisualPosition = Visual.localPosition;
                _initialVisualRotation = Visual.localRotation;
                _normalVisualScale = Visual.localScale;
            }
            // For example, a flower at x = 10, z = 20 gets a 3.1 + 3.8 = 6.9 s phase shift in the
            // sway.
            _timeOffset = transform.position.x * 0.31f + transform.position.z * 0.19f;
            SpawnStationaryGround();
            CreateSinisterFlower();
            _music = GetComponent<AudioSource>();
            if (_music != null)
            {
                _music.clip = FloweyPlugin.Music;
                _music.loop = true;
                _music.playOnAwake = false;
                _music.spatialBlend = 1f;
                // Applies the saved toggle, which starts playback either audible or muted.
                SetMusicState(_musicOn);
            }
        }

        /// <summary>
        /// Places a soil clone on the floor under the spawn point, once per flower. The ray starts
        /// 0.15 m above the flower, runs 1.5 m down and ignores triggers and the flower's own
        /// colliders.
        /// </summary>
        private void SpawnStationaryGround()
        {
            if (_groundInstance != null || GroundTemplate == null) return;
            try
            {
                // Derive the soil position from the real floor under the original spawn.
                Vector3 flowerPosition = transform.position;
                Vector3 floorPosition = flowerPosition;
                float nearestFloorDistance = float.PositiveInfinity;
                RaycastHit[] floorHits = Physics.RaycastAll(flowerPosition + Vector3.up * 0.15f, Vector3.down,
                    1.5f, ~0, QueryTriggerInteraction.Ignore);
                for (int i = 0; i < floorHits.Length; i++)
                {
                    RaycastHit hit = floorHits[i];
                    // Skips surfaces steeper than about 37 degrees (normal.y below 0.8) and hits
                    // more than 2.5 cm above the flower, so shelves or the flower's own parts
                    // above it are not used.
                    if (hit.collider == null || hit.collider.transform.IsChildOf(transform) || hit.normal.y < 0.8f ||
                        hit.point.y > flowerPosition.y + 0.025f) continue;
                    // Keeps the hit nearest the flower's height. For a flower at y = 5.00 with
                    // floor hits at 4.98 and 5.10, the 5.10 hit is above the cut-off and the soil
                    // lands at 4.992.
                    float distance = Mathf.Abs(flowerPosition.y - hit.point.y);
                    if (distance < nearestFloorDistance)
                    {
                        nearestFloorDistance = distance;
                        floorPosition.y = hit.point.y + 0.012f;
                    }
                }
                // With no usable floor the soil goes 3 cm below the flower origin.
                if (nearestFloorDistance == float.PositiveInfinity)
                    floorPosition.y = flowerPosition.y - 0.03f;
                // Fixed 90 degree yaw, independent of the flower's own rotation.
                _groundInstance = Instantiate(GroundTemplate.gameObject, floorPosition,
                    Quaternion.Euler(0f, 90f, 0f));
                _groundInstance.name = "FLOWEY_Stationary_Grass_Soil";
                // Do NOT parent this to the carried/grabbed flower.
                _groundInstance.transform.SetParent(null, true);
                _groundInstance.SetActive(true);
                // The soil gets a FloweyGroundLifetime whose Owner is this flower's object.
                FloweyGroundLifetime lifetime = _groundInstance.AddComponent<FloweyGroundLifetime>();
                lifetime.Owner = gameObject;
                FloweyPlugin.Log.LogInfo("FLOWEY soil placed at original spawn: " + floorPosition);
            }
            catch (Exception error)
            {
                FloweyPlugin.Log.LogWarning("FLOWEY decorative ground failed: " + error.Message);
            }
        }

        /// <summary>
        /// Never stops the music: off means muted at volume 0 while the clip keeps looping, so
        /// switching back on continues from the current position. _musicOn is stored even when
        /// there is no source or clip.
        /// </summary>
        private void SetMusicState(bool shouldPlay)
        {
            _musicOn = shouldPlay;
            if (_music == null) _music = GetComponent<AudioSource>();
            if (_music == null || FloweyPlugin.Music == null) return;
            if (_music.clip != FloweyPlugin.Music) _music.clip = FloweyPlugin.Music;
            _music.loop = true;
            _music.mute = !shouldPlay;
            _music.volume = shouldPlay ? 0.5f : 0f;
            if (!_music.isPlaying) _music.Play();
        }

        /// <summary>
        /// A pocketed item counts as not held, so activate events from the pocket cannot toggle the
        /// music.
        /// </summary>
        private bool IsLocalHeld()
        {
            GameNetworkManager manager = GameNetworkManager.Instance;
            if (manager == null) return false;
            if (isPocketed) return false;
            return manager.localPlayerController != null && manager.localPlayerController.currentlyHeldObjectServer == this;
        }

        internal void TryToggleMusic()
        {
            // The game can report ItemActivate(buttonDown=true) more than once for one
            // mouse press in the hand path. Ignore not-held handles and collapse duplicate
            // press events for the same item in a frame so one LMB press is one toggle.
            if (_lastToggleFrame == Time.frameCount || !IsLocalHeld()) return;
            // Recording the frame before toggling makes any second event in the same frame return
            // early.
            _lastToggleFrame = Time.frameCount;
            SetMusicState(!_musicOn);
            FloweyPlugin.Log.LogInfo("FLOWEY BGM " + (_musicOn ? "ON" : "OFF") + " (LMB)");
        }

        /// <summary>
        /// Returns the local player as soon as they are strictly inside the radius, even if another
        /// player is closer; otherwise the closest living, controlled player inside it. Squared
        /// distances are compared, so radius 5 means 25.
        /// </summary>
        private PlayerControllerB GetNearbyPlayer(float radius)
        {
            StartOfRound round = StartOfRound.Instance;
            if (round == null || round.allPlayerScripts == null) return null;
            float closest = radius * radius;
            PlayerControllerB result = null;
            PlayerControllerB local = GameNetworkManager.Instance != null ? GameNetworkManager.Instance.localPlayerController : null;
            if (local != null && local.isPlayerControlled && !local.isPlayerDead)
            {
                Vector3 localOffset = local.transform.position - transform.position;
                if (localOffset.sqrMagnitude < closest)
                    return local;
            }
            foreach (PlayerControllerB player in round.allPlayerScripts)
            {
                if (player == null || !player.isPlayerControlled || player.isPlayerDead) continue;
                Vector3 offset = player.transform.position - transform.position;
                float distance = offset.sqrMagnitude;
                if (distance < closest)
                {
                    closest = distance;
                    result = player;
                }
            }
            return result;
        }

        /// <summary>
        /// Linear search over ActiveFlowers that only matches spawned network objects.
        /// </summary>
        internal static FloweyItem FindFlowerByNetworkId(ulong id)
        {
            foreach (FloweyItem flower in ActiveFlowers)
                if (flower != null && flower.NetworkObject != null && flower.NetworkObject.IsSpawned && flower.NetworkObject.NetworkObjectId == id)
                    return flower;
            return null;
        }

        /// <summary>
        /// Authority-side click handler. It refuses dead or uncontrolled players, a flower that is
        /// held, pocketed, sinking, sinister or ended, and anyone farther than 4.5 m.
        /// </summary>
        internal bool ServerAdvanceDialogue(PlayerControllerB player)
        {
            if (!FloweyPlugin.IsDialogueAuthority || player == null || player.isPlayerDead || !player.isPlayerControlled ||
                isHeld || isPocketed || _metamorphosisActive || _sinisterActive || _conversationEnded)
                return false;
            if ((player.transform.position - transform.position).sqrMagnitude > DialogueClickDistance * DialogueClickDistance)
                return false;
            // A click that opens the talk shows its first line; only later clicks advance it.
            bool startedNow = _dialogueListener == null;
            if (startedNow)
                StartDialogue(player);
            bool advanced = startedNow || AdvanceDialogue();
            // Zeroing the send gate makes the next LateUpdate broadcast the change at once instead
            // of waiting out the throttle.
            if (advanced) _nextDialogueStateSend = 0f;
            return advanced;
        }

        /// <summary>
        /// Broadcasts the authority's dialogue state, throttled to every 0.8 s while dormant and
        /// every 0.095 s otherwise.
        /// </summary>
        void PublishDialogueState()
        {
            if (!FloweyPlugin.IsDialogueAuthority) return;
            if (Time.time < _nextDialogueStateSend) return;
            bool dormant = _dialogueListener == null && !_sinisterActive && !_dialogueFinished && !_conversationEnded && !_metamorphosisActive;
            _nextDialogueStateSend = Time.time + (dormant ? 0.8f : CharacterInterval);
            // Bits: 1 conversation active, 2 sinister, 4 talk finished, 8 slip corrected, 16
            // ended, 32 laugh started, 64 metamorphosis. ApplyHostDialogueSnapshot decodes the
            // same bits.
            byte flags = 0;
            if (_dialogueListener != null) flags |= 1;
            if (_sinisterActive) flags |= 2;
            if (_dialogueFinished) flags |= 4;
            if (_finalWordCorrected) flags |= 8;
            if (_conversationEnded) flags |= 16;
            if (_laughStarted) flags |= 32;
            if (_metamorphosisActive) flags |= 64;
            // Threat is the fraction of the 10 s countdown; 4 s in gives 0.4, and no countdown
            // gives 0.
            float threat = _threatCountdownSince >= 0f ? Mathf.Clamp01((Time.time - _threatCountdownSince) / ThreatFinalSeconds) : 0f;

            FloweyPlugin.BroadcastDialogue(this, ++_dialogueSerial, _dialogueLine,
                _visibleLetters, flags, threat);
        }

        /// <summary>
        /// Client-side mirror of a broadcast. The authority ignores these, and a serial at or below
        /// the last accepted one is dropped. The previous values are kept so sounds and mesh swaps
        /// fire only on changes.
        /// </summary>
        internal void ApplyHostDialogueSnapshot(uint serial, int line, int glyphs, byte flags, float threat)
        {
            if (FloweyPlugin.IsDialogueAuthority || _hasHostSnapshot && serial <= _latestHostSerial) return;
            _hasHostSnapshot = true;
            _latestHostSerial = serial;
            int previousLine = _dialogueLine;
            int previousGlyphs = _visibleLetters;
            bool previousEvil = _sinisterActive;
            bool previousLaugh = _laughStarted;
            // Clamping keeps out-of-range line or letter counts from indexing past DialogueLines.
            _dialogueLine = Mathf.Clamp(line, 0, DialogueLines.Length - 1);
            _visibleLetters = Mathf.Clamp(glyphs, 0, DialogueLines[_dialogueLine].Length);
            bool dialogueActive = (flags & 1) != 0;
            _hostDialogueActive = dialogueActive;
            // Logs the first active transcript per flower, only once.
            if (dialogueActive && !_loggedRemoteDialogue)
            {
                _loggedRemoteDialogue = true;
                FloweyPlugin.Log.LogInfo("FLOWEY dialogue: client received host transcript for flower " +
                    (NetworkObject != null ? NetworkObject.NetworkObjectId.ToString() : "not-spawned"));
            }
            _sinisterActive = (flags & 2) != 0;
            _dialogueFinished = (flags & 4) != 0;
            _finalWordCorrected = (flags & 8) != 0;
            _conversationEnded = (flags & 16) != 0;
            _laughStarted = (flags & 32) != 0;
            // Meshes and bubble shaking are only toggled when the sinister bit actually flips.
            if (previousEvil != _sinisterActive)
            {
                EnableSinisterFlower(_sinisterActive);
                if (PixelDialogue != null) PixelDialogue.SetShaking(_sinisterActive);
            }
            // Without an active conversation the local listener is cleared; otherwise the nearest
            // player within 18 m is used only to face the bubble.
            if (!dialogueActive || _conversationEnded)
                _dialogueListener = null;
            else
            {
                PlayerControllerB nearby = GetNearbyPlayer(SharedDialogueViewDistance);
                if (nearby != null) _dialogueListener = nearby;
            }
            _nearPlayer = dialogueActive && !_conversationEnded;
            if (PixelDialogue != null) PixelDialogue.SetDialogue(_dialogueLine, _visibleLetters, _finalWordCorrected);
            // The bubble is forced visible while the snapshot says a conversation is active and
            // the item is on the ground.
            if (SpeechBubble != null && !_conversationEnded && dialogueActive && !isHeld && !isPocketed) SpeechBubble.gameObject.SetActive(true);
            // Plays one voice blip per newly shown non-space letter, only when the local player is
            // within 10 m, because GetNearbyPlayer returns the local player first whenever they
            // are in range.
            if ((previousLine != _dialogueLine || previousGlyphs != _visibleLetters) &&
                _visibleLetters > 0 && !char.IsWhiteSpace(DialogueLines[_dialogueLine][_visibleLetters - 1]) &&
                GameNetworkManager.Instance != null &&
                GetNearbyPlayer(10f) == GameNetworkManager.Instance.localPlayerController &&
                _dialogueAudio != null)
            {
                AudioClip voiceClip = _sinisterActive ? FloweyPlugin.EvilDialogueVoice : FloweyPlugin.DialogueVoice;
                if (voiceClip != null)
                {
                    _dialogueAudio.Stop();
                    _dialogueAudio.clip = voiceClip;
                    _dialogueAudio.pitch = 1f;
                    _dialogueAudio.Play();
                }
            }
            // The laugh starts on the rising edge of bit 32 only, so repeated snapshots do not
            // restart it.
            if (_laughStarted && !previousLaugh && _laughAudio != null && FloweyPlugin.EvilLaugh != null)
            {
                _laughAudio.Stop();
                _laughAudio.clip = FloweyPlugin.EvilLaugh;
                _laughAudio.Play();
            }
            // Bit 64 starts the local sink animation once.
            if ((flags & 64) != 0 && !_metamorphosisActive) BeginMetamorphosis();
            // In the sinister stage the music is stopped and the threat curve below is skipped.
            if (_sinisterActive)
            {
                SetThreatFace(1f);
                if (_music != null) { _music.Stop(); _music.volume = 0f; }
                return;
            }
            // Mirrors the authority's two-half fade. At threat 0.25, first = smoothstep(0.5) =
            // 0.5, giving pitch 0.815 and volume 0.32 with music on.
            SetThreatFace(threat);
            if (_music != null && _dialogueFinished && threat > 0f)
            {
                if (threat < 0.5f)
                {
                    float first = Mathf.SmoothStep(0f, 1f, threat * 2f);
                    _music.pitch = Mathf.Lerp(1f, 0.63f, first);
                    _music.volume = _musicOn ? Mathf.Lerp(0.5f, 0.14f, first) : 0f;
                }
                else
                {
                    // Second half: at threat 0.75 the pitch is 0.525 and the volume 0.07, reaching
                    // 0.42 and 0 at threat 1.
                    float second = Mathf.SmoothStep(0f, 1f, (threat - 0.5f) * 2f);
                    _music.pitch = Mathf.Lerp(0.63f, 0.42f, second);
                    _music.volume = _musicOn ? Mathf.Lerp(0.14f, 0f, second) : 0f;
                }
            }
            // As on the host, a countdown or sinister stage that was undone gives the music back.
            else if (_music != null && (previousEvil || _music.pitch != 1f))
            {
                _music.pitch = 1f;
                SetMusicState(_musicOn);
            }
        }

        /// <summary>
        /// Click entry point: finds the closest eligible flower strictly within 4.5 m of the local
        /// player. A non-authority client forwards the click through
        /// FloweyPlugin.RequestDialogueClick; the authority applies it directly. Returns false when
        /// no flower qualifies.
        /// </summary>
        internal static bool TryAdvanceClosestConversation(PlayerControllerB localPlayer)
        {
            if (localPlayer == null || localPlayer.isPlayerDead) return false;
            FloweyItem closest = null;
            float closestDistance = DialogueClickDistance * DialogueClickDistance;
            foreach (FloweyItem flower in ActiveFlowers)
            {
                if (flower == null || !flower.isActiveAndEnabled || flower.isHeld ||
                    flower.isPocketed || flower._conversationEnded || flower._metamorphosisActive || flower._sinisterActive) continue;
                float distance = (flower.transform.position - localPlayer.transform.position).sqrMagnitude;
                if (distance < closestDistance) { closest = flower; closestDistance = distance; }
            }
            if (closest == null) return false;
            if (!FloweyPlugin.IsDialogueAuthority)
                return FloweyPlugin.RequestDialogueClick(closest);

            bool advanced = closest.ServerAdvanceDialogue(localPlayer);
            // The logged line number is 1-based, for example 17 / 21 for the last normal line.
            if (advanced) FloweyPlugin.Log.LogInfo("FLOWEY dialogue: host advanced to " + (closest._dialogueLine + 1) + " / " + DialogueLines.Length);
            return advanced;
        }

        private void StartDialogue(PlayerControllerB listener)
        {
            _dialogueListener = listener;
            _dialogueLine = 0;
            _visibleLetters = 0;
            _nextCharacterTime = Time.time + 0.18f;
            _lineStartedAt = Time.time;
            _conversationEnded = false;
            _finalWordCorrected = false;
            _finalWordCorrectionAt = -1f;
            _dialogueFinished = false;
            _threatCountdownSince = -1f;
            if (PixelDialogue != null) PixelDialogue.SetDialogue(0, 0, false);
            FloweyPlugin.Log.LogInfo("FLOWEY: dialogue started (camera-facing pixel glyph mesh).");
        }

        /// <summary>
        /// Returns the talk to its untouched state, including the laugh and the bloom retry
        /// counters. It does not change _sinisterActive or the mesh swap; ResetSinisterState
        /// handles those.
        /// </summary>
        private void ResetDialogue()
        {
            _dialogueListener = null;
            _dialogueLine = 0;
            _visibleLetters = 0;
            _conversationEnded = false;
            _finalWordCorrected = false;
            _finalWordCorrectionAt = -1f;
            _dialogueFinished = false;
            _threatCountdownSince = -1f;
            SetThreatFace(0f);
            _deathLineCompletedAt = -1f;
            _evilLineCompletedAt = -1f;
            _laughStarted = false;
            _laughCompleted = false;
            _bloomRequestCount = 0;
            _nextBloomRequestAt = 0f;
            if (_laughAudio != null) _laughAudio.Stop();
            _nextCharacterTime = 0f;
            _lineStartedAt = -1f;
            if (PixelDialogue != null)
            {
                PixelDialogue.SetShaking(false);
                PixelDialogue.SetDialogue(0, 0, false);
            }
        }

        /// <summary>
        /// Click advance. In the sinister stage it reports success without moving, because the
        /// monologue advances by itself. Normal lines step one at a time up to index 16; a click
        /// there ends the conversation.
        /// </summary>
        private bool AdvanceDialogue()
        {
            if (_dialogueListener == null || _conversationEnded) return false;
            if (_sinisterActive) return true;
            int maximumLine = _sinisterActive ? DialogueLines.Length - 1 : LastNormalLineIndex;
            if (_dialogueLine < maximumLine)
            {
                _dialogueLine++;
                _lineStartedAt = Time.time;
                // A click moves on even if the current line was still typing; the new line
                // restarts at zero letters.
                _visibleLetters = 0;
                _finalWordCorrected = false;
                _finalWordCorrectionAt = -1f;
                // The next line's first letter appears 0.14 s after the click.
                _nextCharacterTime = Time.time + 0.14f;
                if (PixelDialogue != null) PixelDialogue.SetDialogue(_dialogueLine, 0, false);
            }
            else
            {
                if (!_sinisterActive && !_dialogueFinished)
                {
                    // Ending by click also counts as finishing, which arms the threat countdown
                    // just as typing out the last line does.
                    _visibleLetters = DialogueLines[_dialogueLine].Length;
                    _dialogueFinished = true;
                    _threatCountdownSince = -1f;
                }
                _conversationEnded = true;
                // Clears the glyphs; the bubble closes because an ended conversation sets its
                // target to 0.
                if (PixelDialogue != null) PixelDialogue.SetDialogue(0, 0, false);
            }
            return true;
        }

        /// <summary>
        /// Authority-side typing. It reveals at most one letter per frame on a schedule that
        /// accumulates from _nextCharacterTime, so after a stall letters keep arriving one per
        /// frame until caught up. Each letter costs 0.095 s, plus 0.025 s after a space or 0.19 s
        /// after '.', '!', '?' or an ideographic full stop.
        /// </summary>
        private void UpdateDialogueTyping()
        {
            if (_dialogueListener == null || _conversationEnded || PixelDialogue == null) return;
            if (_dialogueLine >= DialogueLines.Length) return;
            string line = DialogueLines[_dialogueLine];
            int revealedThisFrame = 0;
            while (_visibleLetters < line.Length && Time.time >= _nextCharacterTime && revealedThisFrame < 1)
            {
                char revealed = line[_visibleLetters++];
                _nextCharacterTime += CharacterInterval;
                // For the line ". . ." the gaps are 0.285, 0.12, 0.285, 0.12, 0.285 s.
                if (char.IsWhiteSpace(revealed)) _nextCharacterTime += 0.025f;
                else if (revealed == '.' || revealed == '!' || revealed == '?' || revealed == '。')
                    _nextCharacterTime += 0.19f;
                revealedThisFrame++;

                // revealedThisFrame limits typing-speed acceleration; it must never disable speech.
                if (!char.IsWhiteSpace(revealed) && _dialogueAudio != null &&
                    (_sinisterActive ? FloweyPlugin.EvilDialogueVoice != null : FloweyPlugin.DialogueVoice != null))
                {
                    // Each blip restarts the clip, so rapid letters cut the previous blip off.
                    _dialogueAudio.Stop();
                    _dialogueAudio.clip = _sinisterActive ? FloweyPlugin.EvilDialogueVoice : FloweyPlugin.DialogueVoice;
                    _dialogueAudio.pitch = !_sinisterActive && _dialogueLine == 6 &&
                        Time.time - _lineStartedAt < WhatToneSeconds ? WhatTonePitch : 1f;
                    if (_dialogueAudio.clip != null) _dialogueAudio.Play();
                }
            }

            if (_dialogueLine == SlipLineIndex && _visibleLetters == line.Length)
            {
                // Schedules the correction 0.7 s after the slip line is fully typed, only once per
                // line.
                if (_finalWordCorrectionAt < 0f) _finalWordCorrectionAt = Time.time + 0.7f;
                if (!_finalWordCorrected && Time.time >= _finalWordCorrectionAt)
                {
                    _finalWordCorrected = true;
                    FloweyPlugin.Log.LogInfo("FLOWEY dialogue slip corrected: 식인꽃을 -> 플라위를 (0.7 seconds)");
                }
            }
            // Finishing the last normal line only marks it; UpdateOminousTransformation starts the
            // countdown when a player is in look range.
            if (!_sinisterActive && _dialogueLine == LastNormalLineIndex && _visibleLetters == line.Length && !_dialogueFinished)
            {
                _dialogueFinished = true;
                _threatCountdownSince = -1f;
                FloweyPlugin.Log.LogInfo("FLOWEY: all dialogue completed; awaiting pickup (5s in gaze range)");
            }
            if (_sinisterActive && _visibleLetters == line.Length &&
                _dialogueLine >= FirstEvilLineIndex && _dialogueLine < DeathLineIndex && _evilLineCompletedAt < 0f)
                _evilLineCompletedAt = Time.time;
            // Records completion of the death line once; UpdateDeathLineAndLaugh waits on this.
            if (_sinisterActive && _dialogueLine == DeathLineIndex && _visibleLetters == line.Length && _deathLineCompletedAt < 0f)
            {
                _deathLineCompletedAt = Time.time;
                FloweyPlugin.Log.LogInfo("FLOWEY: death-line fully typed. User laugh will play next.");
            }
            // Pushes the current glyph state every frame, including the slip flag.
            if (PixelDialogue != null) PixelDialogue.SetDialogue(_dialogueLine, _visibleLetters, _finalWordCorrected);
        }

        private void AdvanceEvilDialogueAutomatically()
        {
            if (!_sinisterActive || _dialogueLine < FirstEvilLineIndex || _dialogueLine >= DeathLineIndex || _evilLineCompletedAt < 0f) return;
            float interval = _dialogueLine == FirstEvilLineIndex ? 0.78f : (_dialogueLine == 18 ? 0.66f : 1.05f);
            if (Time.time - _evilLineCompletedAt < interval) return;
            _dialogueLine++;
            _visibleLetters = 0;
            // Clearing the completion time makes the next step wait until the new line has been
            // typed.
            _evilLineCompletedAt = -1f;
            _lineStartedAt = Time.time;
            _nextCharacterTime = Time.time + 0.14f;
            if (PixelDialogue != null) PixelDialogue.SetDialogue(_dialogueLine, 0, false);
            FloweyPlugin.Log.LogInfo("FLOWEY evil monologue auto line " + (_dialogueLine + 1) + "/" + DialogueLines.Length);
        }

        /// <summary>
        /// Runs speech for one frame. On the authority it decides whether speech is active, which
        /// starts a conversation when it begins and resets an unfinished one when it is lost. Every
        /// peer then opens, places and turns the bubble toward the local camera. Finally the
        /// authority types letters and runs the monologue and laugh.
        /// </summary>
        private void UpdateSpeechBubble(PlayerControllerB target)
        {
            if (SpeechBubble == null) return;
            // A listener who is still within click distance keeps speech alive even after leaving
            // the bubble radius.
            bool activeDialogueCanAdvance = _dialogueListener != null && _dialogueListener.isPlayerControlled &&
                !_dialogueListener.isPlayerDead && (_dialogueListener.transform.position - transform.position).sqrMagnitude <= DialogueClickDistance * DialogueClickDistance;
            bool activeSpeech = target != null || activeDialogueCanAdvance || _sinisterActive;
            if (FloweyPlugin.IsDialogueAuthority)
            {
                if (activeSpeech && _dialogueListener == null && !_conversationEnded)
                    StartDialogue(target);
                if (!activeSpeech && _nearPlayer && !_dialogueFinished && !_conversationEnded && !_sinisterActive)
                    ResetDialogue();
                _nearPlayer = activeSpeech;
            }
            else
            {
                // Clients take speech activity only from the last snapshot, never from their own
                // distance checks.
                activeSpeech = _hasHostSnapshot && _hostDialogueActive && !_conversationEnded;
                _nearPlayer = activeSpeech;
            }

            PlayerControllerB presentedTo = GameNetworkManager.Instance != null ? GameNetworkManager.Instance.localPlayerController : null;
            // The bubble only opens for a living local player within 18 m, so each peer fades it
            // on its own.
            bool anyoneNearSpeechBubble = presentedTo != null && !presentedTo.isPlayerDead &&
                (presentedTo.transform.position - transform.position).sqrMagnitude <= SharedDialogueViewDistance * SharedDialogueViewDistance;
            float bubbleTarget = (_nearPlayer && !_conversationEnded) &&
                anyoneNearSpeechBubble ? 1f : 0f;
            _bubbleProgress = Mathf.MoveTowards(_bubbleProgress,
                bubbleTarget, Time.deltaTime * 4.5f);
            // Deactivates only once fully closed, so closing still animates.
            if (_bubbleProgress <= 0.001f && bubbleTarget == 0f)
            {
                SpeechBubble.gameObject.SetActive(false);
            }
            else
            {
                if (!SpeechBubble.gameObject.activeSelf) SpeechBubble.gameObject.SetActive(true);

                // Faces the local player's camera first, then the given target, then the listener.
                PlayerControllerB facingPlayer = presentedTo != null ? presentedTo : target != null ? target : _dialogueListener;
                UnityEngine.Camera facingCamera = facingPlayer != null ? facingPlayer.gameplayCamera : null;
                // Offsets the bubble along the camera's flattened right vector, so it sits to the
                // viewer's right of the flower.
                Vector3 toPlayer = facingCamera != null ? facingCamera.transform.right : Visual.right;
                toPlayer.y = 0f;
                // Falls back to world right when the right vector is nearly vertical after
                // flattening.
                if (toPlayer.sqrMagnitude < 0.001f) toPlayer = Vector3.right;
                toPlayer.Normalize();
                // 0.62 m to the side and 0.78 m up, with a 1.2 cm bob at 2.2 rad/s.
                Vector3 bubbleAnchor = Visual.position + toPlayer * 0.62f + Vector3.up * (0.78f + Mathf.Sin(Time.time * 2.2f) * 0.012f);
                SpeechBubble.position = bubbleAnchor;
                Vector3 fromPlayer = facingCamera != null ? facingCamera.transform.position - bubbleAnchor :
                    target != null ? target.transform.position - bubbleAnchor : Vector3.forward;
                if (fromPlayer.sqrMagnitude > 0.001f)
                {
                    // The bubble's forward points from the anchor toward the camera.
                    Quaternion bubbleRotation = Quaternion.LookRotation(fromPlayer.normalized, Vector3.up);
                    SpeechBubble.rotation = bubbleRotation;
                    if (PixelDialogue != null)
                    {
                        PixelDialogue.transform.rotation = bubbleRotation;
                        // The glyph plane sits 1.2 cm up and 8.5 cm forward in bubble space, in
                        // front of the bubble surface.
                        PixelDialogue.transform.position = SpeechBubble.TransformPoint(new Vector3(0f, 0.012f, 0.085f));
                    }
                }
                float opened = Mathf.SmoothStep(0f, 1f, _bubbleProgress);
                // A minimum of 0.001 keeps the scale from reaching exactly zero while the bubble
                // is open.
                SpeechBubble.localScale = Vector3.one * Mathf.Max(0.001f, opened);
            }
            if (_nearPlayer && FloweyPlugin.IsDialogueAuthority)
            {
                UpdateDialogueTyping();
                AdvanceEvilDialogueAutomatically();
            }
            // The laugh and bloom requests run even when speech is not active.
            if (FloweyPlugin.IsDialogueAuthority)
                UpdateDeathLineAndLaugh();
        }

        /// <summary>
        /// Front surface depth of an ellipsoid face dome centred at y = 0.578. At x = 0, y = 0.578
        /// it gives -0.023 - 0.084 = -0.107; at and beyond the rim (u² + v² ≥ 1) it gives -0.023.
        /// </summary>
        private static float SadMouthFrontZ(float x, float y)
        {
            const float HalfWidth = 0.1665f, HalfHeight = 0.132f, CenterY = 0.578f, FrontZ = -0.023f;
            float u = x / HalfWidth, v = (y - CenterY) / HalfHeight;
            float radial = Mathf.Max(0f, 1f - u * u - v * v);
            return FrontZ - 0.084f * Mathf.Sqrt(radial);
        }

        /// <summary>
        /// Builds the frown once, only after the original meshes are known. It picks the black
        /// smile and its white inset from the originals by name prefix and mesh bounds, and refuses
        /// to swap unless both are found.
        /// </summary>
        private void InitializeThreatFace()
        {
            if (_originalFlowerMeshes.Count == 0 || _sadMouthObject != null) return;

            GameObject black = null, white = null;
            foreach (GameObject part in _originalFlowerMeshes)
            {
                if (part == null) continue;
                MeshFilter filter = part.GetComponent<MeshFilter>();
                if (filter == null || filter.sharedMesh == null) continue;
                Bounds b = filter.sharedMesh.bounds;
                // Bounds checks separate the two smile parts from other parts that share the same
                // name prefix.
                if (part.name.StartsWith("FLOWEY_Flower_Black", StringComparison.Ordinal) && b.center.y < 0.595f && b.size.x > 0.17f)
                    black = part;
                else if (part.name.StartsWith("FLOWEY_Flower_White", StringComparison.Ordinal) &&
                         b.center.y > 0.52f && b.center.y < 0.59f && b.size.x > 0.17f && b.size.x < 0.25f && b.size.y < 0.07f)
                    white = part;
            }

            if (black == null || white == null)
            {
                FloweyPlugin.Log.LogWarning("FLOWEY expression: original black smile and white inset not both found; refusing partial face swap");
                return;
            }

            _happyMouthOutline = black;
            _happyMouthWhiteInset = white;
            _sadMouthObject = new GameObject("FLOWEY_Separate_SadMouth_3D");
            _sadMouthObject.transform.SetParent(Visual, false);
            MeshFilter filterComponent = _sadMouthObject.AddComponent<MeshFilter>();
            MeshRenderer renderer = _sadMouthObject.AddComponent<MeshRenderer>();
            // The frown borrows the black smile's material, so it renders in the same colour.
            renderer.sharedMaterial = black.GetComponent<MeshRenderer>().sharedMaterial;
            _sadMouthMesh = new Mesh();
            _sadMouthMesh.name = "FLOWEY_New_Closed_Frown_Only";
            // Marked dynamic because SetThreatFace rewrites its vertices.
            _sadMouthMesh.MarkDynamic();
            // 41 rings of 8 vertices, 328 in all. The positions stay zero until SetThreatFace
            // first receives a nonzero amount.
            _sadMouthVertices = new Vector3[41 * 8];
            Vector2[] uv = new Vector2[_sadMouthVertices.Length];
            int[] triangles = new int[40 * 8 * 6];
            int triangleIndex = 0;
            for (int ring = 0; ring <= 40; ring++)
            {
                for (int side = 0; side < 8; side++) uv[ring * 8 + side] = new Vector2(ring / 40f, side / 8f);
                // The last ring only needs UVs; quads join each ring to the one after it.
                if (ring == 40) continue;
                for (int side = 0; side < 8; side++)
                {
                    int current = ring * 8 + side;
                    // The modulo wraps side 7 back to side 0, closing each ring; the tube's two
                    // ends stay open.
                    int next = ring * 8 + (side + 1) % 8;
                    int aboveCurrent = current + 8;
                    int aboveNext = next + 8;
                    // Two triangles per quad: 40 * 8 quads give 640 triangles, or 1920 indices.
                    triangles[triangleIndex++] = current;
                    triangles[triangleIndex++] = aboveCurrent;
                    triangles[triangleIndex++] = next;
                    triangles[triangleIndex++] = next;
                    triangles[triangleIndex++] = aboveCurrent;
                    triangles[triangleIndex++] = aboveNext;
                }
            }
            _sadMouthMesh.vertices = _sadMouthVertices;
            _sadMouthMesh.uv = uv;
            _sadMouthMesh.triangles = triangles;
            filterComponent.sharedMesh = _sadMouthMesh;
            _sadMouthObject.SetActive(false);
            // Forces the first visible amount to write real geometry.
            _fearFaceAmount = -1f;
            SetThreatFace(0f);
            FloweyPlugin.Log.LogInfo("FLOWEY face v38: original TWO smile parts switch OFF while wholly separate 3D sad mouth turns ON; original geometry untouched");
        }

        /// <summary>
        /// Shows the frown for any amount above 0.001 outside the sinister stage, hiding both smile
        /// parts, and restores the smile otherwise. The mesh is only rebuilt when the amount moves
        /// by at least 0.0004.
        /// </summary>
        private void SetThreatFace(float amount)
        {
            if (_sadMouthObject == null || _sadMouthMesh == null || _happyMouthOutline == null || _happyMouthWhiteInset == null) return;
            float clamped = Mathf.Clamp01(amount);
            bool shouldShow = clamped > 0.001f && !_sinisterActive;
            if (_happyMouthOutline.activeSelf == shouldShow) _happyMouthOutline.SetActive(!shouldShow);
            if (_happyMouthWhiteInset.activeSelf == shouldShow) _happyMouthWhiteInset.SetActive(!shouldShow);
            if (_sadMouthObject.activeSelf != shouldShow) _sadMouthObject.SetActive(shouldShow);
            if (!shouldShow || Mathf.Abs(clamped - _fearFaceAmount) < 0.0004f) return;

            // Smoothstep of the clamped amount; 0.5 gives 0.5 and 1 gives 1.
            float smooth = clamped * clamped * (3f - 2f * clamped);
            for (int ring = 0; ring <= 40; ring++)
            {
                // unit runs -1 to 1 across the rings, spanning x from -0.11 to 0.11.
                float unit = (ring - 20f) / 20f;
                float centerX = 0.11f * unit;
                float sideness = Mathf.Pow(Mathf.Abs(unit), 1.7f);
                // The centre rises from 0.544 to 0.567 while the ends droop by up to 0.065. At
                // amount 1 the centre ring sits at y 0.567 and the end rings at 0.502; at amount
                // 0.5 they sit at 0.5555 and 0.523.
                float centerY = Mathf.Lerp(0.544f, 0.567f, smooth) - 0.065f * smooth * sideness;
                // Sits 1.6 cm in front of the face dome at each point.
                float toothZ = SadMouthFrontZ(centerX, centerY) - 0.016f;
                // Tube radius grows from 0.0085 to 0.0125 and tapers to 82% at the ends, so at
                // amount 1 the end rings are 0.01025 thick.
                float radius = 0.0085f + 0.004f * smooth;
                radius *= Mathf.Lerp(0.82f, 1f, 1f - Mathf.Pow(Mathf.Abs(unit), 5f));
                for (int side = 0; side < 8; side++)
                {
                    float angle = Mathf.PI * 2f * side / 8f;
                    _sadMouthVertices[ring * 8 + side] = new Vector3(centerX,
                        centerY + radius * Mathf.Cos(angle),
                        toothZ + radius * 0.77f * Mathf.Sin(angle));
                }
            }
            // No per-frame topology allocation: the accepted 41×8 tube stays at 328 vertices/1920 indices.
            _sadMouthMesh.vertices = _sadMouthVertices;
            // Normals and bounds must follow the moved vertices for lighting and culling.
            _sadMouthMesh.RecalculateNormals();
            _sadMouthMesh.RecalculateBounds();
            _fearFaceAmount = clamped;
        }

        /// <summary>
        /// Loads the complete evil flower from the asset directory and moves its six meshes under
        /// Visual, hidden. It first checks that both models have exactly six mesh children and
        /// collects the originals before anything moves. Any failure destroys the moved parts and
        /// empties both lists, which leaves EnableSinisterFlower inert.
        /// </summary>
        private void CreateSinisterFlower()
        {
            if (Visual == null || _evilFlowerMeshes.Count != 0) return;

            GameObject sinisterModelObject = null;
            try
            {
                sinisterModelObject = FloweyAssets.LoadModel(Path.Combine(FloweyPlugin.AssetDir, "FLOWEY_EvilWhole.fm1"), FloweyPlugin.AssetDir);
                Transform sinisterVisual = sinisterModelObject.transform.Find("FLOWEY_Flower");
                if (sinisterVisual == null || sinisterVisual.childCount != 6)
                    throw new InvalidDataException("Expected six meshes in the complete evil flower");

                for (int i = 0; i < Visual.childCount; i++)
                {
                    Transform part = Visual.GetChild(i);
                    if (part.GetComponent<MeshRenderer>() != null)
                        _originalFlowerMeshes.Add(part.gameObject);
                }
                if (_originalFlowerMeshes.Count != 6)
                    throw new InvalidDataException("Expected six original flower meshes");
                // Runs between collecting the originals and adding the evil parts, so the smile
                // search only sees original meshes.
                InitializeThreatFace();

                // Always takes child 0, because each reparent removes it from the loaded model's
                // child list.
                while (sinisterVisual.childCount != 0)
                {
                    Transform part = sinisterVisual.GetChild(0);
                    part.SetParent(Visual, false);
                    // Evil parts take Visual's local frame at identity, so they line up only if
                    // both models share the same origin.
                    part.localPosition = Vector3.zero;
                    part.localRotation = Quaternion.identity;
                    part.localScale = Vector3.one;
                    part.gameObject.SetActive(false);
                    _evilFlowerMeshes.Add(part.gameObject);
                }

                FloweyPlugin.Log.LogInfo("FLOWEY evil complete flower ready: " + _originalFlowerMeshes.Count + " normal parts; " + _evilFlowerMeshes.Count + " replacement parts; ground preserved");
            }
            catch (Exception error)
            {
                FloweyPlugin.Log.LogWarning("FLOWEY evil whole-flower load failed: " + error);
                foreach (GameObject part in _evilFlowerMeshes) if (part != null) Destroy(part);
                _evilFlowerMeshes.Clear();
                _originalFlowerMeshes.Clear();
            }
            finally
            {
                // The loaded root is destroyed in every case; on success it is empty by then.
                if (sinisterModelObject != null) Destroy(sinisterModelObject);
            }
        }

        /// <summary>
        /// Swaps the six original and six evil meshes; it does nothing unless exactly six evil
        /// parts were loaded. The frown is also hidden when turning evil.
        /// </summary>
        private void EnableSinisterFlower(bool evil)
        {
            if (_evilFlowerMeshes.Count != 6) return;
            foreach (GameObject part in _originalFlowerMeshes)
                if (part != null) part.SetActive(!evil);
            foreach (GameObject part in _evilFlowerMeshes)
                if (part != null) part.SetActive(evil);
            if (_sadMouthObject != null && evil) _sadMouthObject.SetActive(false);
        }

        private void EnterSinisterState(PlayerControllerB lookTarget)
        {
            if (_sinisterActive || isHeld || isPocketed || lookTarget == null) return;

            // Sets the frown before the flag, and EnableSinisterFlower then hides it along with
            // the original parts.
            SetThreatFace(1f);
            _sinisterActive = true;

            _sinisterBeganAt = Time.time;
            grabbable = false;
            grabbableToEnemies = false;
            _threatCountdownSince = -1f;
            EnableSinisterFlower(true);
            if (_music != null)
            {
                _music.Stop();
                _music.volume = 0f;
            }

            _dialogueListener = lookTarget;
            FloweyPlugin.NotifyEvilAutoStarted(this);
            _dialogueLine = FirstEvilLineIndex;
            _visibleLetters = 0;
            _conversationEnded = false;
            _dialogueFinished = false;
            _lineStartedAt = Time.time;
            _nextCharacterTime = Time.time + 0.10f;
            _deathLineCompletedAt = -1f;
            _evilLineCompletedAt = -1f;
            _laughStarted = false;
            _laughCompleted = false;
            _bloomRequestCount = 0;
            _nextBloomRequestAt = 0f;
            // Marks speech active directly, so UpdateSpeechBubble types the monologue without
            // waiting for proximity.
            _nearPlayer = true;
            _bubbleProgress = 0f;
            if (SpeechBubble != null) SpeechBubble.gameObject.SetActive(true);
            if (PixelDialogue != null)
            {
                PixelDialogue.SetShaking(true);
                PixelDialogue.SetDialogue(_dialogueLine, 0, false);
            }
            FloweyPlugin.Log.LogInfo("FLOWEY: 10s after final normal dialogue (still in 5m, not picked up), original BGM silenced; evil flower + trembling speech + user evil voice start together");
        }

        /// <summary>
        /// Undoes the threat and sinister stages; the face is always reset first, even when nothing
        /// else needs undoing. Grabbing is only restored if the metamorphosis has not begun.
        /// </summary>
        private void ResetSinisterState()
        {
            SetThreatFace(0f);
            if (!_sinisterActive && _threatCountdownSince < 0f) return;

            _sinisterActive = false;
            _sinisterBeganAt = -1f;
            _evilLineCompletedAt = -1f;
            if (!_metamorphosisActive)
            {
                grabbable = true;
                grabbableToEnemies = true;
            }
            _threatCountdownSince = -1f;
            _laughStarted = false;
            _laughCompleted = false;
            _deathLineCompletedAt = -1f;
            _bloomRequestCount = 0;
            _nextBloomRequestAt = 0f;
            if (_laughAudio != null) _laughAudio.Stop();
            EnableSinisterFlower(false);
            if (PixelDialogue != null) PixelDialogue.SetShaking(false);
            if (_music != null)
            {
                _music.pitch = 1f;
                SetMusicState(_musicOn);
            }
        }

        /// <summary>
        /// Authority-only threat timeline, called each frame with the player in look range. Before
        /// the talk is finished it only keeps the music normal. With the talk finished, a player in
        /// range counts down; no player or a held item resets the countdown entirely.
        /// </summary>
        private void UpdateOminousTransformation(PlayerControllerB lookTarget)
        {
            if (_sinisterActive) return;
            if (!_dialogueFinished)
            {
                SetThreatFace(0f);
                if (_music != null)
                {
                    _music.pitch = _dialogueLine == 6 && _lineStartedAt >= 0f &&
                        Time.time - _lineStartedAt < WhatToneSeconds ? WhatTonePitch : 1f;
                    _music.volume = _musicOn ? 0.5f : 0f;
                }
                return;
            }
            if (lookTarget == null || isHeld || isPocketed)
            {
                _threatCountdownSince = -1f;
                SetThreatFace(0f);
                if (_music != null)
                {
                    _music.pitch = 1f;
                    _music.volume = _musicOn ? 0.5f : 0f;
                    if (!_music.isPlaying) _music.Play();
                }
                return;
            }
            // The countdown begins on the first frame a player is in look range after the talk
            // finishes.
            if (_threatCountdownSince < 0f) _threatCountdownSince = Time.time;
            float elapsed = Time.time - _threatCountdownSince;
            // The frown grows linearly with the countdown: 10% at 1 s and full at 10 s.
            SetThreatFace(elapsed / ThreatFinalSeconds);
            if (_music != null)
            {
                if (elapsed < ThreatFadeSeconds)
                {
                    // At 2.5 s the ease is 0.5, giving pitch 0.815 and volume 0.32.
                    float amount = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(elapsed / ThreatFadeSeconds));
                    _music.pitch = Mathf.Lerp(1f, 0.63f, amount);
                    _music.volume = _musicOn ? Mathf.Lerp(0.5f, 0.14f, amount) : 0f;
                }
                else if (elapsed < ThreatFinalSeconds)
                {
                    // At 7.5 s the pitch is 0.525 and the volume 0.07.
                    float amount = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((elapsed - ThreatFadeSeconds) / 5f));
                    _music.pitch = Mathf.Lerp(0.63f, 0.42f, amount);
                    _music.volume = _musicOn ? Mathf.Lerp(0.14f, 0f, amount) : 0f;
                }
                else
                {
                    _music.volume = 0f;
                    if (_music.isPlaying) _music.Stop();
                }
            }
            // At 10 s the sinister stage begins with the same player as listener.
            if (elapsed >= ThreatFinalSeconds) EnterSinisterState(lookTarget);
        }

        /// <summary>
        /// Authority-side ending. It waits DeathLineLinger after the death line, plays the laugh
        /// for its clip length, then asks the server for a bloom every 4 s until one succeeds. It
        /// pauses while the item is held or pocketed.
        /// </summary>
        private void UpdateDeathLineAndLaugh()
        {
            if (!_sinisterActive || _dialogueLine != DeathLineIndex || _bloomSpawnSucceeded || isHeld || isPocketed) return;
            if (!_laughStarted)
            {
                if (_deathLineCompletedAt < 0f || Time.time < _deathLineCompletedAt + DeathLineLinger) return;
                // Without a laugh clip it returns here each frame and never reaches the bloom
                // request.
                if (_laughAudio == null || FloweyPlugin.EvilLaugh == null)
                {
                    FloweyPlugin.Log.LogWarning("FLOWEY laughter audio missing; not spawning until this asset is restored.");
                    return;
                }
                _laughAudio.Stop();
                _laughAudio.clip = FloweyPlugin.EvilLaugh;
                _laughAudio.pitch = 1f;
                _laughAudio.Play();
                _laughStarted = true;
                _laughEndsAt = Time.time + FloweyPlugin.EvilLaugh.length;
                FloweyPlugin.Log.LogInfo("FLOWEY: playing supplied evil laugh for " + FloweyPlugin.EvilLaugh.length.ToString("F2") + "s before Cadaver Bloom transform");
                return;
            }
            if (!_laughCompleted && Time.time >= _laughEndsAt)
            {
                _laughCompleted = true;
                if (_laughAudio != null) _laughAudio.Stop();
            }
            if (_laughCompleted && !_bloomSpawnSucceeded && Time.time >= _nextBloomRequestAt && !_metamorphosisActive)
            {
                _nextBloomRequestAt = Time.time + 4f;
                _bloomRequestCount++;
                // On a true result the request counts as sent, and the retry timer still allows
                // another attempt in 4 s if no spawn follows.
                if (FloweyPlugin.RequestBloomOnServer(this))
                {
                    FloweyPlugin.Log.LogInfo("FLOWEY: Cadaver Bloom network spawn request #" + _bloomRequestCount);
                    return;
                }
                if (_bloomRequestCount == 1)
                    FloweyPlugin.Log.LogWarning("FLOWEY: server spawn not yet possible; original flower will stay until a valid area/server is available.");
            }
        }

        /// <summary>
        /// Server-side check for requests: the sender must map to a living, controlled player by
        /// actualClientId, and the flower must match the id and be on the ground without a bloom.
        /// The squared distance must be within maxDistance.
        /// </summary>
        internal static bool IsNearLivingPlayerAndFlower(ulong senderId, ulong networkId, float maxDistance)
        {
            StartOfRound round = StartOfRound.Instance;
            if (round == null || round.allPlayerScripts == null) return false;
            PlayerControllerB player = null;
            foreach (PlayerControllerB current in round.allPlayerScripts)
                if (current != null && current.actualClientId == senderId && current.isPlayerControlled && !current.isPlayerDead)
                { player = current; break; }
            if (player == null) return false;
            foreach (FloweyItem flower in ActiveFlowers)
                if (flower != null && flower.NetworkObject != null && flower.NetworkObject.NetworkObjectId == networkId &&
                    !flower.isHeld && !flower.isPocketed && !flower._bloomSpawnSucceeded)
                {
                    Vector3 offset = player.transform.position - flower.transform.position;
                    return offset.sqrMagnitude <= maxDistance * maxDistance;
                }
            return false;
        }

        /// <summary>
        /// Server-side bloom request handler. It needs a living, controlled sender and
        /// FloweyPlugin.IsEvilSpawnAuthorized for this sender and flower, then spawns for that
        /// player.
        /// </summary>
        internal static void TryServerBloomFromRequest(ulong senderId, ulong networkId)
        {
            StartOfRound round = StartOfRound.Instance;
            if (round == null || round.allPlayerScripts == null) return;
            PlayerControllerB player = null;
            foreach (PlayerControllerB current in round.allPlayerScripts)
                if (current != null && current.actualClientId == senderId && current.isPlayerControlled && !current.isPlayerDead)
                { player = current; break; }
            if (player == null || !FloweyPlugin.IsEvilSpawnAuthorized(senderId, networkId)) return;
            foreach (FloweyItem flower in ActiveFlowers)
                if (flower != null && flower.NetworkObject != null && flower.NetworkObject.NetworkObjectId == networkId)
                {
                    flower.TrySpawnCadaverBloom(player);
                    return;
                }
        }

        /// <summary>
        /// Server-only spawn start. It finds the enemy type named CadaverBloom, ignoring spaces and
        /// case, in either its display name or asset name. It needs a NavMesh point within 1.5 m
        /// for the prefab's agent type, then runs the spawn coroutine. It returns true only when
        /// that coroutine was started.
        /// </summary>
        internal bool TrySpawnCadaverBloom(PlayerControllerB player)
        {
            if (!IsServer) return false;
            if (_bloomSpawnInProgress || _bloomSpawnSucceeded || isHeld || isPocketed || RoundManager.Instance == null || player == null || player.isPlayerDead) return false;

            EnemyType bloomType = null;
            // FindObjectsOfTypeAll also returns loaded assets that are not in the scene, so the
            // enemy type can be found without a live instance.
            foreach (EnemyType candidate in Resources.FindObjectsOfTypeAll<EnemyType>())
            {
                if (candidate == null || candidate.enemyPrefab == null) continue;
                string displayName = (candidate.enemyName ?? string.Empty).Replace(" ", string.Empty);
                string assetName = candidate.name != null ? candidate.name.Replace(" ", string.Empty) : string.Empty;
                if (string.Equals(displayName, "CadaverBloom", StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(assetName, "CadaverBloom", StringComparison.OrdinalIgnoreCase))
                {
                    bloomType = candidate;
                    break;
                }
            }
            if (bloomType == null)
            {
                FloweyPlugin.Log.LogError("FLOWEY: vanilla Cadaver Bloom EnemyType not loaded. Flower preserved.");
                return false;
            }

            NavMeshAgent prefabAgent = bloomType.enemyPrefab.GetComponentInChildren<NavMeshAgent>(true);
            NavMeshHit spawnHit;
            bool foundNavMesh;
            if (prefabAgent != null)
            {
                NavMeshQueryFilter filter = new NavMeshQueryFilter { agentTypeID = prefabAgent.agentTypeID, areaMask = NavMesh.AllAreas };
                foundNavMesh = NavMesh.SamplePosition(transform.position, out spawnHit, 1.5f, filter);
            }
            else
                foundNavMesh = NavMesh.SamplePosition(transform.position, out spawnHit, 1.5f, NavMesh.AllAreas);
            if (!foundNavMesh)
            {
                FloweyPlugin.Log.LogError("FLOWEY: no NavMesh for Cadaver Bloom near FLOWEY (within 22m). Direct chasing requires navigable terrain; FLOWEY stays intact.");
                return false;
            }

            _bloomSpawnInProgress = true;
            if (FloweyPlugin.Instance != null)
                FloweyPlugin.Instance.StartCoroutine(SpawnBloomRoutine(player, bloomType, spawnHit.position));
            else _bloomSpawnInProgress = false;
            return _bloomSpawnInProgress;
        }

        /// <summary>
        /// Binds the spawned enemy's agent to the NavMesh near the requested point, trying the
        /// agent's own position as a fallback within 1.5 m. An off-mesh agent is disabled, moved
        /// and re-enabled, then tried again with the enemy root moved too. Warp finishes the
        /// binding. Failures are returned as problem text instead of thrown.
        /// </summary>
        private static bool TryActivateBloomNavMesh(CadaverBloomAI bloom, Vector3 requestedPoint, out string problem)
        {
            problem = null;
            if (bloom == null || bloom.agent == null)
            {
                problem = "Cadaver Bloom NavMeshAgent component missing";
                return false;
            }
            NavMeshAgent agent = bloom.agent;
            try
            {
                NavMeshQueryFilter filter = new NavMeshQueryFilter { agentTypeID = agent.agentTypeID, areaMask = NavMesh.AllAreas };
                NavMeshHit hit;
                bool found = NavMesh.SamplePosition(requestedPoint, out hit, 1.5f, filter);
                if (!found) found = NavMesh.SamplePosition(agent.transform.position, out hit, 1.5f, filter);
                if (!found)
                {
                    problem = "No NavMesh available for Cadaver Bloom agent type " + agent.agentTypeID +
                        " within 10m of spawn. Try on a landed moon / navigable ground";
                    return false;
                }
                bool initiallyEnabled = agent.enabled;
                if (!agent.isOnNavMesh)
                {
                    // Disabling before moving keeps the agent from snapping back, and re-enabling
                    // makes it bind at the new position.
                    if (agent.enabled) agent.enabled = false;
                    agent.transform.position = hit.position;
                    agent.enabled = true;
                }
                else if (!agent.enabled) agent.enabled = true;
                if (!agent.isOnNavMesh)
                {
                    agent.enabled = false;
                    bloom.transform.position = hit.position;
                    agent.transform.position = hit.position;
                    agent.enabled = true;
                }
                if (!agent.isOnNavMesh)
                {
                    problem = "NavMeshAgent could not bind after enable/reposition; enabled=" + agent.enabled +
                        ", active=" + agent.gameObject.activeInHierarchy + ", agentType=" + agent.agentTypeID;
                    return false;
                }
                if (!agent.Warp(hit.position))
                {
                    problem = "NavMeshAgent.Warp failed at " + hit.position;
                    return false;
                }
                // Clears any stop and old path so the caller decides when the enemy moves.
                agent.isStopped = false;
                agent.ResetPath();
                FloweyPlugin.Log.LogInfo("FLOWEY Bloom: NavMeshAgent recovered; initialEnabled=" + initiallyEnabled +
                    ", onNavMesh=" + agent.isOnNavMesh + ", agentType=" + agent.agentTypeID + ", position=" + hit.position);
                return true;
            }
            catch (Exception error)
            {
                problem = "Cadaver Bloom NavMeshAgent activation error: " + error;
                return false;
            }
        }

        /// <summary>
        /// Server-side spawn sequence, split into two try blocks because C# cannot yield inside a
        /// try block that has a catch. It spawns the enemy, waits five frames, activates it frozen
        /// on the NavMesh, then sinks this flower. After 6.85 s it starts the chase and despawns
        /// the flower. Any failure despawns or destroys the enemy and keeps the flower.
        /// </summary>
        private IEnumerator SpawnBloomRoutine(PlayerControllerB player, EnemyType type, Vector3 position)
        {
            GameObject monsterObject = null;
            NetworkObject monsterNet = null;
            CadaverBloomAI bloom = null;
            bool spawned = false;
            try
            {
                // SpawnEnemyGameObject returns a network reference; TryGet must resolve it to a
                // NetworkObject.
                if (!RoundManager.Instance.SpawnEnemyGameObject(position, transform.eulerAngles.y, -1, type).TryGet(out monsterNet) || monsterNet == null)
                    throw new InvalidOperationException("Vanilla enemy spawn returned no NetworkObject");
                monsterObject = monsterNet.gameObject;
                bloom = monsterObject.GetComponentInChildren<CadaverBloomAI>(true);
                if (bloom == null)
                    throw new InvalidOperationException("Spawned network prefab lacks CadaverBloomAI");
                spawned = true;
                FloweyPlugin.Log.LogInfo("FLOWEY Bloom: enemy network object spawned; waiting for vanilla AI init, BurstForth bypass mode");
            }
            catch (Exception error)
            {
                FloweyPlugin.Log.LogError("FLOWEY Bloom instantiate failed, original flower kept: " + error);
                if (monsterNet != null && monsterNet.IsSpawned)
                    monsterNet.Despawn(true);
                else if (monsterObject != null)
                    Destroy(monsterObject);
                // Clearing the flag lets a later bloom request try again.
                _bloomSpawnInProgress = false;
            }
            if (!spawned) yield break;

            // Five frames give the enemy's own initialisation time to run before its fields are
            // changed.
            for (int frame = 0; frame < 5; frame++)
                yield return null;

            try
            {
                if (monsterNet == null || !monsterNet.IsSpawned || bloom == null || !bloom.isActiveAndEnabled)
                    throw new InvalidOperationException("Cadaver Bloom network object or component is not active");
                if (bloom.enemyType == null)
                    throw new InvalidOperationException("EnemyAI.enemyType was not initialized");
                // Marked outside unless the triggering player is inside the factory.
                bloom.isOutside = player != null && !player.isInsideFactory;
                bloom.inSpecialAnimation = false;
                FloweyCadaverChaseAssist.TrySetBloomActivated(bloom);
                string problem;
                if (!TryActivateBloomNavMesh(bloom, position, out problem))
                    throw new InvalidOperationException(problem);
                // Keeps the enemy still while the flower sinks.
                if (bloom.agent != null && bloom.agent.isOnNavMesh)
                    bloom.agent.isStopped = true;
                // Tags the enemy with this flower's network id, or ulong.MaxValue if the flower
                // has none.
                FloweyPlugin.MarkOmegaVariant(monsterNet, NetworkObject != null ? NetworkObject.NetworkObjectId : ulong.MaxValue);
                _bloomSpawnSucceeded = true;
                FloweyPlugin.Log.LogInfo("FLOWEY -> OMEGA: flower sinks underground for " + FloweyPlugin.MorphSeconds + "s then Omega rises for " + FloweyPlugin.OmegaEmergenceSeconds +
                    "s; AI frozen, pos=" + position);
            }
            catch (Exception error)
            {
                FloweyPlugin.Log.LogError("FLOWEY Bloom direct activation failed; original FLOWEY preserved: " + error);
                if (monsterNet != null && monsterNet.IsSpawned)
                    monsterNet.Despawn(true);
                else if (monsterObject != null)
                    Destroy(monsterObject);
            }

            if (_bloomSpawnSucceeded)
            {
                BeginMetamorphosis();
                // Fixed wait for the growth phase before the chase begins.
                yield return new WaitForSeconds(6.85f);
                if (bloom != null && monsterNet != null && monsterNet.IsSpawned && !bloom.isEnemyDead)
                {
                    try
                    {
                        if (bloom.agent != null && bloom.agent.isOnNavMesh)
                            bloom.agent.isStopped = false;
                        // The chase helper targets the triggering player with an argument of 60.
                        monsterObject.AddComponent<FloweyCadaverChaseAssist>().Initialize(bloom, player, 60f);
                        FloweyPlugin.Log.LogInfo("FLOWEY -> OMEGA growth complete; nearby-player chase activated");
                    }
                    catch (Exception growthError)
                    {
                        FloweyPlugin.Log.LogError("FLOWEY Omega chase setup failed after growth: " + growthError);
                    }
                }
                // The flower is removed on every network peer when it is spawned, otherwise only
                // locally.
                if (NetworkObject != null && NetworkObject.IsSpawned)
                    NetworkObject.Despawn(true);
                else
                    Destroy(gameObject);
            }
            // Reached on success and on activation failure, so the next request is allowed either
            // way.
            _bloomSpawnInProgress = false;
        }

        /// <summary>
        /// Authority-side reset when the item is held or pocketed; it runs every frame while that
        /// lasts. It leaves _conversationEnded true, so the start checks in UpdateSpeechBubble and
        /// ServerAdvanceDialogue reject a new conversation afterwards.
        /// </summary>
        private void HideSpeechBubble()
        {
            _trackingPlayer = false;
            _nearPlayer = false;
            _bubbleProgress = 0f;
            ResetDialogue();
            _conversationEnded = true;
            if (SpeechBubble != null) SpeechBubble.gameObject.SetActive(false);
        }

        /// <summary>
        /// Gives each player one roll per flower, on that player's own client, when they first hold
        /// it. It runs from GrabItem, EquipItem and every LateUpdate, so it also catches holds that
        /// skip the grab calls.
        /// </summary>
        private void CheckLocalPickupRisk()
        {
            if (_metamorphosisActive || !isHeld || playerHeldBy == null) return;
            GameNetworkManager manager = GameNetworkManager.Instance;
            if (manager == null || manager.localPlayerController != playerHeldBy) return;
            // A dead holder spends no chance; a later grab is still eligible.
            if (playerHeldBy.isPlayerDead) return;

            ulong playerId = playerHeldBy.playerClientId;
            // A true no-op is a real eligible chance that is already spent.
            if (!_playersWhoTriedPickupEffect.Add(playerId)) return;
            try
            {
                // FloweyPickupHazards can still decline through TryRegisterFirstPickup; either way
                // this player's chance on this flower is already recorded.
                FloweyPickupHazards hazards = FloweyPickupHazards.GetOrAdd(playerHeldBy);
                if (!hazards.TryRegisterFirstPickup(this)) return;
                hazards.RollPickupEffect(this);
                FloweyPlugin.Log.LogInfo("FLOWEY FIRST pickup: single effect + single notification for flower " +
                    (NetworkObject != null ? NetworkObject.NetworkObjectId.ToString() : "local") + ", player=" + playerId +
                    "; future pickups are silent and safe");
            }
            catch (Exception error)
            {
                // The id was added before the try block, so a failed roll is never retried.
                FloweyPlugin.Log.LogWarning("FLOWEY first pickup effect failed (will not reroll): " + error);
            }
        }

        public override void GrabItem()
        {
            // Checks right after the grab instead of waiting for the next LateUpdate.
            base.GrabItem();
            CheckLocalPickupRisk();
        }

        public override void EquipItem()
        {
            base.EquipItem();
            CheckLocalPickupRisk();
        }

        /// <summary>
        /// Per-frame driver. The order is: pickup check, sink animation, reset while held or
        /// pocketed, state publish, hold pose, resting pose after a drop, idle sway, threat
        /// timeline, then speech. Publishing happens on every path that returns early.
        /// </summary>
        public override void LateUpdate()
        {
            base.LateUpdate();
            CheckLocalPickupRisk();

            if (Visual == null)
            {
                PublishDialogueState();
                return;
            }
            if (_metamorphosisActive)
            {
                UpdateMetamorphosis();
                PublishDialogueState();
                return;
            }
            if (isPocketed || isHeld)
            {
                if (FloweyPlugin.IsDialogueAuthority)
                {
                    // Held or pocketed on the authority resets the threat and sinister stages and
                    // the talk each frame.
                    ResetSinisterState();
                    HideSpeechBubble();
                }
                else
                {
                    // Clients only hide the bubble and leave the state to the next snapshot.
                    _bubbleProgress = 0f;
                    if (SpeechBubble != null) SpeechBubble.gameObject.SetActive(false);
                }
            }
            // Publishes before the hold branch returns, so held flowers still broadcast their
            // reset state.
            PublishDialogueState();

            if (isHeld && !isPocketed && playerHeldBy != null)
            {
                PlayerControllerB heldBy = playerHeldBy;
                Camera camera = heldBy.gameplayCamera;
                // Faces the holder's camera direction flattened onto the ground plane.
                Vector3 forward = camera != null ? camera.transform.forward : heldBy.transform.forward;
                forward.y = 0f;
                // Falls back to the body's forward, then world forward, when looking straight up
                // or down leaves nothing after flattening.
                if (forward.sqrMagnitude < 0.001f) forward = heldBy.transform.forward;
                forward.y = 0f;
                if (forward.sqrMagnitude < 0.001f) forward = Vector3.forward;
                // Adds a small fixed tilt, 2 degrees of pitch and -3 degrees of roll.
                Visual.rotation = Quaternion.LookRotation(forward.normalized, Vector3.up) *
                    Quaternion.Euler(2f, 0f, -3f);

                // Shown at 61% size, 13.5 cm to the holder's left, 13 cm forward and 9 cm down
                // from the item position.
                Visual.localScale = _normalVisualScale * 0.61f;
                Vector3 right = camera != null ? camera.transform.right : heldBy.transform.right;
                right.y = 0f;
                if (right.sqrMagnitude < 0.001f) right = Vector3.right;
                right.Normalize();
                Vector3 cameraForward = forward.normalized;
                Visual.position = transform.position - right * 0.135f + cameraForward * 0.13f - Vector3.up * 0.09f;
                _lastHeld = true;
                return;
            }
            if (isPocketed) return;
            // Restores the exact resting pose once after the item leaves the hand.
            if (_lastHeld)
            {
                Visual.localScale = _normalVisualScale;
                Visual.localPosition = _initialVisualPosition;
                Visual.localRotation = _initialVisualRotation;
                _lastHeld = false;
            }

            float time = Time.time + _timeOffset;
            // Idle sway of ±3.7 degrees at 1.8 rad/s, a ±2.5 degree lean, and a ±1.2 cm bob.
            float flowerSway = Mathf.Sin(time * 1.8f) * 3.7f;
            float flowerLean = Mathf.Sin(time * 1.35f + 0.8f) * 2.5f;
            float bob = Mathf.Sin(time * 2.1f) * 0.012f;
            Visual.localPosition = _initialVisualPosition + Vector3.up * bob;
            // Look range uses hysteresis: 5 m to start tracking a player, 5.5 m before letting go.
            PlayerControllerB nearby = GetNearbyPlayer(_trackingPlayer ? LookLeaveDistance : LookEnterDistance);
            _trackingPlayer = nearby != null;
            if (FloweyPlugin.IsDialogueAuthority)
                UpdateOminousTransformation(nearby);
            // Bubble range uses its own 3 m / 3.45 m hysteresis, keyed on whether speech is
            // active.
            PlayerControllerB distant = GetNearbyPlayer(_nearPlayer ? BubbleLeaveDistance : BubbleEnterDistance);
            Quaternion ambientRotation = _initialVisualRotation * Quaternion.Euler(flowerSway, 0f, flowerLean);

            if (nearby != null)
            {
                Vector3 toward = nearby.transform.position - Visual.position;
                toward.y = 0f;
                if (toward.sqrMagnitude > 0.001f)
                {
                    // The negated direction puts the flower's -Z axis toward the player, with the
                    // sway still applied on top.
                    Quaternion faceRotation = Quaternion.LookRotation(-toward.normalized, Vector3.up) *
                        Quaternion.Euler(flowerSway, 0f, flowerLean);
                    // Turns toward the player at deltaTime * 5.5 per frame, about 0.09 at 60 fps.
                    Visual.rotation = Quaternion.Slerp(Visual.rotation, faceRotation, Mathf.Clamp01(Time.deltaTime * LookLeaveDistance));
                }
            }
            else Visual.localRotation = Quaternion.Slerp(Visual.localRotation, ambientRotation,
                Mathf.Clamp01(Time.deltaTime * DialogueClickDistance));
            // In the sinister stage the bubble follows the wider look-range player, so the
            // monologue keeps going out to 5.5 m.
            UpdateSpeechBubble(_sinisterActive ? nearby : distant);
        }

        public override void ItemActivate(bool used, bool buttonDown = true)
        {
            // Only the press toggles the music; releases and the used flag are ignored.
            if (buttonDown) TryToggleMusic();
        }
    }
}
