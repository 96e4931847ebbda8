/*
 * Defines a self-buff for a Mage holding a staff or estoc category weapon: the checks only ask for
 * a living caster, and Apply adds or refreshes the buff at the cast level and spawns the skill
 * effect on the caster.
 */
using quaviNix;
using UnityEngine;

namespace ElriTec
{
    [CreateAssetMenuAttribute(menuName = "Wandering Tales Skill/Mage Arcane Ward")]
    public sealed class MageArcaneWardSkill : BuffSkill
    {
        private static bool HasMageWeapon(Entity caster)
        {
            // A missing caster or equipment gives an empty category, which matches neither weapon,
            // so the check fails.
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

        /// <summary>
        /// Self-cast, so a living caster is the only target condition.
        /// </summary>
        public override bool CheckTarget(Entity caster) =>
            caster != null && caster.health.current > 0;

        public override bool CheckDistance(Entity caster, int skillLevel,
            out Vector3 destination)
        {
            destination = caster != null ? caster.transform.position : Vector3.zero;
            return caster != null;
        }

        public override void Apply(Entity caster, int skillLevel)
        {
            caster.skills.AddOrRefreshBuff(new Buff(this, skillLevel));
            SpawnEffect(caster, caster);
        }
    }
}
