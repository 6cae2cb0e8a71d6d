// Stand-in for the Unity engine members FLOWEY's code (002) and its parts (003, 006) touch beyond the
// base: more math, mesh sub-meshes and blend shapes, texture pixels, material texture transforms, UI
// rect layout, IMGUI events, scenes, type-based object searches and the network's server time.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public partial struct Vector3
    {
        public static Vector3 LerpUnclamped(Vector3 a, Vector3 b, float t) => a + (b - a) * t;
    }

    public partial struct Vector2
    {
        public static Vector2 operator +(Vector2 a, Vector2 b) => new Vector2(a.x + b.x, a.y + b.y);
    }

    public partial struct Quaternion
    {
        public static Quaternion Euler(Vector3 euler) => Euler(euler.x, euler.y, euler.z);
        public static Quaternion SlerpUnclamped(Quaternion a, Quaternion b, float t)
        {
            float dot = a.x * b.x + a.y * b.y + a.z * b.z + a.w * b.w;
            if (dot < 0) { b = new Quaternion(-b.x, -b.y, -b.z, -b.w); dot = -dot; }
            if (dot > 0.9995f)
                return Normalize(new Quaternion(a.x + (b.x - a.x) * t, a.y + (b.y - a.y) * t, a.z + (b.z - a.z) * t, a.w + (b.w - a.w) * t));
            double th = Math.Acos(dot), sn = Math.Sin(th);
            float wa = (float)(Math.Sin((1 - t) * th) / sn), wb = (float)(Math.Sin(t * th) / sn);
            return new Quaternion(a.x * wa + b.x * wb, a.y * wa + b.y * wb, a.z * wa + b.z * wb, a.w * wa + b.w * wb);
        }
    }

    public partial struct Color
    {
        public static Color operator +(Color a, Color b) => new Color(a.r + b.r, a.g + b.g, a.b + b.b, a.a + b.a);
        public static Color operator /(Color c, float d) => new Color(c.r / d, c.g / d, c.b / d, c.a / d);
    }

    public static partial class Mathf
    {
        public static float Pow(float f, float p) => (float)Math.Pow(f, p);
        public static float Exp(float f) => (float)Math.Exp(f);
        public static float Floor(float f) => (float)Math.Floor(f);
        public static float Repeat(float t, float length) => Clamp(t - (float)Math.Floor(t / length) * length, 0f, length);

        // Smooth 2-D gradient noise in 0..1.
        public static float PerlinNoise(float x, float y)
        {
            int xi = (int)Math.Floor(x), yi = (int)Math.Floor(y);
            float xf = x - xi, yf = y - yi;
            float u = xf * xf * (3 - 2 * xf), v = yf * yf * (3 - 2 * yf);
            float Grad(int ix, int iy, float dx, float dy)
            {
                unchecked
                {
                    int h = ix * 374761393 + iy * 668265263;
                    h = (h ^ (h >> 13)) * 1274126177;
                    double a = (h & 1023) / 1024.0 * Math.PI * 2;
                    return (float)(Math.Cos(a) * dx + Math.Sin(a) * dy);
                }
            }
            float n0 = Lerp(Grad(xi, yi, xf, yf), Grad(xi + 1, yi, xf - 1, yf), u);
            float n1 = Lerp(Grad(xi, yi + 1, xf, yf - 1), Grad(xi + 1, yi + 1, xf - 1, yf - 1), u);
            return Clamp01(0.5f + Lerp(n0, n1, v) * 0.7071f);
        }
    }

    public partial class Mesh
    {
        public Color[] colors = new Color[0];

        public void Clear()
        {
            vertices = new Vector3[0]; normals = new Vector3[0]; uv = new Vector2[0]; colors = new Color[0];
            triangles = new int[0];
        }

    }

    public partial class SkinnedMeshRenderer
    {
        readonly Dictionary<int, float> blendWeights = new Dictionary<int, float>();
        public void SetBlendShapeWeight(int index, float value) => blendWeights[index] = value;
        public float GetBlendShapeWeight(int index) => blendWeights.TryGetValue(index, out float w) ? w : 0f;
    }

    public partial class Texture
    {
        public int anisoLevel { get; set; } = 1;
    }

    public partial class Texture2D
    {
        public void SetPixels(Color[] colors)
        {
            if (colors.Length != pixels.Length) throw new ArgumentException("Array size must match the texture");
            Array.Copy(colors, pixels, colors.Length);
        }
    }

    public partial class Sprite
    {
        /// <summary>
        /// pixelsPerUnit is ignored in this stub, unlike Unity, which uses it to set the sprite's
        /// size in world units.
        /// </summary>
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit) => Create(texture, rect, pivot);
    }

    public partial class Material
    {
        public bool enableInstancing { get; set; }
        public void SetTextureScale(string name, Vector2 value) => values[name + "_ST.scale"] = value;
        public void SetTextureOffset(string name, Vector2 value) => values[name + "_ST.offset"] = value;
    }

    public partial class Rigidbody
    {
        public bool detectCollisions { get; set; } = true;
    }

    public partial struct RaycastHit
    {
        public Vector3 normal { get; internal set; }
    }

    public static partial class Physics
    {
        // Every collider the ray crosses, with the normal of the box face it enters.
        public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            Vector3 d = direction.normalized;
            return SphereCastAll(origin, 0f, d, maxDistance, layerMask, queryTriggerInteraction)
                .Select(h => { h.normal = FaceNormal(h.collider.WorldBox(), h.point); return h; }).ToArray();
        }

        static Vector3 FaceNormal(Bounds b, Vector3 p)
        {
            Vector3 lo = p - b.min, hi = b.max - p;
            float[] gaps = { lo.x, hi.x, lo.y, hi.y, lo.z, hi.z };
            Vector3[] normals = { new Vector3(-1, 0, 0), Vector3.right, Vector3.down, Vector3.up, new Vector3(0, 0, -1), Vector3.forward };
            return normals[Array.IndexOf(gaps, gaps.Min())];
        }
    }

    public partial struct Rect
    {
        public Vector2 size => new Vector2(width, height);
    }

    public partial class RectTransform
    {
        public Vector2 pivot { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 anchoredPosition { get; set; }
        public Vector2 sizeDelta { get; set; } = new Vector2(100, 100);
        /// <summary>
        /// In this stub the size comes only from sizeDelta and pivot, and anchors are ignored,
        /// unlike Unity, where the rect also spans the anchors' stretch across the parent.
        /// </summary>
        public Rect rect => new Rect(-sizeDelta.x * pivot.x, -sizeDelta.y * pivot.y, sizeDelta.x, sizeDelta.y);
    }

    public enum EventType { MouseDown = 0, MouseUp = 1, Repaint = 7, Layout = 8 }

    // IMGUI's current event. In play the game locks the cursor, and the stand-in's IMGUI sees only
    // repaint events: presses reach the code through the Input System.
    public partial class Event
    {
        public EventType type { get; private set; } = EventType.Repaint;
        public int button { get; private set; }
        public static Event current => new Event();
    }

    public partial class Object
    {
        public static Object[] FindObjectsOfType(Type type) => FindObjectsOfType<Object>().Where(type.IsInstanceOfType).ToArray();
    }

    public static partial class Resources
    {
        public static Object[] FindObjectsOfTypeAll(Type type) => FindObjectsOfTypeAll<Object>().Where(type.IsInstanceOfType).ToArray();
    }
}

