/*
 * Implements several Bloodbound base abilities in one skill asset, and the mode field picks the
 * branch that every check and Apply takes. CheckSelf gates casting on base class, specialization,
 * weapon (for Mend), a nearby target (for Sweep) and whether the health cost can be paid.
 * CheckTarget and CheckDistance need a hostile target in range only for modes other than Mend,
 * Ward, Rush and Sweep. Apply repeats the Sweep scan and the payment when the skill fires, then
 * heals, sets a ward, warps forward, interrupts or deals damage. The static helpers hold the rules
 * that both the check path and the apply path share.
 */
using System;
using System.Collections.Generic;
using Mirror;
using quaviNix;
using UnityEngine;

namespace ElriTec
{
    [CreateAssetMenu(
        menuName = "Wandering Tales Skill/Bloodbound Base Ability"
    )]
    /// <summary>Eligibility, payment, cost calculation and write facade for shared Bloodbound base abilities.</summary>
    public sealed class BloodboundBaseAbilitySkill : ScriptableSkill
    {
        /// <summary>
        /// Chooses which branch CheckSelf, CheckTarget, CheckDistance and Apply take.
        /// </summary>
        public BloodboundBaseAbilityMode mode;

        /// <summary>
        /// Flat bonus added to normal-attack power for Slash and Sweep damage; the sum is floored
        /// at 1.
        /// </summary>
        [Min(0)] public int directDamage = 8;
        [Min(0)] public int healAmount = 18;
        /// <summary>
        /// Fraction of health (0.02 means 2%) that paying modes must be able to afford in CheckSelf
        /// and that Apply charges through BloodboundRuntime.
        /// </summary>
        [Min(0f)] public float healthCostPercent = 0.02f;
        /// <summary>
        /// Radius of the sphere around the caster that Sweep scans, both in CheckSelf and again in
        /// Apply.
        /// </summary>
        [Min(0f)] public float radius = 4;
        /// <summary>
        /// Duration and multiplier passed to SetDefense on the Bloodmender protection runtime when
        /// Ward is applied.
        /// </summary>
        [Min(0f)] public float wardDuration = 5;
        [Min(0f)] public float wardMultiplier = 0.85f;
        /// <summary>
        /// Distance ahead along the caster's facing that Rush aims for before the point is snapped
        /// to a valid destination.
        /// </summary>
        [Min(0f)] public float rushDistance = 4;

        /// <summary>
        /// A player with no specialization may use every mode; for example, a Bloodmender asking
        /// for Sweep gets false.
        /// </summary>
        public static bool UsableBy(SpecializationId specialization, BloodboundBaseAbilityMode ability)
        {
            if (specialization == SpecializationId.None) return true;
            if (ability == BloodboundBaseAbilityMode.Mend)
                return specialization == SpecializationId.Bloodforged || specialization == SpecializationId.Bloodmender;
            // Besides Mend, only Bloodforged can use any mode, and only Sweep or Rebuke.
            return specialization == SpecializationId.Bloodforged && (ability == BloodboundBaseAbilityMode.Sweep || ability == BloodboundBaseAbilityMode.Rebuke);
        }

        /// <summary>
        /// Mend needs a weapon category that matches the specialization: Bloodforged and
        /// unspecialized players need the two-handed warrior sword, and Bloodmender needs the
        /// scepter; a null category or any other specialization gives false.
        /// </summary>
        public static bool BloodMendWeaponAllowed(SpecializationId specialization, string weaponCategory)
        {
            return specialization == SpecializationId.Bloodforged && weaponCategory == "WeaponWarriorTwoHandedSword"
                || specialization == SpecializationId.Bloodmender && weaponCategory == "WeaponScepter"
                || specialization == SpecializationId.None && weaponCategory == "WeaponWarriorTwoHandedSword";
        }

        /// <summary>
        /// Heals 12, plus 3.5% of the cost-basis maximum health, plus 2.2 per point of
        /// intelligence, with negative inputs clamped to 0 and a result of at least 1; for example,
        /// 400 health and 10 intelligence give 12 + 14 + 22 = 48.
        /// </summary>
        public static int CalculateBloodMendAmount(int costBasisMaximumHealth, int totalIntelligence)
        {
            float safeMaximum = Mathf.Max(0, costBasisMaximumHealth);
            float safeIntelligence = Mathf.Max(0, totalIntelligence);
            return Mathf.Max(1, Mathf.RoundToInt(12f + safeMaximum * 0.035f + safeIntelligence * 2.2f));
        }

