/*
 * Skill asset that places the effigy on a chosen ground point within placementRange. The caster
 * must be a living Acolyte Priest holding the holy staff category. On Apply it takes the player's
 * server-side ground point and passes it, with this asset and the skill level, to
 * PriestEffigyRuntime. The runtime reads the pulse fields on every pulse.
 */
using UnityEngine;
using quaviNix;

namespace ElriTec
{
    /// <summary>Ground-targeted Battle Priest stationary mule.</summary>
    [CreateAssetMenu(menuName = "Wandering Tales Skill/Priest Effigy")]
    public sealed class PriestEffigySkill : ScriptableSkill
    {
        const string HolyStaffCategory = "WeaponAcolyteHolyStaff";

        /// <summary>
        /// Returned unchanged at every skill level by GetGroundPlacementRange.
        /// </summary>
        [Min(0.5f)] public float placementRange = 15f;
        [Min(0.1f)] public float indicatorRadius = 1.5f;

        [Header("Maintenance Pulse (provisional)")]
        [Tooltip("Seconds between pulses. The first pulse waits this long after summon.")]
        [Min(0.25f)] public float pulseInterval = 2f;
        [Min(0.1f)] public float pulseRadius = 15f;
        [Tooltip("Flat pulse heal before Intelligence. Provisional; not a balance pass.")]
        public LinearInt pulseHealHealth = new LinearInt { baseValue = 6 };
        public DamageScalingAttribute pulseScalingAttribute = DamageScalingAttribute.Intelligence;
        [Tooltip("Provisional 1.0 vs Priest heal skills' 5.0 so a pulse stays below Mend/Prayer/Divine Light.")]
        [Min(0f)] public float pulseHealPerAttributePoint = 1.0f;

        public override bool RequiresGroundTarget { get { return true; } }

        /// <summary>
        /// Flat level value plus the attribute bonus at pulseHealPerAttributePoint per point,
        /// floored at 1. A zero or negative sum still pulses for 1.
        /// </summary>
        public int GetPulseHeal(Entity caster, int skillLevel)
        {
            return Mathf.Max(1, pulseHealHealth.Get(skillLevel) + DamageSkill.GetScalingAttributeBonus(caster, pulseScalingAttribute, pulseHealPerAttributePoint));
        }

        public override float GetGroundPlacementRange(int skillLevel) { return placementRange; }
        public override float GetGroundIndicatorRadius(int skillLevel) { return indicatorRadius; }

        static bool IsPriestWithHolyStaff(Entity caster)
        {
            Player player = caster as Player;
            return player != null
                && player.baseClass == PlayerBaseClass.Acolyte
                && player.specialization == SpecializationId.Priest
                && caster.equipment != null
                && caster.equipment.GetEquippedWeaponCategory() == HolyStaffCategory;
        }

        public override bool CheckSelf(Entity caster, int skillLevel)
        {
            return IsPriestWithHolyStaff(caster) && base.CheckSelf(caster, skillLevel);
        }

        public override bool CheckTarget(Entity caster)
        {
            // Only checks that the caster is alive; the ground point itself is checked in
            // CheckDistance.
            return caster != null && caster.health != null && caster.health.current > 0;
        }

        public override bool CheckDistance(Entity caster, int skillLevel, out Vector3 destination)
        {
            return CheckGroundTargetDistance(caster, skillLevel, out destination);
        }

        public override void Apply(Entity caster, int skillLevel)
        {
            Player player = caster as Player;
            Vector3 position;
            // Nothing happens without a stored server ground point. GetOrAdd returns null on
            // clients or for ineligible players, and ?. then skips the summon.
            if (player == null || !player.TryTakeServerGroundPoint(out position)) return;
            PriestEffigyRuntime.GetOrAdd(player)?.SummonAt(position, this, skillLevel);
        }
    }
}
