/*
 * Loads a custom binary rig file (bones, bind poses, materials, skinned meshes and baked clips)
 * into child transforms and SkinnedMeshRenderers under this component, then drives them every
 * LateUpdate from the attached CadaverBloomAI. Create builds the GameObject and runs Load once.
 * Each frame, LateUpdate picks a clip by priority: death, then emergence, then hit stun, then the
 * attack latch, then the movement latch, then idle. It crossfades the sampled pose onto the
 * joints, then layers additive procedural rotations, the mouth blend shape, tendril ticks and a
 * CRT texture cycle on top. The public TriggerHitStun, TriggerDeath and LockCorpseImmediately
 * change the timing fields LateUpdate reads. Once the corpse pose is locked, LateUpdate returns at
 * once and the last pose stays.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using BepInEx.Logging;
using UnityEngine;

namespace BelbeZa.Flowey
{
    // Renders the baked, rigged FLOWEY model as skinned meshes driven by its
    // own bones; the game visual remains an invisible behavioural root only.
    public sealed class FloweyOmegaRigRuntime : MonoBehaviour
    {
        /// <summary>
        /// Baked clips keyed by their stored name; Load requires exactly seven and checks for Idle,
        /// Walk, Attack, Death and the three mouth clips, and Dictionary.Add throws if two clips
        /// share a name.
        /// </summary>
        private readonly Dictionary<string, Clip> clips = new Dictionary<string, Clip>(StringComparer.Ordinal);
        /// <summary>
        /// Renderers whose mesh received the single Mouth_Open blend shape (mesh flag bit 0);
        /// LateUpdate writes shape index 0 on each of them.
        /// </summary>
        private readonly List<SkinnedMeshRenderer> mouthRenderers = new List<SkinnedMeshRenderer>();
        /// <summary>
        /// Renderers from mesh records with flag bit 1; Load disables them and TriggerDeath enables
        /// them.
        /// </summary>
        private readonly List<Renderer> deathOverlay = new List<Renderer>();
        /// <summary>
        /// Materials of every mesh whose material name starts with "CRT /"; UpdateCrtCycle rewrites
        /// their texture slots each frame.
        /// </summary>
        private readonly List<Material> crtMaterials = new List<Material>();
        /// <summary>
        /// Bone name to index in joints; a repeated name keeps the later index. Joint returns -1
        /// for unknown names, so every pose helper skips bones the file lacks.
        /// </summary>
        private readonly Dictionary<string, int> jointLookup = new Dictionary<string, int>(StringComparer.Ordinal);
        /// <summary>
        /// Close-up frames from FLOWEY_CRT_*.png; they are not added to created, so OnDestroy
        /// destroys them in its own loop.
        /// </summary>
        private readonly List<Texture2D> crtVideoFrames = new List<Texture2D>();
        /// <summary>
        /// Meshes, materials and material textures made by Load, destroyed by OnDestroy.
        /// </summary>
        private readonly List<UnityEngine.Object> created = new List<UnityEngine.Object>();
        /// <summary>
        /// Starts as Idle, so the first SwitchTo("Idle") is a no-op and no crossfade runs before
        /// the first real clip change.
        /// </summary>
        private string currentClip = "Idle";
        /// <summary>
        /// -1 until TriggerDeath stores Time.time; LateUpdate only runs the slump and lock timers
        /// once it is non-negative.
        /// </summary>
        private float deathStartedAt = -1f;
        private float hitStunStartedAt = -1f;
        /// <summary>
        /// Side sign for the hit-stun pose; TriggerHitStun negates it before use, so successive
        /// hits alternate +1, -1, +1 and mirror the flinch.
        /// </summary>
        private float hitStunMirror = -1f;
        private Transform[] joints;
        /// <summary>
        /// Rest transforms from the file; Load places the bones with them once, after which clip
        /// sampling overwrites the joints every frame.
        /// </summary>
        private Vector3[] restPos;
        private Vector3[] restScale;
        private Quaternion[] restRot;
        private FloweyOrganicTendrils organicTendrils;
        /// <summary>
        /// Walk stays selected until this time after the last frame that detected movement,
        /// bridging frames with no measurable motion.
        /// </summary>
        private float movingLatchUntil;
        /// <summary>
        /// Texture of the "CRT / Fixed grin" material; UpdateCrtCycle does nothing while this is
        /// null.
        /// </summary>
        private Texture2D crtOriginalTexture;
        private Vector3 lastRootWorldPos;
        /// <summary>
        /// Guards the first frame so the displacement test never compares against an unset
        /// position.
        /// </summary>
        private bool hasLastRootWorldPos;
        private CadaverBloomAI bloom;
        /// <summary>
        /// Seconds into the current clip; SwitchTo resets it to zero.
        /// </summary>
        private float animationClock;
        /// <summary>
        /// Clock for the mouth clips; SwitchTo resets it only when entering Attack, so the
        /// open/close sequence starts at its first frame there and otherwise keeps running across
        /// clip changes.
        /// </summary>
        private float mouthClock;
        /// <summary>
        /// Time since the last SwitchTo; divided by 0.18 s it gives the crossfade weight.
        /// </summary>
        private float transitionClock;
        /// <summary>
        /// Attack stays selected until this time; every frame HasAttackState reports an attack
        /// pushes it 0.4 s ahead.
        /// </summary>
        private float lastAttackUntil;
        private float lastAttackCheck;
        private bool deathPlaying;
        /// <summary>
        /// Once true, LateUpdate returns at its first check and the joints keep their last pose;
        /// nothing in this class sets it back to false.
        /// </summary>
        private bool corpsePoseLocked;
        /// <summary>
        /// The slump begins 4.1 s after death and lasts CorpseSlumpDuration, so it ends exactly at
        /// this lock time.
        /// </summary>
        private const float CorpseSilentAfterSeconds = 5.0f;
        /// <summary>
        /// Length of the eased collapse after death; ApplyCreepyWalkOverlay also reuses it as a
        /// rate factor for the arm cycle.
        /// </summary>
        private const float CorpseSlumpDuration = 0.9f;
        private const float HitStunDuration = 0.7f;
        /// <summary>
        /// TriggerHitStun sets this 0.30 s after the hit, the same moment ApplyHitStunPose's
        /// recovery weight reaches zero.
        /// </summary>
        private float hitStunUntil;
        /// <summary>
        /// Pose captured by SwitchTo to fade from; null when no fade is pending, which LateUpdate
        /// treats as full weight on the new clip.
        /// </summary>
        private Vector3[] blendFromPos;
        private Vector3[] blendFromScale;
        private Quaternion[] blendFromRot;
        /// <summary>
        /// One per mesh record, incremented as Load builds each skinned renderer.
        /// </summary>
        private int meshCount;
        public int JointCount { get { return joints == null ? 0 : joints.Length; } }
        public int MeshCount { get { return meshCount; } }
        public int ClipCount { get { return clips.Count; } }

        /// <summary>
        /// Reads an Int32 byte length, then that many UTF-8 bytes. Lengths below 0 or above 8192
        /// are rejected before allocating, and a short read throws EndOfStreamException instead of
        /// decoding a truncated name.
        /// </summary>
        private static string ReadString(BinaryReader r)
        {
            int n = r.ReadInt32();
            if (n < 0 || n > 8192) throw new InvalidDataException("FLW2 invalid string length");
            byte[] b = r.ReadBytes(n); if (b.Length != n) throw new EndOfStreamException(); return Encoding.UTF8.GetString(b);
        }
        /// <summary>
        /// Vectors, quaternions and colours are stored as consecutive 32-bit floats in x,y,z(,w) or
        /// r,g,b,a order.
        /// </summary>
        private static Vector3 ReadV3(BinaryReader r) { return new Vector3(r.ReadSingle(), r.ReadSingle(), r.ReadSingle()); }
        private static Quaternion ReadQ(BinaryReader r) { return new Quaternion(r.ReadSingle(), r.ReadSingle(), r.ReadSingle(), r.ReadSingle()); }
        private static Color ReadColor(BinaryReader r) { return new Color(r.ReadSingle(), r.ReadSingle(), r.ReadSingle(), r.ReadSingle()); }

        /// <summary>
        /// CRT materials get the texture on the unlit colour map with unit scale and zero offset,
        /// and the unlit-map keyword is switched. Other materials get mainTexture plus whichever of
        /// _BaseColorMap and _MainTex the shader has. A null texture leaves the material as it is.
        /// </summary>
        private static void PlaceTexture(Material m, Texture2D t, bool crt)
        {
            if (t == null) return;
            if (crt)
            {
                if (m.HasProperty("_UnlitColorMap"))
                {
                    m.SetTexture("_UnlitColorMap", t);
                    m.SetTextureScale("_UnlitColorMap", Vector2.one);
                    m.SetTextureOffset("_UnlitColorMap", Vector2.zero);
                }
                m.DisableKeyword("_UNLIT_COLOR_MAP");
                m.EnableKeyword("_UNLITCOLORMAP");
                if (m.HasProperty("_MainTex")) m.SetTexture("_MainTex", t);
            }
            else { m.mainTexture = t; if (m.HasProperty("_BaseColorMap")) m.SetTexture("_BaseColorMap", t); if (m.HasProperty("_MainTex")) m.SetTexture("_MainTex", t); }
        }

        /// <summary>
        /// Each channel is raised to the power 0.7, which lifts darks more than brights: 0.2
        /// becomes about 0.32 while 1 stays 1. Alpha is only clamped.
        /// </summary>
        private static Color BrightenColor(Color c)
        {
            // Preserve the file hue but prevent decorative nodes collapsing into
            // black silhouettes under dungeon lighting.
            return new Color(Mathf.Pow(Mathf.Clamp01(c.r), 0.7f), Mathf.Pow(Mathf.Clamp01(c.g), 0.7f), Mathf.Pow(Mathf.Clamp01(c.b), 0.7f), Mathf.Clamp01(c.a));
        }

        /// <summary>
        /// Builds one material per mesh record. Names starting with "CRT /" take the unlit path
        /// with a white tint and every listed emissive input zeroed; other names are tinted by the
        /// file colour times the brightened average vertex colour. All results are double-sided.
        /// Transparent ones go to queue 3000 without depth writes, except the fixed grin, which
        /// stays opaque at queue 2001.
        /// </summary>
        private static Material CreateMaterial(string name, Color baseColor, Color vertexTint, Texture2D tex, bool transparent)
        {
            bool crtSurface = name.StartsWith("CRT /", StringComparison.Ordinal);
            bool fixedGrinFace = name.Equals("CRT / Fixed grin", StringComparison.Ordinal);
            // CRT surfaces prefer Unlit; every other surface prefers Lit.
            Shader shader = crtSurface ? (Shader.Find("HDRP/Unlit") ?? Shader.Find("HDRP/Lit")) : (Shader.Find("HDRP/Lit") ?? Shader.Find("HDRP/Unlit"));
            // When neither HDRP shader is found it falls back to built-in Standard, then Diffuse;
            // with no shader at all the load aborts through the exception below.
            if (shader == null) shader = Shader.Find("Standard") ?? Shader.Find("Diffuse");
            if (shader == null) throw new InvalidOperationException("FLOWEY Omega: HDRP shader unavailable");
            Material m = new Material(shader); m.name = "FLOWEY_OMEGA_" + name;
            // Example: base (0.5, 1, 1) times vertex tint (0.8, 0.6, 1) gives (0.4, 0.6, 1, 1);
            // alpha is forced to 1, so transparency comes only from the transparent flag.
            Color tint = crtSurface ? Color.white : new Color(baseColor.r * vertexTint.r, baseColor.g * vertexTint.g, baseColor.b * vertexTint.b, 1f);
            m.color = tint;
            if (m.HasProperty("_BaseColor")) m.SetColor("_BaseColor", tint);
            if (m.HasProperty("_UnlitColor")) m.SetColor("_UnlitColor", tint);
            PlaceTexture(m, tex, crtSurface);
            if (crtSurface)
            {
                // Keep the authored map but zero every known emissive channel so
                // bloom has no source to amplify.
                if (m.HasProperty("_UnlitColor")) m.SetColor("_UnlitColor", Color.white);
                if (m.HasProperty("_BaseColor")) m.SetColor("_BaseColor", Color.white);
                if (m.HasProperty("_EmissiveColor")) m.SetColor("_EmissiveColor", Color.black);
                if (m.HasProperty("_EmissiveColorMap")) m.SetTexture("_EmissiveColorMap", null);
                if (m.HasProperty("_UseEmissiveIntensity")) m.SetFloat("_UseEmissiveIntensity", 0f);
                m.DisableKeyword("_EMISSIVE_COLOR_MAP");
                m.DisableKeyword("_EMISSIVECOLORMAP");
                if (m.HasProperty("_AlphaCutoffEnable")) m.SetFloat("_AlphaCutoffEnable", 0f);
                if (m.HasProperty("_EnableFogOnTransparent")) m.SetFloat("_EnableFogOnTransparent", 0f);
                m.DisableKeyword("_ALPHATEST_ON");
                if (fixedGrinFace)
                {
                    // The fixed grin face renders opaque with depth writes.
                    if (m.HasProperty("_SurfaceType")) m.SetFloat("_SurfaceType", 0f);
                    if (m.HasProperty("_ZWrite")) m.SetFloat("_ZWrite", 1f);
                    m.DisableKeyword("_SURFACE_TYPE_TRANSPARENT");
                    m.renderQueue = 2001;
                }
                FloweyPlugin.Log.LogInfo("FLOWEY Omega original CRT: tex=" + (tex == null ? "NONE" : tex.name) + ", assigned=" + (m.HasProperty("_UnlitColorMap") && m.GetTexture("_UnlitColorMap") == tex) + ", shader=" + m.shader.name + ", unlitMapKeyword=" + m.IsKeywordEnabled("_UNLITCOLORMAP") + ", face=" + fixedGrinFace);
            }
            // Culling is switched off on every material so both faces of thin geometry render.
            if (m.HasProperty("_DoubleSidedEnable")) m.SetFloat("_DoubleSidedEnable", 1f);
            if (m.HasProperty("_CullMode")) m.SetFloat("_CullMode", 0f);
            if (m.HasProperty("_CullModeForward")) m.SetFloat("_CullModeForward", 0f);
            if (transparent && !fixedGrinFace)
            {
                if (m.HasProperty("_SurfaceType")) m.SetFloat("_SurfaceType", 1f);
                if (m.HasProperty("_ZWrite")) m.SetFloat("_ZWrite", 0f);
                m.EnableKeyword("_SURFACE_TYPE_TRANSPARENT"); m.renderQueue = 3000;
            }
            return m;
        }
        /// <summary>
        /// Index in joints or -1; every procedural pass tests j &gt;= 0, so a rig without a named
        /// bone skips it.
        /// </summary>
        private int Joint(string name) { int i; return jointLookup.TryGetValue(name, out i) ? i : -1; }
        /// <summary>
        /// Called per frame by UpdateCrtCycle; unlike PlaceTexture it changes no keywords, only the
        /// texture slots the shader has.
        /// </summary>
        private static void ApplyTextureToMaterial(Material m, Texture2D t)
        {
            if (m == null || t == null) return;
            if (m.HasProperty("_UnlitColorMap")) { m.SetTexture("_UnlitColorMap", t); m.SetTextureScale("_UnlitColorMap", Vector2.one); m.SetTextureOffset("_UnlitColorMap", Vector2.zero); }
            if (m.HasProperty("_BaseColorMap")) m.SetTexture("_BaseColorMap", t);
            if (m.HasProperty("_MainTex")) m.SetTexture("_MainTex", t);
        }

        /// <summary>
        /// Runs inside Load after the material textures. Frames are sorted with ordinal comparison,
        /// so playback order follows the file names character by character.
        /// </summary>
        private void LoadCrtVideoFrames(string assetDir)
        {
            crtVideoFrames.Clear();
            try
            {
                string[] files = Directory.GetFiles(assetDir, "FLOWEY_CRT_*.png");
                Array.Sort(files, StringComparer.Ordinal);
                foreach (string f in files)
                {
                    byte[] b = File.ReadAllBytes(f);
                    // The 2x2 size is a placeholder; LoadImage replaces the size and pixels with
                    // the decoded image.
                    Texture2D t = new Texture2D(2, 2, TextureFormat.RGBA32, false);
                    // Files that fail to decode are skipped and their texture destroyed. An
                    // exception stops loading but keeps frames already added.
                    if (ImageConversion.LoadImage(t, b))
                    {
                        t.name = Path.GetFileName(f);
                        t.wrapMode = TextureWrapMode.Clamp;
                        // Clamp and point sampling, matching the CRT material textures Load
                        // creates.
                        t.filterMode = FilterMode.Point;
                        crtVideoFrames.Add(t);
                    }
                    else UnityEngine.Object.Destroy(t);
                }
                if (crtVideoFrames.Count > 0) FloweyPlugin.Log.LogInfo("FLOWEY Omega CRT video frames loaded: " + crtVideoFrames.Count);
            }
            catch (Exception e) { FloweyPlugin.Log.LogWarning("FLOWEY Omega CRT frame load failed: " + e.Message); }
        }

        /// <summary>
        /// Uses a 5 s loop: the fixed-grin texture is shown for the first 2 s, then the video
        /// frames share the last 3 s equally. Without video frames the fixed-grin texture is
        /// reapplied every frame.
        /// </summary>
        private void UpdateCrtCycle()
        {
            if (crtMaterials.Count == 0 || crtOriginalTexture == null) return;
            Texture2D active = crtOriginalTexture;
            if (crtVideoFrames.Count > 0)
            {
                const float fullCycle = 5f;
                float phase = Mathf.Repeat(Time.time, fullCycle);
                // Original CRT for two seconds, then the authored close-up
                // frames spread over the remaining three seconds.
                float faceStart = 2f;
                float faceDur = 3f;
                if (phase >= faceStart && phase < faceStart + faceDur)
                {
                    float local = phase - faceStart;
                    // Example: with 6 frames and Time.time 13.5, phase is 3.5, local is 1.5, and
                    // 1.5 / 3 * 6 = 3 picks index 3; the clamp covers rounding at the window
                    // edges.
                    int idx = Mathf.Clamp(Mathf.FloorToInt((local / faceDur) * crtVideoFrames.Count), 0, crtVideoFrames.Count - 1);
                    active = crtVideoFrames[idx];
                }
            }
            for (int i = 0; i < crtMaterials.Count; i++) ApplyTextureToMaterial(crtMaterials[i], active);
        }

        /// <summary>
        /// Adds rotations on top of the pose already sampled this frame, so it has to run after
        /// clip sampling. LateUpdate skips it during emergence and hit stun. The scale s is 1.4 in
        /// Attack, 1.0 in Walk and 0.2 otherwise, so Idle still twitches a little.
        /// </summary>
        private void ApplyCreepyWalkOverlay(float dt, bool moving, bool attacking)
        {
            // Small procedural overlay, deliberately amplified enough to read as
            // insectoid traversal instead of the generic stabilizer gait.
            float s = attacking ? 1.4f : (moving ? 1.0f : 0.2f);
            float t = Time.time;
            // Attack cycles faster than Walk.
            float cycle = t * (attacking ? 15.3f : 10.8f);
            // Per-part frequency jitter.
            float jit0 = Mathf.Sin(t * 11.7f), jit1 = Mathf.Sin(t * 18.5f + 0.4f), jit2 = Mathf.Sin(t * 25.7f + 1.8f);
            int j;
            foreach (string side in new string[] { "L", "R" })
            {
                float sign = side == "L" ? -1f : 1f;
                // The right side runs a fixed 2.70 rad offset from the left, so the arms do not
                // mirror each other exactly.
                float phase = side == "L" ? 0f : 2.7017698f;
                // slump runs at 0.9 of the leg cycle rate, while writhe follows wall time alone.
                float slump = Mathf.Sin(cycle * CorpseSlumpDuration + phase), writhe = Mathf.Sin(t * 13.2f + phase);
                j = Joint("Rig_" + side + "_Arm_Shoulder"); if (j >= 0) joints[j].localRotation *= Quaternion.Euler(s * (32f * slump + 14f * jit0), s * sign * (15f + 20f * writhe), s * sign * (18f + 25f * jit0));
                j = Joint("Rig_" + side + "_Arm_Elbow"); if (j >= 0) joints[j].localRotation *= Quaternion.Euler(s * (40f * writhe + 16f * jit2), s * sign * 21f * slump, s * sign * (30f * writhe));
                j = Joint("Rig_" + side + "_Arm_Wrist"); if (j >= 0) joints[j].localRotation *= Quaternion.Euler(s * (36f * jit1), s * sign * 28f * writhe, s * 42f * slump);
                j = Joint("Rig_" + side + "_Arm_Claw"); if (j >= 0) joints[j].localRotation *= Quaternion.Euler(s * 40f * jit2, s * 20f * writhe, s * sign * 42f * jit0);
                j = Joint("Rig_" + side + "_Arm_Branch"); if (j >= 0) joints[j].localRotation *= Quaternion.Euler(s * 42f * writhe, s * 28f * jit2, s * sign * 44f * jit1);
                j = Joint("Rig_" + side + "_Arm_BranchTip"); if (j >= 0) joints[j].localRotation *= Quaternion.Euler(s * 50f * jit0, s * 28f * slump, s * sign * 54f * writhe);
                // Diagonal leg pairs swing in phase; the other pair is half a cycle behind.
                foreach (string row in new string[] { "Front", "Rear" })
                {
                    // Left Front and Right Rear get phase 0; Left Rear and Right Front get π.
                    float rowPhase = (side == "L") == (row == "Front") ? 0f : Mathf.PI;
                    float swing = Mathf.Sin(cycle + rowPhase);
                    // Negative values are cut to zero, so knees only lift during half of each
                    // step.
                    float lift = Mathf.Max(0f, Mathf.Sin(cycle + rowPhase + 0.7f));
                    float plant = Mathf.Sin(cycle + rowPhase + 1.65f);
                    string leg = "Rig_" + side + "_" + row + "_Leg_";
                    j = Joint(leg + "Hip"); if (j >= 0) joints[j].localRotation *= Quaternion.Euler(s * (43f * swing), s * sign * (9f * jit1), s * (10f * plant));
                    j = Joint(leg + "Knee"); if (j >= 0) joints[j].localRotation *= Quaternion.Euler(s * (49f * lift - 11f * swing), 0f, s * sign * 8f * writhe);
                    j = Joint(leg + "Ankle"); if (j >= 0) joints[j].localRotation *= Quaternion.Euler(s * (-30f * swing - 12f * lift), s * 7f * plant, s * sign * 10f * jit2);
                    j = Joint(leg + "Foot"); if (j >= 0) joints[j].localRotation *= Quaternion.Euler(s * 16f * plant, s * 4f * jit2, 0f);
                }
            }
            // Tongue, chest and neck have no side. The tongue bones also get a constant forward
            // bias of 22° and 29° times s.
            j = Joint("Rig_Tongue_Base"); if (j >= 0) joints[j].localRotation *= Quaternion.Euler(s * (22f + 26f * jit1), s * 12f * jit2, s * 18f * jit0);
            j = Joint("Rig_Tongue_Tip"); if (j >= 0) joints[j].localRotation *= Quaternion.Euler(s * (29f + 41f * jit0), s * 28f * jit1, s * 33f * jit2);
            j = Joint("Rig_Chest"); if (j >= 0) joints[j].localRotation *= Quaternion.Euler(s * 9f * jit1, s * 13f * jit0, s * 12f * jit2);
            j = Joint("Rig_Neck"); if (j >= 0) joints[j].localRotation *= Quaternion.Euler(s * 10f * jit0, s * 12f * jit2, s * 10 * jit1);
        }

        /// <summary>
        /// Factory that attaches the component and stores the AI before Load, so LateUpdate has it
        /// from its first frame. If Load throws, the new GameObject is destroyed and the exception
        /// reaches the caller, so the caller gets either a loaded rig or an exception. The object
        /// is returned unparented.
        /// </summary>
        public static GameObject Create(string path, string assets, CadaverBloomAI ai)
        {
            GameObject go = new GameObject("FLOWEY_OmegaNightmare_Rigged");
            try { var rt = go.AddComponent<FloweyOmegaRigRuntime>(); rt.bloom = ai; rt.Load(path, assets); return go; }
            catch { UnityEngine.Object.Destroy(go); throw; }
        }

        /// <summary>
        /// Reads the file strictly in order: magic, bones, bind matrices, materials, meshes, clips.
        /// Each count is range-checked before arrays are sized. Any inconsistency throws
        /// InvalidDataException, and Create then destroys the partly built object.
        /// </summary>
        private void Load(string path, string assetDir)
        {
            using (BinaryReader r = new BinaryReader(File.OpenRead(path)))
            {
                if (Encoding.ASCII.GetString(r.ReadBytes(4)) != "FLW2") throw new InvalidDataException("FLOWEY Omega animated GLB bake is invalid");
                // The file must declare between 1 and 128 bones.
                int jointCount = r.ReadInt32(); if (jointCount < 1 || jointCount > 128) throw new InvalidDataException("FLOWEY Omega bone count invalid");
                joints = new Transform[jointCount]; restPos = new Vector3[jointCount]; restScale = new Vector3[jointCount]; restRot = new Quaternion[jointCount];
                int[] parents = new int[jointCount];
                for (int i = 0; i < jointCount; i++)
                {
                    // Each bone is first parented to this transform. The real hierarchy is set in
                    // a second pass because a bone's parent may come later in the file.
                    string name = ReadString(r); GameObject go = new GameObject(name); go.transform.SetParent(transform, false); joints[i] = go.transform; jointLookup[name] = i;
                    parents[i] = r.ReadInt32(); restPos[i] = ReadV3(r); restRot[i] = ReadQ(r); restScale[i] = ReadV3(r);
                }
                for (int i = 0; i < jointCount; i++)
                {
                    // A negative parent means the rig root; an index at or past the bone count, or
                    // one pointing at itself, aborts the load.
                    if (parents[i] >= jointCount || parents[i] == i) throw new InvalidDataException("FLOWEY Omega bad bone parent");
                    // worldPositionStays false keeps the stored rest values local to the new
                    // parent.
                    joints[i].SetParent(parents[i] < 0 ? transform : joints[parents[i]], false);
                    joints[i].localPosition = restPos[i]; joints[i].localRotation = restRot[i]; joints[i].localScale = restScale[i];
                }
                Matrix4x4[] binds = new Matrix4x4[jointCount];
                // Sixteen floats per bone, read row by row, in joint order, so they line up with
                // smr.bones = joints.
                for (int i = 0; i < jointCount; i++) { Matrix4x4 m = new Matrix4x4(); for (int row = 0; row < 4; row++) for (int col = 0; col < 4; col++) m[row, col] = r.ReadSingle(); binds[i] = m; }

                // 1 to 64 materials; each record holds a name, a colour, a texture file name
                // (empty for none) and a transparency flag stored as an Int32.
                int materialCount = r.ReadInt32(); if (materialCount < 1 || materialCount > 64) throw new InvalidDataException("FLOWEY Omega bad material count");
                string[] matNames = new string[materialCount]; Color[] matColors = new Color[materialCount]; Texture2D[] matTextures = new Texture2D[materialCount]; bool[] transparentMaterial = new bool[materialCount];
                Dictionary<string, Texture2D> textures = new Dictionary<string, Texture2D>(StringComparer.Ordinal);
                for (int i = 0; i < materialCount; i++)
                {
                    matNames[i] = ReadString(r); matColors[i] = ReadColor(r); string tex = ReadString(r); transparentMaterial[i] = r.ReadInt32() != 0;
                    if (!string.IsNullOrEmpty(tex))
                    {
                        Texture2D t;
                        // Textures are cached by file name, so materials naming the same file
                        // share one Texture2D.
                        if (!textures.TryGetValue(tex, out t))
                        {
                            string p = Path.Combine(assetDir, tex);
                            bool crt = matNames[i].StartsWith("CRT /", StringComparison.Ordinal);
                            // CRT textures are created without a mip chain (the fourth constructor
                            // argument); other textures get mipmaps.
                            t = new Texture2D(2, 2, TextureFormat.RGBA32, !crt); created.Add(t);
                            // Unlike the optional video frames, a material texture that fails to
                            // decode aborts the whole load.
                            if (!ImageConversion.LoadImage(t, File.ReadAllBytes(p))) throw new InvalidDataException("FLOWEY Omega texture corrupted: " + tex);
                            t.name = tex;
                            t.wrapMode = crt ? TextureWrapMode.Clamp : TextureWrapMode.Repeat;
                            t.filterMode = crt ? FilterMode.Point : FilterMode.Bilinear;
                            // Point-sampled CRT textures skip anisotropic filtering.
                            if (crt) t.anisoLevel = 1;
                            textures.Add(tex, t);
                        }
                        matTextures[i] = t;
                    }
                }
                // Frames load even without a fixed-grin texture, but UpdateCrtCycle uses them only
                // when crtOriginalTexture is set.
                LoadCrtVideoFrames(assetDir);

                // 1 to 1000 mesh records, each turned into its own child object with a
                // SkinnedMeshRenderer.
                int meshRecords = r.ReadInt32(); if (meshRecords < 1 || meshRecords > 1000) throw new InvalidDataException("FLOWEY Omega mesh count invalid");
                for (int mi = 0; mi < meshRecords; mi++)
                {
                    string meshName = ReadString(r); int mat = r.ReadInt32(); int vertexCount = r.ReadInt32(); int flags = r.ReadInt32();
                    // The material index must fall inside the material table, and the vertex count
                    // must be 3 to 100000.
                    if (mat < 0 || mat >= materialCount || vertexCount < 3 || vertexCount > 100000) throw new InvalidDataException("FLOWEY Omega mesh record invalid");

                    // Bit 0 adds the mouth blend shape and bit 1 marks a death-only part; other
                    // bits are ignored.
                    bool exportMouth = (flags & 1) != 0, deathOverlayPart = (flags & 2) != 0;
                    var pos = new Vector3[vertexCount]; var nor = new Vector3[vertexCount]; var uv = new Vector2[vertexCount]; var cols = new Color[vertexCount]; var weights = new BoneWeight[vertexCount];
                    Vector3[] mouthDelta = exportMouth ? new Vector3[vertexCount] : null;
                    // The average vertex colour tints the material.
                    Color colourSum = Color.black;
                    for (int vi = 0; vi < vertexCount; vi++)
                    {
                        // Per vertex: position, normal, UV, colour, four bone indices, four
                        // weights and a mouth delta, in that order.
                        pos[vi] = ReadV3(r); nor[vi] = ReadV3(r); uv[vi] = new Vector2(r.ReadSingle(), r.ReadSingle()); cols[vi] = ReadColor(r); colourSum += cols[vi];
                        BoneWeight bw = new BoneWeight();
                        // Indices are stored as floats and truncated by the cast, so 3.0 becomes
                        // bone 3.
                        bw.boneIndex0 = (int)r.ReadSingle(); bw.boneIndex1 = (int)r.ReadSingle(); bw.boneIndex2 = (int)r.ReadSingle(); bw.boneIndex3 = (int)r.ReadSingle();
                        bw.weight0 = r.ReadSingle(); bw.weight1 = r.ReadSingle(); bw.weight2 = r.ReadSingle(); bw.weight3 = r.ReadSingle();
                        // Any index at or above the bone count aborts the load.
                        if (bw.boneIndex0 >= jointCount || bw.boneIndex1 >= jointCount || bw.boneIndex2 >= jointCount || bw.boneIndex3 >= jointCount) throw new InvalidDataException("FLOWEY Omega invalid skin index");
                        weights[vi] = bw;
                        // The delta is read for every vertex even without the mouth flag, which
                        // keeps the reader aligned with the fixed per-vertex record size.
                        Vector3 delta = ReadV3(r);
                        if (exportMouth) mouthDelta[vi] = delta;
                    }

                    // triCount counts indices, not triangles, so it must be a positive multiple of
                    // three, at most 3,500,000.
                    int triCount = r.ReadInt32(); if (triCount <= 0 || triCount > 3500000 || triCount % 3 != 0) throw new InvalidDataException("FLOWEY Omega triangles invalid");
                    int[] tris = new int[triCount]; for (int i = 0; i < triCount; i++) tris[i] = r.ReadInt32();
                    Mesh mesh = new Mesh(); mesh.name = meshName; created.Add(mesh);
                    // 32-bit indices so large meshes are not truncated.
                    mesh.indexFormat = UnityEngine.Rendering.IndexFormat.UInt32;
                    mesh.vertices = pos; mesh.normals = nor; mesh.uv = uv; mesh.colors = cols; mesh.boneWeights = weights;
                    mesh.bindposes = binds; mesh.triangles = tris;
                    // One blend-shape frame at weight 100 holds the full open offset, with zero
                    // normal and tangent deltas, so shape weight 62 shows 62% of it.
                    if (exportMouth) { Vector3[] zero = new Vector3[vertexCount]; mesh.AddBlendShapeFrame("Mouth_Open", 100f, mouthDelta, zero, zero); }
                    mesh.RecalculateBounds();
                    GameObject child = new GameObject(meshName); child.transform.SetParent(transform, false);
                    // Every renderer shares the same joints array as bones and joint 0 as root, so
                    // the bone indices in the file refer to file joint order.
                    SkinnedMeshRenderer smr = child.AddComponent<SkinnedMeshRenderer>(); smr.sharedMesh = mesh; smr.bones = joints; smr.rootBone = joints[0];
                    // Local skinned bounds prevent Unity culling when the crumpled corpse
                    // extends outside the tiny cadaver-root bounds.
                    smr.updateWhenOffscreen = true;
                    // A 20x16x20 local box centred at torso height keeps the
                    // prone remains visible.
                    smr.localBounds = new Bounds(new Vector3(0f, 1.5f, 0f), new Vector3(20f, 16f, 20f));
                    // Example: vertices coloured (1,0,0,1) and (0,0,1,1) average to (0.5,0,0.5,1)
                    // before BrightenColor.
                    colourSum /= vertexCount;
                    smr.sharedMaterial = CreateMaterial(matNames[mat], matColors[mat], BrightenColor(colourSum), matTextures[mat], transparentMaterial[mat]); created.Add(smr.sharedMaterial);
                    bool crtMesh = matNames[mat].StartsWith("CRT /", StringComparison.Ordinal);
                    if (crtMesh) crtMaterials.Add(smr.sharedMaterial);
                    // Only the fixed-grin material provides the base texture of the CRT cycle;
                    // every mesh using it stores the same cached texture.
                    if (crtMesh && matNames[mat].Equals(
                        "CRT / Fixed grin", StringComparison.Ordinal) && matTextures[mat] != null)
                        crtOriginalTexture = matTextures[mat];
                    // CRT surfaces neither cast nor receive shadows.
                    smr.shadowCastingMode = crtMesh ? UnityEngine.Rendering.ShadowCastingMode.Off : UnityEngine.Rendering.ShadowCastingMode.On;
                    smr.receiveShadows = !crtMesh;
                    // 62 matches the 0.62 openness LateUpdate uses outside the Attack and Death
                    // mouth branches.
                    if (exportMouth) { mouthRenderers.Add(smr); smr.SetBlendShapeWeight(0, 62f); }
                    if (deathOverlayPart) { deathOverlay.Add(smr); smr.enabled = false; }
                    meshCount++;
                }

                int clipCount = r.ReadInt32();
                // Exactly seven clips; together with the name check after the loop, these are the
                // full set LateUpdate reads.
                if (clipCount != 7) throw new InvalidDataException("Expected seven supplied Omega GLB animations, got " + clipCount);
                for (int c = 0; c < clipCount; c++)
                {
                    // Clip header: name, frame count, frames per second and duration in seconds.
                    Clip clip = new Clip(); clip.name = ReadString(r); int frames = r.ReadInt32(); clip.fps = r.ReadSingle(); clip.duration = r.ReadSingle();
                    // Frames must be 1 to 12000 and fps must be positive, since GetSample
                    // multiplies time by fps to find a frame.
                    if (frames < 1 || frames > 12000 || clip.fps <= 0f) throw new InvalidDataException("Bad Omega animation frames");
                    clip.frames = new Pose[frames];
                    for (int f = 0; f < frames; f++)
                    {
                        // Each frame stores local position, rotation and scale for every joint,
                        // plus one mouth value.
                        Pose pose = new Pose(); pose.p = new Vector3[jointCount]; pose.q = new Quaternion[jointCount]; pose.s = new Vector3[jointCount];
                        for (int i = 0; i < jointCount; i++) { pose.p[i] = ReadV3(r); pose.q[i] = ReadQ(r); pose.s[i] = ReadV3(r); }
                        pose.mouth = r.ReadSingle(); clip.frames[f] = pose;
                    }
                    clips.Add(clip.name, clip);
                }
            }
            // The required names are checked after reading, so the file may list the clips in any
            // order.
            if (!clips.ContainsKey("Idle") || !clips.ContainsKey("Walk") || !clips.ContainsKey("Attack") || !clips.ContainsKey("Death") || !clips.ContainsKey("Mouth_Open_Close") || !clips.ContainsKey("Mouth_Open") || !clips.ContainsKey("Mouth_Close")) throw new InvalidDataException("FLOWEY Omega: expected animation clips absent");
            // Tendrils are built once the joint hierarchy and rest pose are final.
            organicTendrils = new FloweyOrganicTendrils(transform, joints);
            FloweyPlugin.Log.LogInfo("FLOWEY Omega LIVE 47-bone rig ready: " + meshCount + " skinned renderers, " + clips.Count + " playable animations, " + mouthRenderers.Count + " mouth morph mesh groups");
        }

        /// <summary>
        /// Turns a clock in seconds into a frame index plus the fraction toward the next frame; the
        /// caller interpolates. Example: duration 2, fps 30, looping clock 2.5 wraps to 0.5, so ft
        /// = 15, frame 15, next 16, fraction 0.
        /// </summary>
        private static Pose GetSample(Clip clip, float clock, bool loop, out float fraction, out int nextFrame)
        {
            float ft = (loop ? Mathf.Repeat(clock, clip.duration) : Mathf.Clamp(clock, 0f, clip.duration)) * clip.fps;
            // The clamp keeps ft at or past the end on the last frame, where nextFrame equals the
            // same frame.
            int a = Mathf.Clamp(Mathf.FloorToInt(ft), 0, clip.frames.Length - 1);
            nextFrame = Mathf.Min(a + 1, clip.frames.Length - 1);
            // Clamped so a frame index held by the clamp never extrapolates past its neighbour.
            fraction = Mathf.Clamp01(ft - a);
            return clip.frames[a];
        }

        /// <summary>
        /// An attack is reported when the AI is in a special animation, or when a clip on Animator
        /// layer 0 has attack, kill or bite in its name (case-insensitive). A missing or disabled
        /// Animator gives false, and any exception while reading clip info also counts as no
        /// attack.
        /// </summary>
        private bool HasAttackState()
        {
            if (bloom == null) return false;
            if (bloom.inSpecialAnimation) return true;
            Animator animator = bloom.creatureAnimator;
            if (animator == null || !animator.isActiveAndEnabled) return false;
            // Real Animator attack states are more reliable than a timer and
            // avoid missing a hit if Animation.Play preserves the Animator.
            try
            {
                AnimatorClipInfo[] infos = animator.GetCurrentAnimatorClipInfo(0);
                foreach (AnimatorClipInfo i in infos)
                {
                    if (i.clip == null) continue;
                    string n = i.clip.name;
                    if (n.IndexOf("attack", StringComparison.OrdinalIgnoreCase) >= 0 || n.IndexOf("kill", StringComparison.OrdinalIgnoreCase) >= 0 || n.IndexOf("bite", StringComparison.OrdinalIgnoreCase) >= 0) return true;
                }
            }
            catch (Exception) { }
            return false;
        }

        /// <summary>
        /// Ignored once death has begun. Restarts the 0.30 s stun, flips the mirror side, clears
        /// both latches by setting them to now, and forces Idle so the flinch layers over idle.
        /// </summary>
        public void TriggerHitStun()
        {
            if (deathPlaying || corpsePoseLocked) return;
            hitStunStartedAt = Time.time; hitStunUntil = Time.time + 0.30f; hitStunMirror = -hitStunMirror; lastAttackUntil = Time.time; movingLatchUntil = Time.time; SwitchTo("Idle");
        }
        /// <summary>
        /// Additive on the sampled pose. Weight s rises to 1 in about 0.032 s, holds until 0.129 s,
        /// then falls to 0 at 0.3 s. Example: at t = 0.2 the recovery input is about 0.42,
        /// smoothstep gives about 0.38, so s is about 0.62.
        /// </summary>
        private void ApplyHitStunPose()
        {
            if (deathPlaying || joints == null || Time.time >= hitStunUntil) return;
            // Fast impact reaches full weight in about 32 ms, holds briefly,
            // then relaxes to this object's own idle.
            float t = Mathf.Max(0f, Time.time - hitStunStartedAt), impact = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(t / 0.03214286f));
            float recover = 1f - Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((t - 0.12857144f) / 0.17142858f)), s = impact * recover;
            // local is a shake at 45 rad/s that decays by e^(-7t), adding jitter to chest, neck,
            // head and shoulders.
            float local = Mathf.Sin(t * 45f) * Mathf.Exp(-t * 7f), m = hitStunMirror;
            // The pelvis is the only bone also moved: sideways by the mirror sign, 0.20 down and
            // 0.12 back at full weight.
            int j = Joint("Rig_Pelvis"); if (j >= 0) { joints[j].localPosition += new Vector3(m * 0.08f * s, -0.20f * s, -0.12f * s); joints[j].localRotation *= Quaternion.Euler(-15 * s, 0f, m * 17f * s); }
            j = Joint("Rig_Chest"); if (j >= 0) joints[j].localRotation *= Quaternion.Euler(-27 * s, m * 13 * s, m * (26 * s + 8 * local));
            j = Joint("Rig_Neck"); if (j >= 0) joints[j].localRotation *= Quaternion.Euler(25 * s, -m * 19 * s, -m * (28 * s + 10 * local));
            j = Joint("Rig_CRT_Head"); if (j >= 0) joints[j].localRotation *= Quaternion.Euler(18 * s + 6 * local, m * 9 * s, -m * 22 * s);
            foreach (string side in new string[] { "L", "R" })
            {
                float sign = side == "L" ? -1f : 1f;
                j = Joint("Rig_" + side + "_Arm_Shoulder"); if (j >= 0) joints[j].localRotation *= Quaternion.Euler(-48 * s, 0f, sign * (40 * s + 5 * local));
                j = Joint("Rig_" + side + "_Arm_Elbow"); if (j >= 0) joints[j].localRotation *= Quaternion.Euler(36 * s, 0f, -sign * 28 * s);
                j = Joint("Rig_" + side + "_Arm_Wrist"); if (j >= 0) joints[j].localRotation *= Quaternion.Euler(24 * s, sign * 10 * s, 0f);
                // Both leg rows flinch inward.
                foreach (string row in new string[] { "Front", "Rear" })
                {
                    j = Joint("Rig_" + side + "_" + row + "_Leg_Hip"); if (j >= 0) joints[j].localRotation *= Quaternion.Euler(32 * s, 0f, sign * 17 * s);
                    j = Joint("Rig_" + side + "_" + row + "_Leg_Knee"); if (j >= 0) joints[j].localRotation *= Quaternion.Euler(44 * s, 0f, 0f);
                }
            }
        }
        /// <summary>
        /// Runs once; later calls return at once. The death-only renderers are enabled after the
        /// switch to the Death clip.
        /// </summary>
        public void TriggerDeath()
        {
            if (deathPlaying) return;
            // Remove the short combat hit pose first, then start authored death.
            // Otherwise the impact recovery body expands/contracts after the corpse.
            hitStunUntil = 0f; hitStunStartedAt = -1f;
            deathPlaying = true; deathStartedAt = Time.time; corpsePoseLocked = false; SwitchTo("Death");
            foreach (Renderer r in deathOverlay) if (r != null) r.enabled = true;
        }

        /// <summary>
        /// Smoothstep: 0.25 maps to about 0.156, 0.5 to 0.5, and values past 1 are treated as 1.
        /// </summary>
        private static float SlumpEase(float progress) { float p = Mathf.Clamp01(progress); return p * p * (3f - 2f * p); }

        /// <summary>
        /// Additive on the sampled death pose. Zero or negative progress does nothing. LateUpdate
        /// calls it each frame from 4.1 s after death, and LockCorpseImmediately calls it once at
        /// full weight.
        /// </summary>
        private void ApplyCorpseSlump(float fraction)
        {
            // Collapses the whole carcass into a prone body.
            float e = SlumpEase(fraction); if (e <= 0f || joints == null) return;
            foreach (string n in new string[] { "Rig_Pelvis", "Rig_Chest", "Rig_Neck", "Rig_CRT_Head", "Rig_Tongue_Base", "Rig_Tongue_Tip" })
            {
                int i = Joint(n); if (i < 0) continue; Vector3 rot = Vector3.zero;
                switch (n) { case "Rig_Pelvis": joints[i].localPosition += new Vector3(0f, -0.34f * e, 0f); rot = new Vector3(12, 0, -12); break; case "Rig_Chest": rot = new Vector3(29, 0, -41); break; case "Rig_Neck": rot = new Vector3(23, -6, -19); break; case "Rig_CRT_Head": rot = new Vector3(18, 0, -13); break; case "Rig_Tongue_Base": rot = new Vector3(40, 0, 12); break; case "Rig_Tongue_Tip": rot = new Vector3(32, 0, -12); break; }
                joints[i].localRotation *= Quaternion.Euler(rot * e);
            }
            foreach (string side in new string[] { "L", "R" })
            {
                float sign = side == "L" ? -1f : 1f;
                // Shoulders bend 38°, elbows 31° and the other arm bones 24° at full slump, each
                // rolled 18° by side.
                foreach (string bone in new string[] { "Arm_Shoulder", "Arm_Elbow", "Arm_Wrist", "Arm_Claw", "Arm_Branch", "Arm_BranchTip" }) { int k = Joint("Rig_" + side + "_" + bone); if (k >= 0) { float extra = bone == "Arm_Shoulder" ? 38f : (bone == "Arm_Elbow" ? 31f : 24f); joints[k].localRotation *= Quaternion.Euler(extra * e, 0f, sign * -18f * e); } }
                foreach (string row in new string[] { "Front", "Rear" }) { int h = Joint("Rig_" + side + "_" + row + "_Leg_Hip"), knee = Joint("Rig_" + side + "_" + row + "_Leg_Knee"), ankle = Joint("Rig_" + side + "_" + row + "_Leg_Ankle"); if (h >= 0) joints[h].localRotation *= Quaternion.Euler(18f * e, 0f, sign * 17f * e); if (knee >= 0) joints[knee].localRotation *= Quaternion.Euler(34f * e, 0f, 0f); if (ankle >= 0) joints[ankle].localRotation *= Quaternion.Euler(-26f * e, 0f, 0f); }
            }
        }

        // Jumps straight to the final slumped death pose, freezes every
        // tendril and stops clip sampling.
        public void LockCorpseImmediately()
        {
            // Starts death first if needed, which enables the overlays and selects the Death clip.
            if (!deathPlaying) TriggerDeath();
            if (corpsePoseLocked || joints == null) return;
            // Moves the death start 5 s back, so any elapsed-time check treats the death as
            // finished.
            deathStartedAt = Time.time - CorpseSilentAfterSeconds;
            // Samples the Death clip at its duration without looping, giving its final frame.
            Clip clip = clips["Death"]; float f; int next; Pose p = GetSample(clip, clip.duration, false, out f, out next);
            // The final pose is written directly, so the crossfade source that TriggerDeath
            // captured is never used.
            for (int i = 0; i < joints.Length; i++) { joints[i].localPosition = p.p[i]; joints[i].localRotation = p.q[i]; joints[i].localScale = p.s[i]; }
            ApplyCorpseSlump(1f);
            for (int i = 0; i < mouthRenderers.Count; i++) if (mouthRenderers[i] != null) mouthRenderers[i].SetBlendShapeWeight(0, Mathf.Clamp01(p.mouth) * 100f);
            // Tendrils are ticked once with Death so they take their death state before everything
            // is frozen.
            if (organicTendrils != null) organicTendrils.Tick(Time.time, "Death");
            corpsePoseLocked = true;
            FloweyPlugin.Log.LogInfo("FLOWEY Omega corpse: bone animation and tendrils permanently frozen");
        }

        /// <summary>
        /// A no-op for the current clip, so LateUpdate can call it every frame without resetting
        /// clocks. Otherwise it captures the current local transforms, and LateUpdate fades from
        /// them over 0.18 s instead of jumping to the new clip's first frame.
        /// </summary>
        private void SwitchTo(string name)
        {
            if (currentClip == name) return;
            if (joints != null)
            {
                // Fresh arrays on each switch; LateUpdate nulls them when the fade completes.
                int n = joints.Length; blendFromPos = new Vector3[n]; blendFromRot = new Quaternion[n]; blendFromScale = new Vector3[n];
                for (int i = 0; i < n; i++) { blendFromPos[i] = joints[i].localPosition; blendFromRot[i] = joints[i].localRotation; blendFromScale[i] = joints[i].localScale; }
            }
            currentClip = name; animationClock = 0f; transitionClock = 0f; if (name == "Attack") mouthClock = 0f;
            FloweyPlugin.Log.LogInfo("FLOWEY Omega animated state: " + name);
        }

        private static float Ease01(float x)
        {
            x = Mathf.Clamp01(x);
            return x * x * (3f - 2f * x);
        }

        /// <summary>
        /// Additive over the sampled Idle pose, driven by a progress value in 0..1. burrowed covers
        /// almost the whole span and fades out after 0.68. breath peaks between about 0.52 and
        /// 0.74. Example at g = 0.5: burrowed is 1 and breath is about 0.985.
        /// </summary>
        private void ApplyForestKeeperEmergencePose(float progress)
        {
            // Hand-authored emergence pose layered over the idle clip.
            // Hips sink first, then the chest follows, the head hangs forward,
            // and both arms reach low.
            if (joints == null) return;
            float g = Mathf.Clamp01(progress);
            float hideIn = Ease01((g - 0.005f) / 0.16f);
            float hideOut = 1f - Ease01((g - 0.68f) / 0.32f);
            float burrowed = hideIn * hideOut;
            float breath = Ease01((g - 0.24f) / 0.28f) * (1f - Ease01((g - 0.74f) / 0.26f));
            float tremor = Mathf.Sin(Time.time * 10.5f) * 0.055f * breath;
            float keeperEase = Ease01((g - 0.12f) / 0.88f);
            // sinkY only feeds reachExcess. For g up to 0.12 it is -4.2, giving a wrist lift of
            // 3.84 times burrowed. At g = 0.5 it is about -2.53, giving about 2.17. The lift
            // reaches zero once sinkY rises above -0.36.
            float sinkY = Mathf.Lerp(-4.2f, -0.015f, keeperEase);
            float reachExcess = Mathf.Max(0f, -sinkY - 0.36f);

            int j = Joint("Rig_Pelvis");
            if (j >= 0)
            {
                joints[j].localPosition += new Vector3(0f, -0.15f * breath, 0.23f * breath);
                joints[j].localRotation *= Quaternion.Euler(13f * breath, 0f, 0f);
            }
            j = Joint("Rig_Chest");
            if (j >= 0) joints[j].localRotation *= Quaternion.Euler(25f * breath, tremor * 16f, tremor * 10f);
            j = Joint("Rig_Neck");
            if (j >= 0) joints[j].localRotation *= Quaternion.Euler(-19f * breath, 0f, 0f);
            j = Joint("Rig_CRT_Head");
            if (j >= 0) joints[j].localRotation *= Quaternion.Euler(-13f * breath, tremor * 9f, 0f);

            foreach (string side in new string[] { "L", "R" })
            {
                float sign = side == "L" ? -1f : 1f;
                j = Joint("Rig_" + side + "_Arm_Shoulder");
                if (j >= 0) joints[j].localRotation *= Quaternion.Euler(10f * burrowed, 0f, sign * 9f * breath);
                j = Joint("Rig_" + side + "_Arm_Elbow");
                if (j >= 0) joints[j].localRotation *= Quaternion.Euler(-17f * breath, sign * 6f * breath, 0f);
                j = Joint("Rig_" + side + "_Arm_Wrist");
                if (j >= 0)
                {
                    joints[j].localPosition += new Vector3(sign * 0.11f * burrowed, reachExcess * burrowed, 0.14f * burrowed);
                    joints[j].localRotation *= Quaternion.Euler(-8f * breath, 0f, sign * 7f * burrowed);
                }
                j = Joint("Rig_" + side + "_Arm_Claw");
                if (j >= 0) joints[j].localRotation *= Quaternion.Euler(24f * burrowed + 8f * breath, 0f, sign * 11f * burrowed);
                j = Joint("Rig_" + side + "_Arm_Branch");
                if (j >= 0) joints[j].localRotation *= Quaternion.Euler(19f * burrowed + tremor * 65f, sign * 16f * burrowed, 0f);
                j = Joint("Rig_" + side + "_Arm_BranchTip");
                if (j >= 0) joints[j].localRotation *= Quaternion.Euler(-21f * breath, 14f * burrowed, sign * 13f * burrowed);

                foreach (string row in new string[] { "Front", "Rear" })
                {
                    // Rear legs take 65% of the front legs' pitch.
                    float rowWeight = row == "Front" ? 1f : 0.65f;
                    j = Joint("Rig_" + side + "_" + row + "_Leg_Hip");
                    if (j >= 0) joints[j].localRotation *= Quaternion.Euler(-29f * breath * rowWeight, 0f, sign * 11f * breath);
                    j = Joint("Rig_" + side + "_" + row + "_Leg_Knee");
                    if (j >= 0) joints[j].localRotation *= Quaternion.Euler(35f * breath * rowWeight, 0f, 0f);
                }
            }
        }

        /// <summary>
        /// Per-frame order: choose a clip, sample and crossfade it, run the death timers, set the
        /// mouth, apply the additive overlays, tick the tendrils, then update the CRT texture. The
        /// overlays must follow sampling because they multiply onto the freshly written rotations.
        /// </summary>
        private void LateUpdate()
        {
            if (joints == null || bloom == null || corpsePoseLocked) return;
            // A long frame stall advances the clips by at most 80 ms.
            float dt = Mathf.Min(Time.deltaTime, 0.08f);
            // Polls the AI's death flag; a second TriggerDeath call would return at once anyway.
            if (bloom.isEnemyDead && !deathPlaying) TriggerDeath();

            // Emergence intro reported by the cadaver variant.
            float keeperEmergenceProgress = 0f;
            // Looked up every frame, so a variant component added after creation is still found.
            FloweyOmegaCadaverVariant variant = bloom.GetComponent<FloweyOmegaCadaverVariant>();
            bool keeperEmergence = !deathPlaying && variant != null && variant.TryGetForestKeeperEmergence(
                out keeperEmergenceProgress);
            if (deathPlaying)
            {
                // TriggerDeath owns the clip from this frame; ordinary locomotion/attack
                // latches below must never replace Death with Walk or Attack.
            }
            else if (keeperEmergence) SwitchTo("Idle");
            else if (Time.time < hitStunUntil) SwitchTo("Idle");
            else
            {
                // Each frame with an attack state keeps Attack selected for 0.4 s more, so a
                // single missed detection does not drop the clip.
                if (HasAttackState()) lastAttackUntil = Time.time + 0.4f;
                if (Time.time < lastAttackUntil) SwitchTo("Attack");
                else
                {
                    bool rootMoving = false;
                    if (bloom.agent != null && bloom.agent.isActiveAndEnabled)
                    {
                        // Thresholds are squared speeds: 0.0016 is 0.04 and 0.0025 is 0.05 units
                        // per second.
                        rootMoving = bloom.agent.velocity.sqrMagnitude > 0.0016f || bloom.agent.desiredVelocity.sqrMagnitude > 0.0025f;
                        // Behaviour state 1 with a path counts as moving even when the agent's
                        // velocity is near zero.
                        if (bloom.currentBehaviourStateIndex == 1 && bloom.agent.hasPath) rootMoving = true;
                    }
                    Vector3 rootNow = transform.position;
                    if (hasLastRootWorldPos)
                    {
                        // Require enough displacement that idle jitter is not promoted to Walk.
                        if ((rootNow - lastRootWorldPos).sqrMagnitude > 0.000006f) rootMoving = true;
                    }
                    lastRootWorldPos = rootNow; hasLastRootWorldPos = true;
                    // Walk stays selected for 0.44 s after the last movement seen.
                    if (rootMoving) movingLatchUntil = Time.time + 0.44f;
                    SwitchTo(Time.time < movingLatchUntil ? "Walk" : "Idle");
                }
            }

            animationClock += dt; mouthClock += dt; transitionClock += dt;
            // Death plays without looping, so it holds its last frame; every other clip wraps.
            Clip clip = clips[currentClip]; float f; int next; Pose a = GetSample(clip, animationClock, !deathPlaying, out f, out next), b = clip.frames[next];
            // Example: 0.09 s after a switch the weight is 0.5, halfway between the captured pose
            // and the clip sample; from 0.18 s on the clip is used alone.
            float blend = blendFromPos == null ? 1f : Mathf.Clamp01(transitionClock / 0.18f);
            for (int i = 0; i < joints.Length; i++)
            {
                // Interpolates between the sampled frame and the next; the fraction is already
                // clamped to 0..1.
                Vector3 p = Vector3.LerpUnclamped(a.p[i], b.p[i], f); Quaternion q = Quaternion.SlerpUnclamped(a.q[i], b.q[i], f); Vector3 s = Vector3.LerpUnclamped(a.s[i], b.s[i], f);
                if (blend < 1f) { p = Vector3.Lerp(blendFromPos[i], p, blend); q = Quaternion.Slerp(blendFromRot[i], q, blend); s = Vector3.Lerp(blendFromScale[i], s, blend); }
                joints[i].localPosition = p; joints[i].localRotation = q; joints[i].localScale = s;
            }
            // Clearing the source arrays means later frames skip blending until the next SwitchTo.
            if (blend >= 1f) { blendFromPos = null; blendFromRot = null; blendFromScale = null; }

            if (deathPlaying && deathStartedAt >= 0f)
            {
                // The slump runs from 4.1 s to 5.0 s after death, then the pose locks.
                float elapsed = Time.time - deathStartedAt, slumpStart = 4.1f;
                if (elapsed >= slumpStart) ApplyCorpseSlump((elapsed - slumpStart) / CorpseSlumpDuration);
                if (elapsed >= CorpseSilentAfterSeconds)
                {
                    // The final mouth value and tendril tick are applied, then the return skips
                    // the overlays and CRT update, and the lock stops all later frames.
                    for (int k = 0; k < mouthRenderers.Count; k++) if (mouthRenderers[k] != null) mouthRenderers[k].SetBlendShapeWeight(0, Mathf.Clamp01(a.mouth) * 100f);
                    if (organicTendrils != null) organicTendrils.Tick(Time.time, "Death");
                    corpsePoseLocked = true;
                    FloweyPlugin.Log.LogInfo("FLOWEY Omega: corpse went limp and all visual animation stopped at 5 seconds");
                    return;
                }
            }

            float mouth = 0.62f;
            if (currentClip == "Attack")
            {
                // In Attack the mouth follows Mouth_Open for the first 0.92 s of mouthClock, then
                // Mouth_Close with its own clock starting at 0.92. Example: mouthClock 1.0 samples
                // Mouth_Close at 0.08 s.
                float end = 0.92f; string sub = mouthClock < end ? "Mouth_Open" : "Mouth_Close"; Clip mc = clips[sub]; float mf; int mn;
                mouth = Mathf.Lerp(GetSample(mc, sub == "Mouth_Open" ? mouthClock : mouthClock - end, false, out mf, out mn).mouth, mc.frames[mn].mouth, mf);
            }
            else if (currentClip == "Death")
            {
                // The supplied death clip keys the facial mesh groups; advance that
                // baked sequence with the corpse instead of a generic open/close pulse.
                mouth = a.mouth;
            }
            else
            {
                // Idle and Walk loop Mouth_Open_Close on mouthClock, so the mouth keeps moving
                // across switches between them.
                Clip mc = clips["Mouth_Open_Close"]; float mf; int mn; mouth = Mathf.Lerp(GetSample(mc, mouthClock, true, out mf, out mn).mouth, mc.frames[mn].mouth, mf);
            }
            // Openness 0..1 maps to blend-shape weight 0..100 on every mouth renderer.
            for (int k = 0; k < mouthRenderers.Count; k++) if (mouthRenderers[k] != null) mouthRenderers[k].SetBlendShapeWeight(0, Mathf.Clamp01(mouth) * 100f);
            bool moving = currentClip == "Walk", attacking = currentClip == "Attack";
            // Emergence replaces the walk overlay, and the walk overlay is also left out while the
            // stun lasts.
            if (keeperEmergence) ApplyForestKeeperEmergencePose(keeperEmergenceProgress);
            else if (Time.time >= hitStunUntil) ApplyCreepyWalkOverlay(dt, moving, attacking);
            // Called every frame outside emergence; ApplyHitStunPose returns on its own once the
            // stun window has passed.
            if (!keeperEmergence) ApplyHitStunPose();
            // Tendrils get Attack during emergence, HitStun while the stun lasts, and otherwise
            // the current clip name.
            if (organicTendrils != null) organicTendrils.Tick(Time.time, keeperEmergence ? "Attack" : (Time.time < hitStunUntil && !deathPlaying ? "HitStun" : currentClip));
            UpdateCrtCycle();
        }
        /// <summary>
        /// Releases the tendril object, and the meshes, materials and textures Load made, when this
        /// component is destroyed.
        /// </summary>
        private void OnDestroy() { if (organicTendrils != null) { organicTendrils.Dispose(); organicTendrils = null; } foreach (UnityEngine.Object o in created) if (o != null) Destroy(o); foreach (Texture2D t in crtVideoFrames) if (t != null) Destroy(t); }

        /// <summary>
        /// One baked frame: p, q and s are indexed by joint, and mouth is clamped to 0..1 when
        /// applied.
        /// </summary>
        private sealed class Pose { internal Vector3[] p, s; internal Quaternion[] q; internal float mouth; }
        /// <summary>
        /// fps converts seconds to a frame index, and duration is the length used for wrapping or
        /// clamping.
        /// </summary>
        private sealed class Clip { internal string name; internal float fps, duration; internal Pose[] frames; }
    }
}
