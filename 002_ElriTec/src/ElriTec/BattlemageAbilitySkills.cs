/*
 * Defines four Battlemage skill assets; each one requires
 * BattlemageElementalStanceRuntime.IsEligible before the base checks. Arcane Slash and Arcane
 * Sweep deal physical damage and compare target health before and after each hit to find which
 * hits landed. Only then does the stance runtime resolve a premium hit and apply its physical
 * rider. Elemental Overdrive fills the empowered charges and adds a buff. Elemental Shock spends
 * one charge and branches on the current stance, with Frost adding control and Storm adding chain
 * hits. Sweep and Shock each query into a static collider buffer that all calls share.
 */
using Mirror;
using System;
using System.Collections.Generic;
using UnityEngine;
using quaviNix;

namespace ElriTec
{
    [CreateAssetMenu(menuName = "Wandering Tales Skill/Battlemage Arcane Slash")]
    public sealed class BattlemageArcaneSlashSkill : TargetDamageSkill
    {
        /// <summary>
        /// Measured between closest points, so a large target can be reached from farther away than
        /// 1.5 units between centers.
        /// </summary>
        private const float MeleeRange = 1.50f;
        /// <summary>
        /// Scales both the displayed range and the damage that is dealt, so the two stay
        /// consistent.
        /// </summary>
        private const float WeaponDamageMultiplier = 1.25f;
        public WTBattlemageStanceVfxSet stanceVfx;
        public override bool CheckSelf(Entity caster, int skillLevel)
        {
            return caster is Player player && BattlemageElementalStanceRuntime.IsEligible(player) && base.CheckSelf(caster, skillLevel);
        }

        public override bool CheckDistance(Entity caster, int skillLevel, out Vector3 destination)
        {
            // Without a target, destination is the caster position and the check fails.
            if (caster != null && caster.target != null)
            {
                destination = Utils.ClosestPoint(caster.target, caster.transform.position);
                return Utils.ClosestDistance(caster, caster.target) <= MeleeRange;
            }

            destination = caster != null ? caster.transform.position : Vector3.zero;
            return false;
        }

        private int GetArcaneSlashDamage(Entity caster, int skillLevel)
        {
            return GetCoefficientDamage(caster, skillLevel, WeaponDamageMultiplier);
        }

        public override void GetTotalDamageRange(Entity caster, int skillLevel, out int minimumDamage, out int maximumDamage)
        {
            base.GetTotalDamageRange(caster, skillLevel, out minimumDamage, out maximumDamage);
            // Example: a base range of 40–60 becomes 50–75; each bound is clamped to at least 1.
            minimumDamage = Mathf.Max(1, Mathf.RoundToInt(minimumDamage * WeaponDamageMultiplier));
            maximumDamage = Mathf.Max(1, Mathf.RoundToInt(maximumDamage * WeaponDamageMultiplier));
        }

        public override void Apply(Entity caster, int skillLevel)
        {
            // Damage is computed once and used for both the hit and the stance rider.
            int damage = GetArcaneSlashDamage(caster, skillLevel);
            // The health snapshot detects whether the hit actually removed health.
            int healthBeforeHit = caster.target.health.current;
            caster.combat.DealDamageAt(
                caster.target,
                damage,
                stunChance.Get(skillLevel),
                stunTime.Get(skillLevel),
                threatMultiplier);

            // When health did not drop, there is no premium resolution, rider or stance effect.
            if (caster.target.health.current >= healthBeforeHit)
                return;

            Player battlemage = caster as Player;
            BattlemageElementalStanceRuntime stance = battlemage != null ? battlemage.GetComponent<BattlemageElementalStanceRuntime>() : null;
            // The premium result comes from the stance runtime only after a confirmed hit; without
            // a stance runtime it is false.
            bool premium = stance != null && stance.ResolveSuccessfulPhysicalAbilityHit(battlemage);
            BattlemageElementalStanceRuntime.ApplyPhysicalRider(battlemage, caster.target, damage, premium);
            WTAlphaCombatVfx.PlayStanceHit(caster, battlemage, caster.target);
        }
    }

    [CreateAssetMenuAttribute(menuName = "Wandering Tales Skill/Battlemage Arcane Sweep")]
    public sealed class BattlemageArcaneSweepSkill : ScriptableSkill
    {
        /// <summary>
        /// Public so that other code can read the sweep reach.
        /// </summary>
        public const float Radius = 6.50f;
        private const float WeaponDamageMultiplier = 0.85f;
        private const int MaximumTargets = 5;
        private const int MaximumQueryResults = 32;
        /// <summary>
        /// A dot product of 0.5 corresponds to 60 degrees either side of facing, which gives a 120
        /// degree frontal cone.
        /// </summary>
        private const float MinimumFacingDot = 0.50f;
        /// <summary>
        /// One buffer is shared by every call, and hits beyond 32 colliders are not seen.
        /// </summary>
        private static readonly Collider[] queryResults = new Collider[MaximumQueryResults];

