using System.Collections.Generic;
using Mirror;
using UnityEngine;
using quaviNix;

namespace ElriTec
{
    /// <summary>Warrior Active that cancels the cast of a hostile target that is casting.</summary>
    [CreateAssetMenu(menuName="Wandering Tales Skill/Warrior Interrupt")]
    public class WarriorInterruptSkill : ScriptableSkill
    {
        protected bool CheckBaseSelf(Entity caster, int skillLevel) { return base.CheckSelf(caster, skillLevel); }
        public override bool CheckSelf(Entity caster, int skillLevel)
        {
            Player wc = caster as Player;
            // Guardian and Berserker players cannot use this; non-player casters can.
            return (wc == null || (wc.specialization != SpecializationId.Guardian && wc.specialization != SpecializationId.Berserker)) && CheckBaseSelf(caster, skillLevel);
        }
        public override bool CheckTarget(Entity caster)
        {
            Entity target = caster != null ? caster.target : null;
            return target != null && caster.CanAttack(target) && target.skills != null &&
                   target.state == "CASTING" && target.skills.currentSkill >= 0;
        }
        public override bool CheckDistance(Entity caster, int skillLevel, out Vector3 destination)
        {
            destination = caster.target != null ? caster.target.ClosestPoint(caster.transform.position)
                                                : caster.transform.position;
            return caster.target != null &&
                   caster.ClosestDistance(caster.target) <= castRange.Get(skillLevel);
        }
        public override void Apply(Entity caster, int skillLevel)
        {
            // Only runs after CheckTarget confirmed the target is in the casting state.
            caster.target.skills.CancelCast(true, true);
        }
    }

    /// <summary>Warrior forward movement active.
    /// Warps the Warrior toward its target, stopping short of it. The landing point must
    /// pass spawn validation and the straight path to it must be unobstructed.</summary>
    [CreateAssetMenuAttribute(menuName="Wandering Tales Skill/Warrior Charge")]
    public class WarriorChargeSkill : ScriptableSkill
    {
        // RULE(tunable): maximum charge distance of 12 m.
        [Min(0f)] public float maximumChargeRange = 12f;

        // RULE(tunable): land 2.25 m from the target's closest point, on the caster's side.
        [Min(0f)] public float stoppingDistance = 2.25f;

        // Unlike self-centered pulses, this resolves a selected visible target and
        // therefore must keep the ScriptableSkill selection/visibility precondition.
        protected bool CheckBaseSelf(Entity caster, int skillLevel) { return base.CheckSelf(caster, skillLevel); }
        public override bool CheckSelf(Entity caster, int skillLevel)
        {
            Player wc = caster as Player;
            return (wc == null || wc.specialization != SpecializationId.Guardian) && CheckBaseSelf(caster, skillLevel);
        }

        public override bool CheckTarget(Entity caster)
        {
            return caster != null && caster.target != null && caster.CanAttack(caster.target);
        }

        public override bool CheckDistance(Entity caster, int skillLevel, out Vector3 destination)
        {
            destination = caster.target != null ? caster.target.ClosestPoint(caster.transform.position)
                                                : caster.transform.position;
            return caster.target != null && caster.ClosestDistance(caster.target) <= maximumChargeRange;
        }

        public override void Apply(Entity caster, int skillLevel)
        {
            Player player = caster as Player;
            if (player == null || caster.target == null || player.movement == null) return;

            // Choose the stop point on the ground ray from the target back toward the caster,
            // then snap it onto walkable navigation data.
            Vector3 targetPoint = caster.target.ClosestPoint(caster.transform.position);
            Vector3 travelDirection = caster.transform.position - targetPoint; travelDirection.y = 0f;
            // Already within stopping distance on the ground plane, so the charge does nothing.
            if (travelDirection.sqrMagnitude <= stoppingDistance * stoppingDistance) return;
            // The stop point sits stoppingDistance from the target's closest point, on the
            // caster's side.
            Vector3 plannedDestination = targetPoint + travelDirection.normalized * stoppingDistance;
            Vector3 destination = player.movement.NearestValidDestination(plannedDestination);
            // The snapped point must still be a valid spawn point or the charge is cancelled.
            if (!player.movement.IsValidSpawnPoint(destination)) return;

            // RULE(tunable): Charge never passes through obstacles to reach its stop point.
            // Colliders belonging to the caster or its target do not count as obstructions.
            Vector3 start = caster.transform.position + Vector3.up * 0.5f;
            Vector3 end = destination + Vector3.up * 0.5f;
            // Every hit on the line is checked, so a collider of the caster or target in front of
            // a wall does not let the charge through.
            foreach (RaycastHit obstruction in Physics.RaycastAll(start, end - start, Vector3.Distance(start, end), Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore))
                if (!obstruction.collider.transform.IsChildOf(caster.transform) &&
                    !obstruction.collider.transform.IsChildOf(caster.target.transform))
                    return;

            WTAlphaCombatVfx.PlayMovement(name, caster, caster.transform.position, destination);
            player.movement.Warp(destination);
        }
    }

