/*
 * Shows a short trade reaction above its object. After Play, LateUpdate animates four staggered
 * floating hearts for a liked trade or a shaking "!!!" for a rejected one. Both are created lazily
 * on the first Play. All timing comes from the started timestamp, so calling Play again restarts
 * the animation. Play can also start a coroutine that runs a named clip on a child
 * MuffetGltfAnimator and then restores a looping idle clip. A sibling MuffetIdleGaze is told to
 * pause or gesture to match.
 */
using System.Collections;
using UnityEngine;

namespace MuffetMod
{
    /// <summary>
    /// Lightweight visual trade reaction: floating hearts when liked, a rejection
    /// mark otherwise, built at runtime without asset dependencies.
    /// </summary>
    public sealed class MuffetTradeReaction : MonoBehaviour
    {
        private TextMesh rejectionText;
        private SpriteRenderer[] hearts;
        private static Sprite heartSprite;
        /// <summary>
        /// With -100, elapsed is far past every visibility window before the first Play, so
        /// LateUpdate keeps everything hidden.
        /// </summary>
        private float started = -100f;
        private bool positive;
        /// <summary>
        /// Kept so a later Play can stop a clip coroutine that is still running before it starts
        /// another.
        /// </summary>
        private Coroutine fifthAnimationRoutine;
        /// <summary>
        /// Lifetime of the rejection text only; the hearts use their own 0.32 s stagger and 1.16 s
        /// life.
        /// </summary>
        private const float Duration = 2.4f;
        private const string FifthUserClip = "Enraged_EyesRed_6Arms";

        public void Play(bool liked, bool playFifthClip)
        {
            positive = liked;
            started = Time.time;
            if (hearts == null) CreateHearts();
            if (rejectionText == null) CreateRejection();
            if (rejectionText != null)
            {
                // For a liked trade the text is emptied and hidden, so only the hearts appear.
                rejectionText.text = liked ? "" : "!!!";
                rejectionText.color = new Color(0.75f, 0.82f, 1f, 1f);
                rejectionText.gameObject.SetActive(!liked);
            }
            // Stops any earlier clip routine so two routines never fight over the animator.
            if (fifthAnimationRoutine != null)
            {
                StopCoroutine(fifthAnimationRoutine);
                fifthAnimationRoutine = null;
            }

            MuffetIdleGaze gaze = GetComponent<MuffetIdleGaze>();
            if (playFifthClip)
            {
                // The gaze pause of 2.2 s slightly outlasts the routine's 2.02 s wait.
                if (gaze != null) gaze.SuspendGazeForFifthClip(2.2f);
                fifthAnimationRoutine = StartCoroutine(PlayFifthSourceClip());
            }
            else if (gaze != null && !liked)
            {
                // Without the clip, the gaze gesture fires only for a rejection, with false
                // passed; a liked trade leaves the gaze alone.
                gaze.PlayTradeGesture(false);
            }
        }

        private IEnumerator PlayFifthSourceClip()
        {
            MuffetGltfAnimator animator = GetComponentInChildren<MuffetGltfAnimator>(true);
            // The search includes inactive children. If the clip is missing, the routine logs a
            // warning and ends without playing anything.
            if (animator == null || !animator.HasClip(FifthUserClip))
            {
                MuffetPlugin.Log.LogWarning("[MuffetAnim45] Fifth GLB clip unavailable: " + FifthUserClip);
                yield break;
            }

            animator.Play(FifthUserClip, false);
            MuffetPlugin.Log.LogInfo("[MuffetAnim45] GLB CLIP #5 START: Enraged_EyesRed_6Arms (original six arms, red eyes; ~2.0sec)");

            // Waits just past the clip's length. Idle is restored only if this clip is still the
            // one playing, so a clip started meanwhile is not overridden.
            yield return new WaitForSeconds(2.02f);
            if (animator != null && animator.IsPlayingClip(FifthUserClip))
            {
                animator.Play("Idle_6Arms_Breathing", true);
                MuffetPlugin.Log.LogInfo("[MuffetAnim45] GLB clip #5 finished; idle restored");
            }
            // Cleared so that Play sees no routine is running.
            fifthAnimationRoutine = null;
        }

        /// <summary>
        /// Compact 16x16 heart sheet with padding and outline, built in code.
        /// </summary>
        private static Sprite MakeHeartSprite()
        {
            // The sprite is cached in a static field, so every instance shares one texture and one
            // sprite.
            if (heartSprite != null) return heartSprite;
            // Rows are written top to bottom. The fill loop reads rows[15 - y] because texture row
            // y=0 is the bottom. 'p' is body, 'P' is highlight, '#' is outline, and anything else
            // is transparent.
            string[] rows = new string[]
            {
                "................", // y=15
                "..####....####..", // 14
                ".#pppp#..#pppp#.", // 13
                "#ppPPpp##ppPPpp#", // 12
                "#ppPPppppppPPpp#", // 11
                "#pppppppppppppp#", // 10
                ".#pppppppppppp#.", // 9
                "..#pppppppppp#..", // 8
                "...#pppppppp#...", // 7
                "....#pppppp#....", // 6
                ".....#pppp#.....", // 5
                "......#pp#......", // 4
                ".......##.......", // 3
                "................", // 2 lower padding
                "................", // 1 lower padding
                "................", // 0 lower padding
            };
            Texture2D texture = new Texture2D(16, 16, TextureFormat.RGBA32, false);
            // Point filtering keeps pixel edges hard; clamping stops edge pixels wrapping to the
            // opposite side.
            texture.filterMode = FilterMode.Point;
            texture.wrapMode = TextureWrapMode.Clamp;
            for (int y = 0; y < 16; y++)
            {
                for (int x = 0; x < 16; x++)
                {
                    char c = rows[15 - y][x];
                    Color color;
                    switch (c)
                    {
                        case 'p': color = new Color(1f, 0.32f, 0.63f, 1f); break;
                        case 'P': color = new Color(1f, 0.77f, 0.88f, 1f); break;
                        case '#': color = new Color(0.48f, 0.1f, 0.31f, 1f); break;
                        default: color = Color.clear; break;
                    }
                    texture.SetPixel(x, y, color);
                }
            }
            // Apply uploads the SetPixel writes to the GPU texture; without it the sprite would
            // not show them.
            texture.Apply();
            // Sixteen pixels per unit makes the sprite one world unit across before scaling,
            // pivoted at its centre.
            heartSprite = Sprite.Create(texture, new Rect(0, 0, 16, 16), new Vector2(0.5f, 0.5f), 16f);
            return heartSprite;
        }

