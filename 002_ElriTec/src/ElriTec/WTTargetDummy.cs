/*
 * Turns a monster into a stationary server-side training target. When the server starts, it stops
 * movement, zeroes rewards, sizes health to HealthPool and disables the aggro trigger, then
 * listens for damage events. Health is refilled on the damage event that reaches zero and, from
 * Update, once ResetAfterSeconds pass without combat.
 */
using Mirror;
using UnityEngine;
using quaviNix;

namespace ElriTec
{
    /// <summary>
    /// Training target with an enormous health pool. Health is refilled as soon
    /// as it drops to zero, and again once the target has been out of combat
    /// for a while. Aggro is always allowed.
    /// </summary>
    [RequireComponent(typeof(Monster))]
    [DisallowMultipleComponent]
    public sealed class WTTargetDummy : NetworkBehaviour, IMonsterAggroHandler, IWTAttackableTrainingTarget
    {
        public const int HealthPool = 10000000;
        public const float ResetAfterSeconds = 10.0f;

        Monster monster;

        public override void OnStartServer()
        {
            gameObject.name = "Target Dummy";
            monster = GetComponent<Monster>();
            ApplyServerSetup(monster);
            // Paired with the RemoveListener in OnStopServer, so a stopped server leaves no
            // callback on the combat component.
            if (monster.combat != null)
                monster.combat.onServerReceivedDamage.AddListener(OnDamaged);
        }

        public override void OnStopServer()
        {
            if (monster != null && monster.combat != null)
                monster.combat.onServerReceivedDamage.RemoveListener(OnDamaged);
        }

        void Update()
        {
            if (!NetworkServer.active || monster == null || monster.health == null)
                return;

            // Checked every server frame against network time; clients never change health here.
            if (ShouldRestore(monster.health.current, monster.health.max, NetworkTime.time, monster.lastCombatTime, ResetAfterSeconds))
                monster.health.current = monster.health.max;
        }

        public bool HandleAggro(Monster owner, Entity attacker) => true;

        [Server]
        void OnDamaged(Entity attacker, int damageDealt)
        {
            if (monster == null || monster.health == null)
                return;

            // Refills at once, so the dummy never stays dead between the damage event and the next
            // Update.
            if (monster.health.current <= 0)
                monster.health.current = monster.health.max;
        }

        /// <summary>
        /// Example: 9,999,000 of 10,000,000 health, last combat at 94 s and now 105 s gives 11 ≥
        /// 10, so true. A full pool is never restored, and zero or less always is.
        /// </summary>
        public static bool ShouldRestore(int current, int maximum, double now, double lastCombatTime, float delay)
        {
            if (current <= 0)
                return true;
            if (current >= maximum)
                return false;
            return now - lastCombatTime >= delay;
        }

        public static void ApplyServerSetup(Monster monster)
        {
            if (monster == null)
                return;

            monster.moveProbability = 0.0f;
            monster.moveDistance = 0.0f;
            monster.rewardExperience = 0;
            monster.rewardSkillExperience = 0;

            if (monster.health != null)
            {
                // Set the base health to the full pool, then compensate for any
                // other contributions so that the maximum equals the pool.
                monster.health.baseHealth = new LinearInt { baseValue = HealthPool, bonusPerLevel = 0 };
                monster.health.baseRecoveryRate = 0;
                // Example: if other contributions make max 10,000,500, the base becomes 9,999,500
                // so max lands on 10,000,000, provided those contributions do not scale with the
                // base. Mathf.Max keeps the base at least 1.
                int adjustment = monster.health.max - HealthPool;
                if (adjustment != 0)
                    monster.health.baseHealth = new LinearInt { baseValue = Mathf.Max(1, HealthPool - adjustment), bonusPerLevel = 0 };
                monster.health.current = monster.health.max;
            }

            var agent = monster.GetComponent<UnityEngine.AI.NavMeshAgent>();
            // The agent is stopped and detached only when it is on a NavMesh; an agent off the
            // mesh is left alone.
            if (agent != null && agent.isOnNavMesh)
            {
                agent.ResetPath();
                agent.isStopped = true;
                agent.updatePosition = false;
                agent.updateRotation = false;
            }

            // Disable the child aggro trigger so the dummy does not detect anyone.
            var aggroArea = monster.GetComponentInChildren<AggroArea>(true);
            if (aggroArea != null)
            {
                var collider = aggroArea.GetComponent<Collider>();
                if (collider != null) collider.enabled = false;
                aggroArea.enabled = false;
            }
        }
    }
}
