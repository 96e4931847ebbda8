using UnityEngine;

namespace quaviNix
{
    // Placement, colour, size and facing of combat text popups.
    public static class WTCombatPopupLook
    {
        /// <summary>
        /// Seconds a popup stays on screen; RiseSpeed is how far it climbs each second, so a popup
        /// rises about 0.4 units in all.
        /// </summary>
        public const float Lifetime = 1f;
        public const float RiseSpeed = 0.4f;
        public const float MonsterClearance = 0.48f;
        public const float PlayerDrop = 0.08f;
        public const float FootClearance = 0.12f;
        public const float PlayerForward = 0.42f;
        public const float NameClearance = 0.32f;
        public const float BodySize = 4.4f;
        public const float CritSize = 5.9f;

        // Player text anchors near the feet. `rootY` is optional: pass NaN when
        // it is unknown and the anchor falls back to bounds.min plus
        // FootClearance. If bounds.min sits well above the root, the root is
        // used as the floor instead. Other targets anchor above their
        // nameplate if they have one, otherwise above the top of their bounds.
        public static float AnchorHeight(bool onPlayer, float boundsMin, float boundsMax, float rootY = float.NaN, bool hasNameplate = false, float nameplateY = 0f)
        {
            if (onPlayer)
            {
                float floor = boundsMin;
                // Only a floor more than 0.45 above the root is replaced, so small gaps between
                // bounds and root keep the bounds value.
                if (!float.IsNaN(rootY) && floor > rootY + 0.45f) floor = rootY;
                return floor + FootClearance;
            }
            return hasNameplate ? nameplateY + NameClearance : boundsMax + MonsterClearance;
        }

        /// <summary>
        /// The height comes from AnchorHeight and replaces root.y outright; only x and z follow the
        /// root.
        /// </summary>
        public static Vector3 PlayerAnchor(Vector3 root, float height, Vector3 towardCamera, float forward)
        {
            var anchor = new Vector3(root.x, height, root.z);
            // Flattened so the forward push never lifts or sinks the text. A camera looking
            // straight down leaves no horizontal part and no push.
            towardCamera.y = 0f;
            if (towardCamera.sqrMagnitude > 0.0001f && forward > 0f)
                anchor += towardCamera.normalized * forward;
            return anchor;
        }

        public static Color ColorFor(bool healing, bool onPlayer, DamageType damageType)
        {
            // Healing wins over every damage type, so a healing crit still shows green.
            if (healing) return new Color(0.45f, 0.95f, 0.42f, 1f);
            if (damageType == DamageType.Block) return new Color(0.55f, 0.90f, 0.92f, 1f);
            if (damageType == DamageType.Crit) return new Color(1f, 0.86f, 0.25f, 1f);
            return onPlayer ? new Color(0.95f, 0.28f, 0.22f, 1f) : new Color(0.96f, 0.96f, 0.94f, 1f);
        }

        public static float FontSizeFor(DamageType damageType, bool repeated)
        {
            if (damageType == DamageType.Crit) return CritSize;
            // Blocks and repeated hits share the smallest size, 3.6, below BodySize 4.4. A crit
            // always gets CritSize, even when repeated.
            if (damageType == DamageType.Block || repeated) return 3.6f;
            return BodySize;
        }

        // Turns the popup to face along the camera's view direction. A camera
        // looking almost straight down or up uses its projected up vector
        // instead. A Rigidbody on the popup gets the same rotation, and a
        // mirrored (negative) local scale is made positive again so the text
        // is not shown backwards.
        public static void Face(Transform popup, Camera camera)
        {
            if (popup == null || camera == null) return;
            var toCamera = camera.transform.forward;
            if (toCamera.sqrMagnitude < 0.0001f) return;
            toCamera.Normalize();

            // Above 0.98 the view is within about 11 degrees of vertical, where LookRotation with
            // Vector3.up would be unstable.
            if (Mathf.Abs(Vector3.Dot(toCamera, Vector3.up)) > 0.98f)
            {
                toCamera = Vector3.ProjectOnPlane(camera.transform.up, Vector3.up);
                if (toCamera.sqrMagnitude < 0.0001f) return;
                toCamera.Normalize();
            }

            var look = Quaternion.LookRotation(toCamera, Vector3.up);
            popup.rotation = look;

            var body = popup.GetComponent<Rigidbody>();
            if (body != null)
                body.rotation = look;

            var scale = popup.localScale;
            if (scale.x < 0f || scale.y < 0f || scale.z < 0f)
                popup.localScale = new Vector3(Mathf.Abs(scale.x), Mathf.Abs(scale.y), Mathf.Abs(scale.z));
        }
    }

    // A small behaviour rather than a coroutine so the popup needs no host
    // MonoBehaviour.
    public sealed class WTCombatPopupBillboard : MonoBehaviour
    {
        void LateUpdate()
        {
            var cam = Camera.main;
            // Falls back to any camera when the main one is missing or off. Face returns without
            // doing anything if none is found.
            if (cam == null || !cam.isActiveAndEnabled)
                cam = Object.FindAnyObjectByType<Camera>();
            WTCombatPopupLook.Face(transform, cam);
        }
    }
}
