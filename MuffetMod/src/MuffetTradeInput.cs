/*
 * Watches the keyboard each frame and starts a trade with the actor for the local player. It does
 * so only when E is pressed alone, within 3.2 units of the actor, with the camera aimed at it and
 * no trade under way. Initialise must supply the actor first; until then Update returns at once.
 */
using UnityEngine;
using GameNetcodeStuff;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Controls;

namespace MuffetMod
{
    /// <summary>
    /// Local E-key fallback: offers a trade when the local player is close to the
    /// actor and looking at it.
    /// </summary>
    public sealed class MuffetTradeInput : MonoBehaviour
    {
        private MuffetEnemyAI actor;
        /// <summary>
        /// Starts far in the past so the first press always clears the 0.25 s debounce.
        /// </summary>
        private float lastETime = -100f;

        internal void Initialise(MuffetEnemyAI owner)
        {
            actor = owner;
        }

        private void Update()
        {
            if (actor == null || !actor.IsSpawned) return;
            var keyboard = Keyboard.current;
            if (keyboard == null || !keyboard.eKey.wasPressedThisFrame) return;
            if (keyboard.leftCtrlKey.isPressed || keyboard.rightCtrlKey.isPressed) return;
            // The debounce uses unscaled time, so time scaling does not stretch it. Only a press
            // that passes every check updates lastETime, so a rejected press never blocks the next
            // one.
            if (Time.unscaledTime - lastETime < 0.25f) return;
            var nm = GameNetworkManager.Instance;
            var pc = nm == null ? null : nm.localPlayerController;
            if (pc == null || pc.isPlayerDead || pc.gameplayCamera == null) return;
            float distance = Vector3.Distance(pc.transform.position, actor.transform.position);
            if (distance > 3.2f) return;

            // Confirm genuine aimed use instead of adjacent E presses.
            Vector3 toActor = actor.transform.position + Vector3.up * 1.25f - pc.gameplayCamera.transform.position;
            if (toActor.sqrMagnitude < 0.0001f) return;
            // Both vectors are unit length, so the dot is the cosine of the view angle. A
            // threshold of 0.78 accepts about 39 degrees off-centre.
            if (Vector3.Dot(pc.gameplayCamera.transform.forward, toActor.normalized) < 0.78f) return;
            if (actor.IsTradingOrSettled) return;
            lastETime = Time.unscaledTime;
            MuffetPlugin.Log.LogInfo("[MuffetTrade40] E_FALLBACK detected near actor, distance=" + distance.ToString("F2"));
            actor.TryOfferFromLocalInput(pc);
        }
    }
}
