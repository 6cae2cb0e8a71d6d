/*
 * Two MonoBehaviours attached to the donut. MuffetDonutAnimation starts one looping clip on a
 * MuffetGltfAnimator at Start, trying a fixed list of clip names in priority order.
 * MuffetDonutDiagnostics writes at most four log reports describing what a ray from the local
 * camera hits while the camera is within 5.5 m of the donut.
 */
using System;
using GameNetcodeStuff;
using HarmonyLib;
using UnityEngine;
namespace MuffetMod
{
    // Plays the donut's own looping animation clip.
    public sealed class MuffetDonutAnimation : MonoBehaviour
    {
        /// <summary>
        /// Set by Initialise when called before Start; otherwise Start searches the children,
        /// inactive ones included.
        /// </summary>
        private MuffetGltfAnimator animator;
        internal void Initialise(MuffetGltfAnimator motion)
        {
            animator = motion;
        }
        private void Start()
        {
            if (animator == null) animator = GetComponentInChildren<MuffetGltfAnimator>(true);
            if (animator == null) return;
            // The first name the animator has wins, so the list order is the priority. The search
            // stops at the first match.
            foreach (string name in new[] { "Flies_Buzz_Loop_6s", "Fly", "Flies", "FlyLoop", "Flying", "Buzz", "Idle", "idle", "fly", "fly_loop" })
                if (animator.HasClip(name))
                {
                    animator.Play(name, true);
                    MuffetPlugin.Log.LogInfo("[MuffetDonut56] Replaying ORIGINAL GLB animation: " + name);
                    return;
                }
            // If no listed name exists, any available clip is played looping instead; with none,
            // nothing plays.
            if (animator.PlayFirstAvailableClip(true))
                MuffetPlugin.Log.LogInfo("[MuffetDonut56] Replaying first original GLB animation clip.");
        }
    }
    // Logs a few reports about what the local camera ray hits near the donut.
    public sealed class MuffetDonutDiagnostics : MonoBehaviour
    {
        /// <summary>
        /// Next time a report may be attempted; it advances even when a later check returns early.
        /// </summary>
        private float nextCheck;
        /// <summary>
        /// Counts only reports actually logged; at 4 the component stops doing any work.
        /// </summary>
        private int reports;
        private void Update()
        {
            if (reports >= 4 || Time.time < nextCheck) return;
            nextCheck = Time.time + 2.5f;
            var round = StartOfRound.Instance;
            if (round == null || round.localPlayerController == null) return;
            var player = round.localPlayerController;
            if (player.gameplayCamera == null) return;
            var grabbable = GetComponent<GrabbableObject>();
            // The donut must be a spawned network object; otherwise no report is made and no count
            // is used.
            if (grabbable == null || !grabbable.NetworkObject.IsSpawned) return;
            Vector3 origin = player.gameplayCamera.transform.position;
            float distance = Vector3.Distance(origin, transform.position);
            // Beyond 5.5 m no report is made, matching the ray length below, so a far camera uses
            // no report.
            if (distance > 5.5f) return;
            var scan = GetComponentInChildren<ScanNodeProperties>(true);
            var rootCollider = GetComponent<Collider>();
            // The mask ~0 covers all layers and triggers are included, so scan-node trigger
            // colliders show up as hits.
            RaycastHit[] hits = Physics.RaycastAll(new Ray(origin, player.gameplayCamera.transform.forward), 5.5f, ~0, QueryTriggerInteraction.Collide);
            // RaycastAll does not order its hits, so they are sorted nearest first before the
            // first six are listed.
            Array.Sort(hits, (a, b) => a.distance.CompareTo(b.distance));
            string closest = "";
            bool rootHit = false; bool scanHitRay = false;
            // At most six hits are described and checked; root or scan-node hits beyond the sixth
            // are not counted.
            int count = Math.Min(hits.Length, 6);
            for (int i = 0; i < count; i++)
            {
                var hit = hits[i];
                if (i > 0) closest += ", ";
                closest += hit.collider.gameObject.name + "(L" + hit.collider.gameObject.layer + ",d=" + hit.distance.ToString("F2") + ",trigger=" + hit.collider.isTrigger + ")";
                if (hit.collider == rootCollider) rootHit = true;
                // A hit on any collider under the scan node's transform counts, not only a
                // collider on the node itself.
                if (scan != null && hit.collider.transform.IsChildOf(scan.transform)) scanHitRay = true;
            }
            reports++;
            MuffetPlugin.Log.LogInfo("[MuffetDonut][NEAR32] cameraDist=" + distance.ToString("F2") +
                "; root=" + gameObject.tag + "/" + gameObject.layer +
                "; collider=" + (rootCollider != null && rootCollider.enabled) +
                "; rootRayHit=" + rootHit + "; scanRayHit=" + scanHitRay +
                "; scan=" + (scan != null ? scan.gameObject.layer + "/" + scan.enabled : "missing") +
                "; grab=" + grabbable.grabbable + "; held=" + grabbable.isHeld +
                "; item=" + (grabbable.itemProperties != null ? grabbable.itemProperties.itemName : "null") +
                "; rayHits=[" + closest + "]");
        }
    }
}
