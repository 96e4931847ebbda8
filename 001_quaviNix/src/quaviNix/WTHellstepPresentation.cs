/*
 * Holds tuning constants and static helpers for a client-side body presentation of a movement
 * skill. NoteLocalIntent snapshots the player's position and flat forward. Arm uses that snapshot
 * as the origin if it is at most one second old, clears the previous watch and backstep visual,
 * and arms a WTHellstepWatch on the player. If the humanoid clips are not ready, Arm returns false
 * and leaves any earlier watch running. TryAcceptedWarp decides whether an observed position jump
 * counts as the warp. The child-root helpers offset a visual child so it appears to start at the
 * origin and slide back to its saved position over the streak window.
 */
using UnityEngine;

namespace quaviNix
{
    // Client-owned body presentation for WT Orc's movement skill. The existing
    // one-click request remains the action path. The server stays authoritative
    // for position and damage; this only drives the visual.
    public static class WTHellstepPresentation
    {
        public const string SkillName = "Hellstep";
        public const float StepSeconds = 0.05f;
        public const float StreakSeconds = 0.30f;
        public const float PlantSeconds = 0.12f;
        public const float StepSampleEnd = 0.22f;
        public const float StrideFreezeTime = 0.30f;
        public const float PlantSampleStart = 0.90f;
        public const float PlantSampleEnd = 1.20f;
        public const float MinimumTravel = 1.50f;
        public const float WatchSeconds = 0.50f;
        public const float AcceptedDistanceTolerance = 1.50f;
        /// <summary>
        /// 0.05 + 0.30 + 0.12 = 0.47 s in total.
        /// </summary>
        public static float VisualSeconds { get { return StepSeconds + StreakSeconds + PlantSeconds; } }

        /// <summary>
        /// There is a single slot, so a note for another player, or a later note, replaces the
        /// earlier one.
        /// </summary>
        static Player notedPlayer;
        static Vector3 notedPosition;
        static Vector3 notedForward;
        static float notedTime = -1f;

        public static void NoteLocalIntent(Player player)
        {
            if (player == null) return;
            notedPlayer = player;
            notedPosition = player.transform.position;
            notedForward = FlatForward(player.transform.forward);
            notedTime = Time.time;
        }

        public static bool Arm(Player player)
        {
            if (player == null || !player.isClient || !player.isActiveAndEnabled) return false;
            // Preflight the clips before clearing any watch. If they are not
            // ready, the previous watch is not interrupted.
            if (!HasClips(WTSkillClipCatalog.Load())) return false;

            // The fresh request replaces any previous takeover.
            Cancel(player);

            Vector3 origin = player.transform.position;
            Vector3 forward = FlatForward(player.transform.forward);
            // Example: a note made at 5.0 s and armed at 5.8 s uses the snapshot. The same arm at
            // 6.2 s uses the current transform instead.
            if (notedPlayer == player && Time.time - notedTime <= 1.0f)
            {
                origin = notedPosition;
                forward = notedForward;
            }
            // The snapshot is consumed here, so a later Arm cannot reuse it.
            notedPlayer = null;
            notedTime = -1f;
            WTSkillClipPresentation.CancelBackstepVisual(player);

            WTHellstepWatch watch = player.GetComponent<WTHellstepWatch>();
            if (watch == null) watch = player.gameObject.AddComponent<WTHellstepWatch>();
            watch.Arm(origin, forward);
            return true;
        }

        // Used when the request cannot apply, so no watch silently captures the
        // next teleport.
        public static void Cancel(Player player)
        {
            if (player == null) return;
            WTHellstepWatch watch = player.GetComponent<WTHellstepWatch>();
            // The animation is cancelled only when the watch reports that it was actually armed.
            if (watch != null && watch.Cancel())
                WTSkillClipPresentation.CancelHellstepAnimation(player);
        }

