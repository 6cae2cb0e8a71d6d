// Stand-in for the Unity engine's rendering types: meshes, textures (real pixels, PNG/JPEG decoded by
// StbImageSharp), shaders, materials, renderers and cameras. Nothing is drawn.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public partial struct Bounds
    {
        public Vector3 center, extents;
        public Bounds(Vector3 center, Vector3 size) { this.center = center; extents = size * 0.5f; }
        public Vector3 size => extents * 2f;
        public Vector3 min => center - extents;
        public Vector3 max => center + extents;
        public void Encapsulate(Vector3 point)
        {
            Vector3 lo = Vector3.Min(min, point), hi = Vector3.Max(max, point);
            center = (lo + hi) * 0.5f; extents = (hi - lo) * 0.5f;
        }
        public void Encapsulate(Bounds b) { Encapsulate(b.min); Encapsulate(b.max); }
    }

    public partial class Mesh : Object
    {
        public Vector3[] vertices = new Vector3[0];
        public Vector3[] normals = new Vector3[0];
        public Vector2[] uv = new Vector2[0];
        List<int[]> submeshes = new List<int[]> { new int[0] };
        public BoneWeight[] boneWeights = new BoneWeight[0];
        public Matrix4x4[] bindposes = new Matrix4x4[0];
        public Bounds bounds;
        public Rendering.IndexFormat indexFormat;
        public int vertexCount => vertices.Length;
        /// <summary>
        /// Always true here, so no mesh is ever treated as non-readable.
        /// </summary>
        public bool isReadable => true;

        public int[] triangles
        {
            get => submeshes.SelectMany(t => t).ToArray();
            set => submeshes = new List<int[]> { value ?? new int[0] };
        }

        public int subMeshCount
        {
            get => submeshes.Count;
            set { while (submeshes.Count < value) submeshes.Add(new int[0]); if (submeshes.Count > value) submeshes.RemoveRange(value, submeshes.Count - value); }
        }

        public void SetTriangles(int[] tris, int submesh) { if (submesh >= subMeshCount) subMeshCount = submesh + 1; submeshes[submesh] = (int[])tris.Clone(); }
        public void SetTriangles(List<int> tris, int submesh) => SetTriangles(tris.ToArray(), submesh);
        public int[] GetTriangles(int submesh) => (int[])submeshes[submesh].Clone();
        public uint GetIndexCount(int submesh) => (uint)submeshes[submesh].Length;
        public Rendering.SubMeshDescriptor GetSubMesh(int index)
        {
            int[] t = submeshes[index];
            if (t.Length == 0) return new Rendering.SubMeshDescriptor { indexCount = 0 };
            Vector3 lo = vertices[t[0]], hi = lo;
            foreach (int i in t) { lo = Vector3.Min(lo, vertices[i]); hi = Vector3.Max(hi, vertices[i]); }
            return new Rendering.SubMeshDescriptor { indexCount = t.Length, bounds = new Bounds((lo + hi) * 0.5f, hi - lo) };
        }

        public void RecalculateBounds()
        {
            if (vertices.Length == 0) { bounds = default; return; }
            Vector3 lo = vertices[0], hi = vertices[0];
            foreach (var v in vertices)
            {
                lo = new Vector3(Math.Min(lo.x, v.x), Math.Min(lo.y, v.y), Math.Min(lo.z, v.z));
                hi = new Vector3(Math.Max(hi.x, v.x), Math.Max(hi.y, v.y), Math.Max(hi.z, v.z));
            }
            bounds = new Bounds((lo + hi) * 0.5f, hi - lo);
        }

        public void RecalculateNormals()
        {
            var n = new Vector3[vertices.Length];
            int[] t = triangles;
            for (int i = 0; i + 2 < t.Length; i += 3)
            {
                Vector3 a = vertices[t[i]], b = vertices[t[i + 1]], c = vertices[t[i + 2]];
                Vector3 face = Vector3.Cross(b - a, c - a);
                for (int k = 0; k < 3; k++) n[t[i + k]] += face;
            }
            normals = n.Select(v => v.normalized).ToArray();
        }
    }

    public enum TextureFormat { RGBA32 = 4, ARGB32 = 5, RGB24 = 3 }
    public enum FilterMode { Point, Bilinear, Trilinear }
    public enum TextureWrapMode { Repeat, Clamp }

    public partial class Texture : Object
    {
        public virtual int width { get; protected set; }
        public virtual int height { get; protected set; }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public TextureWrapMode wrapMode { get; set; }
    }

    public partial class Texture2D : Texture
    {
        internal Color[] pixels;

        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true) { }
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            Resize(width, height);
            format = textureFormat;
        }

        public TextureFormat format { get; private set; }

        internal void Resize(int w, int h)
        {
            width = w; height = h;
            pixels = new Color[w * h];
        }

        /// <summary>
        /// Each read builds a new 4x4 texture, so two reads give different objects, and writing to
        /// one leaves the other unchanged. Unity returns one shared built-in texture.
        /// </summary>
        public static Texture2D whiteTexture => Filled(Color.white);
        public static Texture2D blackTexture => Filled(Color.black);
        static Texture2D Filled(Color c)
        {
            var t = new Texture2D(4, 4);
            for (int i = 0; i < t.pixels.Length; i++) t.pixels[i] = c;
            return t;
        }

        public void SetPixel(int x, int y, Color c)
        {
            if (x >= 0 && y >= 0 && x < width && y < height) pixels[y * width + x] = c;
        }
        /// <summary>
        /// Out-of-range coordinates are clamped whatever wrapMode is, unlike Unity, which repeats
        /// them when the wrap mode is Repeat.
        /// </summary>
        public Color GetPixel(int x, int y) =>
            pixels[Mathf.Clamp(y, 0, height - 1) * width + Mathf.Clamp(x, 0, width - 1)];
        public void Apply() { }
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable = false) { }
    }

    public static partial class ImageConversion
    {
        public static bool LoadImage(this Texture2D tex, byte[] data) => LoadImage(tex, data, false);

        // Decodes PNG or JPEG bytes; rows are stored bottom-up as in the engine.
        public static bool LoadImage(this Texture2D tex, byte[] data, bool markNonReadable)
        {
            StbImageSharp.ImageResult img;
            try { img = StbImageSharp.ImageResult.FromMemory(data, StbImageSharp.ColorComponents.RedGreenBlueAlpha); }
            catch (Exception) { return false; }
            // markNonReadable is ignored, so the pixels stay readable. Unity frees the CPU copy
            // when it is true.
            tex.Resize(img.Width, img.Height);
            for (int y = 0; y < img.Height; y++)
                for (int x = 0; x < img.Width; x++)
                {
                    int i = ((img.Height - 1 - y) * img.Width + x) * 4;
                    tex.pixels[y * img.Width + x] = new Color(img.Data[i] / 255f, img.Data[i + 1] / 255f, img.Data[i + 2] / 255f, img.Data[i + 3] / 255f);
                }
            return true;
        }
    }

    public enum RenderTextureFormat { ARGB32 = 0, Depth = 1 }

    public partial class RenderTexture : Texture
    {
        public RenderTexture(int width, int height, int depth, RenderTextureFormat format) { this.width = width; this.height = height; }
        public int antiAliasing { get; set; } = 1;
        /// <summary>
        /// Nothing is allocated; Create reports success for any size or format.
        /// </summary>
        public bool Create() => true;
        public void Release() { }
    }

    public partial class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        /// <summary>
        /// The pivot is dropped, unlike Unity, which keeps it on the sprite.
        /// </summary>
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot) => new Sprite { texture = texture, rect = rect };
    }

    public partial class Shader : Object
    {
        // The host game renders with HDRP: only its shaders are found, each with the properties it declares.
        static readonly Dictionary<string, string[]> known = new Dictionary<string, string[]>
        {
            ["HDRP/Lit"] = new[] { "_BaseColor", "_BaseColorMap", "_EmissiveColor", "_EmissiveColorMap", "_CullMode", "_DoubleSidedEnable", "_Smoothness", "_Metallic", "_SurfaceType", "_AlphaCutoffEnable" },
            ["HDRP/Unlit"] = new[] { "_UnlitColor", "_UnlitColorMap", "_EmissiveColor", "_CullMode", "_DoubleSidedEnable", "_SurfaceType" },
        };
        internal string[] properties;

        static readonly List<string> ids = new List<string>();
        public static int PropertyToID(string name)
        {
            int i = ids.IndexOf(name);
            if (i < 0) { ids.Add(name); i = ids.Count - 1; }
            return i + 1;
        }
        /// <summary>
        /// Gives "Forward" for LightMode for every pass index, whatever the shader declares, where
        /// Unity reads the tag from the shader's pass.
        /// </summary>
        public Rendering.ShaderTagId FindPassTagValue(int passIndex, Rendering.ShaderTagId tagName) =>
            new Rendering.ShaderTagId(tagName.name == "LightMode" ? "Forward" : "");
        internal static string IDToName(int id) => id >= 1 && id <= ids.Count ? ids[id - 1] : "";

        /// <summary>
        /// Each call builds a new Shader, so two finds of the same name are not ==, unlike Unity,
        /// which returns the same shader object.
        /// </summary>
        public static Shader Find(string name) =>
            known.TryGetValue(name, out var props) ? new Shader { name = name, properties = props } : null;
    }

    public partial class Material : Object
    {
        readonly Dictionary<string, object> values = new Dictionary<string, object>();
        readonly HashSet<string> keywords = new HashSet<string>();

        public Material(Shader shader) { this.shader = shader; }
        public Material(Material source) { shader = source.shader; renderQueue = source.renderQueue; name = source.name; values = new Dictionary<string, object>(source.values); keywords = new HashSet<string>(source.keywords); }
        public Shader shader { get; set; }
        public int renderQueue { get; set; } = 2000;

        public bool HasProperty(string name) => shader.properties.Contains(name) || values.ContainsKey(name);
        public bool HasProperty(int id) => HasProperty(Shader.IDToName(id));
        public Color GetColor(int id) => GetColor(Shader.IDToName(id));
        public void SetTexture(string name, Texture value) => values[name] = value;
        public Texture GetTexture(string name) => values.TryGetValue(name, out var v) ? v as Texture : null;
        public void SetColor(string name, Color value) => values[name] = value;
        /// <summary>
        /// An unset color reads as white for every property, where Unity gives the shader's
        /// declared default.
        /// </summary>
        public Color GetColor(string name) => values.TryGetValue(name, out var v) && v is Color c ? c : Color.white;
        public void SetFloat(string name, float value) => values[name] = value;
        public float GetFloat(string name) => values.TryGetValue(name, out var v) && v is float f ? f : 0f;
        public void EnableKeyword(string keyword) => keywords.Add(keyword);
        public void DisableKeyword(string keyword) => keywords.Remove(keyword);
        public bool IsKeywordEnabled(string keyword) => keywords.Contains(keyword);

        public int passCount => 1;
        /// <summary>
        /// Only RenderType is answered, from renderQueue alone: 3000 or more reads as Transparent.
        /// Any other tag gives defaultValue, whatever the shader declares.
        /// </summary>
        public string GetTag(string tag, bool searchFallbacks, string defaultValue = "") => tag == "RenderType" && renderQueue >= 3000 ? "Transparent" : defaultValue;
        readonly HashSet<string> disabledPasses = new HashSet<string>();
        public void SetShaderPassEnabled(string passName, bool enabled) { if (enabled) disabledPasses.Remove(passName); else disabledPasses.Add(passName); }
        public Color color { get => GetColor("_Color"); set => SetColor("_Color", value); }
        public Texture mainTexture { get => GetTexture("_MainTex"); set => SetTexture("_MainTex", value); }
    }
}

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off, On, TwoSided, ShadowsOnly }
    public enum IndexFormat { UInt16, UInt32 }

    public partial struct SubMeshDescriptor
    {
        public int indexCount { get; set; }
        public Bounds bounds { get; set; }
    }
}

