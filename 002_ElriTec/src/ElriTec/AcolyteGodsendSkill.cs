/*
 * Defines a self-cast party skill for specialized Acolytes whose weapon matches their
 * specialization; eligibility beyond that and the effect itself are delegated to SharedPartyMajor.
 */
using quaviNix;
using UnityEngine;
namespace ElriTec
{
    [CreateAssetMenu(menuName="Wandering Tales Skill/Acolyte Godsend")]
    public sealed class AcolyteGodsendSkill : ScriptableSkill
    {
        private static bool IsAuthorized(Player player)
        {
            if (player == null || player.baseClass != PlayerBaseClass.Acolyte || player.equipment == null) return false;
            string category=player.equipment.GetEquippedWeaponCategory();
            // Priests need a holy staff, and Ward Keepers need a hammer plus an equipped shield;
            // unspecialized Acolytes and any other specialization are refused.
            if (player.specialization == SpecializationId.Priest) return category=="WeaponAcolyteHolyStaff";
            if (player.specialization == SpecializationId.WardKeeper) {
                PlayerEquipment equipment=player.GetComponent<PlayerEquipment>();
                return category=="WeaponAcolyteHammer" && equipment!=null && equipment.HasEquippedShieldItem();
            }
            return false;
        }
        public override bool CheckSelf(Entity caster, int skillLevel) => caster is Player player && IsAuthorized(player) && SharedPartyMajor.CanCast(player) && base.CheckSelf(caster,skillLevel);
        public override bool CheckTarget(Entity caster) => caster is Player;
        /// <summary>
        /// The destination is the caster's own position, so any player caster always counts as in
        /// range.
        /// </summary>
        public override bool CheckDistance(Entity caster, int skillLevel, out Vector3 destination) { destination=caster!=null ? caster.transform.position : Vector3.zero; return caster is Player; }
        public override void Apply(Entity caster, int skillLevel) { if (caster is Player player) SharedPartyMajor.Apply(player); }
    }
}
