/*
 * Drives a short, local-only visual dash for a player after the Hellstep ability fires. Arm stores
 * the ability's forward direction and checks the player's movement with
 * WTHellstepPresentation.TryAcceptedWarp, first against the recorded origin and then frame by
 * frame in LateUpdate for up to half a second. Once a move is accepted, BeginDash offsets the
 * ChildRoot child, attaches a runtime crimson trail and starts the Hellstep clip sequence.
 * LateUpdate then moves ChildRoot by elapsed dash time until FinishDash puts it home. Every
 * ChildRoot write goes through SetChildRootLocalPosition so the movement controller hears of the
 * camera change, and Cancel, OnDisable and OnDestroy undo whatever is still live.
 */
using UnityEngine;

namespace quaviNix
{
    /// <summary>
    /// Per-player visual watch for the Hellstep dash. It recognizes an accepted warp, lags
    /// ChildRoot locally in LateUpdate so the move reads as a dash, then restores the home transform.
    /// </summary>
    [DefaultExecutionOrder(32000)]
    public sealed class WTHellstepWatch : MonoBehaviour
    {
        Player player;
        Transform childRoot;
        Vector3 forward;
        /// <summary>
        /// Last sampled player position; each armed frame is compared with this rather than with
        /// the arming origin, so acceptance is judged on one frame's displacement.
        /// </summary>
        Vector3 previousPosition;
        /// <summary>
        /// ChildRoot's local position captured at dash start; every exit path writes it back.
        /// </summary>
        Vector3 childRootHome;
        Vector3 compensatedPosition;
        float watchAge;
        float dashAge;
        bool armed;
        bool dashing;
        GameObject trailObject;
        TrailRenderer trail;
        Material trailMaterial;

        public bool IsArmedOrDashing => armed || dashing;

        /// <summary>
        /// Absolute camera-follow correction for the current dash frame.
        /// </summary>
        public Vector3 CameraFollowWorldOffset
        {
            get
            {
                // Outside a dash this is zero, so writes made while not dashing report no camera
                // change.
                if (!dashing || player == null || childRoot == null) return Vector3.zero;
                return WTHellstepPresentation.ChildRootCameraOffset(player.transform, childRoot.localPosition, childRootHome);
            }
        }

        /// <summary>Arms a short watch using the recorded origin and forward of the ability.</summary>
        public void Arm(Vector3 recordedOrigin, Vector3 recordedForward)
        {
            // Cancelling first restores ChildRoot and destroys any earlier trail before the new
            // watch overwrites the fields.
            Cancel();
            player = GetComponent<Player>();
            forward = recordedForward;
            watchAge = 0f;
            armed = player != null;
            if (!armed) return;

            Vector3 currentPosition = player.transform.position;
            // The warp may already have happened before Arm ran, so the recorded origin is checked
            // against the current position straight away.
            if (WTHellstepPresentation.TryAcceptedWarp(recordedOrigin, currentPosition, forward,
                                                       8f,
                                                       out Vector3 committedOrigin,
                                                       out Vector3 committedDestination))
            {
                armed = false;
                BeginDash(committedOrigin, committedDestination);
                return;
            }
            // No immediate warp, so this position seeds the per-frame comparison in LateUpdate.
            previousPosition = currentPosition;
        }

        /// <summary>
        /// Watch displacement first, then apply this frame's visual child-root lag.
        /// </summary>
        void LateUpdate()
        {
            // A missing or disabled player or watch tears everything down rather than leaving
            // ChildRoot displaced.
            if (!isActiveAndEnabled || player == null || !player.isActiveAndEnabled)
            {
                Cancel();
                return;
            }

            if (armed)
            {
                watchAge += Time.deltaTime;
                Vector3 currentPosition = player.transform.position;
                bool accepted = WTHellstepPresentation.TryAcceptedWarp(previousPosition, currentPosition, forward,
                                                                      8f,
                                                                      out Vector3 committedOrigin,
                                                                      out Vector3 committedDestination);
                // Updated even on failure so the next frame only sees that frame's movement.
                previousPosition = currentPosition;
                if (accepted)
                {
                    armed = false;
                    BeginDash(committedOrigin, committedDestination);
                    // Returning skips the dash step, so the first dash frame keeps
                    // compensatedPosition with dashAge at zero.
                    return;
                }
                // The watch gives up after half a second, about 30 frames at 60 fps, without
                // starting a dash.
                if (watchAge >= 0.5f) armed = false;
            }

            if (!dashing) return;

            dashAge += Time.deltaTime;
            SetChildRootLocalPosition(WTHellstepPresentation.DashChildLocalPosition(childRootHome, compensatedPosition, dashAge));

            // Emission stops before the dash ends; segments already drawn stay until FinishDash
            // clears the trail.
            if (trail != null && dashAge >= 0.35000002f) trail.emitting = false;
            if (dashAge >= WTHellstepPresentation.VisualSeconds) FinishDash();
        }

