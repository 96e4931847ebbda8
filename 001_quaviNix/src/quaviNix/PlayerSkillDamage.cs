/*
 * Keeps process-wide ambient state for skill damage scaling as nested IDisposable scopes: an
 * execution identity, an Enter depth with its active percent, a suppression count and an explicit
 * percent override. Each scope captures the values it replaces and restores them on dispose, so
 * scopes must close in reverse order of opening. Damage code reads CurrentPercent or
 * ShouldScaleOutgoing and scales through Apply.
 */
using System;

namespace quaviNix
{
    public static class PlayerSkillDamage
    {
        private static int depth;
        private static int suppress;
        private static float activePercent;
        private static float overridePercent;
        private static int overrideDepth;
        private static ScriptableSkill currentExecutionSkill;
        private static Entity currentExecutionCaster;
        private static int currentExecutionId;
        private static int nextExecutionId;

        public static ScriptableSkill CurrentExecutionSkill => currentExecutionSkill;
        public static Entity CurrentExecutionCaster => currentExecutionCaster;
        public static int CurrentExecutionId => currentExecutionId;

        public static event Action<int> ExecutionScopeEnded;

        /// <summary>Opens a nestable execution identity; ending the scope restores the previous one.</summary>
        public static IDisposable BeginExecution(ScriptableSkill skill, Entity caster)
        {
            ScriptableSkill previousSkill = currentExecutionSkill;
            Entity previousCaster = currentExecutionCaster;
            int previousId = currentExecutionId;
            // Ids wrap from int.MaxValue back to 1, so a live scope never gets 0, which is the id
            // before any execution.
            nextExecutionId = nextExecutionId == int.MaxValue ? 1 : nextExecutionId + 1;
            int id = nextExecutionId;
            currentExecutionSkill = skill;
            currentExecutionCaster = caster;
            currentExecutionId = id;
            return new Scope(() => {
                currentExecutionSkill = previousSkill;
                currentExecutionCaster = previousCaster;
                currentExecutionId = previousId;
                // Subscribers receive the id of the scope that just closed, after the previous
                // identity has been restored.
                ExecutionScopeEnded?.Invoke(id);
            });
        }

        public static bool IsActive => depth > 0 && suppress <= 0;
        /// <summary>
        /// A pushed override wins even outside Enter. Otherwise, the active percent counts only
        /// inside an unsuppressed Enter. Negative values read as 0.
        /// </summary>
        public static float CurrentPercent => overrideDepth > 0 ? UnityEngine.Mathf.Max(0f, overridePercent) : IsActive ? UnityEngine.Mathf.Max(0f, activePercent) : 0f;

        public static IDisposable Enter(Entity caster, ScriptableSkill skill)
        {
            // Non-player casters, null skills and normal attacks still raise the depth, but they
            // leave the inherited percent unchanged.
            bool scalable = caster is Player && skill != null && !PlayerNormalAttackGate.IsNormalAttack(skill);
            float percent = scalable ? EquipmentSecondaryStatEffects.GetEquippedSkillDamagePercent(caster.equipment) : 0f;
            depth++;
            float previous = activePercent;
            if (scalable) activePercent = percent;
            return new Scope(() => { depth = UnityEngine.Mathf.Max(0, depth - 1); activePercent = previous; });
        }

        public static IDisposable Suppress()
        {
            suppress++;
            return new Scope(() => suppress = UnityEngine.Mathf.Max(0, suppress - 1));
        }

        public static IDisposable PushPercent(float percent)
        {
            overrideDepth++;
            float previous = overridePercent;
            overridePercent = UnityEngine.Mathf.Max(0f, percent);
            return new Scope(() => { overrideDepth = UnityEngine.Mathf.Max(0, overrideDepth - 1); overridePercent = previous; });
        }
        public static int Apply(Entity caster, int amount)
        {
            // When no scope supplies a positive percent, the caster's equipped percent is used
            // instead.
            return Apply(amount, CurrentPercent > 0f ? CurrentPercent : EquipmentSecondaryStatEffects.GetEquippedSkillDamagePercent(caster != null ? caster.equipment : null));
        }

        public static int Apply(int amount, float percent)
        {
            if (amount <= 0 || percent <= 0f) return amount;
            // Example: 100 at 0.15 gives 115. Amounts or percents of zero or less pass through
            // unchanged.
            return UnityEngine.Mathf.Max(1, UnityEngine.Mathf.RoundToInt(amount * (1f + percent)));
        }

        /// <summary>
        /// Self-damage, non-player attackers, suppressed scopes and normal-attack hits are not
        /// scaled.
        /// </summary>
        public static bool ShouldScaleOutgoing(Entity attacker, Entity victim)
            => attacker is Player && victim != null && attacker != victim && suppress <= 0 && !CombatAutoAttack.IsNormalAttackHit && CurrentPercent > 0f;

        public static int ScaleOutgoing(Entity attacker, Entity victim, int amount)
        {
            return ShouldScaleOutgoing(attacker, victim) ? Apply(amount, CurrentPercent) : amount;
        }

        private sealed class Scope : IDisposable
        {
            private readonly Action dispose;
            private bool disposed;
            public Scope(Action onDispose) => dispose = onDispose;
            public void Dispose()
            {
                // A second Dispose does nothing, so counters cannot be decremented twice and the
                // end event cannot be raised again.
                if (disposed) return;
                disposed = true;
                dispose();
            }
        }
    }

    internal static class PlayerNormalAttackGate
    {
        /// <summary>
        /// Matches by a case-sensitive ordinal prefix on the asset name.
        /// </summary>
        public static bool IsNormalAttack(ScriptableSkill skill)
            => skill != null &&
               !string.IsNullOrEmpty(skill.name) &&
               skill.name.StartsWith("Normal Attack", StringComparison.Ordinal);
    }
}
