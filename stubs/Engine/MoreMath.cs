// Stand-in for the Unity engine's further vector, angle and random math and its unscaled frame step,
// as the program uses them (real math, the engine's conventions: degrees, left-handed, Y up).
using System;

namespace UnityEngine
{
    public partial struct Vector3
    {

        // The angle from `from` to `to` in degrees, signed by the turn about `axis`.
        public static float SignedAngle(Vector3 from, Vector3 to, Vector3 axis)
        {
            float denominator = (float)Math.Sqrt(from.sqrMagnitude * to.sqrMagnitude);
            if (denominator < 1e-15f) return 0f;
            float angle = (float)(Math.Acos(Mathf.Clamp(Dot(from, to) / denominator, -1f, 1f)) * 180 / Math.PI);
            return Dot(axis, Cross(from, to)) < 0 ? -angle : angle;
        }
    }

    public partial struct Vector2
    {
        public float sqrMagnitude => x * x + y * y;
        public float magnitude => (float)Math.Sqrt(sqrMagnitude);
        public Vector2 normalized { get { float m = magnitude; return m > 1e-5f ? new Vector2(x / m, y / m) : zero; } }
        public static Vector2 operator *(Vector2 a, float d) => new Vector2(a.x * d, a.y * d);
    }

    public partial struct Bounds
    {
        public bool Contains(Vector3 point) =>
            point.x >= min.x && point.x <= max.x && point.y >= min.y && point.y <= max.y && point.z >= min.z && point.z <= max.z;
    }

    public static partial class Mathf
    {
        public const float Deg2Rad = PI / 180f;
        public const float Infinity = float.PositiveInfinity;
        public static float Sign(float f) => f >= 0f ? 1f : -1f;
        public static float LerpUnclamped(float a, float b, float t) => a + (b - a) * t;
        public static bool Approximately(float a, float b) => Math.Abs(b - a) < Math.Max(1e-6f * Math.Max(Math.Abs(a), Math.Abs(b)), 1.1920929E-38f * 8);
        public static float DeltaAngle(float current, float target)
        {
            float delta = Repeat(target - current, 360f);
            return delta > 180f ? delta - 360f : delta;
        }
        public static float MoveTowardsAngle(float current, float target, float maxDelta)
        {
            float delta = DeltaAngle(current, target);
            return -maxDelta < delta && delta < maxDelta ? target : MoveTowards(current, current + delta, maxDelta);
        }
    }

    public static partial class Random
    {
        // A random point inside the unit circle.
        public static Vector2 insideUnitCircle
        {
            get
            {
                double angle = value * Math.PI * 2, radius = Math.Sqrt(value);
                return new Vector2((float)(Math.Cos(angle) * radius), (float)(Math.Sin(angle) * radius));
            }
        }
    }

    public static partial class Time
    {
        public static float unscaledDeltaTime => StandInLoop.Step;
    }
}
