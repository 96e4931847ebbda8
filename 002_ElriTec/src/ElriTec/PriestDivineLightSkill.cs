/*
 * Heal skill for acolytes whose specialization is AcolyteSoulResonanceSpecialization and who hold
 * a holy staff. Against a hostile target it deals weapon-scaled damage with a projectile and hit
 * effect through PriestHolyStaffHealConversion; otherwise it heals through the base
 * TargetHealSkill. Target choice is delegated to PriestHolyStaffHealConversion and written to the
 * caster in CheckTarget, and Apply reads it back from caster.target.
 */
using UnityEngine;

namespace ElriTec
{
    [CreateAssetMenu(menuName = "Wandering Tales Skill/Priest Divine Light")]
    public sealed class PriestDivineLightSkill : quaviNix.TargetHealSkill
    {
        private const string HolyStaffCategory = "WeaponAcolyteHolyStaff";

        public quaviNix.ProjectileSkillEffect projectile;
        /// <summary>
        /// Passed to ApplyHostile and used only on the hostile branch; the heal branch ignores it.
        /// </summary>
        [Min(0)] public float hostileWeaponDamageMultiplier = 1.25f;
        public GameObject friendlyPresentationVfx;
        public GameObject hostilePresentationVfx;

        private static quaviNix.Entity ResolveCastTarget(quaviNix.Entity caster)
        {
            bool holyStaffCast = PriestHolyStaffHealConversion.IsPriestWithHolyStaff(caster);
            return PriestHolyStaffHealConversion.ResolveSelectedTarget(caster, holyStaffCast);
        }

        public override bool CheckSelf(quaviNix.Entity caster, int skillLevel)
        {
            return caster is quaviNix.Player acolyte &&
                   acolyte.baseClass == quaviNix.PlayerBaseClass.Acolyte &&
                   acolyte.specialization == WTProfessionCatalog.AcolyteSoulResonanceSpecialization &&
                   caster.equipment != null &&
                   caster.equipment.GetEquippedWeaponCategory() == HolyStaffCategory &&
                   PriestTriageRuntime.EnsureFor(acolyte) != null &&
                   base.CheckSelf(caster, skillLevel);
        }

        public override bool CheckTarget(quaviNix.Entity caster)
        {
            quaviNix.Entity healTarget = ResolveCastTarget(caster);
            if (healTarget == null) return false;
            // Stored on the caster so Apply sees the same resolved target.
            caster.SetTarget(healTarget);
            return true;
        }

        public override bool CheckDistance(quaviNix.Entity caster, int skillLevel, out Vector3 destination)
        {
            quaviNix.Entity healTarget = ResolveCastTarget(caster);
            if (healTarget != null)
            {
                destination = quaviNix.Utils.ClosestPoint(healTarget, caster.transform.position);
                return quaviNix.Utils.ClosestDistance(caster, healTarget) <= castRange.Get(skillLevel);
            }

            destination = caster != null ? caster.transform.position : Vector3.zero;
            return false;
        }

        public override void Apply(quaviNix.Entity caster, int skillLevel)
        {
            quaviNix.Entity target = caster != null ? caster.target : null;
            // Hostile targets are damaged instead of healed and the method returns early, so the
            // base heal never runs for them.
            if (PriestHolyStaffHealConversion.IsHostileConversion(caster, target))
            {
                // On impact the callback plays hostilePresentationVfx through
                // WTSkillVfx.PlayOnBody, anchored at WTVfxAnchor.BodyCenter.
                PriestHolyStaffHealConversion.ApplyHostile(
                    caster,
                    target,
                    hostileWeaponDamageMultiplier,
                    projectile,
                    1f,
                    impact => WTSkillVfx.PlayOnBody(
                        hostilePresentationVfx,
                        caster,
                        impact,
                        false,
                        WTVfxAnchor.BodyCenter));
                return;
            }
            base.Apply(caster, skillLevel);
        }
    }
}
