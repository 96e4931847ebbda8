/*
 * Collects, per skill execution, which victims a player's skill actually damaged on the server, so
 * body-impact effects play only on resolved hits. Damage events are recorded only when they match
 * the caster and skill of the open execution scope. Collect hands the victims to the caller and
 * discards that execution's entries, and the scope-ended event discards anything left uncollected.
 */
using System;
using System.Collections.Generic;
using quaviNix;
using UnityEngine;

namespace ElriTec
{
    // Exact post-resolution melee target list used by every body-impact VFX.
    public static class WTMeleeHitFeedback
    {
        public const int MaxTargetsPerCast = 6;
        const int MaxRecordedTargetsPerApply = 64;

        struct Hit
        {
            public int executionId;
            public Entity attacker;
            public Entity victim;
        }

        static readonly List<Hit> hits = new List<Hit>(32);

        /// <summary>
        /// SubsystemRegistration runs before BeforeSceneLoad, so a new play session starts with no
        /// handlers and an empty list even when statics survive between sessions.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetStatics()
        {
            Combat.onServerDamageResolved -= Record;
            PlayerSkillDamage.ExecutionScopeEnded -= ClearExecution;
            hits.Clear();
        }

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        static void Install()
        {
            Combat.onServerDamageResolved -= Record;
            Combat.onServerDamageResolved += Record;
            PlayerSkillDamage.ExecutionScopeEnded -= ClearExecution;
            PlayerSkillDamage.ExecutionScopeEnded += ClearExecution;
        }

        static void Record(Entity attacker, Entity victim, int amount, float threat)
        {
            RecordDamageResolved(attacker, victim, amount);
        }

        internal static void RecordDamageResolved(Entity attacker, Entity victim, int amount)
        {
            // Only the exact skill calculation that opened the execution scope
            // may own this queue. Attack/combat damage can overlap a future cast.
            int execution = PlayerSkillDamage.CurrentExecutionId;
            Entity expectedCaster = PlayerSkillDamage.CurrentExecutionCaster;
            if (execution == 0 || PlayerSkillDamage.CurrentExecutionSkill == null ||
                expectedCaster == null || attacker != expectedCaster ||
                victim == null || victim == expectedCaster || amount <= 0) return;

            int recorded = 0;
            for (int i = 0; i < hits.Count; ++i)
            {
                // Each victim is kept once per execution, so a skill that damages the same target
                // several times still yields one impact for it.
                if (hits[i].executionId == execution && hits[i].victim == victim) return;
            }
            for (int i = 0; i < hits.Count; ++i)
                if (hits[i].executionId == execution) recorded++;
            // At most 64 entries per execution are stored, while Collect returns only the first
            // six of them.
            if (recorded >= MaxRecordedTargetsPerApply) return;
            hits.Add(new Hit {
                executionId = execution, attacker = attacker, victim = victim
            });
        }

        // Caller-owned list, bounded by MaxTargetsPerCast, in recording order.
        public static int Collect(ScriptableSkill ability, Entity attacker, List<Entity> into)
        {
            if (into == null) throw new ArgumentNullException("into");
            into.Clear();
            int execution = PlayerSkillDamage.CurrentExecutionId;
            if (execution == 0 || ability == null || attacker == null ||
                PlayerSkillDamage.CurrentExecutionSkill != ability ||
                PlayerSkillDamage.CurrentExecutionCaster != attacker) return 0;
            // Example: with eight recorded victims, the first six are returned in recording order,
            // and ClearExecution then removes all eight, so a second Collect in the same execution
            // returns 0.
            for (int i = 0; i < hits.Count && into.Count < MaxTargetsPerCast; ++i)
            {
                if (hits[i].executionId != execution || hits[i].attacker != attacker ||
                    hits[i].victim == null) continue;
                into.Add(hits[i].victim);
            }
            ClearExecution(execution);
            return into.Count;
        }

        static void ClearExecution(int executionId)
        {
            // Iterating backwards keeps RemoveAt from skipping the entry that slides into the
            // removed slot.
            for (int i = hits.Count - 1; i >= 0; --i)
                if (hits[i].executionId == executionId) hits.RemoveAt(i);
        }
    }
}
