/*
 * Pure decision helpers for monster AI, all driven by the flags, positions and times the caller
 * passes in, with no state kept between calls. They pick a target action, throttle path requests,
 * measure progress on the horizontal plane only, detect a stalled pursuit and choose how to
 * recover from it, and check leash and home distances.
 */
using UnityEngine;

namespace quaviNix
{
    public static class MonsterAIStabilityRules
    {
        public const float DestinationChangeThreshold = 0.5f;
        public const float ProgressDistanceThreshold = 0.25f;
        public const float ProgressSampleInterval = 1f;
        public const float PursuitStallTimeout = 4f;
        public const float HomeArrivalTolerance = 0.2f;
        public const float HomePathRetryInterval = 1f;

        /// <summary>
        /// the checks run in priority order, so death beats stun, and a missing or invalid target
        /// beats everything below it. the leash is checked before the attack skill, so a monster
        /// outside its leash returns home even if it has no skill.
        /// </summary>
        public static MonsterTargetAction DecideTargetAction(
            bool monsterAlive,
            bool stunned,
            bool hasTarget,
            bool targetAlive,
            bool targetValid,
            bool insideLeash,
            bool hasAttackSkill,
            bool insideAttackRange)
        {
            if (!monsterAlive) return MonsterTargetAction.Dead;
            if (stunned) return MonsterTargetAction.Stunned;
            if (!hasTarget || !targetAlive || !targetValid) return MonsterTargetAction.None;
            if (!insideLeash) return MonsterTargetAction.ReturnHome;
            if (!hasAttackSkill) return MonsterTargetAction.None;
            if (!insideAttackRange) return MonsterTargetAction.Pursue;
            return MonsterTargetAction.Attack;
        }

        public static bool ShouldRequestDestination(
            bool hasPreviousRequest,
            bool pathPending,
            bool hasPath,
            Vector3 previousDestination,
            Vector3 requestedDestination,
            float previousStoppingDistance,
            float requestedStoppingDistance,
            double now,
            double nextRequestAt)
        {
            // the time gate comes first, so nothing is requested before nextRequestAt, even the
            // first request. while a path is still pending no new one is sent, and a missing path
            // always asks again.
            if (now < nextRequestAt) return false;
            if (!hasPreviousRequest) return true;
            if (pathPending) return false;
            if (!hasPath) return true;

            // e.g. a destination moved 0.3 horizontally with an unchanged stopping distance gives
            // false, while a stopping distance change from 1.0 to 1.2 gives true.
            return HasMeaningfulProgress(previousDestination, requestedDestination, DestinationChangeThreshold) ||
                   Mathf.Abs(previousStoppingDistance - requestedStoppingDistance) >= 0.1f;
        }

        public static bool HasMeaningfulProgress(Vector3 previous, Vector3 current)
        {
            return HasMeaningfulProgress(previous, current, ProgressDistanceThreshold);
        }

        public static bool HasMeaningfulProgress(Vector3 previous, Vector3 current, float threshold)
        {
            // height is dropped, so a pure vertical change never counts. comparing squared lengths
            // avoids a square root. a negative threshold becomes 0, which makes any pair count as
            // progress.
            Vector2 previousHorizontal = new Vector2(previous.x, previous.z);
            Vector2 currentHorizontal = new Vector2(current.x, current.z);
            float minimumDistance = Mathf.Max(0, threshold);

            return (currentHorizontal - previousHorizontal).sqrMagnitude >= minimumDistance * minimumDistance;
        }

        public static bool IsStalled(double now, double lastProgressAt, double timeout)
        {
            // a timeout of 0 or less turns stall detection off.
            return timeout > 0 && now - lastProgressAt >= timeout;
        }

        public static bool ShouldAbandonStalledPursuit(
            bool monsterAlive,
            bool stunned,
            bool targetAlive,
            bool targetOutsideAttackRange,
            bool insideLeash,
            double now,
            double lastProgressAt)
        {
            return monsterAlive &&
                   !stunned &&
                   targetAlive &&
                   targetOutsideAttackRange &&
                   insideLeash &&
                   IsStalled(now, lastProgressAt, PursuitStallTimeout);
        }

        public static MonsterPursuitRecoveryAction DecidePursuitRecovery(bool stalled, int recoveryAttempts)
        {
            if (!stalled) return MonsterPursuitRecoveryAction.None;
            // the first stall retries the path, and any later stall sends the monster home.
            return recoveryAttempts <= 0
                ? MonsterPursuitRecoveryAction.RetryPath
                : MonsterPursuitRecoveryAction.ReturnHome;
        }

        public static bool IsBeyondLeash(float homeDistance, float leashDistance)
        {
            // a negative leash is treated as 0, so any positive distance is beyond it.
            return homeDistance > Mathf.Max(0, leashDistance);
        }

        public static bool HasReachedHome(float homeDistance, float arrivalTolerance)
        {
            return homeDistance <= Mathf.Max(0, arrivalTolerance);
        }

        public static bool MayAcquireTarget(bool returningHome, double now, double allowedAt)
        {
            return !returningHome && now >= allowedAt;
        }

        public static float ApproachStoppingDistance(float castRange, float approachRatio)
        {
            // e.g. castRange 5 with ratio 0.8 gives 4, and ratio 0 is raised to 0.1, giving 0.5.
            return Mathf.Max(0, castRange) * Mathf.Clamp(approachRatio, 0.1f, 1);
        }
    }
}
