/*
 * Applies timed tea effects to the local player and later reverts them. A single controller
 * persists across scenes and records which effect is active. On every LateUpdate it divides out
 * last frame's speed and jump factors and subtracts last frame's carry-weight delta, then
 * recomputes and reapplies them, so its changes never compound with the game's own values. Cobweb
 * slowdown and the web-walking sound go through the same per-frame path. Death, or the return to
 * the ship after a round, restores everything. A camera component rolls the view, a Harmony prefix
 * clears that roll before the player's Update reads mouse look, and a second patch adds one to
 * shovel hit force while the shovel buff lasts.
 */
using System.Collections.Generic;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using GameNetcodeStuff;
using HarmonyLib;
using LethalLib.Modules;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AI;

namespace MuffetMod {
    /// <summary>
    /// The high execution order runs this LateUpdate after default-order scripts, so it multiplies
    /// the values those scripts left for the frame.
    /// </summary>
    [DefaultExecutionOrder(30000)]
    public sealed class MuffetEffects : MonoBehaviour {
        /// <summary>
        /// The one controller, created lazily by Ensure; OnDestroy clears it only when the
        /// destroyed object is this one.
        /// </summary>
        private static MuffetEffects instance;
        private PlayerControllerB player;
        private bool effectActive;
        private TeaEffect activeEffect;
        /// <summary>
        /// The factors and delta actually applied to the player last frame; they must be undone
        /// before anything is recomputed, and their identity values are 1, 1 and 0.
        /// </summary>
        private float appliedSpeedFactor = 1f, appliedJumpFactor = 1f, appliedWeightDelta;
        /// <summary>
        /// The drunkness values saved here are written back by RestoreModifiers once the dizzy
        /// effect ends.
        /// </summary>
        private float oldDrunkness, oldDrunknessInertia, initialSpeed = 4.6f, initialJump = 13f;
        private bool tzpWasForced;
        private bool hadRoundStarted;
        /// <summary>
        /// Set once a non-ship phase is seen, so the ship-phase reset below fires only after a
        /// round has actually run, not when an effect starts on the ship.
        /// </summary>
        private bool hasSeenActiveRound;
        private float effectStartedAt;
        private const float EffectDuration = 90f;
        private CameraRollEffect cameraRoll;
        private AudioSource webWalkAudio;
        private Vector3 previousSilkPosition;
        private bool previousSilkPositionValid;
        private float nextWeightUiRefreshAt;
        /// <summary>
        /// Webs whose first-entry cue has played this round; cleared when the round ends, so each
        /// web cues at most once per round.
        /// </summary>
        private readonly HashSet<MuffetWeb> soundedWebs = new HashSet<MuffetWeb>();
        /// <summary>
        /// Starts far in the past so the 0.45 s grace period in UpdateWebWalkSound has already run
        /// out before any walking is seen.
        /// </summary>
        private float lastConfirmedWebWalkAt = -100f;

        /// <summary>
        /// Read by ShovelBonusPatch on every shovel hit.
        /// </summary>
        public static bool ShovelBuffActive => instance != null && instance.effectActive && instance.activeEffect == TeaEffect.ShovelPlusOne;

        /// <summary>
        /// Does nothing if the controller exists; otherwise makes a host object that survives scene
        /// loads.
        /// </summary>
        public static void Ensure() {
            if (instance != null) return;
            var host = new GameObject("Muffet_Tea_RoundEffectController");
            DontDestroyOnLoad(host);
            instance = host.AddComponent<MuffetEffects>();
        }

        public static void Apply(TeaEffect effect) {
            Ensure();
            instance.Begin(effect);
        }

