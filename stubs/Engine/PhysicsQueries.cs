// Stand-in for the Unity engine's ray queries that report every hit, with the hit face's normal, and
// the collider and rigidbody members the program reads.
using System.Linq;

namespace UnityEngine
{
    public partial class Collider
    {
        public Bounds bounds => WorldBox();
    }

    public static partial class Physics
    {
        public static RaycastHit[] RaycastAll(Ray ray, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction) =>
            RaycastAll(ray.origin, ray.direction, maxDistance, layerMask, queryTriggerInteraction);

        public static int RaycastNonAlloc(Vector3 origin, Vector3 direction, RaycastHit[] results, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            var hits = RaycastAll(origin, direction, maxDistance, layerMask, queryTriggerInteraction);
            int n = System.Math.Min(hits.Length, results.Length);
            System.Array.Copy(hits, results, n);
            return n;
        }
    }
}