        /// <summary>
        /// Mend and Ward cost no base health, though an evolved Bloodforged Mend pays a separate 3%.
        /// </summary>
        public static bool RequiresHealthPayment(BloodboundBaseAbilityMode ability)
            => ability != BloodboundBaseAbilityMode.Mend && ability != BloodboundBaseAbilityMode.Ward;

        /// <summary>
        /// Returns true at the first live, attackable entity found among the colliders, which lets
        /// CheckSelf reject a Sweep that has no one to hit; a null caster or null hits gives false.
        /// </summary>
        internal static bool HasEligibleSweepTarget(Entity caster, Collider[] hits)
        {
            if (caster == null || hits == null) return false;
            var seenEntities = new HashSet<Entity>();
            for (int i = 0; i < hits.Length; ++i)
            {
                // The Entity is searched up the parent chain from the collider, and a null hit or
                // a collider with no Entity becomes null and fails the alive test.
                Entity entity = hits[i] != null ? hits[i].GetComponentInParent<Entity>() : null;
                bool alive = entity != null && entity.health != null && entity.health.current > 0;
                bool attackable = alive && caster.CanAttack(entity);
                bool alreadyAdded = entity != null && seenEntities.Contains(entity);
                if (!IsSweepTargetCandidate(alive, attackable, alreadyAdded)) continue;
                if (seenEntities.Add(entity)) return true;
            }
            return false;
        }

        /// <summary>
        /// Builds the Sweep victim list in collider order, with each entity at most once even when
        /// several of its colliders were hit; an empty result makes Apply stop before it pays any
        /// health.
        /// </summary>
        internal static List<Entity> CollectSweepTargets(Entity caster, Collider[] hits)
        {
            var targets = new List<Entity>();
            if (caster == null || hits == null) return targets;
            var seenEntities = new HashSet<Entity>();
            for (int i = 0; i < hits.Length; ++i)
            {
                Entity entity = hits[i] != null ? hits[i].GetComponentInParent<Entity>() : null;
                bool alive = entity != null && entity.health != null && entity.health.current > 0;
                bool attackable = alive && caster.CanAttack(entity);
                bool alreadyAdded = entity != null && seenEntities.Contains(entity);
                if (!IsSweepTargetCandidate(alive, attackable, alreadyAdded)) continue;
                if (seenEntities.Add(entity)) targets.Add(entity);
            }
            return targets;
        }

        /// <summary>
        /// Both sweep scans use this same rule, so the check and the hit agree on who counts.
        /// </summary>
        internal static bool IsSweepTargetCandidate(bool alive, bool attackable, bool alreadyAdded)
            => alive && attackable && !alreadyAdded;

        /// <summary>
        /// Used after a Sweep to decide whether to start auto-attacking: the caster needs a
        /// selected target with health above zero that it can attack.
        /// </summary>
        public static bool HasValidSelectedHostileTarget(Entity caster)
        {
            bool hasTarget = caster != null && caster.target != null;
            bool alive = hasTarget && caster.target.health != null && caster.target.health.current > 0;
            bool attackable = alive && caster.CanAttack(caster.target);
            return IsSelectedHostileTargetValid(hasTarget, alive, attackable);
        }

        internal static bool IsSelectedHostileTargetValid(bool hasTarget, bool alive, bool attackable)
            => hasTarget && alive && attackable;

        /// <summary>
        /// Requires a Bloodbound Player whose specialization may use this mode; Mend also needs an
        /// allowed weapon, and a missing equipment component passes null, which matches no allowed
        /// category.
        /// </summary>
        private bool Eligible(Entity caster)
        {
            if (caster is not Player player
                || player.baseClass != PlayerBaseClass.Bloodbound
                || !UsableBy(player.specialization, mode))
                return false;

            return mode != BloodboundBaseAbilityMode.Mend
                || BloodMendWeaponAllowed(player.specialization,
                    player.equipment != null ? player.equipment.GetEquippedWeaponCategory() : null);
        }

