/*
 * Finds two claw transforms by name, records their local pose once, and reparents them onto hand
 * sockets when drawn or onto hip mounts when stowed. Resolve looks the claws up again on each
 * public access, first among direct children and then across the whole root hierarchy. The
 * recorded position, rotation and scale are the default drawn pose. They are also the stowed scale
 * when no item supplies one. Each placement captures first if nothing has been captured yet, so
 * the snapshot is taken before its Apply reparents the claws.
 */
using UnityEngine;

namespace quaviNix
{
    /// <summary>
    /// Dual-wield claw sockets. Captures authored claw poses once and places each claw
    /// under a drawn (hand) or stowed (hip) mount.
    /// </summary>
    public sealed class PairedClawPresentation : MonoBehaviour
    {
        public const string RightName = "RightClaw";
        public const string LeftName = "LeftClaw";

        private Transform rightClaw;
        private Transform leftClaw;

        private Vector3 rightHandPosition;
        private Quaternion rightHandRotation = Quaternion.identity;
        private Vector3 rightHandScale = Vector3.one;

        private Vector3 leftHandPosition;
        private Quaternion leftHandRotation = Quaternion.identity;
        private Vector3 leftHandScale = Vector3.one;

        /// <summary>
        /// Set only once both claws are found and sampled. Until then, OnEnable and every placement
        /// retry the capture, and the pose fields keep their defaults: zero position, identity
        /// rotation and unit scale.
        /// </summary>
        private bool handCaptured;

        public Transform RightClaw
        {
            get { Resolve(); return rightClaw; }
        }

        public Transform LeftClaw
        {
            get { Resolve(); return leftClaw; }
        }

        public bool HasBoth
        {
            // Reads through the properties, so each check also retries the name lookup.
            get { return RightClaw != null && LeftClaw != null; }
        }

        public Vector3 RightHandPosition { get { return rightHandPosition; } }
        public Quaternion RightHandRotation { get { return rightHandRotation; } }
        public Vector3 RightHandScale { get { return rightHandScale; } }
        public Vector3 LeftHandPosition { get { return leftHandPosition; } }
        public Quaternion LeftHandRotation { get { return leftHandRotation; } }
        public Vector3 LeftHandScale { get { return leftHandScale; } }

        private void OnEnable()
        {
            Resolve();
            // Sampling here, before any placement reparents the claws, records their pose under
            // their authored parents.
            if (!handCaptured)
                CaptureHandPoses();
        }

        /// <summary>One-shot hand capture: samples the claws' authored pose only once.</summary>
        public void CaptureHandPoses()
        {
            if (handCaptured)
                return;
            RecaptureHandPoses();
        }

        /// <summary>Forces a fresh sample regardless of prior snapshot.</summary>
        public void RecaptureHandPoses()
        {
            Resolve();
            // If either claw is missing, nothing is sampled and handCaptured stays false, so a
            // later call can try again.
            if (rightClaw == null || leftClaw == null)
                return;

            rightHandPosition = rightClaw.localPosition;
            rightHandRotation = rightClaw.localRotation;
            rightHandScale = rightClaw.localScale;

            leftHandPosition = leftClaw.localPosition;
            leftHandRotation = leftClaw.localRotation;
            leftHandScale = leftClaw.localScale;

            handCaptured = true;
        }

        public void PlaceDrawn(Transform rightSocket, Transform leftSocket)
        {
            PlaceDrawn(rightSocket, leftSocket, null);
        }