        void BeginDash(Vector3 from, Vector3 to)
        {
            // Without a ChildRoot child, dashing stays false and, with armed already cleared, the
            // watch simply ends.
            childRoot = FindChildRoot(player.transform);
            if (childRoot == null) return;

            childRootHome = childRoot.localPosition;
            compensatedPosition = WTHellstepPresentation.CompensatedChildLocalPosition(player.transform,
                                                                                       childRootHome,
                                                                                       from, to);
            dashing = true;
            dashAge = 0f;
            // The compensated offset is applied in the same frame the warp is accepted.
            SetChildRootLocalPosition(compensatedPosition);
            CreateTrail();
            WTSkillClipPresentation.PlayHellstepSequence(player);
        }

        /// <summary>
        /// Write the visual child root and tell the controller how much that move displaced the
        /// camera focus.
        /// </summary>
        void SetChildRootLocalPosition(Vector3 localPosition)
        {
            if (childRoot == null) return;
            // The offset is read before and after the write and only the difference is passed on;
            // the null-conditional call skips players without PlayerCharacterControllerMovement.
            Vector3 before = CameraFollowWorldOffset;
            childRoot.localPosition = localPosition;
            Vector3 after = CameraFollowWorldOffset;
            if (player != null)
            {
                player.GetComponent<PlayerCharacterControllerMovement>()?
                      .ApplyHellstepCameraOffsetDelta(after - before);
            }
        }

