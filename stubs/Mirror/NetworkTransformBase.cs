// Replacement for the networking library: the transform sync component. Server and client share one
// process, so positions need no sending; a teleport moves the object at once.
using UnityEngine;

namespace Mirror
{
    public abstract class NetworkTransformBase : NetworkBehaviour
    {
        [ClientRpc]
        public void RpcTeleport(Vector3 destination, Quaternion rotation)
        {
            transform.SetPositionAndRotation(destination, rotation);
        }
    }
}
