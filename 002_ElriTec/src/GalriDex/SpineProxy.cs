/*
 * Drives a spine bone from a proxy transform: Awake stores the rotation difference between the
 * two, and each LateUpdate sets the spine to the proxy's rotation times that offset.
 */
using UnityEngine;

namespace GalriDex
{
    public class SpineProxy : MonoBehaviour
    {
        [SerializeField] Transform originalSpine;
        private Quaternion rotationOffset = Quaternion.identity;

        void Awake()
        {
            if (originalSpine != null)
            {
                // Assign rotation offset
                rotationOffset = Quaternion.Inverse(transform.rotation) * originalSpine.rotation;
            }
        }

        void LateUpdate()
        {
            // Writing in LateUpdate puts this after the animator's pose for the frame.
            if (originalSpine == null) return;

            // Update rotation
            originalSpine.rotation = transform.rotation * rotationOffset;
        }
    }
}
