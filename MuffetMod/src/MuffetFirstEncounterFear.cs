/*
 * Applies the game's fear jump to the local player once, at the moment the first-sight sound
 * plays. Initialise must supply the owning AI before PlayWithFirstSight has any effect.
 */
using UnityEngine;
using GameNetcodeStuff;
using BepInEx.Logging;

namespace MuffetMod
{
    public sealed class MuffetFirstEncounterFear : MonoBehaviour
    {
        MuffetEnemyAI owner;
        bool triggered;

        public void Initialise(MuffetEnemyAI ai)
        {
            owner = ai;
            MuffetPlugin.Log.LogInfo("[MuffetFear] Armed for first detection laughter; will trigger in the SAME frame as Muffet_FirstSight.wav (once per local player and NPC).");
        }

        public void PlayWithFirstSight(PlayerControllerB local)
        {
            if (triggered || owner == null || local == null || local.isPlayerDead)
                return;
            var gnm = GameNetworkManager.Instance;
            // Only the controller owned by this client is affected; calls for other players return
            // without using up the trigger.
            if (gnm == null || gnm.localPlayerController != local)
                return;

            // Set before the call, so an exception still counts as the single use and is never
            // retried.
            triggered = true;
            try
            {
                local.JumpToFearLevel(1f, true);
                MuffetPlugin.Log.LogInfo("[MuffetFear] ACTIVATED vanilla corpse-style first encounter SIMULTANEOUSLY with Muffet_FirstSight.wav, intensity=1.00, localPlayer=" + local.playerClientId + ", muffet=" + owner.transform.position);
            }
            catch (System.Exception e)
            {
                MuffetPlugin.Log.LogError("[MuffetFear] Native fear effect call failed on first-sight sound: " + e);
            }
        }
    }
}