    /// <summary>
    /// Warrior Cleave: frontal sweep around the caster. Every living enemy inside the cast
    /// range and inside a forward cone is ranked nearest first, and up to the target cap each
    /// takes one reduced weapon-damage event with its own stun-chance roll.
    /// </summary>
    [CreateAssetMenu(menuName="Wandering Tales Skill/Warrior Cleave")]
    public sealed class WarriorCleaveSkill : DamageSkill
    {
        // RULE(tunable): maximum number of targets struck per cast.
        [Min(1)] public int maximumTargets = 4;

        // RULE(tunable): minimum dot product between the caster's facing and the direction to a target.
        [Range(-1f, 1f)] public float minimumFacingDot = 0.2f;

        // RULE(tunable): fraction of the weapon-derived damage dealt to each target.
        [Min(0f)] public float weaponDamageMultiplier = 0.75f;

        public override bool CheckSelf(Entity caster, int skillLevel)
        {
            Player wc = caster as Player;
            return (wc == null || wc.specialization != SpecializationId.Berserker) &&
                   base.CheckSelf(caster, skillLevel);
        }

        public override bool CheckTarget(Entity caster)
        {
            return caster != null && caster.health.current > 0;
        }

        public override bool CheckDistance(Entity caster, int skillLevel, out Vector3 destination)
        {
            destination = caster.transform.position;
            return true;
        }

        public override void GetTotalDamageRange(Entity caster, int skillLevel, out int minimumDamage, out int maximumDamage)
        {
            base.GetTotalDamageRange(caster, skillLevel, out minimumDamage, out maximumDamage);
            // The preview range is scaled by the same multiplier as the real hit and floored at 1.
            minimumDamage = Mathf.Max(1, Mathf.RoundToInt(minimumDamage * weaponDamageMultiplier));
            maximumDamage = Mathf.Max(1, Mathf.RoundToInt(maximumDamage * weaponDamageMultiplier));
        }

        /// <summary>One shared weapon meaning for preview (above) and the resolved splash.</summary>
        int GetWeaponDamage(Entity caster, int skillLevel) { return GetCoefficientDamage(caster, skillLevel, weaponDamageMultiplier); }

        // Shared overlap buffer for the sweep.
        static readonly Collider[] hitsBuffer = new Collider[64];

        public override void Apply(Entity caster, int skillLevel)
        {
            int hitCount = Physics.OverlapSphereNonAlloc(caster.transform.position, castRange.Get(skillLevel), hitsBuffer);
            HashSet<Entity> unique = new HashSet<Entity>();
            List<Entity> ranked = new List<Entity>();
            Vector3 origin = caster.transform.position;
            // Facing is flattened, so height does not change the cone.
            Vector3 forward = caster.transform.forward; forward.y = 0f; forward.Normalize();

            for (int i = 0; i < hitCount; ++i)
            {
                Entity candidate = hitsBuffer[i].GetComponentInParent<Entity>();
                // Dead, hostile-check failures and the caster are removed before the cone test.
                if (candidate == null || candidate == caster || candidate.health.current <= 0 || !caster.CanAttack(candidate)) continue;
                if (!unique.Add(candidate)) continue;
                Vector3 toward = candidate.transform.position - origin; toward.y = 0f;
                // Targets standing on the caster's spot have no direction and are skipped.
                if (toward.sqrMagnitude <= 0.0001f) continue;
                // At 0.2 the cone is about 78 degrees either side of facing.
                if (Vector3.Dot(forward, toward.normalized) < minimumFacingDot) continue;
                ranked.Add(candidate);
            }

            // Nearest first, so the target cap keeps the closest enemies.
            ranked.Sort((left, right) =>
            {
                Vector3 l = left.transform.position - origin, r = right.transform.position - origin;
                return l.sqrMagnitude.CompareTo(r.sqrMagnitude);
            });

            // Damage is computed once and every struck target takes the same amount, with its own
            // stun roll.
            int weaponDamage = GetWeaponDamage(caster, skillLevel);
            int limit = Mathf.Min(maximumTargets, ranked.Count);
            for (int i = 0; i < limit; ++i)
                caster.combat.DealDamageAt(ranked[i], weaponDamage, stunChance.Get(skillLevel), stunTime.Get(skillLevel), threatMultiplier);
        }
    }

    /// <summary>
    /// Warrior Party Burst: self-centered Active for Guardian and Berserker players that applies
    /// the shared party major effect when it can be cast.
    /// </summary>
    [CreateAssetMenu(menuName="Wandering Tales Skill/Party Burst")]
    public sealed class WarriorPartyBurstSkill : ScriptableSkill
    {
        public override bool CheckSelf(Entity caster, int skillLevel)
        {
            // Only Guardian and Berserker players qualify, and the shared party effect must be
            // castable.
            return caster is Player wc &&
                   (wc.specialization == SpecializationId.Guardian || wc.specialization == SpecializationId.Berserker) &&
                   SharedPartyMajor.CanCast(wc) &&
                   base.CheckSelf(caster, skillLevel);
        }

        public override bool CheckTarget(Entity caster)
        {
            return caster is Player;
        }

        public override bool CheckDistance(Entity caster, int skillLevel, out Vector3 destination)
        {
            destination = caster != null ? caster.transform.position : Vector3.zero;
            return caster is Player;
        }

        public override void Apply(Entity caster, int skillLevel)
        {
            Player wc = caster as Player;
            if (wc == null) return;
            SharedPartyMajor.Apply(wc);
        }
    }
}
