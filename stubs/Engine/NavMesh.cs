// Stand-in for the Unity engine's navigation: the level's floor (y = 0) is walkable everywhere;
// SamplePosition projects onto it within the radius; an agent walks straight to its destination at its
// speed each frame.
using UnityEngine;

namespace UnityEngine.AI
{
    public enum ObstacleAvoidanceType { NoObstacleAvoidance, LowQualityObstacleAvoidance, MedQualityObstacleAvoidance, GoodQualityObstacleAvoidance, HighQualityObstacleAvoidance }

    public partial struct NavMeshHit
    {
        public Vector3 position { get; set; }
        public bool hit { get; set; }
        public float distance { get; set; }
    }

    public partial struct NavMeshQueryFilter
    {
        public int agentTypeID { get; set; }
        public int areaMask { get; set; }
    }

    public static partial class NavMesh
    {
        public const int AllAreas = -1;

        /// <summary>
        /// areaMask is ignored, and the nearest point is always the straight drop onto the y = 0
        /// floor, unlike Unity, which searches the baked mesh for the areas in the mask; a source
        /// at y = 3 with maxDistance 2 returns false but still fills in position and distance.
        /// </summary>
        public static bool SamplePosition(Vector3 sourcePosition, out NavMeshHit hit, float maxDistance, int areaMask)
        {
            var p = new Vector3(sourcePosition.x, 0f, sourcePosition.z);
            float d = Mathf.Abs(sourcePosition.y);
            hit = new NavMeshHit { position = p, hit = d <= maxDistance, distance = d };
            return hit.hit;
        }

        public static bool SamplePosition(Vector3 sourcePosition, out NavMeshHit hit, float maxDistance, NavMeshQueryFilter filter) =>
            SamplePosition(sourcePosition, out hit, maxDistance, filter.areaMask);
    }

    public partial class NavMeshAgent : Behaviour
    {
        Vector3? destination;
        public float radius { get; set; } = 0.5f;
        public float height { get; set; } = 2f;
        public float speed { get; set; } = 3.5f;
        public float acceleration { get; set; } = 8f;
        public float angularSpeed { get; set; } = 120f;
        public float stoppingDistance { get; set; }
        public int avoidancePriority { get; set; } = 50;
        public int agentTypeID { get; set; }
        public ObstacleAvoidanceType obstacleAvoidanceType { get; set; }
        public bool isStopped { get; set; }
        public bool updateRotation { get; set; } = true;
        public bool updatePosition { get; set; } = true;
        public bool autoBraking { get; set; } = true;
        public Vector3 velocity { get; set; }
        public bool isOnNavMesh => isActiveAndEnabled && Mathf.Abs(transform.position.y) < 0.5f;
        public bool hasPath => destination.HasValue;
        /// <summary>
        /// Always false, so a new path is usable at once; in Unity a path is computed
        /// asynchronously and this can be true right after SetDestination.
        /// </summary>
        public bool pathPending => false;
        public float remainingDistance => destination.HasValue ? Vector3.Distance(transform.position, destination.Value) : 0f;
        public Vector3 destinationPoint => destination ?? transform.position;

        public bool SetDestination(Vector3 target)
        {
            if (!isOnNavMesh) return false;
            destination = new Vector3(target.x, 0f, target.z);
            return true;
        }

        public void ResetPath() => destination = null;

        public bool Warp(Vector3 newPosition)
        {
            transform.position = new Vector3(newPosition.x, 0f, newPosition.z);
            destination = null;
            return true;
        }

        // One frame of straight-line walking.
        internal void Step()
        {
            // Unlike Unity's agent, movement starts at full speed and turning is instant, because
            // acceleration, angularSpeed, autoBraking and obstacle avoidance are never read.
            if (!isActiveAndEnabled || isStopped || !destination.HasValue || !updatePosition) { velocity = Vector3.zero; return; }
            Vector3 before = transform.position;
            Vector3 next = Vector3.MoveTowards(before, destination.Value, speed * Time.deltaTime);
            transform.position = next;
            velocity = (next - before) / Time.deltaTime;
            Vector3 flat = new Vector3(velocity.x, 0, velocity.z);
            if (updateRotation && flat.sqrMagnitude > 1e-6f) transform.rotation = Quaternion.LookRotation(flat);
            if (remainingDistance <= Mathf.Max(stoppingDistance, 0.01f)) velocity = Vector3.zero;
        }
    }
}
