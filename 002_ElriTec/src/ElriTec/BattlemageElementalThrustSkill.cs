/*
 * Melee thrust for eligible Battlemages that deals 1.4 times the coefficient damage to the current
 * target within 1.5 units. After a hit that lowers the target's health, Apply asks the stance
 * runtime whether the hit is empowered, applies the stance rider and plays the thrust effect for
 * the stance. ResolveCurrentElement reports the stance element, or Arcane when the player has no
 * runtime.
 */
using UnityEngine;
using quaviNix;

namespace ElriTec
{
    [CreateAssetMenuAttribute(menuName = "Wandering Tales Skill/Battlemage Elemental Thrust")]
    public sealed class BattlemageElementalThrustSkill : TargetDamageSkill
    {
        /// <summary>
        /// Compared with Utils.ClosestDistance, which measures between closest points rather than
        /// centres.
        /// </summary>
        const float MeleeRange = 1.5f;
        const float WeaponDamageMultiplier = 1.4f;
        public WTBattlemageStanceVfxSet stanceVfx;

        public static BattlemageAttackElement ResolveCurrentElement(Player player)
        {
            BattlemageElementalStanceRuntime runtime =
                player != null ? player.GetComponent<BattlemageElementalStanceRuntime>() : null;
            // Reads the runtime without adding one.
            return runtime != null ? runtime.CurrentAttackElement : BattlemageAttackElement.Arcane;
        }
        public override bool CheckSelf(Entity caster, int skillLevel)
        {
            return caster is Player player && BattlemageElementalStanceRuntime.IsEligible(player) &&
                   base.CheckSelf(caster, skillLevel);
        }

        public override bool CheckDistance(Entity caster, int skillLevel, out Vector3 destination)
        {
            if (caster != null && caster.target != null)
            {
                destination = caster.target.ClosestPoint(caster.transform.position);
                return Utils.ClosestDistance(caster, caster.target) <= MeleeRange;
            }
            // With no target, the skill is out of range and the destination is the caster's own
            // position.
            destination = caster != null ? caster.transform.position : Vector3.zero;
            return false;
        }

        int GetElementalThrustDamage(Entity caster, int skillLevel)
        {
            return GetCoefficientDamage(caster, skillLevel, WeaponDamageMultiplier);
        }

        public override void GetTotalDamageRange(Entity caster, int skillLevel, out int minimumDamage, out int maximumDamage)
        {
            base.GetTotalDamageRange(caster, skillLevel, out minimumDamage, out maximumDamage);
            // Scales the displayed range by the same 1.4. For example, 10–20 becomes 14–28, and
            // the result is never below 1.
            minimumDamage = Mathf.Max(1, Mathf.RoundToInt(minimumDamage * WeaponDamageMultiplier));
            maximumDamage = Mathf.Max(1, Mathf.RoundToInt(maximumDamage * WeaponDamageMultiplier));
        }

        public override void Apply(Entity caster, int skillLevel)
        {
            Player player = caster as Player;
            int damage = GetElementalThrustDamage(caster, skillLevel);
            // Health is read before the hit so that a blocked or zero-damage thrust applies no
            // rider and spends no charge.
            int healthBefore = caster.target.health.current;
            caster.combat.DealDamageAt(
                caster.target, damage, stunChance.Get(skillLevel), stunTime.Get(skillLevel), threatMultiplier);

            // Only a successful, damaging physical skill can consume an empowered charge.
            if (caster.target.health.current < healthBefore)
            {
                BattlemageElementalStanceRuntime runtime = player != null ? player.GetComponent<BattlemageElementalStanceRuntime>() : null;
                // Resolved before the rider so that the rider receives the empowered flag. Outside
                // Overdrive, this call spends one charge.
                bool empowered = runtime != null && runtime.ResolveSuccessfulPhysicalAbilityHit(player);
                BattlemageElementalStanceRuntime.ApplyPhysicalRider(player, caster.target, damage, empowered);
                // If no effect set is assigned, null is passed as the effect.
                WTSkillVfx.PlayOnBody(stanceVfx != null ? stanceVfx.SelectThrust(WTBattlemageStanceVfxSet.ReadStance(player)) : null, caster, caster.target, false, WTVfxAnchor.BodyCenter);
            }
        }
    }
}
