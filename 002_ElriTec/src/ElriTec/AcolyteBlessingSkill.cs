using UnityEngine;
using quaviNix;

namespace ElriTec
{
    /// <summary>
    /// Acolyte-only friendly buff built on the target-buff skill. Without a
    /// selected target (or with the caster selected) it is cast on the caster;
    /// a selected target of the caster's own type receives it instead. Any
    /// other target is rejected.
    /// </summary>
    [CreateAssetMenu(menuName="Wandering Tales Skill/Acolyte Blessing")]
    public sealed class AcolyteBlessingSkill : TargetBuffSkill
    {
        const string HolyStaffCategory = "WeaponAcolyteHolyStaff";
        const string HammerCategory = "WeaponAcolyteHammer";

        static bool HasAcolyteWeapon(Entity caster)
        {
            if (caster == null || caster.equipment == null) return false;
            string category = caster.equipment.GetEquippedWeaponCategory();
            // The equipped weapon category must match one of the two Acolyte categories exactly.
            return category == HolyStaffCategory || category == HammerCategory;
        }

        static Entity ResolveFriendlyTarget(Entity caster)
        {
            if (caster == null) return null;
            if (caster.target == null || caster.target == caster) return caster;
            // Only a target of exactly the same runtime type as the caster counts as friendly. Any
            // other target gives null, and the cast is rejected.
            if (caster.target.GetType() != caster.GetType()) return null;
            return caster.target;
        }

        public override bool CheckSelf(Entity caster, int skillLevel)
        {
            // Only Acolytes wielding a holy staff or hammer can cast this.
            return caster is Player player
                && player.baseClass == PlayerBaseClass.Acolyte
                && HasAcolyteWeapon(caster)
                && base.CheckSelf(caster, skillLevel);
        }

        public override bool CheckTarget(Entity caster)
        {
            Entity friendly = ResolveFriendlyTarget(caster);
            // Rejects a missing target, one without health, or a dead one.
            if (friendly == null || friendly.health == null || friendly.health.current <= 0)
                return false;
            // Target the resolved friendly entity, which may be the caster itself.
            caster.SetTarget(friendly);
            return true;
        }

        // Uses the same friendly-target resolution instead of the base
        // contract's target check.
        public override bool CheckDistance(Entity caster, int skillLevel, out Vector3 destination)
        {
            Entity friendly = ResolveFriendlyTarget(caster);
            if (friendly != null)
            {
                destination = Utils.ClosestPoint(friendly, caster.transform.position);
                // In range when the closest distance is within castRange at this level. A
                // self-target is always in range.
                return Utils.ClosestDistance(caster, friendly) <= castRange.Get(skillLevel);
            }
            // No valid target, so the caster's own position is returned and the distance check
            // fails.
            destination = caster != null ? caster.transform.position : Vector3.zero;
            return false;
        }
    }
}
