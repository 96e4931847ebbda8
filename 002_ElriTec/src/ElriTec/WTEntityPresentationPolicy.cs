/*
 * Pure rules that turn planar distance, camera visibility, selection and the sleep timer into a
 * tier, and then turn a tier plus the authored culling mode into the mode to apply.
 */
using UnityEngine;

namespace ElriTec
{
    /// <summary>
    /// Distance and visibility rules for remote entity animation culling.
    /// </summary>
    public static class WTEntityPresentationPolicy
    {
        public const float NearBubbleMeters = 60f;
        public const float SleepGraceSeconds = 0.25f;
        public const float BoundsRadius = 2.5f;
        public const float BoundsHeight = 1.25f;

        public enum Tier
        {
            Near = 0,
            FarAwake = 1,
            FarAsleep = 2
        }

        public static bool Manages(bool isLocalPlayer)
        {
            return !isLocalPlayer;
        }

        public static bool IsNearBubble(float planarDistance)
        {
            return planarDistance <= NearBubbleMeters;
        }

        public static float PlanarDistance(Vector3 origin, Vector3 other)
        {
            float dx = origin.x - other.x;
            float dz = origin.z - other.z;
            // Height is ignored, so an entity 100 m straight above the origin counts as distance
            // 0.
            return Mathf.Sqrt(dx * dx + dz * dz);
        }

        public static Tier Evaluate(float planarDistance, bool cameraVisible, bool isSelectedTarget, bool sleepGraceElapsed)
        {
            // Within 60 m the result is always Near; beyond that, visibility, selection or an
            // unexpired grace period keeps an entity FarAwake.
            if (planarDistance <= NearBubbleMeters)
                return Tier.Near;
            if (cameraVisible || isSelectedTarget || !sleepGraceElapsed)
                return Tier.FarAwake;
            return Tier.FarAsleep;
        }

        public static AnimatorCullingMode ModeFor(Tier tier, AnimatorCullingMode authored)
        {
            // An authored AlwaysAnimate is never overridden. Otherwise Near restores the authored
            // mode, FarAwake uses CullUpdateTransforms and FarAsleep culls completely.
            if (authored == AnimatorCullingMode.AlwaysAnimate)
                return AnimatorCullingMode.AlwaysAnimate;
            if (tier == Tier.Near)
                return authored;
            if (tier == Tier.FarAwake)
                return AnimatorCullingMode.CullUpdateTransforms;
            return AnimatorCullingMode.CullCompletely;
        }
    }
}