        /// <summary>
        /// If the local player is missing or dead, nothing happens, including the tip. Otherwise
        /// the previous effect is undone first, so two effects never stack.
        /// </summary>
        private void Begin(TeaEffect effect) {
            player = GameNetworkManager.Instance.localPlayerController;
            if (player == null || player.isPlayerDead) return;
            RestoreModifiers();
            activeEffect = effect;
            effectActive = true;
            hadRoundStarted = true;
            effectStartedAt = Time.time;
            initialSpeed = player.movementSpeed;
            initialJump = player.jumpForce;
            // Heal30 only refreshes the health display here; Hurt30 deals its 30 damage directly.
            if (effect == TeaEffect.Heal30 && HUDManager.Instance != null)
                HUDManager.Instance.UpdateHealthUI(player.health, false);
            if (effect == TeaEffect.Hurt30)
                player.DamagePlayer(30, true, true);
            // These effects act once, so they are marked inactive at once and LateUpdate applies
            // nothing further for them.
            if (effect == TeaEffect.Heal30 || effect == TeaEffect.Hurt30 || effect == TeaEffect.PriceUp || effect == TeaEffect.PriceDown)
                effectActive = false;
            if (effect == TeaEffect.TZPDizzy) {
                // The pre-effect drunkness is captured before LateUpdate begins forcing it up;
                // tzpWasForced makes the restore happen only once.
                oldDrunkness = player.drunkness;
                oldDrunknessInertia = player.drunknessInertia;
                tzpWasForced = true;
            }
            // activeEffect is already set at this point, which EnsureCameraRoll needs to choose
            // between the dizzy and the fixed tilt.
            if (effect == TeaEffect.TiltedView45 || effect == TeaEffect.TZPDizzy) EnsureCameraRoll();
            MuffetPlugin.Log.LogInfo($"[MuffetTea66] EFFECT_START {effect} duration={(effectActive ? "90" : "0")} carryWeight={player.carryWeight:F2}");
            ShowVanillaEffectTip(effect);
        }

        /// <summary>
        /// When the player's camera object has changed, the roll on the old camera is disabled, an
        /// existing component on the current camera is reused or one is added, and it is then
        /// enabled.
        /// </summary>
        private void EnsureCameraRoll() {
            if (player == null || player.gameplayCamera == null) return;
            if (cameraRoll != null && cameraRoll.gameObject != player.gameplayCamera.gameObject) cameraRoll.enabled = false;
            cameraRoll = player.gameplayCamera.gameObject.GetComponent<CameraRollEffect>();
            if (cameraRoll == null) cameraRoll = player.gameplayCamera.gameObject.AddComponent<CameraRollEffect>();
            cameraRoll.dizzy = activeEffect == TeaEffect.TZPDizzy;
            cameraRoll.enabled = true;
        }

        private static void ShowVanillaEffectTip(TeaEffect effect) {
            // The second argument is true for any effect whose enum value is not above Heal30, and
            // for PriceUp.
            MuffetTeaEffectToast.Show(Explain(effect), effect <= TeaEffect.Heal30 || effect == TeaEffect.PriceUp);
            var hud = HUDManager.Instance;
            if (hud != null && hud.UIAudio != null) {
                AudioClip tipClip = null;
                // Searches every loaded AudioClip by name on each call; the first match is used,
                // and if none is found no sound plays.
                foreach (var a in Resources.FindObjectsOfTypeAll<AudioClip>())
                    if (a != null && (a.name == "TipsHUD" || a.name == "TipsHUD2")) {
                        tipClip = a;
                        break;
                    }
                if (tipClip != null) hud.UIAudio.PlayOneShot(tipClip, 0.9f);
            }
            MuffetPlugin.Log.LogInfo("[MuffetTea50] KOREAN_YELLOW_TIP: " + Explain(effect));
        }
        /// <summary>
        /// Passes the Korean text through MuffetText.T; effects with no case give an empty string.
        /// </summary>
        private static string Explain(TeaEffect effect) { return MuffetText.T(ExplainKorean(effect)); }
        private static string ExplainKorean(TeaEffect effect) {
            switch (effect) {
                case TeaEffect.SpeedUp: return "행운! 90초간 이동속도 증가";
                case TeaEffect.StaminaUp: return "행운! 90초간 스태미나 증가";
                case TeaEffect.ShovelPlusOne: return "행운! 90초간 삽 공격력 +1";
                case TeaEffect.ScrapLighter: return "행운! 90초간 운반 무게 감소";
                case TeaEffect.Heal30: return "행운! 체력 30 회복";
                case TeaEffect.TZPDizzy: return "불운! 90초간 어지러움";
                case TeaEffect.ScrapHeavier: return "불운! 90초간 운반 무게 증가";
                case TeaEffect.TiltedView45: return "불운! 90초간 화면 기울어짐";
                case TeaEffect.Hurt30: return "불운! 체력 30 감소";
                case TeaEffect.PriceUp: return "행운! 인벤토리 스크랩 가격 상승";
                case TeaEffect.PriceDown: return "불운! 인벤토리 스크랩 가격 하락";
                default: return "";
            }
        }

