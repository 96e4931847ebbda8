/*
 * Marks a city area as a box around its transform, which the background music uses to choose the
 * village track. Contains tests a point in local space, so the transform's rotation and scale
 * apply to the box. Padding changes only the horizontal half-extents, and the editor draws the
 * same box as a gizmo.
 */
using UnityEngine;

namespace ElriTec
{
    [DisallowMultipleComponent]
    public sealed class WTAlphaCityMusicZone : MonoBehaviour
    {
        [SerializeField] Vector3 extents = new Vector3(70f, 40f, 70f);

        public Vector3 Extents => extents;

        public bool Contains(Vector3 worldPosition, float horizontalPadding)
        {
            Vector3 local = transform.InverseTransformPoint(worldPosition);
            float halfX = extents.x + horizontalPadding;
            float halfZ = extents.z + horizontalPadding;
            // Padding more negative than an extent collapses the zone, so it contains nothing.
            if (halfX <= 0f || halfZ <= 0f)
                return false;

            return Mathf.Abs(local.x) <= halfX
                && Mathf.Abs(local.z) <= halfZ
                && Mathf.Abs(local.y) <= extents.y;
        }

        void OnDrawGizmos()
        {
            Gizmos.color = new Color(0.35f, 0.75f, 0.45f, 0.9f);
            Matrix4x4 previous = Gizmos.matrix;
            Gizmos.matrix = transform.localToWorldMatrix;
            Gizmos.DrawWireCube(Vector3.zero, extents * 2f);
            Gizmos.matrix = previous;
        }
    }
}
