// Stand-in for the Unity engine's ray queries that report every hit, with the hit face's normal, and
// the collider and rigidbody members the program reads.
using System.Linq;

namespace UnityEngine
{
    public partial struct RaycastHit
    {
        public Vector3 normal { get; internal set; }
    }

    public partial class Collider
    {
        public Bounds bounds => WorldBox();
    }

    public partial class Rigidbody
    {
        public bool detectCollisions { get; set; } = true;
    }

    public static partial class Physics
    {
        public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction) =>
            SphereCastAll(origin, 0f, direction, maxDistance, layerMask, queryTriggerInteraction)
                .Select(h => { h.normal = FaceNormal(h.collider.WorldBox(), h.point); return h; }).ToArray();

        public static RaycastHit[] RaycastAll(Ray ray, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction) =>
            RaycastAll(ray.origin, ray.direction, maxDistance, layerMask, queryTriggerInteraction);

        public static int RaycastNonAlloc(Vector3 origin, Vector3 direction, RaycastHit[] results, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            var hits = RaycastAll(origin, direction, maxDistance, layerMask, queryTriggerInteraction);
            int n = System.Math.Min(hits.Length, results.Length);
            System.Array.Copy(hits, results, n);
            return n;
        }

        // The outward normal of the box face nearest the point.
        static Vector3 FaceNormal(Bounds b, Vector3 p)
        {
            float[] gaps = { p.x - b.min.x, b.max.x - p.x, p.y - b.min.y, b.max.y - p.y, p.z - b.min.z, b.max.z - p.z };
            int face = System.Array.IndexOf(gaps, gaps.Min());
            Vector3 axis = face < 2 ? Vector3.right : face < 4 ? Vector3.up : Vector3.forward;
            return face % 2 == 0 ? -axis : axis;
        }
    }
}
