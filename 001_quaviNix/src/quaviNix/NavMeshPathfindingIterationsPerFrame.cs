/*
 * Sets Unity's global NavMesh pathfinding iterations per frame to the inspector value on Awake,
 * logging the old and new values.
 */
using UnityEngine;
using UnityEngine.AI;

namespace quaviNix
{
    public class NavMeshPathfindingIterationsPerFrame : MonoBehaviour
    {
        public int iterations = 100;

        void Awake()
        {
            Debug.Log("Setting NavMesh Pathfinding Iterations Per Frame from " + NavMesh.pathfindingIterationsPerFrame + " to " + iterations);
            NavMesh.pathfindingIterationsPerFrame = iterations;
        }
    }
}
