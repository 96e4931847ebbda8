/*
 * Draws the NavMeshAgent's current path as scene gizmos, with segments coloured by path status,
 * plus a blue line showing the agent's velocity.
 */
using UnityEngine;
using UnityEngine.AI;

namespace quaviNix
{
    // utility script to visualize Unity's NavMeshAgent/NavMeshObstacle navigation.
    // It's generally helpful to have, but not required at all.
    [RequireComponent(typeof(NavMeshAgent))]
    public class NavMeshPathGizmo : MonoBehaviour
    {
        void OnDrawGizmos() {
            NavMeshAgent ai = GetComponent<NavMeshAgent>();
            NavMeshPath path = ai.path;
            Color c = Color.white;

            // Complete paths are white, invalid ones red and partial ones yellow; any other status
            // keeps the white default set above.
            switch (path.status)
            {
                case NavMeshPathStatus.PathComplete:
                    c = Color.white;
                    break;
                case NavMeshPathStatus.PathInvalid:
                    c = Color.red;
                    break;
                case NavMeshPathStatus.PathPartial:
                    c = Color.yellow;
                    break;
            }

            // Starting at 1 pairs each corner with the one before it, so a path with zero or one
            // corner draws no segments.
            for (int i = 1; i < path.corners.Length; i++)
            {
                Debug.DrawLine(path.corners[i - 1], path.corners[i], c);
            }
            
            // The line's length equals the agent's speed in world units, so a stopped agent draws
            // a zero-length line.
            Debug.DrawLine(transform.position, transform.position + ai.velocity, Color.blue, 0, false);
        }
    }
}
