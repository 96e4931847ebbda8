/*
 * Implements a single-target heal for Acolytes wielding a holy staff or hammer, which a Priest
 * with a holy staff can turn against an enemy. CheckTarget resolves the target through
 * PriestHolyStaffHealConversion and stores it on the caster, and CheckDistance and Apply depend on
 * that. A hostile target receives converted weapon damage via the projectile, while any other
 * target falls back to the inherited heal.
 */
using quaviNix;
using UnityEngine;
namespace ElriTec
{
    [CreateAssetMenu(menuName="Wandering Tales Skill/Acolyte Mend")]
    public sealed class AcolyteMendSkill : TargetHealSkill
    {
        private const string HolyStaffCategory = "WeaponAcolyteHolyStaff";
        private const string HammerCategory = "WeaponAcolyteHammer";
        [Min(0f)] public float hostileWeaponDamageMultiplier = .75f;
        public ProjectileSkillEffect projectile;
        public GameObject friendlyPresentationVfx;
        public GameObject hostilePresentationVfx;

        private static bool HasAcolyteWeapon(Entity caster)
        {
            if (caster == null || caster.equipment == null) return false;
            string category=caster.equipment.GetEquippedWeaponCategory();
            return category==HolyStaffCategory || category==HammerCategory;
        }

        private static Entity ResolveCastTarget(Entity caster)
        {
            return PriestHolyStaffHealConversion.ResolveSelectedTarget(caster, PriestHolyStaffHealConversion.IsPriestWithHolyStaff(caster));
        }
        /// <summary>
        /// EnsureFor is true for every non-null player, so here it only attaches the faith
        /// component. Priests must additionally obtain a triage runtime.
        /// </summary>
        public override bool CheckSelf(Entity caster, int skillLevel) { Player player=caster as Player; return player!=null && player.baseClass==PlayerBaseClass.Acolyte && HasAcolyteWeapon(caster) && AcolyteFaithRuntime.EnsureFor(player) && (player.specialization!=SpecializationId.Priest || PriestTriageRuntime.EnsureFor(player)!=null) && base.CheckSelf(caster, skillLevel); }
        public override bool CheckTarget(Entity caster)
        {
            Entity target=ResolveCastTarget(caster);
            if (target==null) return false;
            // Apply reads caster.target, so the resolved target must be stored here before Apply
            // runs.
            caster.SetTarget(target);
            return true;
        }
        /// <summary>
        /// Range is measured to the target's closest point rather than its center, and no resolved
        /// target means the check fails.
        /// </summary>
        public override bool CheckDistance(Entity caster, int skillLevel, out Vector3 destination) { Entity t=ResolveCastTarget(caster); if (t!=null) { destination=Utils.ClosestPoint(t, caster.transform.position); return Utils.ClosestDistance(caster,t)<=castRange.Get(skillLevel); } destination=caster!=null ? caster.transform.position : Vector3.zero; return false; }
        public override void Apply(Entity caster, int skillLevel)
        {
            Entity target=caster!=null ? caster.target : null;
            if (PriestHolyStaffHealConversion.IsHostileConversion(caster,target))
            {
                // The callback plays the hostile presentation VFX on the caster's body center
                // whenever an impact is reported.
                PriestHolyStaffHealConversion.ApplyHostile(caster,target,hostileWeaponDamageMultiplier,projectile,1f,
                    impact=>WTSkillVfx.PlayOnBody(hostilePresentationVfx,caster,impact,false,WTVfxAnchor.BodyCenter));
            }
            else base.Apply(caster, skillLevel);
        }
    }
}