        /// <summary>
        /// Eligibility and the base check come first, then the cost for each mode: Mend and Ward
        /// pass free unless Mend is the evolved Bloodforged form, Sweep also needs a live
        /// attackable entity within radius, and the other modes need healthCostPercent to be
        /// affordable.
        /// </summary>
        public override bool CheckSelf(Entity caster, int level)
        {
            if (!Eligible(caster) || !base.CheckSelf(caster, level)) return false;

            if (!RequiresHealthPayment(mode))
            {
                // Evolved Bloodforged Mend needs 3% health to be affordable, matching what Apply
                // charges.
                if (mode == BloodboundBaseAbilityMode.Mend
                    && caster is Player mendPlayer
                    && mendPlayer.specialization == SpecializationId.Bloodforged
                    && WTAbilityEvolutionStage.Resolve(
                        mendPlayer.specialization,
                        "Blood Mend",
                        CharacterLevel(caster)) >= 22)
                {
                    // A null runtime counts as unable to pay.
                    BloodboundRuntime runtime = BloodboundRuntime.GetOrAdd(mendPlayer);
                    return runtime != null && runtime.TryCanPayHealthPercent(0.03f);
                }
                return true;
            }

            // Sweep queries physics here and again in Apply, so targets can change in between;
            // Apply rechecks and returns before paying if none remain.
            if (mode == BloodboundBaseAbilityMode.Sweep
                && !HasEligibleSweepTarget(caster, Physics.OverlapSphere(
                    caster.transform.position, radius, Physics.DefaultRaycastLayers,
                    QueryTriggerInteraction.Ignore)))
                return false;

            BloodboundRuntime bloodboundRuntime = BloodboundRuntime.GetOrAdd(caster as Player);
            return bloodboundRuntime != null && bloodboundRuntime.TryCanPayHealthPercent(healthCostPercent);
        }

        /// <summary>
        /// Self-centred modes need only a caster; the other modes need a selected target the caster
        /// can attack.
        /// </summary>
        public override bool CheckTarget(Entity caster)
            => mode == BloodboundBaseAbilityMode.Mend || mode == BloodboundBaseAbilityMode.Ward || mode == BloodboundBaseAbilityMode.Rush
            || mode == BloodboundBaseAbilityMode.Sweep
            ? caster != null : caster?.target != null && caster.CanAttack(caster.target);

        /// <summary>
        /// The destination is the closest point on the target when there is one, and otherwise the
        /// caster's own position; self-centred modes are always in range, and targeted modes need
        /// the closest distance to be within castRange at this level.
        /// </summary>
        public override bool CheckDistance(
            Entity caster,
            int level,
            out Vector3 destination)
        {
            destination = caster?.target != null
                ? Utils.ClosestPoint(caster.target, caster.transform.position)
                : caster != null ? caster.transform.position : Vector3.zero;
            return mode == BloodboundBaseAbilityMode.Mend || mode == BloodboundBaseAbilityMode.Ward || mode == BloodboundBaseAbilityMode.Rush
            || mode == BloodboundBaseAbilityMode.Sweep ? true
                : caster?.target != null && Utils.ClosestDistance(caster, caster.target) <= castRange.Get(level);
        }

