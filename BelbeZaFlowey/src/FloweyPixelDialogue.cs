/*
 * Draws dialogue text as a mesh of small square blocks, one per opaque texel sampled from a
 * supplied glyph atlas, split into a black and a yellow submesh. Initialize must run first: it
 * builds the mesh and two unlit materials and sets _ready, without which SetDialogue does nothing.
 * Callers pass a line number and a count of visible letters. SetDialogue rebuilds the mesh only
 * when these change and records each glyph's vertex range. Update then either redraws to blink the
 * continue prompt or, while SetShaking(true) is in effect, jitters every glyph's vertices
 * separately.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace BelbeZa.Flowey
{
    public sealed class FloweyPixelDialogue : MonoBehaviour
    {
        private const string Glyphs = "반가워.내이름은플라위노란꽃야!나를당장집으로데려줘헤뭐해?어서날e키봐친구,니까다시보자고알았지난치는거너무뇌아식인을눈채있던응그저괴롭히싶었뿐죽";
        /// <summary>
        /// Each glyph is a 28 by 28 block grid stored at twice that size, so one atlas cell is 56
        /// texels wide and AddLine samples every second texel.
        /// </summary>
        private const int GlyphPixelSize = 28;
        private const int AtlasPixelSize = GlyphPixelSize * 2;
        /// <summary>
        /// AddLine reads this with GetPixel, so it must be CPU-readable. While it is null, AddLine
        /// draws nothing.
        /// </summary>
        private Texture2D _glyphAtlas;
        private Mesh _mesh;
        private Material[] _materials;
        private bool _lastCorrected;
        private bool _ready;
        private bool _shakeEnabled;
        /// <summary>
        /// Vertex layout as SetDialogue last built it, plus a scratch copy that Update overwrites
        /// with jittered positions on each shake tick.
        /// </summary>
        private Vector3[] _basePositions;
        private Vector3[] _shakenPositions;
        /// <summary>
        /// Parallel lists: entry i is the half-open vertex range of the i-th drawn glyph, counted
        /// across every row of the current line.
        /// </summary>
        private readonly List<int> _shakeStarts = new List<int>();
        private readonly List<int> _shakeEnds = new List<int>();
        /// <summary>
        /// Has two roles. While shaking, it is the unscaled time of the next jitter. On a finished
        /// line without shaking, it is the last blink bit (0 or 1) that Update drew with.
        /// </summary>
        private float _nextShakeAt;
        private int _lastLine = -1;
        private int _lastLetters = -1;

        public void Initialize(Texture2D atlas)
        {
            _glyphAtlas = atlas;
            MeshFilter filter = GetComponent<MeshFilter>();
            if (filter == null)
            {
                filter = gameObject.AddComponent<MeshFilter>();
            }
            MeshRenderer renderer = GetComponent<MeshRenderer>();
            if (renderer == null)
            {
                renderer = gameObject.AddComponent<MeshRenderer>();
            }

            _mesh = new Mesh();
            _mesh.name = "FLOWEY_BlockPixelText";
            filter.sharedMesh = _mesh;

            // The first shader found in this order is used. If none is found, Initialize throws
            // before _ready is set, so SetDialogue stays inert.
            Shader shader = Shader.Find("HDRP/Unlit") ?? Shader.Find("Unlit/Color") ?? Shader.Find("HDRP/Lit") ?? Shader.Find("Standard");
            if (shader == null)
            {
                throw new InvalidOperationException("FLOWEY text shader missing");
            }
            Material blackMaterial = new Material(shader);
            blackMaterial.name = "FLOWEY_PixelText_Black";
            SetUnlitColor(blackMaterial, new Color(0.025f, 0.025f, 0.025f, 1f));
            Material yellowMaterial = new Material(shader);
            yellowMaterial.name = "FLOWEY_PixelText_Yellow";
            SetUnlitColor(yellowMaterial, new Color(0.88f, 0.6f, 0f, 1f));
            // Submesh 0 (black triangles) renders with element 0 and submesh 1 (yellow triangles)
            // with element 1, so this order must match SetDialogue.
            renderer.sharedMaterials = _materials = new[] { blackMaterial, yellowMaterial };
            renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            renderer.receiveShadows = false;
            _ready = true;
            // -1 never matches the cache check, so the following SetDialogue(0, 0) is not skipped
            // as a repeat.
            _lastLine = -1;
            SetDialogue(0, 0);
        }

        /// <summary>
        /// Releases the mesh and both materials of the last Initialize. Initialize keeps the previous
        /// ones, since a spawned flower's copy holds the prefab's until its own Initialize.
        /// </summary>
        private void OnDestroy()
        {
            if (_mesh != null)
            {
                Destroy(_mesh);
            }
            if (_materials != null)
            {
                foreach (Material material in _materials)
                {
                    Destroy(material);
                }
            }
        }

        /// <summary>
        /// Writes the colour under each property name the candidate shaders might read and skips
        /// names the shader lacks. A cull value of 0 turns back-face culling off.
        /// </summary>
        private static void SetUnlitColor(Material mat, Color color)
        {
            mat.color = color;
            if (mat.HasProperty("_BaseColor"))
            {
                mat.SetColor("_BaseColor", color);
            }
            if (mat.HasProperty("_UnlitColor"))
            {
                mat.SetColor("_UnlitColor", color);
            }
            if (mat.HasProperty("_CullMode"))
            {
                mat.SetFloat("_CullMode", 0f);
            }
            if (mat.HasProperty("_Cull"))
            {
                mat.SetFloat("_Cull", 0f);
            }
        }

        /// <summary>
        /// Rebuilds the whole mesh for one line, showing its first visible letters; visible counts
        /// across both rows of a two-row line. Calls before Initialize, or with the same line,
        /// count and corrected flag as last time, return at once. Line numbers with no case,
        /// including negatives and anything above 20, produce no text.
        /// </summary>
        public void SetDialogue(int line, int visible, bool corrected = false)
        {
            if (!_ready || _mesh == null || (_lastLine == line && _lastLetters == visible && _lastCorrected == corrected))
            {
                return;
            }
            _lastLine = line;
            _lastLetters = visible;
            _lastCorrected = corrected;

            List<Vector3> vertices = new List<Vector3>();
            _shakeStarts.Clear();
            _shakeEnds.Clear();
            List<int> blackTriangles = new List<int>();
            List<int> yellowTriangles = new List<int>();

            switch (line)
            {
                case 0:
                    // After visible come: the row's first letter index within the whole line, row
                    // centre height, letter width and height, then the first yellow letter and the
                    // yellow count.
                    AddLine("반가워.", visible, 0, 0f, 0.077f, 0.091f, -1, 0, vertices, blackTriangles, yellowTriangles);
                    break;
                case 1:
                    // Example: visible = 8 shows all 5 letters of this row and, because the next
                    // row starts at index 6, 8 - 6 = 2 letters of the second row.
                    AddLine("내 이름은", visible, 0, 0.034f, 0.069f, 0.066f, -1, 0, vertices, blackTriangles, yellowTriangles);
                    // Letters 0 to 2 of this row are yellow, and the period stays black.
                    AddLine("플라위.", visible, 6, -0.034f, 0.069f, 0.066f, 0, 3, vertices, blackTriangles, yellowTriangles);
                    break;
                case 2:
                    AddLine("노란 꽃", visible, 0, 0.034f, 0.069f, 0.066f, 0, 2, vertices, blackTriangles, yellowTriangles);
                    AddLine("플라위야!!", visible, 5, -0.034f, 0.067f, 0.066f, 0, 3, vertices, blackTriangles, yellowTriangles);
                    break;
                case 3:
                    AddLine("나를 당장", visible, 0, 0.034f, 0.067f, 0.064f, -1, 0, vertices, blackTriangles, yellowTriangles);
                    AddLine("집으로 데려가줘.", visible, 6, -0.034f, 0.050f, 0.064f, -1, 0, vertices, blackTriangles, yellowTriangles);
                    break;
                case 4:
                    AddLine("헤 헤 헤 ...", visible, 0, 0f, 0.052f, 0.086f, -1, 0, vertices, blackTriangles, yellowTriangles);
                    break;
                case 5:
                case 8:
                case 12:
                case 16:
                    AddLine(". . .", visible, 0, 0f, 0.078f, 0.086f, -1, 0, vertices, blackTriangles, yellowTriangles);
                    break;
                case 6:
                    AddLine("뭐해 ?", visible, 0, 0f, 0.078f, 0.086f, -1, 0, vertices, blackTriangles, yellowTriangles);
                    break;
                case 7:
                    AddLine("어서 날 집으로", visible, 0, 0.034f, 0.056f, 0.063f, -1, 0, vertices, blackTriangles, yellowTriangles);
                    AddLine("데려가줘.", visible, 9, -0.034f, 0.069f, 0.063f, -1, 0, vertices, blackTriangles, yellowTriangles);
                    break;
                case 9:
                    AddLine("e 키로", visible, 0, 0.034f, 0.080f, 0.067f, -1, 0, vertices, blackTriangles, yellowTriangles);
                    AddLine("날 집어.", visible, 5, -0.034f, 0.073f, 0.067f, -1, 0, vertices, blackTriangles, yellowTriangles);
                    break;
                case 10:
                    AddLine("이봐 친구,", visible, 0, 0.034f, 0.068f, 0.065f, -1, 0, vertices, blackTriangles, yellowTriangles);
                    AddLine("집으라니까?", visible, 7, -0.034f, 0.061f, 0.065f, -1, 0, vertices, blackTriangles, yellowTriangles);
                    break;
                case 11:
                    AddLine("다시 해보자고", visible, 0, 0.034f, 0.058f, 0.065f, -1, 0, vertices, blackTriangles, yellowTriangles);
                    AddLine("알았지 ?", visible, 8, -0.034f, 0.073f, 0.065f, -1, 0, vertices, blackTriangles, yellowTriangles);
                    break;
                case 13:
                    AddLine("장난치는거야?", visible, 0, 0f, 0.059f, 0.087f, -1, 0, vertices, blackTriangles, yellowTriangles);
                    break;
                case 14:
                    AddLine("너 무뇌아니?", visible, 0, 0f, 0.066f, 0.087f, -1, 0, vertices, blackTriangles, yellowTriangles);
                    break;
                case 15:
                    AddLine("날 집어. 집으라고.", visible, 0, 0.034f, 0.042f, 0.066f, -1, 0, vertices, blackTriangles, yellowTriangles);
                    // corrected only swaps the second row's word. It is also part of the cache
                    // check, so toggling it alone forces a rebuild.
                    AddLine(corrected ? "플라위를." : "식인꽃을.", visible, 12, -0.034f, 0.074f, 0.066f, -1, 0, vertices, blackTriangles, yellowTriangles);
                    break;
                case 17:
                    AddLine("눈치채고", visible, 0, 0.034f, 0.067f, 0.065f, -1, 0, vertices, blackTriangles, yellowTriangles);
                    AddLine("있던거지?", visible, 5, -0.034f, 0.064f, 0.065f, -1, 0, vertices, blackTriangles, yellowTriangles);
                    break;
                case 18:
                    AddLine("응?", visible, 0, 0f, 0.080f, 0.088f, -1, 0, vertices, blackTriangles, yellowTriangles);
                    break;
                case 19:
                    AddLine("그저 날 괴롭히고", visible, 0, 0.034f, 0.050f, 0.063f, -1, 0, vertices, blackTriangles, yellowTriangles);
                    AddLine("싶었을 뿐이었어.", visible, 10, -0.034f, 0.055f, 0.063f, -1, 0, vertices, blackTriangles, yellowTriangles);
                    break;
                case 20:
                    AddLine("죽 어.", visible, 0, 0f, 0.113f, 0.108f, -1, 0, vertices, blackTriangles, yellowTriangles);
                    break;
            }

            if (line >= 0 && line <= 16 && visible >= FloweyItem.DialogueLines[line].Length)
            {
                if (line == 0)
                {
                    // 999 always shows the whole prompt. The leading spaces count toward the
                    // centring width but draw nothing, so they shift where the glyphs land.
                    AddLine("     좌클릭으로 계속", 999, 0, -0.08f, 0.042f, 0.042f, -1, 0, vertices, blackTriangles, yellowTriangles);
                }
                else if (((int)(Time.time * 2.5f) & 1) == 0)
                {
                    AddLine("      ▼", 999, 0, -0.086f, 0.080f, 0.080f, -1, 0, vertices, blackTriangles, yellowTriangles);
                }
            }
            _mesh.Clear();
            _mesh.SetVertices(vertices);
            _mesh.subMeshCount = 2;
            _mesh.SetTriangles(blackTriangles, 0);
            _mesh.SetTriangles(yellowTriangles, 1);
            _mesh.RecalculateBounds();
            // Both arrays start out equal. Zeroing _nextShakeAt lets a shaking Update jitter the
            // new layout on the next frame.
            _basePositions = vertices.ToArray();
            _shakenPositions = vertices.ToArray();
            _nextShakeAt = 0f;
        }

        /// <summary>
        /// Turning shaking off restores the unjittered positions so the text does not stay offset.
        /// Turning it on takes effect on the next Update.
        /// </summary>
        public void SetShaking(bool active)
        {
            if (_shakeEnabled == active)
            {
                return;
            }
            _shakeEnabled = active;
            _nextShakeAt = 0f;
            if (!active && _mesh != null && _basePositions != null)
            {
                _mesh.vertices = _basePositions;
                _mesh.RecalculateBounds();
            }
        }

        private void Update()
        {
            // Prompt blink needs the letters to stay visible: redraw on the
            // blink-bit flips instead of only when the line/letter count changes.
            if (!_shakeEnabled && _ready && _lastLine >= 1 && _lastLine <= 16
                && _lastLetters >= FloweyItem.DialogueLines[_lastLine].Length)
            {
                // The bit flips every 0.4 seconds. Comparing it with the float _nextShakeAt works
                // because only 0 or 1 is stored there in this state.
                int visibleBit = (int)(Time.time * 2.5f) & 1;
                if (visibleBit != _nextShakeAt)
                {
                    int line = _lastLine;
                    int letters = _lastLetters;
                    bool corrected = _lastCorrected;
                    // -1 defeats SetDialogue's cache check. SetDialogue zeroes _nextShakeAt, so
                    // the bit is written back after the call.
                    _lastLine = -1;
                    SetDialogue(line, letters, corrected);
                    _nextShakeAt = visibleBit;
                }
            }
            // Jitter runs only while shaking is on, at most once per 0.045 seconds of unscaled
            // time, so it keeps going when Time.timeScale is 0.
            if (!_shakeEnabled || _mesh == null || _basePositions == null || _shakenPositions == null || _basePositions.Length == 0 || Time.unscaledTime < _nextShakeAt)
            {
                return;
            }
            _nextShakeAt = Time.unscaledTime + 0.045f;
            // step changes 22 times a second, so the sine offsets jump between discrete poses
            // instead of gliding.
            float step = Mathf.Floor(Time.unscaledTime * 22f);
            // Each tick starts again from the base layout, so offsets never accumulate.
            Array.Copy(_basePositions, _shakenPositions, _basePositions.Length);
            for (int i = 0; i < _shakeStarts.Count; i++)
            {
                // The phase depends on i, so each glyph moves apart from the others. Offsets stay
                // within 0.0036 horizontally and 0.0038 vertically.
                float x = 0.0036f * Mathf.Sin(step * 2.17f + i * 6.41f);
                float y = 0.0038f * Mathf.Sin(step * 3.19f + i * 3.13f);
                Vector3 offset = new Vector3(x, y, 0f);
                for (int j = _shakeStarts[i]; j < _shakeEnds[i]; j++)
                {
                    _shakenPositions[j] = _basePositions[j] + offset;
                }
            }
            _mesh.vertices = _shakenPositions;
            _mesh.RecalculateBounds();
        }

        /// <summary>
        /// Appends blocks for the first visible - startInDialogue letters of content, clamped to
        /// between 0 and its length. Adds one shake range per glyph that produced vertices.
        /// </summary>
        private void AddLine(string content, int visible, int startInDialogue, float centerY, float charWidth, float charHeight, int yellowStart, int yellowCount, List<Vector3> vertices, List<int> triBlack, List<int> triYellow)
        {
            if (_glyphAtlas == null)
            {
                return;
            }

            int count = Mathf.Clamp(visible - startInDialogue, 0, content.Length);
            // Centring uses the full content length rather than the visible count, so letters keep
            // their place as more appear. Example: 4 letters at 0.077 give left = -0.154.
            float left = -content.Length * charWidth * 0.5f;
            for (int letter = 0; letter < count; letter++)
            {
                char ch = content[letter];
                // Characters absent from this string, such as spaces, return -1 and draw nothing,
                // but they still take up their slot in the row.
                int index = "반가워.내이름은플라위노란꽃야!나를당장집으로데려줘헤뭐해?어서날e키봐친구,니까다시보자고알았지난치는거너무뇌아식인을눈채있던응그저괴롭히싶었뿐죽좌클릭계속▼".IndexOf(ch);
                if (index < 0)
                {
                    continue;
                }
                // With yellowStart -1 and yellowCount 0, no letter is within both bounds, so the
                // row is all black.
                List<int> target = letter >= yellowStart && letter < yellowStart + yellowCount ? triYellow : triBlack;
                float originX = left + letter * charWidth;
                float originY = centerY - charHeight * 0.5f;
                int lineVertexStart = vertices.Count;
                for (int y = 0; y < GlyphPixelSize; y++)
                {
                    for (int x = 0; x < GlyphPixelSize; x++)
                    {
                        if (_glyphAtlas.GetPixel(index * AtlasPixelSize + x * 2, y * 2).a < 0.5f)
                        {
                            continue;
                        }

                        // Each block is charWidth/28 wide and charHeight/28 tall; at charWidth
                        // 0.077 that is 0.00275 wide.
                        float x0 = originX + x * charWidth / GlyphPixelSize;
                        float x1 = originX + (x + 1) * charWidth / GlyphPixelSize;
                        float y0 = originY + y * charHeight / GlyphPixelSize;
                        float y1 = originY + (y + 1) * charHeight / GlyphPixelSize;
                        int v = vertices.Count;
                        // Negating x mirrors the row about the object's origin, so the first
                        // letter lands at positive x.
                        vertices.Add(new Vector3(-x0, y0, 0f));
                        vertices.Add(new Vector3(-x1, y0, 0f));
                        vertices.Add(new Vector3(-x1, y1, 0f));
                        vertices.Add(new Vector3(-x0, y1, 0f));
                        // Two triangles per block: v, v+2, v+1 and v, v+3, v+2.
                        target.Add(v);
                        target.Add(v + 2);
                        target.Add(v + 1);
                        target.Add(v);
                        target.Add(v + 3);
                        target.Add(v + 2);
                    }
                }
                // A letter with no opaque texels adds no range, so index i in Update counts drawn
                // glyphs, not letters.
                if (vertices.Count > lineVertexStart)
                {
                    _shakeStarts.Add(lineVertexStart);
                    _shakeEnds.Add(vertices.Count);
                }
            }
        }
    }
}
