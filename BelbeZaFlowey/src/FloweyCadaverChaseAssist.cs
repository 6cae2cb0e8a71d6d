/*
 * Steers a CadaverBloomAI toward the nearest eligible player. Initialize stores the enemy and a
 * detection radius and chooses a target straight away. After that, Update repeats the same
 * selection on the server about every 0.45 seconds while the nav agent is usable. The component
 * removes itself once the enemy is dead or its agent is gone. TrySetBloomActivated is a separate
 * static helper that sets an activation flag through reflection.
 */
using System;
using HarmonyLib;
using UnityEngine;
using Unity.Netcode;
using GameNetcodeStuff;

namespace BelbeZa.Flowey
{
    public sealed class FloweyCadaverChaseAssist : MonoBehaviour
    {
        private CadaverBloomAI bloom;
        private PlayerControllerB currentTarget;
        private float radius;
        /// <summary>
        /// This holds the Time.time value before which Update skips the refresh.
        /// </summary>
        private float nextRefresh;
        private bool firstTargetLogged;

        internal void Initialize(CadaverBloomAI activeBloom, PlayerControllerB startingPlayer, float detectionRadius)
        {
            bloom = activeBloom;
            radius = detectionRadius;
            currentTarget = null;
            nextRefresh = 0f;
            RefreshTarget(startingPlayer);
        }

        /// <summary>
        /// Tries each name in turn and walks up the class hierarchy, looking first for a bool field
        /// and then for a writable bool property, public or non-public. The first match is set to
        /// true and the method returns true. If none of the three names matches, it logs a warning
        /// and returns false.
        /// </summary>
        internal static bool TrySetBloomActivated(CadaverBloomAI activeBloom)
        {
            Type t = activeBloom.GetType();
            string[] names = { "hasBurst", "hasBursted", "hasBloomed" };
            for (int i = 0; i < names.Length; i++)
            {
                for (Type cursor = t; cursor != null; cursor = cursor.BaseType)
                {
                    var field = cursor.GetField(names[i], System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Public);
                    if (field != null && field.FieldType == typeof(bool)) { field.SetValue(activeBloom, true); FloweyPlugin.Log.LogInfo("FLOWEY Bloom: activated vanilla field " + names[i]); return true; }
                    var prop = cursor.GetProperty(names[i], System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Public);
                    if (prop != null && prop.PropertyType == typeof(bool) && prop.CanWrite) { prop.SetValue(activeBloom, true, null); FloweyPlugin.Log.LogInfo("FLOWEY Bloom: activated vanilla property " + names[i]); return true; }
                }
            }
            FloweyPlugin.Log.LogWarning("FLOWEY Bloom: no recognized hasBurst field in this game version; chasing may require additional AI initialization");
            return false;
        }

        private void Update()
        {
            if (bloom == null || bloom.isEnemyDead || bloom.agent == null)
            {
                // Destroy(this) removes only this component; the enemy's GameObject stays.
                Destroy(this);
                return;
            }
            NetworkManager net = NetworkManager.Singleton;
            // Target changes are made only on the server, so clients return here.
            if (net == null || !net.IsServer) return;
            if (Time.time < nextRefresh) return;
            nextRefresh = Time.time + 0.45f;
            // nextRefresh has already moved forward at this point, so an agent that is off the
            // navmesh waits a full interval before the next try.
            if (!bloom.agent.isActiveAndEnabled || !bloom.agent.isOnNavMesh) return;
            RefreshTarget(null);
        }

        /// <summary>
        /// Picks the closest living, player-controlled player on the same side as the bloom (inside
        /// or outside), comparing squared distances. For example, radius 10 starts bestDist at 100,
        /// so a player at 6 m (36) qualifies. Because the loop uses a strict &lt;, a player exactly
        /// at the radius is left out.
        /// </summary>
        private void RefreshTarget(PlayerControllerB initial)
        {
            if (bloom == null) return;
            StartOfRound round = StartOfRound.Instance;
            if (round == null || round.allPlayerScripts == null) return;
            PlayerControllerB best = null;
            float bestDist = radius * radius;
            foreach (PlayerControllerB player in round.allPlayerScripts)
            {
                if (player == null || player.isPlayerDead || !player.isPlayerControlled) continue;
                if (player.isInsideFactory == bloom.isOutside) continue;
                float d = (player.transform.position - bloom.transform.position).sqrMagnitude;
                if (d < bestDist) { best = player; bestDist = d; }
            }
            // The starting player is used only when the loop found no one. This check skips the
            // isPlayerControlled test and accepts a distance exactly equal to the radius.
            if (best == null && initial != null && !initial.isPlayerDead && initial.isInsideFactory != bloom.isOutside)
            {
                float d = (initial.transform.position - bloom.transform.position).sqrMagnitude;
                if (d <= radius * radius) { best = initial; bestDist = d; }
            }
            if (best == null) return;
            // The vanilla AI is retargeted only when the choice changed, its target was cleared,
            // or it has fallen back to state 0. State 1 is then forced. The log message is written
            // only the first time.
            if (best != currentTarget || bloom.targetPlayer == null || bloom.currentBehaviourStateIndex == 0)
            {
                currentTarget = best;
                bloom.targetPlayer = best;
                bloom.movingTowardsTargetPlayer = true;
                if (bloom.currentBehaviourStateIndex != 1) bloom.SwitchToBehaviourState(1);
                if (!firstTargetLogged)
                {
                    firstTargetLogged = true;
                    FloweyPlugin.Log.LogInfo("FLOWEY Bloom: pursuing nearby player (" + Mathf.Sqrt(bestDist).ToString("F1") + "m); vanilla chase AI enabled");
                }
            }
        }
    }
}
