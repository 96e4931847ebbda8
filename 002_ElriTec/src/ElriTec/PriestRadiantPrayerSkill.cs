/*
 * Casts a Priest area prayer that either heals friendly entities around the caster or damages
 * hostile entities around an attackable target. CheckTarget picks the mode by rewriting the
 * caster's target: a friendly or absent target becomes the caster itself, and an attackable one is
 * kept. CheckDistance and Apply derive the mode again from that target, so the range test and the
 * effect agree. Both branches gather candidates through a sphere overlap into static buffers, sort
 * them, and affect at most maximumTargets of them.
 */
using System.Collections.Generic;
using UnityEngine;
using Mirror;
using quaviNix;

namespace ElriTec
{
    /// <summary>
    /// Implements spec with class-scoped friendly restoration and hostile-code delegation.
    /// </summary>
    [CreateAssetMenu(menuName = "Wandering Tales Skill/Priest Radiant Prayer")]
    public sealed class PriestRadiantPrayerSkill : HealSkill
    {
        /// <summary>
        /// Caps how many sorted candidates each cast affects, in both branches. With 8 candidates
        /// and the default of 5, only the first 5 after sorting are healed or hit.
        /// </summary>
        [Min(1)] public int maximumTargets = 5;
        /// <summary>
        /// Passed to the heal-to-damage conversion to size the hostile hit. One damage value is
        /// computed per cast and dealt to every hostile target.
        /// </summary>
        [Min(0f)] public float hostileWeaponDamageMultiplier = 0.85f;
        public GameObject presentationVfx;
        /// <summary>
        /// Static, so every asset of this skill shares these buffers, and each cast clears the list
        /// before filling it. OverlapSphereNonAlloc reports at most 64 colliders per query, so
        /// further colliders in range are not considered.
        /// </summary>
        private readonly static Collider[] hitsBuffer = new Collider[64];
        private readonly static List<Entity> candidates = new List<Entity>(64);
        private const string HolyStaffCategory = "WeaponAcolyteHolyStaff";

        /// <summary>
        /// Used by CheckSelf and the hostile branch of CheckTarget: the caster must be an Acolyte
        /// Player with the Priest specialization whose equipped weapon category is the holy staff.
        /// </summary>
        private static bool IsPriestWithHolyStaff(Entity caster)
        {
            return caster is Player priest
                && priest.baseClass == PlayerBaseClass.Acolyte
                && priest.specialization == SpecializationId.Priest
                && caster.equipment != null
                && caster.equipment.GetEquippedWeaponCategory() == HolyStaffCategory;
        }

        public override bool CheckSelf(Entity caster, int skillLevel)
        {
            return IsPriestWithHolyStaff(caster) && base.CheckSelf(caster, skillLevel);
        }

        public override bool CheckTarget(Entity caster)
        {
            // A dead caster, or one without health, fails before the target is examined.
            if (caster == null || caster.health == null || caster.health.current <= 0) return false;

            Entity entity = caster.target;
            // With no target, or the caster already targeted, the heal centres on the caster.
            if (entity == null || entity == caster)
            {
                caster.SetTarget(caster);
                return true;
            }

            if (entity.health == null || entity.health.current <= 0) return false;

            // A target of the caster's exact runtime type, or a healing training target the caster
            // may support, counts as friendly. It is replaced by the caster so the heal sphere
            // centres on the caster, not on the ally.
            if (entity.GetType() == caster.GetType()
                || (WTTrainingTargetRules.IsHealingTrainingTarget(entity)
                    && WTPvPRules.MaySupport(caster, entity)))
            {
                caster.SetTarget(caster);
                return true;
            }

            // Only an eligible Priest may aim the prayer at something attackable. The target is
            // kept so Apply detects the hostile conversion.
            if (IsPriestWithHolyStaff(caster) && caster.CanAttack(entity))
            {
                caster.SetTarget(entity);
                return true;
            }

            return false;
        }

        public override bool CheckDistance(Entity caster, int skillLevel, out Vector3 destination)
        {
            Entity entity = caster != null ? caster.target : null;
            // Hostile mode requires the caster to be within castRange of the target's nearest
            // point. Friendly mode has no range test and succeeds whenever a caster exists.
            if (IsHostileRadiantPrayer(caster, entity))
            {
                destination = Utils.ClosestPoint(entity, caster.transform.position);
                return Utils.ClosestDistance(caster, entity) <= castRange.Get(skillLevel);
            }

            destination = caster != null ? caster.transform.position : Vector3.zero;
            return caster != null;
        }