namespace UnityEngine
{
    public partial class Renderer : Component
    {
        public bool enabled { get; set; } = true;
        public Rendering.ShadowCastingMode shadowCastingMode { get; set; } = Rendering.ShadowCastingMode.On;
        public bool forceRenderingOff { get; set; }
        public bool receiveShadows { get; set; } = true;
        public uint renderingLayerMask { get; set; } = 1;
        // The cameras that drew this renderer in the last frame.
        [System.NonSerialized] internal readonly List<string> seenBy = new List<string>();
        public string SeenBy => seenBy.Count == 0 ? "unseen" : "seen by " + string.Join("+", seenBy);
        Bounds? setBounds;
        // The mesh's bounds unless set.
        public Bounds localBounds
        {
            get => setBounds ?? ((this as SkinnedMeshRenderer)?.sharedMesh ?? GetComponent<MeshFilter>()?.sharedMesh)?.bounds ?? default;
            set => setBounds = value;
        }
        [System.NonSerialized] MaterialPropertyBlock block;
        public void GetSharedMaterials(List<Material> m) { m.Clear(); m.AddRange(sharedMaterials); }
        public void GetPropertyBlock(MaterialPropertyBlock properties) { if (block != null) block.CopyTo(properties); else properties.Clear(); }
        /// <summary>
        /// materialIndex is ignored, so every material slot shares one block, unlike Unity, which
        /// keeps a block per material index.
        /// </summary>
        public void GetPropertyBlock(MaterialPropertyBlock properties, int materialIndex) => GetPropertyBlock(properties);
        public void SetPropertyBlock(MaterialPropertyBlock properties) { block = new MaterialPropertyBlock(); properties?.CopyTo(block); }
        public void SetPropertyBlock(MaterialPropertyBlock properties, int materialIndex) => SetPropertyBlock(properties);
        public Material[] sharedMaterials { get; set; } = new Material[0];
        public Material sharedMaterial
        {
            get => sharedMaterials.Length > 0 ? sharedMaterials[0] : null;
            set => sharedMaterials = value == null ? new Material[0] : new[] { value };
        }
        [System.NonSerialized] bool instanced;
        // The first read of material(s) gives this renderer its own copies, as the engine does.
        public Material material { get => materials.FirstOrDefault(); set => sharedMaterial = value; }
        public Material[] materials
        {
            get
            {
                if (!instanced) { sharedMaterials = sharedMaterials.Select(m => m == null ? null : new Material(m) { name = m.name + " (Instance)" }).ToArray(); instanced = true; }
                return (Material[])sharedMaterials.Clone();
            }
            set => sharedMaterials = value;
        }
        public Bounds bounds
        {
            get
            {
                var mesh = (this as SkinnedMeshRenderer)?.sharedMesh ?? GetComponent<MeshFilter>()?.sharedMesh;
                Vector3 c = mesh != null ? transform.TransformPoint(mesh.bounds.center) : transform.position;
                // The size is the mesh size scaled with no rotation applied, unlike Unity, whose
                // world bounds enclose the rotated mesh. For example, a 2x1x1 mesh turned 90
                // degrees about y stays 2 wide in x here.
                return new Bounds(c, mesh != null ? Vector3.Scale(mesh.bounds.size, transform.lossyScale) : Vector3.zero);
            }
        }
    }