        private void LateUpdate() {
            player = GameNetworkManager.Instance == null ? null : GameNetworkManager.Instance.localPlayerController;
            // With no local player, or a dead one, the web sound stops and all modifiers are
            // reverted, and nothing is reapplied.
            if (player == null || player.isPlayerDead) { StopWebWalkSound(); RestoreModifiers(); return; }
            if (StartOfRound.Instance != null && !StartOfRound.Instance.inShipPhase) hasSeenActiveRound = true;
            // Runs only on the first ship-phase frame after a round was seen. It ends the effect
            // and resets the per-round web cues and dialogue.
            if (StartOfRound.Instance != null && StartOfRound.Instance.inShipPhase && hasSeenActiveRound && hadRoundStarted) {
                StopWebWalkSound();
                RestoreModifiers();
                effectActive = false;
                hadRoundStarted = false;
                hasSeenActiveRound = false;
                soundedWebs.Clear();
                MuffetWebDialogue.ResetRound();
                return;
            }
            // Undo last frame before recomputing. Example: SpeedUp 1.5 in a web at 0.5 gives 0.75,
            // so 4.6 became 3.45 and dividing brings it back to 4.6. Near-zero factors are
            // skipped, to avoid dividing by them.
            if (Mathf.Abs(appliedSpeedFactor) > .01f) player.movementSpeed /= appliedSpeedFactor;
            if (Mathf.Abs(appliedJumpFactor) > .01f) player.jumpForce /= appliedJumpFactor;
            if (Mathf.Abs(appliedWeightDelta) > .000001f) player.carryWeight -= appliedWeightDelta;
            appliedSpeedFactor = appliedJumpFactor = 1f; appliedWeightDelta = 0f;
            bool inWeb = MuffetWeb.Contains(player.transform.position);
            if (inWeb && MuffetSound.EncounterCuesAllowed) {
                foreach (var web in MuffetWeb.Active) {
                    if (web == null || !web.isActiveAndEnabled || soundedWebs.Contains(web)) continue;
                    var delta = player.transform.position - web.transform.position;
                    // A web counts when the player is within 2.5 units vertically and inside its
                    // radius horizontally.
                    if (Mathf.Abs(delta.y) <= 2.5f && delta.x * delta.x + delta.z * delta.z <= web.Radius * web.Radius) {
                        soundedWebs.Add(web);
                        MuffetSound.PlayFirstWeb(web.transform.position);
                        // The dialogue mood comes from the owning enemy, or else the nearest one;
                        // a null mood skips the dialogue.
                        var enemy = web.GetComponentInParent<MuffetEnemyAI>() ?? MuffetEnemyAI.NearestTo(web.transform.position);
                        var mood = enemy == null ? MuffetWebDialogue.Mood.Normal : enemy.EntryDialogueMood();
                        if (mood.HasValue) MuffetWebDialogue.BeginForLocalPlayer(mood.Value);
                    }
                }
            }
            UpdateWebWalkSound(inWeb);
            // The configured web multiplier is clamped to 0.1–1, so a web can only slow the player
            // and never stops them entirely.
            if (inWeb) appliedSpeedFactor *= Mathf.Clamp(MuffetPlugin.WebSpeedMultiplier.Value, .1f, 1f);
            if (effectActive && Time.time - effectStartedAt >= EffectDuration) {
                effectActive = false;
                // This frame's web factor is not applied yet, so the restore leaves it out and it
                // is applied below as usual.
                float webFactor = appliedSpeedFactor; appliedSpeedFactor = 1f;
                RestoreModifiers();
                appliedSpeedFactor = webFactor;
                if (cameraRoll != null) cameraRoll.enabled = false;
                if (HUDManager.Instance != null) MuffetTeaEffectToast.Show(MuffetText.T("차의 효과가 사라졌습니다."), true);
            }
            if (effectActive) {
                // Re-attaches the roll whenever it is missing, disabled or on a stale camera,
                // since RestoreModifiers and camera swaps can remove it mid-effect.
                if ((activeEffect == TeaEffect.TiltedView45 || activeEffect == TeaEffect.TZPDizzy) && (cameraRoll == null || !cameraRoll.enabled || (player.gameplayCamera != null && cameraRoll.gameObject != player.gameplayCamera.gameObject))) EnsureCameraRoll();
                switch (activeEffect) {
                    case TeaEffect.SpeedUp: appliedSpeedFactor *= MuffetPlugin.SpeedBuff.Value; break;
                    // Stamina is added straight to sprintMeter, at 0.025 per second or 0.018 while
                    // sprinting, clamped to 0–1; this effect is not undone later.
                    case TeaEffect.StaminaUp: player.sprintMeter = Mathf.Clamp01(player.sprintMeter + Time.deltaTime * (player.isSprinting ? .018f : .025f)); break;
                    // Weight 1 is treated as empty. Example: carryWeight 1.5 has 0.5 of load, so
                    // the delta is −0.10 for lighter or +0.10 for heavier.
                    case TeaEffect.ScrapLighter: appliedWeightDelta = -.20f * Mathf.Max(0, player.carryWeight - 1); break;
                    case TeaEffect.ScrapHeavier: appliedWeightDelta = .20f * Mathf.Max(0, player.carryWeight - 1); break;
                    case TeaEffect.TZPDizzy: player.drunkness = Mathf.Max(player.drunkness, 1f); player.drunknessInertia = Mathf.Max(player.drunknessInertia, 2f); break;
                }
            }
            player.movementSpeed *= appliedSpeedFactor;
            player.jumpForce *= appliedJumpFactor;
            float oldWeight = player.carryWeight;
            // Weight is kept at 1 or above, and the delta stored is the change that actually
            // happened, so next frame's subtraction removes exactly what was added.
            player.carryWeight = Mathf.Max(1f, oldWeight + appliedWeightDelta);
            appliedWeightDelta = player.carryWeight - oldWeight;
            // Refreshes the weight display at most every 0.2 s of unscaled time while a weight
            // effect is active.
            if (effectActive && (activeEffect == TeaEffect.ScrapHeavier || activeEffect == TeaEffect.ScrapLighter) && Time.unscaledTime >= nextWeightUiRefreshAt) {
                nextWeightUiRefreshAt = Time.unscaledTime + .2f;
                if (HUDManager.Instance != null) { HUDManager.Instance.UpdateWeightCounter(); }
            }
        }

