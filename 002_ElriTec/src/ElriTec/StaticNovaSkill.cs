/*
 * Strikes up to maximumTargets attackable enemies near the caster for Elementalist or Battlemage
 * mages with their required weapon. Targets are collected by a sphere scan, deduplicated, sorted
 * nearest first and then trimmed. Each target takes the same base hit. Before the first landed
 * hit, each hit is prepared with a Storm resonance reaction. The first target whose health
 * actually drops resolves the Storm residue and stores a Storm imprint, once per cast.
 */
using System.Collections.Generic;
using Mirror;
using UnityEngine;
using quaviNix;

namespace ElriTec
{
    /// <summary>
    /// Hits enemies around the caster found in a bounded, non-allocating
    /// Physics scan, nearest first. The same caster base hit is supplied to
    /// each target.
    /// </summary>
    [CreateAssetMenu(menuName="Wandering Tales Skill/Elementalist Static Nova")]
    public sealed class StaticNovaSkill : DamageSkill
    {
        /// <summary>
        /// Every cast reuses this shared buffer. Only the first 32 colliders returned are
        /// considered, so the nearest-first choice is made among those 32.
        /// </summary>
        static readonly Collider[] hitsBuffer = new Collider[32];

        [Min(0f)] public float damageMultiplier = 0.75f;
        [Min(0.1f)] public float radius = 4f;
        [Min(1)] public int maximumTargets = 6;

        static bool IsEligibleMage(Entity caster) {
            Player player = caster as Player;
            // Staff requires the Staff weapon; Estoc requires the Estoc weapon.
            return player != null && player.baseClass == PlayerBaseClass.Mage &&
                ((player.specialization == SpecializationId.Elementalist &&
                  player.equipment != null &&
                  player.equipment.GetEquippedWeaponCategory() ==
                      "WeaponMageStaff") ||
                 (player.specialization == SpecializationId.Battlemage &&
                  player.equipment != null &&
                  player.equipment.GetEquippedWeaponCategory() ==
                      "WeaponMageEstoc"));
        }

        public override bool CheckSelf(Entity caster, int skillLevel) {
            return IsEligibleMage(caster) && base.CheckSelf(caster, skillLevel);
        }

        public override bool CheckTarget(Entity caster) {
            // The cast needs no selected target, only a living caster.
            return caster != null && caster.health.current > 0;
        }

        public override bool CheckDistance(Entity caster, int skillLevel,
                                           out Vector3 destination) {
            // The nova is centered on the caster, so the range check always passes when there is a
            // caster.
            destination = caster != null ? caster.transform.position : Vector3.zero;
            return caster != null;
        }

        int GetDirectDamage(Entity caster, int skillLevel) =>
            Mathf.RoundToInt(GetTotalDamage(caster, skillLevel) * damageMultiplier);

        List<Entity> GetPrimaryTargets(Entity caster) {
            Vector3 center = caster.transform.position;
            int count = Physics.OverlapSphereNonAlloc(
                center, radius, hitsBuffer, Physics.DefaultRaycastLayers,
                QueryTriggerInteraction.Ignore);
            // An entity with several colliders in range is counted once, because found.Add returns
            // false for repeats.
            var found = new HashSet<Entity>();
            var targets = new List<Entity>();
            for (int i = 0; i < count; ++i) {
                Entity candidate = hitsBuffer[i] != null
                    ? hitsBuffer[i].GetComponentInParent<Entity>() : null;
                if (candidate == null || candidate == caster ||
                    candidate.health == null || candidate.health.current <= 0 ||
                    !caster.CanAttack(candidate) || !found.Add(candidate))
                    continue;
                targets.Add(candidate);
            }
            // Targets are ordered by the squared distance from the center to each entity's
            // transform, not to its collider surface.
            targets.Sort((left, right) =>
                (left.transform.position - center).sqrMagnitude.CompareTo(
                    (right.transform.position - center).sqrMagnitude));
            // With 9 valid targets and maximumTargets 6, the three farthest are removed.
            if (targets.Count > maximumTargets)
                targets.RemoveRange(maximumTargets, targets.Count - maximumTargets);
            return targets;
        }

        public override void Apply(Entity caster, int skillLevel) {
            Player mage = caster as Player;
            List<Entity> targets = GetPrimaryTargets(caster);
            var primaryTargets = new HashSet<Entity>(targets);
            ElementalistResonanceRuntime resonance =
                ElementalistResonanceRuntime.GetOrAdd(mage);
            MageSpellweaveRuntime weaving = MageSpellweaveRuntime.GetOrAdd(mage);
            bool completedStormResidue = false;
            // The base damage is computed once per cast. A total of 40 at multiplier 0.75 gives 30
            // per target before any resonance adjustment.
            int originalDirectDamage = GetDirectDamage(caster, skillLevel);
            foreach (Entity target in targets) {
                // Each target is prepared again until the residue is resolved. After that, the
                // remaining targets take the unadjusted damage with no reaction.
                ElementalistReaction preparation = !completedStormResidue &&
                    resonance != null ? resonance.Prepare(
                    ElementalistResidue.Storm) : ElementalistReaction.None;
                int initialDamage = preparation != ElementalistReaction.None &&
                    resonance != null ? resonance.GetDirectDamage(
                        originalDirectDamage, preparation) : originalDirectDamage;
                // Health before the hit tells whether it landed; only the
                // first landed hit resolves the Storm residue for this cast.
                int healthBeforeHit = target.health.current;
                caster.combat.DealDamageAt(target, initialDamage, 1f, 1f,
                                           threatMultiplier, false);
                // If the first target's health is unchanged and the second loses health, the
                // residue resolves on the second. Later targets then get only plain hits.
                if (!completedStormResidue && target.health.current < healthBeforeHit) {
                    weaving?.Store(MageSpellweaveImprint.Storm);
                    resonance?.ResolveSuccessfulSpell(
                        caster, target, ElementalistResidue.Storm,
                        originalDirectDamage, preparation, primaryTargets);
                    completedStormResidue = true;
                }
            }
        }
    }
}
