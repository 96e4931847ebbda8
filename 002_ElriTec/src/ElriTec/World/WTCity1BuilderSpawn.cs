/*
 * Draws a scene-view marker: a wire sphere centred 1.2 units up, a 6-unit vertical line, and a
 * line reaching 10 units along the object's forward direction.
 */
using UnityEngine;

namespace ElriTec.World
{
    // Editor gizmo marking the builder spawn point and its facing.
    public sealed class WTCity1BuilderSpawn : MonoBehaviour
    {
        void OnDrawGizmos()
        {
            Gizmos.color = new Color(0.2f, 0.95f, 1f, 0.95f);
            Gizmos.DrawWireSphere(transform.position + Vector3.up * 1.2f, 2.4f);
            Gizmos.DrawLine(transform.position, transform.position + Vector3.up * 6f);
            Gizmos.DrawLine(transform.position + Vector3.up * 1.2f,
                transform.position + transform.forward * 10f + Vector3.up * 1.2f);
        }
    }
}