        public static bool HasClips(WTSkillClipCatalog catalog)
        {
            return catalog != null &&
                   Humanoid(catalog.Clip(WTSkillClipId.HellstepStep)) &&
                   Humanoid(catalog.Clip(WTSkillClipId.HellstepStride)) &&
                   Humanoid(catalog.Clip(WTSkillClipId.HellstepPlant));
        }

        public static bool TryAcceptedWarp(Vector3 previousPosition, Vector3 currentPosition,
                                           Vector3 forward, float maximumDistance,
                                           out Vector3 origin, out Vector3 destination)
        {
            origin = previousPosition;
            destination = currentPosition;

            Vector3 movement = currentPosition - previousPosition;
            movement.y = 0f;
            forward.y = 0f;
            // Example: a maximum distance of 6 accepts horizontal travel from 1.5 to 7.5. Vertical
            // change is ignored.
            float maximumAcceptedTravel = maximumDistance + MinimumTravel;
            if (movement.magnitude < MinimumTravel ||
                movement.magnitude > maximumAcceptedTravel ||
                forward.sqrMagnitude < 0.001f) return false;

            // A dot product of at least 0.70 means the movement lies within about 45.6° of
            // forward.
            return Vector3.Dot(movement.normalized, forward.normalized) >= 0.70f;
        }

        public static Vector3 CompensatedChildLocalPosition(Transform playerRoot, Vector3 savedLocalPosition,
                                                            Vector3 origin, Vector3 destination)
        {
            if (playerRoot == null) return savedLocalPosition;
            Vector3 acceptedMovement = destination - origin;
            acceptedMovement.y = 0f;
            // The root has jumped by the accepted movement, so the child is shifted back by the
            // same amount in root-local space and still appears at the origin. Example: an
            // unrotated, unscaled root that moves +5 on world x gives saved + (-5, 0, 0).
            return savedLocalPosition + playerRoot.InverseTransformVector(-acceptedMovement);
        }

        // World-space offset of the child root from its saved local position.
        public static Vector3 ChildRootCameraOffset(Transform playerRoot, Vector3 currentLocalPosition,
                                                    Vector3 savedLocalPosition)
        {
            if (playerRoot == null) return Vector3.zero;
            // The local displacement is converted to world space, including the root's rotation
            // and scale.
            return playerRoot.TransformVector(currentLocalPosition - savedLocalPosition);
        }

        // Interpolate in the LOCAL space through which the child actually moved,
        // from the compensated entry back to the saved position.
        public static Vector3 DashChildLocalPosition(Vector3 savedLocalPosition,
                                                     Vector3 compensatedLocalPosition,
                                                     float elapsed)
        {
            // During the first StepSeconds, sourceElapsed is negative and clamps to 0, so the
            // child holds at the compensated position. It reaches the saved position at 0.35 s.
            // Example: at an elapsed time of 0.2, the normalized value is 0.5 and smoothstep gives
            // 0.5, which is halfway.
            float sourceElapsed = elapsed - StepSeconds;
            float normalized = Mathf.Clamp01(sourceElapsed / StreakSeconds);
            float smooth = normalized * normalized * (3f - 2f * normalized);
            return Vector3.LerpUnclamped(compensatedLocalPosition, savedLocalPosition, smooth);
        }

        public static void RestoreChildRoot(Transform childRoot, Vector3 savedLocalPosition)
        {
            if (childRoot != null) childRoot.localPosition = savedLocalPosition;
        }

        static bool Humanoid(AnimationClip clip)
        {
            // The clip must exist, must not be a legacy clip, and must carry humanoid motion.
            return clip != null && !clip.legacy && clip.humanMotion;
        }

        static Vector3 FlatForward(Vector3 forward)
        {
            forward.y = 0f;
            // A near-vertical forward has no usable horizontal direction, so world forward is used
            // as the fallback.
            return forward.sqrMagnitude > 0.001f ? forward.normalized : Vector3.forward;
        }
    }
}
