/*
 * Buff skill limited to acolytes whose specialization is AcolyteSoulResonanceSpecialization and
 * who hold a holy staff. Friendly picks the recipient and CheckTarget makes it the caster's
 * target. Apply then buffs whatever the caster is targeting, so CheckTarget must run before Apply.
 */
using UnityEngine;

namespace ElriTec
{
    [CreateAssetMenu(menuName = "Wandering Tales Skill/Priest Divine Intervention")]
    public sealed class PriestDivineInterventionSkill : quaviNix.BuffSkill
    {
        private const string HolyStaffCategory = "WeaponAcolyteHolyStaff";
        private static bool IsPriest(quaviNix.Entity caster)
        {
            return caster is quaviNix.Player acolyte && acolyte.baseClass == quaviNix.PlayerBaseClass.Acolyte &&
                   acolyte.specialization == WTProfessionCatalog.AcolyteSoulResonanceSpecialization &&
                   caster.equipment != null && caster.equipment.GetEquippedWeaponCategory() == HolyStaffCategory;
        }
        private static quaviNix.Entity Friendly(quaviNix.Entity caster)
        {
            // A player with no target, or targeting itself, buffs itself. Otherwise the target
            // must be a living player, and anything else yields null.
            if (caster is quaviNix.Player && (caster.target == null || caster.target == caster))
                return caster;
            return caster?.target is quaviNix.Player support && support.health.current > 0 ? support : null;
        }
        public override bool CheckSelf(quaviNix.Entity caster, int skillLevel) { return IsPriest(caster) && base.CheckSelf(caster, skillLevel); }
        public override bool CheckTarget(quaviNix.Entity caster)
        {
            quaviNix.Entity ally = Friendly(caster);
            if (ally == null) return false;
            // Retargeting here is what lets Apply read the ally from caster.target.
            caster.SetTarget(ally); return true;
        }
        public override bool CheckDistance(quaviNix.Entity caster, int skillLevel, out Vector3 destination)
        {
            quaviNix.Entity ally = Friendly(caster);
            destination = ally != null ? quaviNix.Utils.ClosestPoint(ally, caster.transform.position) : caster.transform.position;
            return ally != null && quaviNix.Utils.ClosestDistance(caster, ally) <= castRange.Get(skillLevel);
        }
        public override void Apply(quaviNix.Entity caster, int skillLevel)
        {
            quaviNix.Entity ally = caster != null ? caster.target : null;
            // Checked again at apply time, because the ally may have died or lost its components
            // after targeting.
            if (ally?.skills == null || ally.health == null || ally.health.current <= 0) return;
            ally.skills.AddOrRefreshBuff(new quaviNix.Buff(this, skillLevel));
            SpawnEffect(caster, ally);
        }
    }
}
