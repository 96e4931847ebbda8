/*
 * Defines an area damage skill for a Mage holding a staff or estoc category weapon. Apply gathers
 * colliders within radius of the current target's position and maps them to distinct, living,
 * attackable entities other than the caster. It sorts them by distance from that centre and deals
 * the same scaled skill damage to the nearest maximumTargets of them. Apply reads caster.target
 * directly, so it relies on the checks having passed.
 */
using System.Collections.Generic;
using UnityEngine;
using quaviNix;

namespace ElriTec
{
    [CreateAssetMenu(menuName = "Wandering Tales Skill/Mage Elemental Burst")]
    public sealed class MageElementalBurstSkill : DamageSkill
    {
        /// <summary>
        /// Scales total skill damage: 100 at 0.85 gives 85 per target after rounding.
        /// </summary>
        [Min(0f)] public float damageMultiplier = 0.85f;
        [Min(0.1f)] public float radius = 3.5f;
        [Min(1)] public int maximumTargets = 5;
        /// <summary>
        /// Static buffer shared by every instance of this asset; the non-allocating query fills at
        /// most 32 entries, so further overlaps are left out.
        /// </summary>
        private static readonly Collider[] hitsBuffer = new Collider[32];

        private static bool HasMageWeapon(Entity caster)
        {
            string equippedCategory = caster != null && caster.equipment != null
                ? caster.equipment.GetEquippedWeaponCategory() : "";
            return equippedCategory == "WeaponMageStaff"
                || equippedCategory == "WeaponMageEstoc";
        }

        public override bool CheckSelf(Entity caster, int skillLevel)
        {
            Player player = caster as Player;
            return player != null
                && player.baseClass == PlayerBaseClass.Mage
                && HasMageWeapon(caster)
                && base.CheckSelf(caster, skillLevel);
        }

        public override bool CheckTarget(Entity caster) =>
            caster != null && caster.target != null && caster.CanAttack(caster.target);

        public override bool CheckDistance(Entity caster, int skillLevel,
            out Vector3 destination)
        {
            destination = caster != null && caster.target != null
                ? caster.target.ClosestPoint(caster.transform.position)
                : caster != null ? caster.transform.position : Vector3.zero;
            return caster != null && caster.target != null
                && caster.target.ClosestDistance(caster) <= castRange.Get(skillLevel);
        }

        private int GetBurstDamage(Entity caster, int skillLevel) =>
            Mathf.RoundToInt(GetTotalDamage(caster, skillLevel) * damageMultiplier);

        public override void Apply(Entity caster, int skillLevel)
        {
            // The centre is the target's transform position, not the closest point used for the
            // range check.
            Vector3 center = caster.target.transform.position;
            int hitCount = Physics.OverlapSphereNonAlloc(
                center, radius, hitsBuffer, Physics.DefaultRaycastLayers,
                QueryTriggerInteraction.Ignore);
            HashSet<Entity> unique = new HashSet<Entity>();
            List<Entity> targets = new List<Entity>();
            for (int i = 0; i < hitCount; ++i)
            {
                Entity entity = hitsBuffer[i] != null
                    ? hitsBuffer[i].GetComponentInParent<Entity>() : null;
                // unique.Add returns false for an entity already seen, so an entity with several
                // colliders is only counted once.
                if (entity == null || entity == caster || entity.health == null
                    || entity.health.current <= 0 || !caster.CanAttack(entity)
                    || !unique.Add(entity))
                    continue;
                targets.Add(entity);
            }
            // Nearest first, compared by squared distance, which gives the same order without
            // square roots.
            targets.Sort((left, right) =>
                (left.transform.position - center).sqrMagnitude.CompareTo(
                (right.transform.position - center).sqrMagnitude));
            // Example: eight valid targets with maximumTargets 5 hit the five nearest; three
            // targets hit all three.
            int count = Mathf.Min(maximumTargets, targets.Count);
            int burstDamage = GetBurstDamage(caster, skillLevel);
            for (int i = 0; i < count; ++i)
                caster.combat.DealDamageAt(
                    targets[i], burstDamage, stunChance.Get(skillLevel),
                    stunTime.Get(skillLevel), threatMultiplier);
        }
    }
}