        public override bool CheckSelf(Entity caster, int skillLevel)
        {
            return caster is Player player && BattlemageElementalStanceRuntime.IsEligible(player) && base.CheckSelf(caster, skillLevel);
        }

        /// <summary>
        /// Needs only a living caster, because the sweep picks its own targets.
        /// </summary>
        public override bool CheckTarget(Entity caster)
        {
            return caster != null && caster.health.current > 0;
        }

        public override bool CheckDistance(Entity caster, int skillLevel, out Vector3 destination)
        {
            destination = caster != null ? caster.transform.position : Vector3.zero;
            return caster != null;
        }

        private int GetArcaneSweepDamage(Entity caster)
        {
            // Damage comes from the normal-attack coefficient alone, so skill level does not
            // change it.
            return PlayerSkillPower.OffensiveCoefficientFromNormalAttack(caster, WeaponDamageMultiplier);
        }

        private List<Entity> GetFrontalHostiles(Entity caster)
        {
            int hitCount = Physics.OverlapSphereNonAlloc(
                caster.transform.position,
                Radius,
                queryResults,
                Physics.DefaultRaycastLayers,
                QueryTriggerInteraction.Ignore);
            // Deduplicates entities that own several colliders.
            HashSet<Entity> unique = new HashSet<Entity>();
            for (int i = 0; i < hitCount; ++i)
            {
                Collider collider = queryResults[i];
                if (collider == null)
                    continue;

                Entity candidate = collider.GetComponentInParent<Entity>();
                if (candidate == null || candidate == caster || candidate.health.current <= 0 ||
                    !caster.CanAttack(candidate))
                    continue;

                Vector3 direction = candidate.transform.position - caster.transform.position;
                // Flattening keeps height out of the facing test.
                direction.y = 0f;
                // Skips candidates at the caster's position, where no direction exists, and those
                // outside the facing cone.
                if (direction.sqrMagnitude <= .001f ||
                    Vector3.Dot(caster.transform.forward, direction.normalized) < MinimumFacingDot)
                    continue;

                unique.Add(candidate);
            }

            List<Entity> ordered = new List<Entity>(unique);
            // Sorts nearest first, so the cap of 5 keeps the closest hostiles in front.
            ordered.Sort((left, right) =>
                (left.transform.position - caster.transform.position).sqrMagnitude.CompareTo(
                    (right.transform.position - caster.transform.position).sqrMagnitude));
            if (ordered.Count > MaximumTargets)
                ordered.RemoveRange(MaximumTargets, ordered.Count - MaximumTargets);
            return ordered;
        }

        public override void Apply(Entity caster, int skillLevel)
        {
            int damage = GetArcaneSweepDamage(caster);
            Player battlemage = caster as Player;
            List<Entity> affected = new List<Entity>();
            foreach (Entity target in GetFrontalHostiles(caster))
            {
                int healthBeforeHit = target.health.current;
                // Sweep hits use fixed values (no stun, threat multiplier 1) rather than the
                // asset's stun and threat settings.
                caster.combat.DealDamageAt(target, damage, stunChance: 0f, stunTime: 0f, threatMultiplier: 1f);
                // Only targets whose health dropped count as hit and receive the rider.
                if (target.health.current < healthBeforeHit)
                    affected.Add(target);
            }

            BattlemageElementalStanceRuntime stance = battlemage != null ? battlemage.GetComponent<BattlemageElementalStanceRuntime>() : null;
            // The premium hit is resolved once per cast and shared by every affected target, and
            // only when at least one hit landed.
            bool premium = affected.Count > 0 && stance != null && stance.ResolveSuccessfulPhysicalAbilityHit(battlemage);
            if (affected.Count == 0)
                return;
            foreach (Entity target in affected)
                BattlemageElementalStanceRuntime.ApplyPhysicalRider(battlemage, target, damage, premium);
        }
    }

    [CreateAssetMenu(menuName = "Wandering Tales Skill/Battlemage Elemental Overdrive")]
    public sealed class BattlemageElementalOverdriveSkill : BuffSkill
    {
        /// <summary>
        /// Returns the runtime only for an eligible player with an active stance. CheckSelf and
        /// Apply both use it, so Apply also stops if the stance is gone by then.
        /// </summary>
        private static BattlemageElementalStanceRuntime GetActiveStanceRuntime(Entity caster)
        {
            Player player = caster as Player;
            if (player == null || !BattlemageElementalStanceRuntime.IsEligible(player))
                return null;

            BattlemageElementalStanceRuntime stanceRuntime = player.GetComponent<BattlemageElementalStanceRuntime>();
            return stanceRuntime != null && stanceRuntime.HasActiveStance ? stanceRuntime : null;
        }

