/*
 * Fire Wave for mages holding a staff or estoc. On apply it gathers living, attackable entities
 * within radius of the caster and keeps those inside a forward cone. It then hits the nearest of
 * them with one shared damage value. Eligibility is checked in CheckSelf, while CheckTarget and
 * CheckDistance only need a living caster, so the skill never needs a selected target or movement.
 */
using System.Collections.Generic;
using UnityEngine;

namespace ElriTec
{
    [CreateAssetMenu(menuName = "Wandering Tales Skill/Mage Fire Wave")]
    public sealed class MageFireWaveSkill : quaviNix.DamageSkill
    {
        [Min(0)] public float damageMultiplier = 0.8f;
        [Min(0.1f)] public float radius = 6f;
        [Range(-1, 1)] public float minimumFacingDot = 0.35f;
        [Min(1)] public int maximumTargets = 8;
        /// <summary>
        /// Shared by every instance of the skill. OverlapSphereNonAlloc writes at most 32 colliders
        /// into it, so in a crowded area colliders past the 32nd are not considered.
        /// </summary>
        private static readonly Collider[] hits = new Collider[32];
        private static bool Eligible(quaviNix.Entity caster) { return caster is quaviNix.Player mage && mage.baseClass == quaviNix.PlayerBaseClass.Mage && mage.equipment != null && (mage.equipment.GetEquippedWeaponCategory() == "WeaponMageStaff" || mage.equipment.GetEquippedWeaponCategory() == "WeaponMageEstoc"); }
        public override bool CheckSelf(quaviNix.Entity caster, int level) { return Eligible(caster) && base.CheckSelf(caster, level); }
        public override bool CheckTarget(quaviNix.Entity caster) { return caster != null && caster.health.current > 0; }
        public override bool CheckDistance(quaviNix.Entity caster, int level, out Vector3 destination) { destination = caster != null ? caster.transform.position : Vector3.zero; return caster != null; }
        public override void Apply(quaviNix.Entity caster, int level)
        {
            // The layer mask ~(1 << 2) queries every layer except layer 2, and trigger colliders
            // are skipped.
            int count = Physics.OverlapSphereNonAlloc(caster.transform.position, radius, hits, ~(1 << 2), QueryTriggerInteraction.Ignore);
            var seen = new HashSet<quaviNix.Entity>(); var candidates = new List<quaviNix.Entity>();
            for (int i = 0; i < count; ++i)
            {
                quaviNix.Entity target = hits[i] != null ? hits[i].GetComponentInParent<quaviNix.Entity>() : null;
                // An entity with several colliders appears once per collider, and the seen set
                // keeps only its first occurrence. The set check comes last, so dead,
                // non-attackable or self hits never enter the set.
                if (target == null || target == caster || target.health.current <= 0 || !caster.CanAttack(target) || !seen.Add(target)) continue;
                Vector3 offset = target.transform.position - caster.transform.position; offset.y = 0;
                // Height is removed from the offset before the cone test. With minimumFacingDot
                // 0.35 the target must lie within about 69.5 degrees either side of a level
                // forward. A target almost exactly at the caster's position passes whatever the
                // facing.
                if (offset.sqrMagnitude <= 0.001f || Vector3.Dot(caster.transform.forward, offset.normalized) >= minimumFacingDot) candidates.Add(target);
            }
            // Sorted nearest first by full 3D squared distance, so the maximumTargets cap drops
            // the farthest candidates.
            candidates.Sort((a, b) => { var da = (a.transform.position - caster.transform.position).sqrMagnitude; return da.CompareTo((b.transform.position - caster.transform.position).sqrMagnitude); });
            // Computed once, so every target takes the same hit. For example, total damage 50 with
            // multiplier 0.8 deals 40 to each target.
            int damage = Mathf.RoundToInt(GetTotalDamage(caster, level) * damageMultiplier);
            for (int i = 0; i < Mathf.Min(maximumTargets, candidates.Count); ++i) caster.combat.DealDamageAt(candidates[i], damage, stunChance.Get(level), stunTime.Get(level), threatMultiplier, false);
        }
    }
}