        /// <summary>
        /// Mend, Ward and Rush return before the general payment; Sweep collects its victims first
        /// so that an empty sweep costs nothing, and only then is healthCostPercent paid, with a
        /// failed payment ending Apply with no effect.
        /// </summary>
        public override void Apply(Entity caster, int level)
        {
            Player player = caster as Player;
            BloodboundRuntime runtime = BloodboundRuntime.GetOrAdd(player);
            if (player == null || runtime == null) return;
            if (mode == BloodboundBaseAbilityMode.Mend)
            {
                // Missing health or intelligence components count as 0, which the base formula
                // still turns into a heal of 12.
                int healthSource = player.health != null ? player.health.costBasisMaximum : 0;
                int intelligence = player.intelligence != null ? player.intelligence.totalValue : 0;
                int characterLevel = CharacterLevel(caster);
                bool crimsonFeed = player.specialization == SpecializationId.Bloodforged
                    && WTAbilityEvolutionStage.Resolve(
                           player.specialization, "Blood Mend", characterLevel)
                       >= 22;
                // Evolved Bloodforged Mend pays 3% first and does nothing if that fails, which
                // mirrors the affordability check in CheckSelf.
                if (crimsonFeed && !runtime.TryPayHealthPercent(0.03f)) return;
                // In the evolved case, the amount restored is what ApplyBloodthirstOwnedHeal
                // returns for the Crimson amount; otherwise it is the base formula.
                int crimsonAmount = crimsonFeed
                    ? BloodboundRuntime.ApplyBloodthirstOwnedHeal(
                        player,
                        WTAbilityEvolutionStage.CrimsonMendAmount(healthSource, intelligence))
                    : 0;
                int amount = crimsonFeed
                    ? crimsonAmount
                    : CalculateBloodMendAmount(healthSource, intelligence);
                ServerHealingEvents.RestoreHealth(player, player, amount);
                return;
            }
            if (mode == BloodboundBaseAbilityMode.Ward)
            {
                // A missing protection runtime makes Ward do nothing, because of the
                // null-conditional call.
                BloodmenderProtectionRuntime.GetOrAdd(player)?.SetDefense(wardDuration, wardMultiplier);
                return;
            }
            if (mode == BloodboundBaseAbilityMode.Rush)
            {
                // Rush warps only if the snapped point is also a valid spawn point; otherwise it
                // ends without moving and without cost.
                Vector3 destination = player.movement.NearestValidDestination(player.transform.position + player.transform.forward * rushDistance);
                if (player.movement.IsValidSpawnPoint(destination)) player.movement.Warp(destination);
                return;
            }
            List<Entity> sweepVictims = null;
            if (mode == BloodboundBaseAbilityMode.Sweep)
            {
                Collider[] hits = Physics.OverlapSphere(
                    caster.transform.position, radius, Physics.DefaultRaycastLayers,
                    QueryTriggerInteraction.Ignore);
                sweepVictims = CollectSweepTargets(caster, hits);
                if (sweepVictims.Count == 0) return;
            }
            if (!runtime.TryPayHealthPercent(healthCostPercent)) return;
            if (mode == BloodboundBaseAbilityMode.Rebuke)
            {
                // Rebuke's base effect is only the interrupt; damage comes only from the stage-25
                // Bloodforged combo below.
                caster.target.skills.CancelCast(true, true);
                if (player.specialization == SpecializationId.Bloodforged
                    && WTAbilityEvolutionStage.Resolve(player.specialization, "Bloodbound Blood Rebuke", CharacterLevel(caster))
                    >= 25)
                {
                    // The combo uses 0.3 as the normal-attack offensive coefficient and carries
                    // double threat.
                    int comboDamage = PlayerSkillPower.OffensiveCoefficientFromNormalAttack(caster, 0.3f);
                    caster.combat.DealDamageAt(caster.target, comboDamage, stunChance: 0, stunTime: 0, threatMultiplier: 2f, damagesOverTime: false);
                }
                return;
            }

            // Slash and Sweep share this value; for example, power 20 with the default
            // directDamage of 8 gives 28.
            int damage = Mathf.Max(1, PlayerSkillPower.OffensivePowerMatchingNormalAttack(caster) + directDamage);
            if (mode == BloodboundBaseAbilityMode.Slash)
            {
                caster.combat.DealDamageAt(caster.target, damage, stunChance: 0, stunTime: 0, threatMultiplier: 1f, damagesOverTime: false);
                return;
            }
            if (mode != BloodboundBaseAbilityMode.Sweep) return;

            // Every victim collected before payment takes the same damage.
            foreach (Entity victim in sweepVictims)
                caster.combat.DealDamageAt(victim, damage, stunChance: 0, stunTime: 0, threatMultiplier: 1f, damagesOverTime: false);

            // After a sweep, ServerBeginAutoAttackIntent is requested only if a valid hostile
            // target is still selected, and only when the skills component is PlayerSkills.
            if (HasValidSelectedHostileTarget(caster))
                ((caster.skills as PlayerSkills))?.ServerBeginAutoAttackIntent();
        }
    }
}
