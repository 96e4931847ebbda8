/*
 * A single-target Warrior attack that deals weapon-coefficient damage scaled by
 * weaponDamageMultiplier, with its displayed range scaled the same way.
 */
using UnityEngine;
using quaviNix;

namespace ElriTec
{
    [CreateAssetMenu(menuName = "Wandering Tales Skill/Warrior Weapon Damage")]
    public sealed class WarriorWeaponDamageSkill : TargetDamageSkill
    {
        [Tooltip("Multiplier applied to the canonical resolved weapon attack.")]
        [Min(0f)] public float weaponDamageMultiplier = 1f;
        /// <summary>
        /// The property pattern rejects Berserker players before the base checks run; other
        /// entities and specializations fall through to the base checks.
        /// </summary>
        public override bool CheckSelf(Entity caster, int skillLevel)
        {
            return !(caster is Player { specialization: SpecializationId.Berserker }) &&
                base.CheckSelf(caster, skillLevel);
        }

        /// <summary>
        /// Both ends are scaled and rounded with a floor of 1, so at 1.5 a base of 8–12 becomes
        /// 12–18.
        /// </summary>
        public override void GetTotalDamageRange(Entity caster, int skillLevel, out int minimumDamage, out int maximumDamage)
        {
            base.GetTotalDamageRange(caster, skillLevel, out minimumDamage, out maximumDamage);
            minimumDamage = Mathf.Max(1, Mathf.RoundToInt(minimumDamage * weaponDamageMultiplier));
            maximumDamage = Mathf.Max(1, Mathf.RoundToInt(maximumDamage * weaponDamageMultiplier));
        }

        private int GetWeaponDamage(Entity caster, int skillLevel)
        {
            return base.GetCoefficientDamage(caster, skillLevel, weaponDamageMultiplier);
        }

        /// <summary>
        /// Hits whatever the caster currently targets, using the scaled damage and the stun values
        /// for this skill level.
        /// </summary>
        public override void Apply(Entity caster, int skillLevel)
        {
            caster.combat.DealDamageAt(caster.target, GetWeaponDamage(caster, skillLevel),
                stunChance.Get(skillLevel), stunTime.Get(skillLevel), threatMultiplier, false);
        }
    }
}
