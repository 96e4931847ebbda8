using Mirror;
using UnityEngine;
using UnityEngine.AI;

namespace quaviNix
{
    /// <summary>
    /// Mirrors the server's NavMeshAgent on clients: the same destination and warps, so clients
    /// path the same way without receiving every position.
    /// </summary>
    [RequireComponent(typeof(NavMeshAgent))]
    [DisallowMultipleComponent]
    public class NetworkNavMeshAgent : NetworkBehaviour
    {
        [Header("Components")]
        public NavMeshAgent agent;

        [SyncVar] Vector3 destination;
        [SyncVar] float stoppingDistance;
        [SyncVar] bool hasPath;

        void Update()
        {
            if (isServer)
            {
                // publish what the server's agent does
                destination = agent.destination;
                stoppingDistance = agent.stoppingDistance;
                hasPath = agent.hasPath || agent.pathPending;
            }
            else if (agent.isActiveAndEnabled && agent.isOnNavMesh)
            {
                if (hasPath)
                {
                    agent.stoppingDistance = stoppingDistance;
                    if (agent.destination != destination)
                        agent.destination = destination;
                }
                else if (agent.hasPath)
                {
                    agent.ResetMovement();
                }
            }
        }

        // warps are sent explicitly, a path between the two points would look wrong
        [ClientRpc]
        public void RpcWarp(Vector3 position)
        {
            if (!isServer && agent.isActiveAndEnabled && agent.isOnNavMesh)
                agent.Warp(position);
        }
    }
}
