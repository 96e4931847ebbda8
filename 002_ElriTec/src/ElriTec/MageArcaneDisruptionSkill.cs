/*
 * Defines an interrupt skill that cancels the current cast of an attackable target within cast
 * range. Only a specialized Mage holding a staff or estoc category weapon may use it. The Check
 * methods gate use, and Apply relies on them having passed because it reads caster.target
 * directly.
 */
using quaviNix;
using UnityEngine;

namespace ElriTec
{
    [CreateAssetMenu(menuName = "Wandering Tales Skill/Mage Arcane Disruption")]
    public sealed class MageArcaneDisruptionSkill : ScriptableSkill
    {
        /// <summary>
        /// Needs a specialization other than None, so an unspecialized Mage cannot use it.
        /// </summary>
        private static bool Eligible(Entity caster)
        {
            Player player = caster as Player;
            return player != null
                && player.baseClass == PlayerBaseClass.Mage
                && player.specialization != SpecializationId.None
                && player.equipment != null
                && (player.equipment.GetEquippedWeaponCategory()
                        == "WeaponMageStaff"
                    || player.equipment.GetEquippedWeaponCategory()
                        == "WeaponMageEstoc");
        }

        public override bool CheckSelf(Entity caster, int level)
        {
            return Eligible(caster) && base.CheckSelf(caster, level);
        }

        public override bool CheckTarget(Entity caster) =>
            caster != null && caster.target != null && caster.CanAttack(caster.target);

        public override bool CheckDistance(Entity caster, int level, out Vector3 destination)
        {
            // Destination is the target's point nearest the caster, else the caster's position,
            // else zero; range is measured from the target's closest point, not its centre.
            destination = caster != null && caster.target != null
                ? caster.target.ClosestPoint(caster.transform.position)
                : caster != null ? caster.transform.position : Vector3.zero;
            return caster != null && caster.target != null
                && caster.target.ClosestDistance(caster) <= castRange.Get(level);
        }

        public override void Apply(Entity caster, int level)
        {
            caster.target.skills.CancelCast(true, true);
        }
    }
}
