/*
 * Keeps per-entity movement crowd control and burn damage over time, created on demand through
 * GetOrAdd and read by movement through the speed multiplier. Root and slow store end times in
 * network time: a root forces speed to zero, and a slow holds its strongest multiplier until it
 * ends. A burn keeps one source, the highest tick damage and the latest end time. Update deals one
 * tick per second on the server while the source may still attack the owner.
 */
using System;
using Mirror;
using quaviNix;
using UnityEngine;

namespace ElriTec
{
    public sealed class MageControlStatusRuntime : MonoBehaviour, IMovementSpeedModifier
    {
        private Entity owner;
        private float slowMultiplier = 1f;
        private double slowEnd;
        private double rootEnd;
        private double burnEnd;
        private double nextBurn;
        private int burnDamage;
        private Entity burnSource;
        private string burnSourceName;
        private float burnSkillDamagePercent;

        /// <summary>
        /// Root wins over slow: 0 before rootEnd, then slowMultiplier until slowEnd, then 1.
        /// </summary>
        public float MovementSpeedMultiplier =>
            NetworkTime.time < rootEnd ? 0f
            : NetworkTime.time < slowEnd ? slowMultiplier : 1f;

        private void Awake() => owner = GetComponent<Entity>();

        public static MageControlStatusRuntime GetOrAdd(Entity target)
        {
            if (target == null) return null;
            MageControlStatusRuntime existing = target.GetComponent<MageControlStatusRuntime>();
            return existing != null ? existing : target.gameObject.AddComponent<MageControlStatusRuntime>();
        }

        public void ApplySlow(float multiplier, float duration)
        {
            duration = RacialAbilityRules.ScaleIncomingCcDuration(owner, duration);
            // An expired slow resets to 1 first, so an old strong slow does not hold down a new
            // weak one. While active, the lowest multiplier and the later end win: an active 0.5
            // slow plus a new 0.7 slow stays at 0.5 and may last longer.
            if (NetworkTime.time >= slowEnd)
                slowMultiplier = 1f;
            slowMultiplier = Mathf.Min(slowMultiplier, Mathf.Clamp01(multiplier));
            slowEnd = Math.Max(slowEnd, NetworkTime.time + duration);
        }

        public void ApplyRoot(float duration, float postRootSlowMultiplier = 1f,
            float postRootSlowDuration = 0f)
        {
            duration = RacialAbilityRules.ScaleIncomingCcDuration(owner, duration);
            postRootSlowDuration = RacialAbilityRules.ScaleIncomingCcDuration(
                owner, postRootSlowDuration);
            rootEnd = Math.Max(rootEnd, NetworkTime.time + duration);
            if (postRootSlowDuration > 0f)
            {
                if (NetworkTime.time >= slowEnd)
                    slowMultiplier = 1f;
                slowMultiplier = Mathf.Min(slowMultiplier,
                    Mathf.Clamp01(postRootSlowMultiplier));
                // The follow-up slow counts from rootEnd: with a scaled 2 second root and 3 second
                // slow it ends 5 seconds from now, unless an existing slow ends later.
                slowEnd = Math.Max(slowEnd, rootEnd + postRootSlowDuration);
            }
        }

        public void ClearMovementSlows()
        {
            slowMultiplier = 1f;
            slowEnd = 0d;
        }

        public void ApplyBurn(Entity source, int damage, float duration,
            string sourceName = null, bool restartTickClock = true)
        {
            // A burn is replaced when there is no source or the old burn has expired; only then
            // does tick damage reset, otherwise the stronger damage is kept.
            bool wasReplaced = burnSource == null || NetworkTime.time >= burnEnd;
            if (wasReplaced)
                burnDamage = 0;
            burnSource = source;
            int newDamage = Mathf.Max(1, damage);
            // The name follows the stronger burn or fills an empty one; a null or empty sourceName
            // keeps the current name.
            if (newDamage >= burnDamage || string.IsNullOrEmpty(burnSourceName))
                burnSourceName = string.IsNullOrEmpty(sourceName)
                    ? burnSourceName : sourceName;
            burnDamage = Mathf.Max(burnDamage, newDamage);
            burnEnd = Math.Max(burnEnd, NetworkTime.time + duration);
            // Remembers the skill damage percent active during this call so later ticks can push
            // it again.
            if (PlayerSkillDamage.CurrentPercent > 0f)
                burnSkillDamagePercent = PlayerSkillDamage.CurrentPercent;
            // A new burn always restarts the one second tick clock, while a refresh keeps it when
            // restartTickClock is false.
            if (restartTickClock | wasReplaced)
                nextBurn = NetworkTime.time + 1d;
        }

        public bool HasBurnFrom(Entity source) =>
            source != null && burnSource == source && NetworkTime.time < burnEnd;

        private void Update()
        {
            if (!NetworkServer.active || owner == null || owner.health == null
                || owner.health.current <= 0 || NetworkTime.time >= burnEnd
                || NetworkTime.time < nextBurn || burnSource == null
                || !burnSource.CanAttack(owner))
                return;

            // Scheduled from now rather than from the old nextBurn, so a late frame pushes later
            // ticks back.
            nextBurn = NetworkTime.time + 1d;
            using (WTCombatAttribution.Push(
                string.IsNullOrEmpty(burnSourceName) ? "Burn" : burnSourceName))
            {
                // A using statement on null disposes nothing, so the percent is pushed only when
                // one was captured.
                using (burnSkillDamagePercent > 0f
                    ? PlayerSkillDamage.PushPercent(burnSkillDamagePercent) : null)
                    burnSource.combat.DealDamageAt(owner, burnDamage, 0f, 0f, 1f,
                        false);
            }
        }
    }
}
