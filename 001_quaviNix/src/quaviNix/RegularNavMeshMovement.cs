// simple regular (non rvo) Navmesh movement, so it's very close to the
// original Unity NavMeshAgent.
using Mirror;
using UnityEngine;

namespace quaviNix
{
    // this script is necessary to keep track of regular NavMeshAgents that are
    // being used to move the player when click-to-move is used
    [RequireComponent(typeof(NetworkNavMeshAgent))]
    [DisallowMultipleComponent]
    public class RegularNavMeshMovement : NavMeshMovement
    {
        [Header("Components")]
        public NetworkNavMeshAgent networkNavMeshAgent;
        
        /// <summary>
        /// Skips a missing or inactive agent, so Reset does nothing while the agent is disabled or
        /// not yet assigned.
        /// </summary>
        public override void Reset()
        {
            if (agent != null && agent.isActiveAndEnabled)
                agent.ResetMovement();
        }

        public override void Warp(Vector3 destination)
        {
            // A missing or inactive agent makes Warp a no-op everywhere, because the RPC below is
            // never sent.
            if (agent == null || !agent.isActiveAndEnabled)
                return;

            // Do server before the NavMesh early-out. On the authority
            // while the agent is off mesh, isOnNavMesh is false and the
            // destination is often already equal to current position,
            // so the client RPC was skipped and remote Warp looked like
            // a no-op.
            if (isServer && networkNavMeshAgent != null)
                networkNavMeshAgent.RpcWarp(destination);

            // The local warp only runs on the mesh. The RPC above has already gone out either way.
            if (agent.isOnNavMesh)
                agent.Warp(destination);
        }
    }
}