    public partial class MeshRenderer : Renderer { }

    public partial class SkinnedMeshRenderer : Renderer
    {
        public Mesh sharedMesh { get; set; }
        public Transform[] bones { get; set; } = new Transform[0];
        public Transform rootBone { get; set; }
        public bool updateWhenOffscreen { get; set; }
        public SkinQuality quality { get; set; }

        // The mesh as the bones pose it now, in this renderer's local space.
        public void BakeMesh(Mesh mesh)
        {
            var src = sharedMesh;
            if (src == null) return;
            Matrix4x4 toLocal = transform.worldToLocalMatrix;
            var skin = new Matrix4x4[bones.Length];
            for (int i = 0; i < bones.Length; i++)
                skin[i] = bones[i] != null && i < src.bindposes.Length ? toLocal * bones[i].localToWorldMatrix * src.bindposes[i] : Matrix4x4.identity;
            var v = new Vector3[src.vertices.Length];
            for (int i = 0; i < v.Length; i++)
            {
                if (i >= src.boneWeights.Length || skin.Length == 0) { v[i] = src.vertices[i]; continue; }
                BoneWeight w = src.boneWeights[i];
                Vector3 p = src.vertices[i];
                v[i] = Skin(skin, w.boneIndex0, p) * w.weight0 + Skin(skin, w.boneIndex1, p) * w.weight1
                     + Skin(skin, w.boneIndex2, p) * w.weight2 + Skin(skin, w.boneIndex3, p) * w.weight3;
            }
            mesh.vertices = v;
            mesh.triangles = (int[])src.triangles.Clone();
            // Normals are copied unposed, unlike Unity, which skins them along with the vertices.
            mesh.normals = (Vector3[])src.normals.Clone();
            mesh.uv = (Vector2[])src.uv.Clone();
            mesh.RecalculateBounds();
        }