        /// <summary>
        /// Horizontal speed comes from the position change since the last call, divided by
        /// deltaTime with a 0.005 s floor. Speeds between 0.3 and 12 units per second inside a web
        /// count as walking.
        /// </summary>
        private void UpdateWebWalkSound(bool inWeb) {
            if (player == null) { StopWebWalkSound(); return; }
            Vector3 position = player.transform.position;
            float dt = Mathf.Max(.005f, Time.deltaTime);
            Vector3 delta = previousSilkPositionValid ? position - previousSilkPosition : Vector3.zero;
            previousSilkPosition = position; previousSilkPositionValid = true;
            float horizontalSpeed = new Vector2(delta.x, delta.z).magnitude / dt;
            bool validWebWalking = inWeb && horizontalSpeed > .30f && horizontalSpeed < 12f && !player.isPlayerDead
                && MuffetSound.CanPlayWebWalking;
            // Keep the bundled loop across the small frame-to-frame gaps caused by CharacterController penetration resolution.
            if (validWebWalking) lastConfirmedWebWalkAt = Time.unscaledTime;
            // Once no walking has been confirmed for more than 0.45 s, the loop is stopped.
            if (!validWebWalking && Time.unscaledTime - lastConfirmedWebWalkAt > .45f) { StopWebWalkSound(); return; }
            // The source is created once as a looping, non-spatial 2D sound; its clip is fetched
            // only here, and with a null clip it never plays.
            if (webWalkAudio == null) {
                webWalkAudio = gameObject.AddComponent<AudioSource>();
                webWalkAudio.playOnAwake = false;
                webWalkAudio.loop = true;
                webWalkAudio.spatialBlend = 0f;
                webWalkAudio.volume = .36f;
                webWalkAudio.spatialize = false;
                webWalkAudio.clip = MuffetSound.GetWebWalk();
            }
            if (webWalkAudio.clip != null && !webWalkAudio.isPlaying) webWalkAudio.Play();
        }

        private void StopWebWalkSound() { if (webWalkAudio != null && webWalkAudio.isPlaying) webWalkAudio.Stop(); }

        /// <summary>
        /// Divides out the factors, subtracts the weight delta and then resets them to identity, so
        /// a second call changes nothing. It also disables the roll and restores drunkness once if
        /// dizziness was forced.
        /// </summary>
        private void RestoreModifiers() {
            if (player != null) {
                if (Mathf.Abs(appliedSpeedFactor) > .01f) player.movementSpeed /= appliedSpeedFactor;
                if (Mathf.Abs(appliedJumpFactor) > .01f) player.jumpForce /= appliedJumpFactor;
                if (Mathf.Abs(appliedWeightDelta) > .000001f) player.carryWeight -= appliedWeightDelta;
            }
            appliedSpeedFactor = appliedJumpFactor = 1f; appliedWeightDelta = 0f;
            if (cameraRoll != null) cameraRoll.enabled = false;
            if (tzpWasForced && player != null) { player.drunkness = oldDrunkness; player.drunknessInertia = oldDrunknessInertia; tzpWasForced = false; }
        }
        /// <summary>
        /// Reverts the player so no modifier outlives the controller.
        /// </summary>
        private void OnDestroy() {
            StopWebWalkSound();
            RestoreModifiers();
            if (instance == this) instance = null;
        }
    }

