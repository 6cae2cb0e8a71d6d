// Stand-in for the Unity engine's physics: colliders are boxes, spheres and capsules in world space;
// queries test rays and swept spheres against them. No simulation.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }

    public partial class Rigidbody : Component
    {
        public bool isKinematic { get; set; }
        public bool useGravity { get; set; } = true;
    }

    public partial class Collider : Component
    {
        public bool enabled { get; set; } = true;
        public bool isTrigger { get; set; }
        public Rigidbody attachedRigidbody => GetComponentInParent<Rigidbody>();
        // World-space box approximating the collider.
        internal virtual Bounds WorldBox() => new Bounds(transform.position, Vector3.Scale(transform.localScale, Vector3.one));
    }

    public partial class BoxCollider : Collider
    {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;
        internal override Bounds WorldBox() => new Bounds(transform.TransformPoint(center), Vector3.Scale(LossyScale(transform), size));
        internal static Vector3 LossyScale(Transform t)
        {
            Vector3 s = Vector3.one;
            for (; t != null; t = t.parent) s = Vector3.Scale(s, t.localScale);
            return s;
        }
    }

    public partial class SphereCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;
        /// <summary>
        /// Spheres, capsules and boxes are all tested as axis-aligned boxes that ignore rotation.
        /// Hits can land in a box's corners where Unity's true shape would be missed.
        /// </summary>
        internal override Bounds WorldBox() => new Bounds(transform.TransformPoint(center), BoxCollider.LossyScale(transform) * (radius * 2));
    }

    public partial class CapsuleCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;
        public float height { get; set; } = 2f;
        internal override Bounds WorldBox() => new Bounds(transform.TransformPoint(center), Vector3.Scale(BoxCollider.LossyScale(transform), new Vector3(radius * 2, height, radius * 2)));
    }

    public partial struct RaycastHit
    {
        public Collider collider { get; internal set; }
        public float distance { get; internal set; }
        public Vector3 point { get; internal set; }
        /// <summary>
        /// Always the collider's own transform, unlike Unity, which gives the attached Rigidbody's
        /// transform when there is one.
        /// </summary>
        public Transform transform => collider?.transform;
    }

    public partial struct Ray
    {
        public Vector3 origin, direction;
        public Ray(Vector3 origin, Vector3 direction) { this.origin = origin; this.direction = direction.normalized; }
    }

    public static partial class Physics
    {
        static IEnumerable<Collider> Candidates(int mask, QueryTriggerInteraction q) =>
            Object.FindObjectsOfType<Collider>().Where(c => c.enabled && (mask & (1 << c.gameObject.layer)) != 0
                && !(c.isTrigger && q == QueryTriggerInteraction.Ignore));

        // Slab test of a ray against a box grown by radius; returns the entry distance or -1.
        static float Hit(Bounds b, Vector3 o, Vector3 d, float radius, float max)
        {
            Vector3 lo = b.min - Vector3.one * radius, hi = b.max + Vector3.one * radius;
            // Starting tmin at 0 means a ray whose origin is inside a box hits it at distance 0,
            // unlike Unity, whose raycasts skip colliders they start inside.
            float tmin = 0, tmax = max;
            for (int i = 0; i < 3; i++)
            {
                float oi = i == 0 ? o.x : i == 1 ? o.y : o.z, di = i == 0 ? d.x : i == 1 ? d.y : d.z;
                float l = i == 0 ? lo.x : i == 1 ? lo.y : lo.z, h = i == 0 ? hi.x : i == 1 ? hi.y : hi.z;
                if (Math.Abs(di) < 1e-8f) { if (oi < l || oi > h) return -1; continue; }
                float t1 = (l - oi) / di, t2 = (h - oi) / di;
                if (t1 > t2) { var t = t1; t1 = t2; t2 = t; }
                tmin = Math.Max(tmin, t1); tmax = Math.Min(tmax, t2);
                if (tmin > tmax) return -1;
            }
            return tmin;
        }

        public static RaycastHit[] SphereCastAll(Vector3 origin, float radius, Vector3 direction, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            Vector3 d = direction.normalized;
            return Candidates(layerMask, queryTriggerInteraction)
                .Select(c => (c, t: Hit(c.WorldBox(), origin, d, radius, maxDistance)))
                .Where(h => h.t >= 0).OrderBy(h => h.t)
                .Select(h => new RaycastHit { collider = h.c, distance = h.t, point = origin + d * h.t }).ToArray();
        }

        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            var hits = SphereCastAll(origin, 0f, direction, maxDistance, layerMask, queryTriggerInteraction);
            hitInfo = hits.FirstOrDefault();
            return hits.Length > 0;
        }
    }
}

namespace UnityEngine
{
    public partial class CharacterController : Collider
    {
        // Players stand on the level's floor.
        public bool isGrounded => Mathf.Abs(transform.position.y) < 0.05f;
    }
}
