// Stand-in for the Unity engine's navigation queries and obstacles the program uses: the level's floor
// is open, so no ray along it is blocked.
namespace UnityEngine.AI
{
    public static partial class NavMesh
    {
        public static bool Raycast(Vector3 sourcePosition, Vector3 targetPosition, out NavMeshHit hit, int areaMask)
        {
            hit = new NavMeshHit { position = new Vector3(targetPosition.x, 0f, targetPosition.z), distance = Vector3.Distance(sourcePosition, targetPosition) };
            return false;
        }
    }

    public partial class NavMeshAgent
    {
        public Vector3 nextPosition { get => transform.position; set => transform.position = value; }
    }

    public partial class NavMeshObstacle : Behaviour { }
}
