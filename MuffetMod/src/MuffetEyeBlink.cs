/*
 * Drives a periodic eyelid blink by writing one shared weight to the first five face morphs of a
 * child MuffetSourceSkin, and only while the sibling MuffetGltfAnimator reports its idle clip.
 * Each Update binds lazily, then either holds the eyes neutral or starts a blink when the
 * scheduled time arrives. The blink's curve is then sampled from the time elapsed since it began.
 */
using UnityEngine;

namespace MuffetMod
{
    /// <summary>
    /// Unity runs this Update after scripts at the default order of 0, which includes
    /// MuffetGltfAnimator, so each frame the eye morphs are written after the animator has sampled.
    /// </summary>
    [DefaultExecutionOrder(420)]
    public sealed class MuffetEyeBlink : MonoBehaviour
    {
        const float Duration = 0.28f;

        MuffetSourceSkin face;
        MuffetGltfAnimator animator;
        /// <summary>
        /// Time of the first blink; later values come from the interval formula in Update.
        /// </summary>
        float nextBlink = 2f;
        /// <summary>
        /// A value of -1 means no blink is active: Time.time minus -1 is at least 1, which is past
        /// Duration, so Shape returns 0.
        /// </summary>
        float blinkStart = -1f;
        int blinkCount;
        bool logged;

        /// <summary>
        /// Lookups are retried every frame until they succeed, so the components may be added after
        /// this one.
        /// </summary>
        void Bind()
        {
            if (face == null)
                face = GetComponentInChildren<MuffetSourceSkin>(true);
            if (animator == null)
                animator = GetComponentInChildren<MuffetGltfAnimator>(true);

            if (!logged && face != null && face.FaceMorphCount >= 7)
            {
                logged = true;
                MuffetPlugin.Log.LogInfo("[MuffetBlink] ORIGINAL face morphs bound: 5 eyes, no added lid geometry.");
            }
        }

        static float Smooth(float x)
        {
            x = Mathf.Clamp01(x);
            return x * x * (3f - 2f * x);
        }

        /// <summary>
        /// Rises by smoothstep over 0.105 s, holds shut until 0.155 s, and reopens over 0.125 s,
        /// ending at 0.28 s. For example, t=0.0525 gives 0.5, and t=0.2175 gives 1-Smooth(0.5)=0.5.
        /// </summary>
        static float Shape(float time)
        {
            if (time < 0f || time >= Duration)
                return 0f;
            if (time < 0.105f)
                return Smooth(time / 0.105f);
            if (time < 0.155f)
                return 1f;
            return 1f - Smooth((time - 0.155f) / 0.125f);
        }

        void Update()
        {
            Bind();
            if (face == null || face.FaceMorphCount < 5)
                return;

            // Outside the idle clip blinking is suppressed and the eyes are kept neutral.
            if (animator != null && !animator.IsPlayingIdle)
            {
                for (int i = 0; i < 5; i++)
                    face.SetFaceMorph(i, 0f);
                blinkStart = -1f;
                // The next blink comes two seconds after idle resumes.
                nextBlink = Time.time + 2.0f;
                return;
            }

            if (Time.time >= nextBlink)
            {
                blinkStart = Time.time;
                blinkCount++;
                // The gap is 2.5 to 4.4 s. For example, blinkCount=1 gives sin(1.19)≈0.928, so the
                // next blink comes about 4.26 s later.
                nextBlink = Time.time + 2.5f + 1.9f * Mathf.Abs(Mathf.Sin(blinkCount * 1.19f));
            }

            float amount = Shape(Time.time - blinkStart);
            for (int i = 0; i < 5; i++)
                face.SetFaceMorph(i, amount);
        }
    }
}
