/*
 * Scout backstep that moves the caster a set distance straight backwards, then grants the Evasive
 * Footing buff. The checks need only a living Scout. Apply aborts without moving when the
 * navigable landing point strays from the retreat line, is too far or too close, is not a valid
 * spawn point, or is blocked by geometry.
 */
using UnityEngine;

namespace ElriTec
{
    [CreateAssetMenu(menuName = "Wandering Tales Skill/Scout Backstep")]
    public sealed class ScoutBackstepSkill : quaviNix.ScriptableSkill
    {
        [Min(0f)] public float distance = 10f;
        public quaviNix.BuffSkill evasiveFooting;

        public override bool CheckSelf(quaviNix.Entity caster, int skillLevel)
        {
            var player = caster as quaviNix.Player;
            return player != null && player.baseClass == quaviNix.PlayerBaseClass.Scout && base.CheckSelf(caster, skillLevel);
        }

        public override bool CheckTarget(quaviNix.Entity caster)
        {
            return caster != null && caster.health.current > 0;
        }

        public override bool CheckDistance(quaviNix.Entity caster, int skillLevel, out Vector3 destination)
        {
            destination = caster != null ? caster.transform.position : Vector3.zero;
            return caster != null;
        }

        public override void Apply(quaviNix.Entity caster, int skillLevel)
        {
            var scout = caster as quaviNix.Player;
            if (scout == null || scout.movement == null) return;

            // Backwards is flattened onto the ground plane; a caster facing straight up or down
            // has no horizontal direction, so the step aborts.
            Vector3 retreatDirection = -caster.transform.forward;
            retreatDirection.y = 0f;
            if (retreatDirection.sqrMagnitude <= 0.001f) return;
            retreatDirection.Normalize();

            Vector3 origin = caster.transform.position;
            Vector3 desired = scout.movement.NearestValidDestination(origin + retreatDirection * distance);
            Vector3 actual = desired - origin;
            actual.y = 0f;

            // Rejects a landing point that moves less than about 0.03 units, bends more than 60
            // degrees away from straight back, or overshoots distance by more than 0.1.
            if (actual.sqrMagnitude <= 0.001f || Vector3.Dot(actual.normalized, retreatDirection) <= 0.5f ||
                actual.magnitude > distance + 0.1f || !scout.movement.IsValidSpawnPoint(desired)) return;

            // Casts between points half a unit above origin and landing across every layer but 2;
            // any hit outside the caster's own hierarchy cancels the move.
            Vector3 head = origin + Vector3.up * 0.5f;
            Vector3 landing = desired + Vector3.up * 0.5f;
            foreach (RaycastHit blocker in Physics.RaycastAll(head, landing - head, Vector3.Distance(head, landing), ~(1 << 2), QueryTriggerInteraction.Ignore))
                if (!blocker.collider.transform.IsChildOf(caster.transform)) return;

            WTAlphaCombatVfx.PlayMovement(name, scout, origin, desired);

            // Character-controller movement gets a server-driven displacement, and any other
            // movement type is warped.
            var playerMovement = scout.movement as quaviNix.PlayerCharacterControllerMovement;
            if (playerMovement != null) playerMovement.ServerBeginForcedDisplacement(desired);
            else scout.movement.Warp(desired);

            // The assigned buff asset wins; otherwise it is loaded from Resources. It is applied
            // at level 1 whatever the skillLevel.
            quaviNix.BuffSkill bonus = evasiveFooting != null
                ? evasiveFooting
                : Resources.Load<quaviNix.BuffSkill>("Skills/Scout/Evasive Footing");
            if (bonus != null && scout.skills != null)
                scout.skills.AddOrRefreshBuff(new quaviNix.Buff(bonus, 1));
        }
    }
}
