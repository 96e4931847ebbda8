/*
 * Defines an area damage skill for Acolyte players whose equipped weapon category is the holy
 * staff or hammer. CheckSelf gates use on class, weapon category, AcolyteFaithRuntime.EnsureFor
 * and the base checks, while CheckTarget and CheckDistance only need a living caster, so the burst
 * is centred on the caster. Apply collects living, attackable entities inside a sphere, sorts them
 * nearest first, damages at most five and optionally applies a slow buff, with the faith runtime's
 * BeginAction and EndAction around the whole action. The reported damage range scales the base
 * range by weaponDamageMultiplier, while Apply takes its damage from GetCoefficientDamage with
 * that same multiplier.
 */
using UnityEngine;
using quaviNix;

namespace ElriTec
{
    [CreateAssetMenu(menuName = "Wandering Tales Skill/Acolyte Radiant Burst")]
    public sealed class AcolyteRadiantBurstSkill : DamageSkill
    {
        private const string HolyStaffCategory = "WeaponAcolyteHolyStaff";
        private const string HammerCategory = "WeaponAcolyteHammer";
        /// <summary>
        /// Upper bound on entities damaged by one burst, and the initial capacity of the shared
        /// target list.
        /// </summary>
        private const int TargetCap = 5;

        [Min(0f)] public float weaponDamageMultiplier = 0.4f;
        [Min(0.1f)] public float radius = 5f;
        public BuffSkill slowStatus;

        /// <summary>
        /// Static buffer shared by every instance of this skill; OverlapSphereNonAlloc reports at
        /// most 32 colliders per cast.
        /// </summary>
        private static readonly Collider[] hits = new Collider[32];
        /// <summary>
        /// Static list reused across casts; Apply clears it first, so it only holds the current
        /// cast's candidates.
        /// </summary>
        private static readonly System.Collections.Generic.List<Entity> targets = new System.Collections.Generic.List<Entity>(TargetCap);

        private static bool HasAcolyteWeapon(Entity caster)
        {
            if (caster == null || caster.equipment == null) return false;

            string category = caster.equipment.GetEquippedWeaponCategory();
            return category == HolyStaffCategory || category == HammerCategory;
        }

        private int ScaleWeaponDamage(int unscaled)
        {
            // Scales, rounds and floors at 1, so a range never reads zero; e.g. 7 × 0.4 = 2.8
            // gives 3, and 1 × 0.4 = 0.4 rounds to 0 and is raised to 1.
            return Mathf.Max(1, Mathf.RoundToInt(unscaled * weaponDamageMultiplier));
        }

        private int GetBurstDamage(Entity caster, int skillLevel)
        {
            return GetCoefficientDamage(caster, skillLevel, weaponDamageMultiplier);
        }

        public override void GetTotalDamageRange(Entity caster, int skillLevel, out int minimumDamage, out int maximumDamage)
        {
            base.GetTotalDamageRange(caster, skillLevel, out minimumDamage, out maximumDamage);
            minimumDamage = ScaleWeaponDamage(minimumDamage);
            maximumDamage = ScaleWeaponDamage(maximumDamage);
        }

        public override bool CheckSelf(Entity caster, int skillLevel)
        {
            // The Player pattern must come first so player is bound, and EnsureFor is only reached
            // once the class and weapon checks pass.
            return caster is Player player &&
                   player.baseClass == PlayerBaseClass.Acolyte &&
                   HasAcolyteWeapon(caster) &&
                   AcolyteFaithRuntime.EnsureFor(player) &&
                   base.CheckSelf(caster, skillLevel);
        }

        public override bool CheckTarget(Entity caster)
        {
            return caster != null && caster.health != null && caster.health.current > 0;
        }

        public override bool CheckDistance(Entity caster, int skillLevel, out Vector3 destination)
        {
            // The destination is the caster's own position, so no approach to a target is needed.
            destination = caster != null ? caster.transform.position : Vector3.zero;
            return caster != null;
        }

        public override void Apply(Entity caster, int skillLevel)
        {
            // faith may be null, in which case the null-conditional calls skip both BeginAction
            // and EndAction.
            AcolyteFaithRuntime faith = AcolyteFaithRuntime.GetOrAdd(caster as Player);
            faith?.BeginAction();
            // The finally block makes EndAction run even if damage or buff code throws, keeping
            // Begin and End paired.
            try
            {
                targets.Clear();
                Vector3 center = caster.transform.position;
                int weaponScaledDamage = GetBurstDamage(caster, skillLevel);

                int hitCount = Physics.OverlapSphereNonAlloc(center, radius, hits, Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore);
                for (int i = 0; i < hitCount; ++i)
                {
                    // Colliders may sit on child objects, so the owning Entity is found through
                    // parents; one entity seen through several colliders is caught by the Contains
                    // check below.
                    Entity entity = hits[i] != null ? hits[i].GetComponentInParent<Entity>() : null;
                    if (entity == null || entity == caster || entity.health == null || entity.health.current <= 0 || !caster.CanAttack(entity) || targets.Contains(entity)) continue;
                    targets.Add(entity);
                }

                // Sorting by squared distance from the centre keeps the same order as true
                // distance without square roots, so the cap below keeps the nearest targets.
                targets.Sort((left, right) => (left.transform.position - center).sqrMagnitude.CompareTo((right.transform.position - center).sqrMagnitude));
                int count = Mathf.Min(TargetCap, targets.Count);
                for (int i = 0; i < count; ++i)
                {
                    Entity target = targets[i];
                    // Every chosen target receives the same damage value computed once before the
                    // loop.
                    caster.combat.DealDamageAt(target, weaponScaledDamage, 0f, 0f, threatMultiplier);
                    // The slow is only applied when a slowStatus asset is assigned; each hit adds
                    // or refreshes it at level 1.
                    if (slowStatus != null && target.skills != null) target.skills.AddOrRefreshBuff(new Buff(slowStatus, 1));
                }
            }
            finally
            {
                faith?.EndAction();
            }
        }
    }
}
