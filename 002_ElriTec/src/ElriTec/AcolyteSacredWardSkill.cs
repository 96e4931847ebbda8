/*
 * Defines a self-cast skill that gives an Acolyte a Sacred Ward barrier. CheckSelf requires an
 * Acolyte who is not a WardKeeper and whose weapon category is holy staff or hammer. Apply passes
 * barrierAmount plus the attribute bonus from PlayerSkillPower, with barrierDuration, to
 * AddBarrier on the player's AcolyteSacredWardRuntime.
 */
using UnityEngine;
using quaviNix;

namespace ElriTec
{
    [CreateAssetMenu(menuName = "Wandering Tales Skill/Acolyte Sacred Ward")]
    public sealed class AcolyteSacredWardSkill : ScriptableSkill
    {
        private const string HolyStaffCategory = "WeaponAcolyteHolyStaff";
        private const string HammerCategory = "WeaponAcolyteHammer";

        /// <summary>
        /// Base barrier before the attribute bonus; AddBarrier keeps the larger of this total and
        /// any barrier still active.
        /// </summary>
        public float barrierAmount = 20f;
        public float barrierDuration = 6f;

        private static bool HasAcolyteWeapon(Entity caster)
        {
            if (caster == null || caster.equipment == null) return false;

            string category = caster.equipment.GetEquippedWeaponCategory();
            return category == HolyStaffCategory || category == HammerCategory;
        }

        /// <summary>
        /// Ward Keepers are refused here as well, matching GetOrAdd returning null for them.
        /// </summary>
        public override bool CheckSelf(Entity caster, int skillLevel)
        {
            return caster is Player player &&
                   player.baseClass == PlayerBaseClass.Acolyte &&
                   player.specialization != SpecializationId.WardKeeper &&
                   HasAcolyteWeapon(caster) &&
                   base.CheckSelf(caster, skillLevel);
        }

        public override bool CheckTarget(Entity caster)
        {
            // Only the caster's own life is checked, since the ward lands on the caster.
            return caster != null && caster.health != null && caster.health.current > 0;
        }

        public override bool CheckDistance(Entity caster, int skillLevel, out Vector3 destination)
        {
            destination = caster != null ? caster.transform.position : Vector3.zero;
            return caster != null;
        }

        public override void Apply(Entity caster, int skillLevel)
        {
            // The null-conditional skips the barrier when the caster is not a Player or when
            // GetOrAdd returns null, as it does for Ward Keepers.
            AcolyteSacredWardRuntime.GetOrAdd(caster as Player)?.AddBarrier(
                barrierAmount + PlayerSkillPower.AttributeBonusMatchingNormalAttack(caster),
                barrierDuration
            );
        }
    }
}