        public override void Apply(Entity caster, int skillLevel)
        {
            Entity centerTarget = caster != null ? caster.target : null;
            if (IsHostileRadiantPrayer(caster, centerTarget))
            {
                ApplyHostileRadiantPrayer(caster, centerTarget, skillLevel);
                return;
            }

            // The caster is offered first, but the sort below sets the final order. The caster is
            // healed only if it ranks within maximumTargets.
            candidates.Clear();
            AddInjuredFriendly(caster, caster);

            Vector3 center = caster.transform.position;
            // The heal sphere uses castRange as its radius, so the heal area matches the hostile
            // range at the same level.
            int hits = Physics.OverlapSphereNonAlloc(
                center, castRange.Get(skillLevel), hitsBuffer,
                Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore);
            for (int i = 0; i < hits; ++i)
            {
                // Colliders can sit on child objects, so the Entity is looked up through the
                // parents. An entity found through several colliders is added once.
                Entity candidate = hitsBuffer[i] != null ? hitsBuffer[i].GetComponentInParent<Entity>() : null;
                AddInjuredFriendly(caster, candidate);
            }

            // Sorts by missing health fraction, highest first, then by squared distance to the
            // caster, nearest first. For example, an ally at 30/120 (0.75 missing) comes before
            // one at 90/100 (0.1 missing), wherever they stand.
            candidates.Sort((left, right) =>
            {
                int missing = MissingHealthPercent(right).CompareTo(MissingHealthPercent(left));
                return missing != 0
                    ? missing
                    : (left.transform.position - center).sqrMagnitude.CompareTo(
                        (right.transform.position - center).sqrMagnitude);
            });

            int chosen = Mathf.Min(maximumTargets, candidates.Count);
            for (int i = 0; i < chosen; ++i)
            {
                Entity target = candidates[i];
                // The heal amount comes from GetTotalHeal for each target. The VFX plays only when
                // RestoreHealth reports more than zero restored, so full-health targets get no
                // effect.
                int restored = ServerHealingEvents.RestoreHealth(
                    caster, target, GetTotalHeal(caster, skillLevel), true);
                if (restored > 0)
                {
                    WTAlphaCombatVfx.PlayHolyHeal(caster, target);
                }
            }
        }

        private static void AddInjuredFriendly(Entity caster, Entity candidate)
        {
            // Because && binds tighter than ||, a candidate of a different type is rejected only
            // if it is also not a healing training target. MaySupport must pass in every case. The
            // candidate must be alive, but it does not have to be missing health.
            if (candidate == null || candidate.health == null || candidate.health.current <= 0
                || candidate.GetType() != caster.GetType()
                    && !WTTrainingTargetRules.IsHealingTrainingTarget(candidate)
                || !WTPvPRules.MaySupport(caster, candidate)
                || candidates.Contains(candidate)) return;
            candidates.Add(candidate);
        }

        private static float MissingHealthPercent(Entity candidate)
        {
            // A max of zero or less returns 0 instead of dividing by zero. Otherwise the result is
            // 1 - current/max; for example, 45/60 gives 0.25.
            return candidate.health.max <= 0
                ? 0f
                : 1f - candidate.health.current / (float)candidate.health.max;
        }

        private static bool IsHostileRadiantPrayer(Entity caster, Entity target)
        {
            // The mode decision is left entirely to the shared conversion rule, so targets are
            // classified the same way as in that rule.
            return PriestHolyStaffHealConversion.IsHostileConversion(caster, target);
        }

        private static void AddHostileCandidate(Entity caster, Entity candidate)
        {
            // A hostile candidate must be alive and attackable by the caster. An entity reached
            // through several colliders is added once.
            if (candidate == null || candidate.health == null || candidate.health.current <= 0
                || !caster.CanAttack(candidate) || candidates.Contains(candidate)) return;
            candidates.Add(candidate);
        }

        private void ApplyHostileRadiantPrayer(Entity caster, Entity centerTarget, int skillLevel)
        {
            candidates.Clear();
            // The chosen target is offered first. At the sphere centre its distance is zero, so it
            // sorts first unless another entity shares its exact position.
            AddHostileCandidate(caster, centerTarget);

            // The sphere centres on the target, not on the caster, and uses castRange as its
            // radius.
            Vector3 center = centerTarget.transform.position;
            int hits = Physics.OverlapSphereNonAlloc(
                center, castRange.Get(skillLevel), hitsBuffer,
                Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore);
            for (int i = 0; i < hits; ++i)
            {
                Entity candidate = hitsBuffer[i] != null ? hitsBuffer[i].GetComponentInParent<Entity>() : null;
                AddHostileCandidate(caster, candidate);
            }

            candidates.Sort((left, right) => (left.transform.position - center).sqrMagnitude
                .CompareTo((right.transform.position - center).sqrMagnitude));
            int damage = PriestHolyStaffHealConversion.GetConvertedDamage(
                caster, hostileWeaponDamageMultiplier);
            int chosen = Mathf.Min(maximumTargets, candidates.Count);
            for (int i = 0; i < chosen; ++i)
            {
                Entity target = candidates[i];
                caster.combat.DealDamageAt(target, damage);
                WTAlphaCombatVfx.PlayPrayerHostileHit(caster, target);
            }
        }
    }
}
