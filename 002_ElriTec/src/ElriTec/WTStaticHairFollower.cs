using UnityEngine;

namespace ElriTec
{
    /// <summary>
    /// Keeps a static hair object rigidly attached to the humanoid head bone.
    /// The offset and rotation relative to the head are captured once from the
    /// rest pose and reapplied every frame.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class WTStaticHairFollower : MonoBehaviour
    {
        Animator animator;
        Transform head;
        Vector3 headLocalPosition;
        Quaternion headLocalRotation;
        bool hasReferencePose;

        void Awake()
        {
            CaptureReferencePose();
        }

        void LateUpdate()
        {
            SynchronizeNow();
        }

        public bool CaptureReferencePose()
        {
            animator = GetComponentInParent<Animator>();
            // Needs a humanoid Animator above this object. Without one there is no head bone and
            // following stays off.
            head = animator != null ? animator.GetBoneTransform(HumanBodyBones.Head) : null;
            if (head == null)
            {
                hasReferencePose = false;
                return false;
            }

            // Records the offset in head space from the current pose, so the hair must sit
            // correctly when this capture runs.
            headLocalPosition = head.InverseTransformPoint(transform.position);
            headLocalRotation = Quaternion.Inverse(head.rotation) * transform.rotation;
            hasReferencePose = true;
            return true;
        }

        public void SynchronizeNow()
        {
            // Tries the capture again every frame until a head is found, which covers an Animator
            // that appears later.
            if (!hasReferencePose) CaptureReferencePose();
            if (!hasReferencePose) return;
            transform.SetPositionAndRotation(head.TransformPoint(headLocalPosition), head.rotation * headLocalRotation);
        }
    }
}
