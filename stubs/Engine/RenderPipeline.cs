// Stand-in for the Unity engine's render pipeline hooks: each frame the loop "renders" every enabled
// camera, firing the per-camera callbacks, and records which renderers that camera would have drawn.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed partial class DefaultExecutionOrder : Attribute
    {
        public DefaultExecutionOrder(int order) { this.order = order; }
        public int order { get; }
    }

    public partial class Camera
    {
        public delegate void CameraCallback(Camera cam);
        public static event CameraCallback onPreCull, onPostRender;
        internal static void FirePreCull(Camera c) => onPreCull?.Invoke(c);
        internal static void FirePostRender(Camera c) => onPostRender?.Invoke(c);
    }

    public partial class MaterialPropertyBlock
    {
        readonly Dictionary<int, object> values = new Dictionary<int, object>();
        public bool isEmpty => values.Count == 0;
        public bool HasColor(int id) => values.TryGetValue(id, out var v) && v is Color;
        public bool HasVector(int id) => values.TryGetValue(id, out var v) && v is Vector4;
        public Color GetColor(int id) => values.TryGetValue(id, out var v) && v is Color c ? c : default;
        public Color GetColor(string name) => GetColor(Shader.PropertyToID(name));
        public Vector4 GetVector(int id) => values.TryGetValue(id, out var v) && v is Vector4 c ? c : default;
        public void SetColor(int id, Color c) => values[id] = c;
        public void Clear() => values.Clear();
        internal void CopyTo(MaterialPropertyBlock other) { other.values.Clear(); foreach (var kv in values) other.values[kv.Key] = kv.Value; }
    }

    public partial class CanvasGroup : Behaviour
    {
        public float alpha { get; set; } = 1f;
    }

    public enum SkinQuality { Auto = 0, Bone1 = 1, Bone2 = 2, Bone4 = 4 }
}

namespace UnityEngine.Rendering
{
    public partial struct ScriptableRenderContext { }

    public partial class RenderPipelineAsset : ScriptableObject { }

    public static partial class GraphicsSettings
    {
        // The host game renders with HDRP, so a pipeline is always set.
        public static RenderPipelineAsset currentRenderPipeline { get; } = ScriptableObject.CreateInstance<RenderPipelineAsset>();
    }

    public static partial class RenderPipelineManager
    {
        public static event Action<ScriptableRenderContext, Camera> beginCameraRendering, endCameraRendering;
        /// <summary>
        /// Both events pass a default ScriptableRenderContext that cannot be used to draw anything,
        /// unlike the context Unity supplies.
        /// </summary>
        internal static void Begin(Camera c) => beginCameraRendering?.Invoke(default, c);
        internal static void End(Camera c) => endCameraRendering?.Invoke(default, c);
    }

    public partial struct ShaderTagId
    {
        public ShaderTagId(string name) { this.name = name; }
        public string name { get; }
    }

    public enum RenderQueue { Background = 1000, Geometry = 2000, AlphaTest = 2450, Transparent = 3000, Overlay = 4000 }
    public enum CompareFunction { Disabled, Never, Less, Equal, LessEqual, Greater, NotEqual, GreaterEqual, Always }
}
