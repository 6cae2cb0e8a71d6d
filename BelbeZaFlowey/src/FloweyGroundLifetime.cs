/*
 * Destroys its own game object once Owner is null or destroyed, checked each frame.
 */
using UnityEngine;

namespace BelbeZa.Flowey
{
    public sealed class FloweyGroundLifetime : MonoBehaviour
    {
        public GameObject Owner;

        private void Update()
        {
            if (Owner == null)
            {
                Destroy(gameObject);
            }
        }
    }
}
