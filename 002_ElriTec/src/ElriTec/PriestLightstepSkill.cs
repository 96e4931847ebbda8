/*
 * Self-buff for a holy-staff Acolyte Priest. CheckTarget points the caster's target at itself, the
 * distance check always passes for a non-null caster, and Apply adds or refreshes the buff and
 * spawns its effect on the caster.
 */
using UnityEngine;
using quaviNix;
namespace ElriTec
{
    [CreateAssetMenu(menuName = "Wandering Tales Skill/Priest Lightstep")]
    public sealed class PriestLightstepSkill : BuffSkill
    {
        const string HolyStaffCategory = "WeaponAcolyteHolyStaff";
        static bool IsPriestWithHolyStaff(Entity caster)
        {
            Player player = caster as Player;
            return player != null && player.baseClass == PlayerBaseClass.Acolyte && player.specialization == SpecializationId.Priest
                && caster.equipment != null && caster.equipment.GetEquippedWeaponCategory() == HolyStaffCategory;
        }
        public override bool CheckSelf(Entity caster, int skillLevel) { return IsPriestWithHolyStaff(caster) && base.CheckSelf(caster, skillLevel); }
        /// <summary>
        /// Has a side effect: a living caster's target is replaced with itself before returning
        /// true.
        /// </summary>
        public override bool CheckTarget(Entity caster) { if (caster?.health == null || caster.health.current <= 0) return false; caster.SetTarget(caster); return true; }
        public override bool CheckDistance(Entity caster, int skillLevel, out Vector3 destination) { destination = caster != null ? caster.transform.position : Vector3.zero; return caster != null; }
        /// <summary>
        /// AddOrRefreshBuff means a recast during the buff refreshes it rather than adding a second
        /// copy.
        /// </summary>
        public override void Apply(Entity caster, int skillLevel) { caster.skills.AddOrRefreshBuff(new Buff(this, skillLevel)); SpawnEffect(caster, caster); }
    }
}