        static Vector3 Skin(Matrix4x4[] skin, int bone, Vector3 p) => bone >= 0 && bone < skin.Length ? skin[bone].MultiplyPoint3x4(p) : p;
    }

    public partial class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
        public Mesh mesh { get => sharedMesh; set => sharedMesh = value; }
    }

    public enum CameraClearFlags { Skybox = 1, SolidColor = 2, Depth = 3, Nothing = 4 }

    public partial class Camera : Behaviour
    {
        public int cullingMask = -1;
        public CameraClearFlags clearFlags = CameraClearFlags.Skybox;
        public Color backgroundColor;
        public float nearClipPlane = 0.3f, farClipPlane = 1000f, aspect = 16f / 9f;
        public bool allowHDR, allowMSAA, useOcclusionCulling, orthographic, usePhysicalProperties;
        public float orthographicSize = 5f;
        public Vector2 lensShift;
        public RenderTexture targetTexture;

        public static Camera main => Object.FindObjectsOfType<Camera>().FirstOrDefault(c => c.enabled && c.gameObject.CompareTag("MainCamera"));
        public void ResetProjectionMatrix() { }
        /// <summary>
        /// Leaves allowHDR, allowMSAA, useOcclusionCulling, usePhysicalProperties, lensShift and
        /// the GameObject layer unchanged, while Unity copies every camera setting and the layer.
        /// </summary>
        public void CopyFrom(Camera other)
        {
            cullingMask = other.cullingMask; clearFlags = other.clearFlags; backgroundColor = other.backgroundColor;
            nearClipPlane = other.nearClipPlane; farClipPlane = other.farClipPlane; aspect = other.aspect;
            orthographic = other.orthographic; orthographicSize = other.orthographicSize; targetTexture = other.targetTexture;
            transform.position = other.transform.position; transform.rotation = other.transform.rotation;
        }
    }

    public enum PrimitiveType { Sphere = 0, Capsule = 1, Cylinder = 2, Cube = 3, Plane = 4, Quad = 5 }
}
