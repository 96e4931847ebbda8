/*
 * Answers capability questions about training targets by looking for marker interfaces on an
 * entity. It also decides whether one living entity can strike another: the straight path between
 * them on the navigation mesh must be unbroken.
 */
using UnityEngine;
using UnityEngine.AI;

namespace quaviNix {
    /// <summary>
    /// Shared capability and contact rules for training targets.
    /// </summary>
    public static class WTTrainingTargetRules {
        public static bool IsAttackableTrainingTarget(Entity entity) {
            // GetComponent with an interface type finds any component that implements it. The is
            // test turns a missing component into false.
            return entity != null && entity.GetComponent(typeof(IWTAttackableTrainingTarget)) is IWTAttackableTrainingTarget;
        }

        public static bool IsHealingTrainingTarget(Entity entity) {
            return entity != null && entity.GetComponent(typeof(IWTHealingTrainingTarget)) is IWTHealingTrainingTarget;
        }

        public static bool IsTrainingDamageSource(Entity entity) {
            return entity != null && entity.GetComponent(typeof(IWTTrainingDamageSource)) is IWTTrainingDamageSource;
        }

        public static bool CanStrikeTrainingTarget(Entity attacker, Entity target) {
            if (attacker == null || target == null || attacker == target) return false;
            if (attacker.health == null || target.health == null) return false;
            if (attacker.health.current <= 0 || target.health.current <= 0) return false;
            NavMeshHit navMeshHit;
            // NavMesh.Raycast returns true when it meets a mesh edge, so the negation means the
            // path between the two positions is clear.
            return !NavMesh.Raycast(attacker.transform.position, target.transform.position, out navMeshHit, NavMesh.AllAreas);
        }

        public static int ClampNonLethalPlayerDamage(int currentHealth, int damageDealt) {
            // Damage is capped so at least 1 health remains. With 10 health, 15 damage becomes 9;
            // with 1 or less health, damage becomes 0.
            return Mathf.Min(damageDealt, Mathf.Max(0, currentHealth - 1));
        }
    }
}
