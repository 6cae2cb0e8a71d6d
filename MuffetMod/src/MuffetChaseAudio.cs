/*
 * Starts and stops a looping, fully 3D footstep clip on the same GameObject according to the
 * sibling MuffetEnemyAI's IsSpiderChasing flag. The flag is polled about every 0.12 s rather than
 * every frame, and the sound is stopped whenever the component is disabled or destroyed.
 */
using System;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AI;
using Object = UnityEngine.Object;
namespace MuffetMod
{
    // Looping footsteps that play only while the owning Muffet reports a spider chase.
    public sealed class MuffetChaseAudio : MonoBehaviour
    {
        private MuffetEnemyAI owner;
        private AudioSource steps;
    private float nextCheck;
        private void Start()
        {
            owner = GetComponent<MuffetEnemyAI>();
            steps = gameObject.AddComponent<AudioSource>();
            steps.playOnAwake = false;
            steps.loop = true;
            // Full 3D with linear rolloff means full volume within 1.5 m, fading to silence at 22
            // m; Doppler is off so the pitch stays fixed while Muffet moves.
            steps.spatialBlend = 1f;
            steps.rolloffMode = AudioRolloffMode.Linear;
            steps.minDistance = 1.5f;
            steps.maxDistance = 22f;
            steps.dopplerLevel = 0f;
            steps.volume = 0.68f;
            steps.spatialize = false;
            steps.clip = MuffetSound.GetSpiderChaseFootsteps();
        }
        private void Update()
        {
            if (Time.time < nextCheck) return;
            // The throttle means a chase change is heard within 0.12 s, about seven frames at 60
            // fps.
            nextCheck = Time.time + 0.12f;
            bool isChasing = owner != null && owner.IsSpiderChasing;
            // With no clip loaded nothing plays, but the timer has already advanced, so the next
            // check comes 0.12 s later.
            if (steps == null || steps.clip == null) return;
            // Play and Stop run only on a change of state, so the start line is logged once per
            // chase rather than on every check.
            if (isChasing && !steps.isPlaying)
            {
                steps.Play();
                MuffetPlugin.Log.LogInfo("[MuffetAudio64] SPIDER_STEPS_STARTED syncedChase=True");
            }
            else if (!isChasing && steps.isPlaying)
            {
                steps.Stop();
            }
        }
        private void OnDisable() { if (steps != null) steps.Stop(); }
        private void OnDestroy() { if (steps != null) steps.Stop(); }
    }
}