        private void CreateHearts()
        {
            // LateUpdate spreads the four hearts by (i - 1.5) * 0.19, giving x = -0.285, -0.095,
            // 0.095 and 0.285 before the wobble.
            hearts = new SpriteRenderer[4];
            for (int i = 0; i < hearts.Length; i++)
            {
                GameObject go = new GameObject("Muffet_Happy_Heart_" + i);
                go.transform.SetParent(transform, false);
                go.transform.localPosition = new Vector3(0f, 2.8f, 0f);
                SpriteRenderer r = go.AddComponent<SpriteRenderer>();
                r.sprite = MakeHeartSprite();
                r.sortingOrder = 500;
                // Hidden until LateUpdate places one inside its visibility window.
                r.enabled = false;
                hearts[i] = r;
            }
        }

        private void CreateRejection()
        {
            GameObject go = new GameObject("Muffet_Trade_Rejection");
            go.transform.SetParent(transform, false);
            go.transform.localPosition = new Vector3(0f, 2.85f, 0f);
            rejectionText = go.AddComponent<TextMesh>();
            rejectionText.anchor = TextAnchor.MiddleCenter;
            rejectionText.alignment = TextAlignment.Center;
            rejectionText.characterSize = 0.045f;
            rejectionText.fontSize = 56;
            try
            {
                // Uses Unity's built-in font. Any exception is swallowed, and the text then keeps
                // whatever font it had.
                Font font = Resources.GetBuiltinResource<Font>("LegacyRuntime.ttf");
                if (font != null)
                {
                    rejectionText.font = font;
                    MeshRenderer mr = go.GetComponent<MeshRenderer>();
                    // The renderer takes the font's material so the glyph atlas is drawn.
                    if (mr != null) mr.sharedMaterial = font.material;
                }
            }
            catch (System.Exception) { }
            go.SetActive(false);
        }

        private void LateUpdate()
        {
            float elapsed = Time.time - started;
            if (hearts != null)
            {
                for (int i = 0; i < hearts.Length; i++)
                {
                    if (hearts[i] == null) continue;
                    // Each heart starts 0.32 s after the previous one, and p runs from 0 to 1 over
                    // a 1.16 s life. For example, heart 3 appears at 0.96 s and vanishes at 2.12
                    // s.
                    float localStart = i * 0.32f;
                    float p = (elapsed - localStart) / 1.16f;
                    bool visible = positive && p >= 0f && p < 1f;
                    hearts[i].enabled = visible;
                    if (!visible) continue;
                    Transform t = hearts[i].transform;
                    // Squish in, float up, fade out.
                    float arrival = Mathf.Clamp01(p / 0.17f);
                    float popScale = 0.32f + 0.16f * Mathf.Sin(arrival * Mathf.PI * 0.5f);
                    float visibility = Mathf.Clamp01((1f - p) * 3f);
                    t.localScale = Vector3.one * popScale * visibility;
                    t.localPosition = new Vector3(
                        (i - 1.5f) * 0.19f + Mathf.Sin(p * 9f + i) * 0.05f,
                        2.72f + p * 0.7f + Mathf.Sin(p * Mathf.PI) * 0.09f,
                        0f);
                    // Copies the camera's rotation so the flat sprite always faces the view.
                    if (Camera.main != null) t.rotation = Camera.main.transform.rotation;
                    hearts[i].color = new Color(1f, 1f, 1f, Mathf.Clamp01((1f - p) * 3f));
                }
            }

            if (rejectionText == null) return;
            // Shown only for a rejection and only during the first 2.4 s after Play.
            bool visibleRejection = !positive && elapsed >= 0f && elapsed < Duration;
            // Toggles the object only when the state changes, not every frame.
            if (rejectionText.gameObject.activeSelf != visibleRejection)
                rejectionText.gameObject.SetActive(visibleRejection);
            if (!visibleRejection) return;
            float progress = elapsed / Duration;
            // The text jitters sideways by up to 0.035 and rises 0.4 units over the full duration.
            rejectionText.transform.localPosition = new Vector3(Mathf.Sin(elapsed * 17f) * 0.035f, 2.75f + 0.4f * progress, 0f);
            if (Camera.main != null)
                rejectionText.transform.rotation = Quaternion.LookRotation(
                    rejectionText.transform.position - Camera.main.transform.position, Vector3.up);
            Color c = rejectionText.color;
            // Alpha stays at 1 until the last third of a second, then fades out. For example, at
            // elapsed 2.3 s alpha is 0.3.
            c.a = Mathf.Clamp01((Duration - elapsed) * 3f);
            rejectionText.color = c;
        }
    }
}