        /// <summary>Paired combat grip. Optional per-weapon overrides for fine authoring.</summary>
        public void PlaceDrawn(Transform rightSocket, Transform leftSocket, EquipmentItem item)
        {
            Resolve();
            if (!handCaptured)
                CaptureHandPoses();

            // Each side checks its own override flag. An item can override only the main-hand claw
            // while the off-hand claw keeps its captured pose, and a null item uses both captured
            // poses.
            Apply(rightClaw, rightSocket,
                item != null && item.overrideHandPose ? item.handLocalPosition : rightHandPosition,
                item != null && item.overrideHandPose ? Quaternion.Euler(item.handLocalEuler) : rightHandRotation,
                item != null && item.overrideHandPose ? item.handLocalScale : rightHandScale);

            Apply(leftClaw, leftSocket,
                item != null && item.overrideOffHandHandPose ? item.offHandHandLocalPosition : leftHandPosition,
                item != null && item.overrideOffHandHandPose ? Quaternion.Euler(item.offHandHandLocalEuler) : leftHandRotation,
                item != null && item.overrideOffHandHandPose ? item.offHandHandLocalScale : leftHandScale);
        }

        public void PlaceStowed(Transform rightMount, Transform leftMount, EquipmentItem item)
        {
            Resolve();
            if (!handCaptured)
                CaptureHandPoses();

            Vector3 rp, re, rs, lp, le, ls;
            WTWeaponHolsterProfile.ResolveSheathPose(item, WTHolsterMountId.RightHipClaw, out rp, out re, out rs);
            WTWeaponHolsterProfile.ResolveSheathPose(item, WTHolsterMountId.LeftHipClaw, out lp, out le, out ls);
            // With no item, or when holsterPoseOnVisual is false, the resolved sheath position and
            // rotation still apply, but scale falls back to the captured hand scale.
            if (item == null || !item.holsterPoseOnVisual)
            {
                rs = rightHandScale;
                ls = leftHandScale;
            }
            PlaceStowed(rightMount, leftMount, rp, re, rs, lp, le, ls);
        }

        public void PlaceStowed(Transform rightMount, Transform leftMount,
            Vector3 rightPosition, Vector3 rightEuler, Vector3 leftPosition, Vector3 leftEuler)
        {
            // This overload takes no scale, so the captured hand scales fill in.
            PlaceStowed(rightMount, leftMount, rightPosition, rightEuler, rightHandScale, leftPosition, leftEuler, leftHandScale);
        }

        public void PlaceStowed(Transform rightMount, Transform leftMount,
            Vector3 rightPosition, Vector3 rightEuler, Vector3 rightScale,
            Vector3 leftPosition, Vector3 leftEuler, Vector3 leftScale)
        {
            Resolve();
            if (!handCaptured)
                CaptureHandPoses();

            Apply(rightClaw, rightMount, rightPosition, Quaternion.Euler(rightEuler), rightScale);
            Apply(leftClaw, leftMount, leftPosition, Quaternion.Euler(leftEuler), leftScale);
        }

        private void Resolve()
        {
            // Cached references are kept, and only a missing claw is searched for again, trying
            // the cheap direct-child lookup first.
            if (rightClaw == null)
                rightClaw = transform.Find(RightName);
            if (leftClaw == null)
                leftClaw = transform.Find(LeftName);
            if (rightClaw != null && leftClaw != null)
                return;
            // The fallback scans everything under the root, inactive objects included, and keeps
            // the first transform found with each name.
            foreach (Transform candidate in transform.root.GetComponentsInChildren<Transform>(true))
            {
                if (rightClaw == null && candidate.name == RightName) rightClaw = candidate;
                else if (leftClaw == null && candidate.name == LeftName) leftClaw = candidate;
            }
        }

        private static void Apply(Transform claw, Transform parent, Vector3 position, Quaternion rotation, Vector3 scale)
        {
            if (claw == null || parent == null)
                return;
            // Passing false for worldPositionStays keeps the local values, which the next lines
            // then overwrite with the requested pose relative to the new parent.
            claw.SetParent(parent, false);
            claw.localPosition = position;
            claw.localRotation = rotation;
            // A zero scale would shrink the claw to nothing, so it is read as unit scale. For
            // example, an item whose scale is left at (0,0,0) shows the claw at (1,1,1).
            claw.localScale = scale == Vector3.zero ? Vector3.one : scale;
        }
    }
}
