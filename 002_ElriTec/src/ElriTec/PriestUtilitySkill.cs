/*
 * Base class for Priest utility skills. It holds the holy staff eligibility gate plus target,
 * range and destination helpers that derived skills combine in their checks.
 */
using UnityEngine;
using quaviNix;

namespace ElriTec
{
    public abstract class PriestUtilitySkill : ScriptableSkill
    {
        protected const string HolyStaffCategory = "WeaponAcolyteHolyStaff";

        protected static bool IsPriestWithHolyStaff(Entity caster)
        {
            return caster is Player priest
                && priest.baseClass == PlayerBaseClass.Acolyte
                && priest.specialization == SpecializationId.Priest
                && caster.equipment != null
                && caster.equipment.GetEquippedWeaponCategory() == HolyStaffCategory;
        }

        protected bool CheckPriestSelf(Entity caster, int skillLevel)
        {
            // The class and staff requirement is checked before the base checks run.
            return IsPriestWithHolyStaff(caster) && base.CheckSelf(caster, skillLevel);
        }

        protected static Entity ResolveFriendlyPlayer(Entity caster)
        {
            // Only a living Player caster can resolve a target.
            if (!(caster is Player) || caster.health == null || caster.health.current <= 0)
                return null;
            Entity target = caster.target;
            // No target, or a self-target, resolves to the caster. Any other living Player is
            // returned as is, and anything else gives null; party and faction are not checked.
            if (target == null || target == caster) return caster;
            return target is Player && target.health != null && target.health.current > 0
                ? target
                : null;
        }

        protected static bool IsWithinRange(Entity caster, Entity target, float range)
        {
            return caster != null && target != null
                && Utils.ClosestDistance(caster, target) <= range;
        }

        protected static Vector3 Destination(Entity caster, Entity target)
        {
            // Returns the target's nearest point as seen from the caster. With no target it
            // returns the caster's own position, and Vector3.zero when there is no caster.
            return caster != null && target != null
                ? Utils.ClosestPoint(target, caster.transform.position)
                : (caster != null ? caster.transform.position : Vector3.zero);
        }
    }
}