        public override bool CheckSelf(Entity caster, int skillLevel)
        {
            return GetActiveStanceRuntime(caster) != null && base.CheckSelf(caster, skillLevel);
        }

        public override bool CheckTarget(Entity caster)
        {
            return caster != null && caster.health.current > 0;
        }

        public override bool CheckDistance(Entity caster, int skillLevel, out Vector3 destination)
        {
            destination = caster != null ? caster.transform.position : Vector3.zero;
            return caster != null;
        }

        public override void Apply(Entity caster, int skillLevel)
        {
            Player player = caster as Player;
            BattlemageElementalStanceRuntime stanceRuntime = GetActiveStanceRuntime(caster);
            // When the charges cannot be set to maximum, no buff or effect is applied.
            if (player == null || stanceRuntime == null || !stanceRuntime.TrySetEmpoweredChargesToMaximum(player))
                return;

            player.skills.AddOrRefreshBuff(new Buff(this, skillLevel));
            SpawnEffect(caster, caster);
        }
    }

    [CreateAssetMenuAttribute(menuName = "Wandering Tales Skill/Battlemage Elemental Shock")]
    public sealed class BattlemageElementalShockSkill : TargetDamageSkill
    {
        [Min(0.1f)] public float chainRadius = 5f;
        [Min(0f)] public float normalMultiplier = 0.9f;
        [Min(0f)] public float empoweredMultiplier = 1.2f;
        /// <summary>
        /// One buffer is shared by all calls; a chain query sees at most 24 colliders.
        /// </summary>
        private static readonly Collider[] hits = new Collider[24];

        public override bool CheckSelf(Entity caster, int level)
        {
            Player player = caster as Player;
            return player != null && BattlemageElementalStanceRuntime.IsEligible(player) && player.GetComponent<BattlemageElementalStanceRuntime>() != null &&
                   player.GetComponent<BattlemageElementalStanceRuntime>().HasActiveStance && base.CheckSelf(caster, level);
        }

        public override void Apply(Entity caster, int level)
        {
            // The direct cast and the unchecked stance use rely on CheckSelf having required a
            // Player that has this runtime.
            Player player = (Player)caster;
            BattlemageElementalStanceRuntime stance = player.GetComponent<BattlemageElementalStanceRuntime>();
            // The charge is consumed first, and the result decides the multiplier and every stance
            // effect for this cast.
            bool empowered = stance.TryConsumeEmpoweredCharge(player);
            float multiplier = empowered ? empoweredMultiplier : normalMultiplier;
            int damage = GetCoefficientDamage(caster, level, multiplier);
            BattlemageElementalStance currentStance = stance.CurrentStance;
            // Frost passes a stun chance of 1 with 1.5 seconds when empowered or 0.5 seconds
            // otherwise; other stances pass no stun.
            float foundationControl = currentStance == BattlemageElementalStance.Frost
                ? (empowered ? 1.50f : .50f)
                : 0f;
            caster.combat.DealDamageAt(caster.target, damage, foundationControl > 0 ? 1f : 0f, foundationControl, threatMultiplier);
            if (currentStance == BattlemageElementalStance.Frost)
            {
                // Empowered Frost applies a root, otherwise a slow; ?. skips the call when no
                // control runtime is returned.
                MageControlStatusRuntime control = MageControlStatusRuntime.GetOrAdd(caster.target);
                if (empowered)
                    control?.ApplyRoot(1.50f, .72f, 3.50f);
                else
                    control?.ApplySlow(.72f, 3.00f);
            }
            if (currentStance != BattlemageElementalStance.Storm)
                return;

            // Storm chains to one extra target, or two when empowered.
            int jumps = empowered ? 2 : 1;
            int count = Physics.OverlapSphereNonAlloc(caster.target.transform.position, chainRadius, hits, Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore);
            // Seeding the set with the primary target keeps it from being chained; Add returning
            // false also skips duplicate entities.
            HashSet<Entity> affected = new HashSet<Entity> { caster.target };
            int spent = 0;
            // Jumps go to the first qualifying colliders in query order, not to the nearest ones.
            for (int i = 0; i < count && spent < jumps; ++i)
            {
                Entity candidate = hits[i] != null ? hits[i].GetComponentInParent<Entity>() : null;
                if (candidate == null || candidate == caster || candidate.health.current <= 0 || !caster.CanAttack(candidate) || !affected.Add(candidate))
                    continue;
                // Chain hits carry the full damage but no stun, with a threat multiplier of 1.
                caster.combat.DealDamageAt(candidate, damage, 0f, 0f, threatMultiplier: 1f);
                ++spent;
            }
        }
    }
}