        void CreateTrail()
        {
            // Runtime material stays local to the dash and is destroyed in every cleanup.
            Shader shader = Shader.Find("Universal Render Pipeline/Particles/Unlit");
            // Falls back through shaders; if none is found there is no trail, and trail stays null
            // so LateUpdate's emission check is skipped.
            if (shader == null) shader = Shader.Find("Universal Render Pipeline/Unlit");
            if (shader == null) shader = Shader.Find("Sprites/Default");
            if (shader == null) return;
            trailMaterial = new Material(shader) { name = "Hellstep Crimson Trail (Runtime)" };
            Color crimson = new Color(1.00f, 0.12f, 0.02f, 0.85f);
            if (trailMaterial.HasProperty("_BaseColor")) trailMaterial.SetColor("_BaseColor", crimson);
            if (trailMaterial.HasProperty("_Color")) trailMaterial.SetColor("_Color", crimson);
            if (trailMaterial.HasProperty("_Surface")) trailMaterial.SetFloat("_Surface", 1f); // Transparent
            if (trailMaterial.HasProperty("_Blend")) trailMaterial.SetFloat("_Blend", 0f);     // Alpha
            if (trailMaterial.HasProperty("_SrcBlend")) trailMaterial.SetFloat("_SrcBlend", (float)UnityEngine.Rendering.BlendMode.SrcAlpha);
            if (trailMaterial.HasProperty("_DstBlend")) trailMaterial.SetFloat("_DstBlend", (float)UnityEngine.Rendering.BlendMode.OneMinusSrcAlpha);
            if (trailMaterial.HasProperty("_SrcBlendAlpha")) trailMaterial.SetFloat("_SrcBlendAlpha", (float)UnityEngine.Rendering.BlendMode.One);
            if (trailMaterial.HasProperty("_DstBlendAlpha")) trailMaterial.SetFloat("_DstBlendAlpha", (float)UnityEngine.Rendering.BlendMode.OneMinusSrcAlpha);
            if (trailMaterial.HasProperty("_ZWrite")) trailMaterial.SetFloat("_ZWrite", 0f);
            trailMaterial.SetOverrideTag("RenderType", "Transparent");
            trailMaterial.renderQueue = (int)UnityEngine.Rendering.RenderQueue.Transparent;
            trailMaterial.EnableKeyword("_SURFACE_TYPE_TRANSPARENT");
            if (trailMaterial.HasProperty("_EmissionColor"))
            {
                trailMaterial.EnableKeyword("_EMISSION");
                trailMaterial.SetColor("_EmissionColor", new Color(0.90f, 0.045f, 0.005f, 1f));
            }

            trailObject = new GameObject("Hellstep Crimson Trail");
            // Parenting to ChildRoot with worldPositionStays false makes the trail follow the
            // visual lag, not the player root.
            trailObject.transform.SetParent(childRoot, false);
            trailObject.transform.localPosition = new Vector3(0f, 1.05f, 0f);
            trail = trailObject.AddComponent<TrailRenderer>();
            trail.sharedMaterial = trailMaterial;
            trail.time = 0.48000002f;
            trail.minVertexDistance = 0.02f;
            trail.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            trail.receiveShadows = false;
            trail.numCapVertices = 4;
            trail.numCornerVertices = 2;
            trail.widthMultiplier = 1.15f;
            trail.alignment = LineAlignment.View;

            // Colour keys go from dark red at the start to bright orange at the end, and alpha
            // peaks at 0.30 along the gradient.
            Gradient gradient = new Gradient();
            gradient.SetKeys(
                new[] {
                    new GradientColorKey(new Color(0.15f, 0.010f, 0.010f), 0f),
                    new GradientColorKey(new Color(0.85f, 0.050f, 0.020f), 0.45f),
                    new GradientColorKey(new Color(1.00f, 0.280f, 0.040f), 1f),
                },
                new[] {
                    new GradientAlphaKey(0.35f, 0f),
                    new GradientAlphaKey(1.00f, 0.30f),
                    new GradientAlphaKey(0.15f, 1f),
                });
            trail.colorGradient = gradient;
        }

        /// <summary>Final cleanup: home child root, stop emission, remove trail.</summary>
        void FinishDash()
        {
            // This runs while dashing is still true, so the camera offset is nonzero before the
            // write and the controller receives the change back to home.
            SetChildRootLocalPosition(childRootHome);
            dashing = false;
            childRoot = null;
            ClearTrail();
        }

        public bool Cancel()
        {
            // The return value tells CancelAndStopAnimation whether there was anything to stop.
            bool wasArmedOrDashing = armed || dashing;
            armed = false;
            watchAge = 0f;
            // Only a live dash has a valid childRootHome, so the home write is limited to that
            // case.
            if (dashing) SetChildRootLocalPosition(childRootHome);
            dashing = false;
            childRoot = null;
            ClearTrail();
            return wasArmedOrDashing;
        }

        void OnDisable()
        {
            CancelAndStopAnimation();
        }

        void OnDestroy()
        {
            CancelAndStopAnimation();
        }

        void CancelAndStopAnimation()
        {
            // The animation is cancelled only when a watch or dash was active, so disabling an
            // idle component leaves the animation alone.
            if (Cancel()) WTSkillClipPresentation.CancelHellstepAnimation(player);
        }

        void ClearTrail()
        {
            if (trail != null)
            {
                trail.Clear();
                trail.emitting = false;
            }
            // Destroy takes effect at the end of the frame, so the fields are nulled now and later
            // calls never reuse the dying objects.
            if (trailObject != null) Destroy(trailObject);
            trailObject = null;
            trail = null;
            if (trailMaterial != null) Destroy(trailMaterial);
            trailMaterial = null;
        }

        static Transform FindChildRoot(Transform playerRoot)
        {
            // Only direct children are searched, and the first whose name starts with "ChildRoot"
            // wins; a null root yields null.
            for (int i = 0; playerRoot != null && i < playerRoot.childCount; ++i)
            {
                Transform child = playerRoot.GetChild(i);
                if (child.name.StartsWith("ChildRoot")) return child;
            }
            return null;
        }
    }
}
