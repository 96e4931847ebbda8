/*
 * A Warrior strike that hits the current target with a scaled weapon-coefficient attack, then
 * cleaves up to maximumAdditionalTargets nearby enemies around that target with a smaller
 * coefficient. The damage range reported by GetTotalDamageRange covers the primary hit only.
 */
using System.Collections.Generic;
using UnityEngine;
using quaviNix;

namespace ElriTec
{
    [CreateAssetMenu(menuName = "Wandering Tales Skill/Warrior Sweeping Strike")]
    public sealed class WarriorSweepingStrikeSkill : TargetDamageSkill
    {
        [Range(0f, 3f)] public float primaryWeaponDamageMultiplier = 1.1f;
        [Range(0f, 3f)] public float secondaryWeaponDamageMultiplier = 0.55f;
        [Min(0f)] public float secondarySearchRadius = 2.75f;
        [Range(0, 2)] public int maximumAdditionalTargets = 2;
        /// <summary>
        /// Shared by every instance and reused across casts; colliders beyond the first 64 found
        /// are dropped.
        /// </summary>
        private static readonly Collider[] hitsBuffer = new Collider[64];

        /// <summary>
        /// Scales both ends of the base range by the primary multiplier with a floor of 1, so a
        /// base of 10–20 at 1.1 becomes 11–22.
        /// </summary>
        public override void GetTotalDamageRange(Entity caster, int skillLevel, out int minimumDamage, out int maximumDamage)
        {
            base.GetTotalDamageRange(caster, skillLevel, out minimumDamage, out maximumDamage);
            minimumDamage = Mathf.Max(1, Mathf.RoundToInt(minimumDamage * primaryWeaponDamageMultiplier));
            maximumDamage = Mathf.Max(1, Mathf.RoundToInt(maximumDamage * primaryWeaponDamageMultiplier));
        }

        private int WeaponDamage(Entity caster, int skillLevel, float multiplier)
        {
            return base.GetCoefficientDamage(caster, skillLevel, multiplier);
        }

        public override void Apply(Entity caster, int skillLevel)
        {
            Entity primary = caster.target;
            if (primary == null) return;
            caster.combat.DealDamageAt(primary, WeaponDamage(caster, skillLevel, primaryWeaponDamageMultiplier),
                stunChance.Get(skillLevel), stunTime.Get(skillLevel), threatMultiplier, false);

            // The search is centred on the primary target, not the caster, and runs after the
            // primary hit has been dealt.
            int count = Physics.OverlapSphereNonAlloc(primary.transform.position, secondarySearchRadius, hitsBuffer);
            var candidates = new List<Entity>();
            var seen = new HashSet<Entity>();
            for (int i = 0; i < count; ++i)
            {
                // Colliders may sit on child objects, and one entity can own several, so the
                // HashSet keeps each entity only once.
                Entity entity = hitsBuffer[i].GetComponentInParent<Entity>();
                if (entity == null || entity == primary || entity == caster) continue;
                if (entity.health.current <= 0 || !caster.CanAttack(entity)) continue;
                if (seen.Add(entity)) candidates.Add(entity);
            }
            // Sorting nearest to the primary target first means the cap keeps the closest enemies.
            candidates.Sort((a,b) => (a.transform.position - primary.transform.position).sqrMagnitude
                .CompareTo((b.transform.position - primary.transform.position).sqrMagnitude));

            // Computed once and reused for every secondary target.
            int secondary = WeaponDamage(caster, skillLevel, secondaryWeaponDamageMultiplier);
            for (int i = 0; i < Mathf.Min(maximumAdditionalTargets, candidates.Count); ++i)
                caster.combat.DealDamageAt(candidates[i], secondary, stunChance.Get(skillLevel),
                    stunTime.Get(skillLevel), threatMultiplier, false);
        }
    }
}
