using System;
using Mirror;
using UnityEngine;

namespace quaviNix
{
    [DisallowMultipleComponent]
    public class Health : Energy
    {
        [Header("Health")]
        public LinearInt baseHealth = new LinearInt { baseValue = 100 };
        [Tooltip("Health recovered per tick before bonuses and multipliers.")]
        public int baseRecoveryRate = 1;

        /// <summary>
        /// Runs before every server recovery tick, so components whose multipliers or overflow
        /// apply (e.g. a class runtime) can attach themselves first.
        /// </summary>
        public static Action<Health> beforeServerRecover;

        // base health for the level plus flat bonuses (attributes, equipment, buffs)
        int GetUnmultipliedMaximum()
        {
            int baseValue = baseHealth.Get(entity.level.current);
            int bonus = 0;
            foreach (IHealthBonus bonusComponent in GetComponents<IHealthBonus>())
                bonus += bonusComponent.GetHealthBonus(baseValue);
            return baseValue + bonus;
        }

        // Multipliers apply after all flat bonuses, e.g. (1000 + 270) * 1.2 = 1524.
        int GetMaximum(bool includeTemporary)
        {
            float multiplier = 1;
            foreach (IMaxHealthMultiplier component in GetComponents<IMaxHealthMultiplier>())
            {
                if (!includeTemporary && component is ITemporaryMaxHealthMultiplier) continue;
                multiplier *= component.GetMaxHealthMultiplier();
            }
            return Mathf.Max(1, Mathf.RoundToInt(GetUnmultipliedMaximum() * multiplier));
        }

        public override int max => GetMaximum(true);

        /// <summary>
        /// The maximum without temporary multipliers. Percentage health costs and caps use it, so
        /// they do not grow while a temporary surge lasts.
        /// </summary>
        public int costBasisMaximum => GetMaximum(false);

        // health recovered per tick
        public int recoveryRate
        {
            get
            {
                float bonus = 0;
                foreach (IHealthBonus component in GetComponents<IHealthBonus>())
                    bonus += component.GetHealthRecoveryBonus();
                float multiplier = 1;
                foreach (IHealthRecoveryMultiplier component in GetComponents<IHealthRecoveryMultiplier>())
                    multiplier *= component.GetHealthRecoveryMultiplier();
                return Mathf.Max(0, Mathf.RoundToInt((baseRecoveryRate + bonus) * multiplier));
            }
        }

        [Server]
        protected override void Recover()
        {
            beforeServerRecover?.Invoke(this);
            int amount = recoveryRate;
            if (amount <= 0) return;
            int before = current;
            current += amount;
            // What did not fit (full health) may be passed on, e.g. to an injured ally.
            int unused = amount - (current - before);
            foreach (IHealthRecoveryOverflow overflow in GetComponents<IHealthRecoveryOverflow>())
            {
                if (unused <= 0) break;
                unused = overflow.RedirectUnusedRecovery(unused);
            }
        }
    }
}
