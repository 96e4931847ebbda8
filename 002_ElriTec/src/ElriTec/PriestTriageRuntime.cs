/*
 * Increases an eligible Priest's heals when the target is at or below a fixed share of its health.
 * EnsureFor attaches the component to a Priest. ModifyHealing returns the amount unchanged unless
 * this player is the caster, is a Priest and is casting a qualifying heal; the amount is then
 * multiplied for critically injured targets.
 */
using UnityEngine;
using quaviNix;

namespace ElriTec
{
    /// <summary>
    /// Server-owned adapter: exactly 35% is critical but 36% is not.
    /// Scalar path is separate from flat ServerHealingEvents bonuses.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class PriestTriageRuntime : MonoBehaviour, IHealingModifier
    {
        public const int ThresholdPercent = 35;
        public const float HealMultiplier = 1.2f;
        private Player player;

        private void Awake() { player = GetComponent<Player>(); }

        public static bool IsPriest(Player value)
        {
            return value != null && value.baseClass == PlayerBaseClass.Acolyte
                && value.specialization == SpecializationId.Priest;
        }

        public static PriestTriageRuntime EnsureFor(Player value)
        {
            if (!IsPriest(value)) return null;
            PriestTriageRuntime existing = value.GetComponent<PriestTriageRuntime>();
            return existing != null ? existing : value.gameObject.AddComponent<PriestTriageRuntime>();
        }

        public static bool IsCriticallyInjured(int current, int max)
        {
            // Integer arithmetic avoids rounding. With max 200, current 70 gives 7000 <= 7000 and
            // qualifies, while current 72 gives 7200 and does not. A current or max of zero never
            // qualifies.
            return max > 0 && current > 0 && current * 100 <= max * ThresholdPercent;
        }

        public static int ApplyBonus(int amount)
        {
            // The result is rounded with a minimum of 1: 10 becomes 12 and 1 stays 1. Zero or
            // negative input returns 0.
            return amount > 0
                ? Mathf.Max(1, Mathf.RoundToInt(amount * HealMultiplier))
                : 0;
        }

        public static bool IsEligibleHeal(Player caster)
        {
            if (caster == null || caster.skills == null) return false;
            // The heal is identified by the caster's current skill slot, and an out-of-range index
            // counts as ineligible.
            int index = caster.skills.currentSkill;
            if (index < 0 || index >= caster.skills.skills.Count) return false;
            ScriptableSkill skill = caster.skills.skills[index].data;
            return skill is AcolyteMendSkill || skill is PriestDivineLightSkill;
        }

        public int ModifyHealing(Entity caster, Entity target, int amount)
        {
            // Checked on every call, so a player who loses the Priest specialization keeps the
            // component but gets no bonus.
            if (amount <= 0 || caster != player || !IsPriest(player) || !IsEligibleHeal(player))
                return amount;
            if (target == null || target.health == null) return amount;
            return IsCriticallyInjured(target.health.current, target.health.max)
                ? ApplyBonus(amount)
                : amount;
        }
    }
}
