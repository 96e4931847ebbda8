/*
 * Defines the ground-targeted Priest skill that places a healing field, together with the numbers
 * that field uses. A cast checks for a Priest with a holy staff and is refused while the caster's
 * field is still active. It then takes the server-held ground point and passes it to the caster's
 * PriestSalvationRuntime, which runs the pulses. GetPulseHeal is the heal formula the runtime
 * calls on each pulse.
 */
using UnityEngine;
using Mirror;
using quaviNix;

namespace ElriTec
{
    [CreateAssetMenu(menuName = "Wandering Tales Skill/Priest Effigy of Salvation")]
    public sealed class PriestSalvationSkill : ScriptableSkill
    {
        private const string HolyStaffCategory = "WeaponAcolyteHolyStaff";
        /// <summary>
        /// Read by the runtime: the field lasts 12 seconds and pulses every 2, which allows up to 5
        /// pulses before it expires.
        /// </summary>
        public const float DurationSeconds = 12f;
        public const float PulseIntervalSeconds = 2f;
        public const int MaximumPulses = 5;
        public const int MaximumTargets = 5;

        [Min(0.5f)] public float placementRange = 15f;
        [Min(0.1f)] public float indicatorRadius = 1.5f;
        /// <summary>
        /// The radius of each pulse around the anchor. indicatorRadius only sizes the placement
        /// indicator.
        /// </summary>
        [Min(0.1f)] public float pulseRadius = 20f;
        public LinearInt pulseHealHealth = new LinearInt { baseValue = 10 };
        public DamageScalingAttribute pulseScalingAttribute = DamageScalingAttribute.Intelligence;
        [Min(0f)] public float pulseHealPerAttributePoint = 1f;

        public override bool RequiresGroundTarget { get { return true; } }

        public static int GetPulseHeal(Entity caster, int skillLevel, PriestSalvationSkill skill)
        {
            // Without a skill asset, each pulse heals 1.
            if (skill == null) return 1;
            // The level value plus the attribute bonus, with a minimum of 1. For example, a level
            // value of 10 with a bonus of 6 heals 16, and a negative total still heals 1.
            return Mathf.Max(1, skill.pulseHealHealth.Get(skillLevel)
                + DamageSkill.GetScalingAttributeBonus(
                    caster, skill.pulseScalingAttribute,
                    skill.pulseHealPerAttributePoint));
        }

        public int GetPulseHeal(Entity caster, int skillLevel)
        {
            return GetPulseHeal(caster, skillLevel, this);
        }

        public override float GetGroundPlacementRange(int skillLevel) { return placementRange; }
        public override float GetGroundIndicatorRadius(int skillLevel) { return indicatorRadius; }

        private static bool IsPriestWithHolyStaff(Entity caster)
        {
            return caster is Player priest
                && priest.baseClass == PlayerBaseClass.Acolyte
                && priest.specialization == SpecializationId.Priest
                && caster.equipment != null
                && caster.equipment.GetEquippedWeaponCategory() == HolyStaffCategory;
        }

        public override bool CheckSelf(Entity caster, int skillLevel)
        {
            if (!IsPriestWithHolyStaff(caster) || !base.CheckSelf(caster, skillLevel)) return false;
            PriestSalvationRuntime runtime = (caster as Player)?.GetComponent<PriestSalvationRuntime>();
            // Allows one field per caster: the cast is refused until the existing runtime has
            // cleared.
            return runtime == null || !runtime.IsActive;
        }

        public override bool CheckTarget(Entity caster)
        {
            return caster != null && caster.health != null && caster.health.current > 0;
        }

        public override bool CheckDistance(Entity caster, int skillLevel, out Vector3 destination)
        {
            return base.CheckGroundTargetDistance(caster, skillLevel, out destination);
        }

        public override void Apply(Entity caster, int skillLevel)
        {
            Player player = caster as Player;
            Vector3 grounded;
            // Without a stored server ground point, the cast does nothing. GetOrAdd returns null
            // off the server or for ineligible players, and the null-conditional then skips the
            // summon.
            if (player == null || !player.TryTakeServerGroundPoint(out grounded)) return;
            PriestSalvationRuntime.GetOrAdd(player)?.SummonAt(grounded, this, skillLevel);
        }
    }
}