    /// <summary>
    /// Order 32000 runs this after MuffetEffects at 30000, so the roll it re-enables is applied in
    /// that same frame.
    /// </summary>
    [DefaultExecutionOrder(32000), RequireComponent(typeof(Camera))]
    public sealed class CameraRollEffect : MonoBehaviour {
        public bool dizzy;
        /// <summary>
        /// The camera's local rotation before the roll, written back by RestoreView.
        /// </summary>
        private Quaternion cameraBeforeEffect;
        private bool poseModified;
        private void OnEnable() {
            MuffetPlugin.Log.LogInfo("[MuffetTea66] PLAYER_CAMERA_EFFECT_ENABLED " + name);
        }
        private void LateUpdate() {
            // Settings or another mod may run after this normally and reset camera roll. Clear last frame's terminal pose first, then apply once.
            RestoreView();
            // Captured after the restore, so the base pose includes any changes other code made
            // this frame.
            cameraBeforeEffect = transform.localRotation;
            float time = Time.unscaledTime;
            // The dizzy roll combines a 14° sine and a 5° sine at different rates, reaching at
            // most 19° either way, with a 5° pitch sway; otherwise the roll is fixed at 45°.
            float roll = dizzy ? Mathf.Sin(time*2.4f)*14f + Mathf.Sin(time*4.6f)*5f : 45f;
            float pitch = dizzy ? Mathf.Sin(time*2f)*5f : 0f;
            // Pitch about local x and roll about local z are multiplied onto the base pose, not
            // written over it.
            transform.localRotation = cameraBeforeEffect * Quaternion.Euler(pitch, 0f, roll);
            poseModified = true;
        }

        // Called immediately before vanilla PlayerControllerB.Update() so mouse-look deltas are based on our unrolled base pose.
        internal void RestoreView() {
            // The flag ensures each applied roll is undone only once, so a stale base pose never
            // overwrites a newer one.
            if (!poseModified) return;
            transform.localRotation = cameraBeforeEffect;
            poseModified = false;
        }
        /// <summary>
        /// Disabling or destroying the component always returns the camera to its unrolled pose.
        /// </summary>
        private void OnDisable() { RestoreView(); }
        private void OnDestroy() { RestoreView(); }
    }

    [HarmonyPatch(typeof(PlayerControllerB), "Update")]
    internal static class CameraRollMouseLookPatch {
        /// <summary>
        /// Acts only for the local player's camera, and only while the roll is enabled.
        /// </summary>
        private static void Prefix(PlayerControllerB __instance) {
            if (__instance == null || __instance.gameplayCamera == null || GameNetworkManager.Instance == null || __instance != GameNetworkManager.Instance.localPlayerController) return;
            var roll = __instance.gameplayCamera.GetComponent<CameraRollEffect>();
            if (roll != null && roll.enabled) roll.RestoreView();
        }
    }

    [HarmonyPatch(typeof(Shovel), "HitShovel")]
    internal static class ShovelBonusPatch {
        private static readonly FieldInfo ForceField = AccessTools.Field(typeof(Shovel), "shovelHitForce");
        private static readonly FieldInfo HolderField = AccessTools.Field(typeof(Shovel), "previousPlayerHeldBy");
        private static void Prefix(Shovel __instance, out int __state) {
            __state = -1;
            if (__instance == null || ForceField == null || !MuffetEffects.ShovelBuffActive) return;
            var local = GameNetworkManager.Instance == null ? null : GameNetworkManager.Instance.localPlayerController;
            // The shovel's last holder is compared with the local player by reference, so other
            // players' swings are not changed.
            if (local == null || HolderField == null || HolderField.GetValue(__instance) != (object)local) return;
            __state = (int)ForceField.GetValue(__instance);
            ForceField.SetValue(__instance, __state + 1);
            MuffetPlugin.Log.LogInfo($"[MuffetTea66] SHOVEL_FORCE {__state} -> {__state + 1}");
        }
        private static void Postfix(Shovel __instance, int __state) { if (__state >= 0 && ForceField != null && __instance != null) ForceField.SetValue(__instance, __state); }
        /// <summary>
        /// Returning __exception unchanged lets any exception from HitShovel propagate after the
        /// force is restored.
        /// </summary>
        private static System.Exception Finalizer(Shovel __instance, int __state, System.Exception __exception) { if (__state >= 0 && ForceField != null && __instance != null) ForceField.SetValue(__instance, __state); return __exception; }
    }
}