namespace UnityEngine.SceneManagement
{
    public partial struct Scene
    {
        public string name { get; internal set; }
        public bool IsValid() => name != null;
    }
}

namespace UnityEngine
{
    public partial class GameObject
    {
        // Every object lives in the one loaded scene.
        public SceneManagement.Scene scene => new SceneManagement.Scene { name = "SampleScene" };
    }
}

namespace UnityEngine.AI
{
    public partial class NavMeshAgent
    {
        /// <summary>
        /// In this stub the velocity points straight at the destination at full speed, unlike
        /// Unity, which steers toward the next corner of the computed path.
        /// </summary>
        public Vector3 desiredVelocity => isActiveAndEnabled && !isStopped && hasPath && remainingDistance > 0.01f
            ? (destinationPoint - transform.position).normalized * speed : Vector3.zero;
    }
}

namespace UnityEngine
{
    public partial class Component
    {
        /// <summary>
        /// This stub also matches components on inactive objects, unlike Unity, whose
        /// GetComponentInParent by default matches only active GameObjects.
        /// </summary>
        public Component GetComponentInParent(Type type)
        {
            for (Transform t = transform; t != null; t = t.parent)
                if (t.gameObject.GetComponent(type) is Component found && found != null) return found;
            return null;
        }
    }
}

namespace Unity.Netcode
{
    public partial struct NetworkTime
    {
        public double Time { get; }
        public NetworkTime(double time) { Time = time; }
    }

    public partial class NetworkManager
    {
        // One process plays every peer's part, so the server's clock is this process's.
        public NetworkTime ServerTime => new NetworkTime(UnityEngine.Time.time);
    }
}
