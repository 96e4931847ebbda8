using Mirror;
using UnityEngine;

namespace quaviNix
{
    [DisallowMultipleComponent]
    public class Mana : Energy
    {
        [Header("Mana")]
        [Tooltip("Base mana of entities without player stat balance (monsters, pets).")]
        public LinearInt baseMana = new LinearInt { baseValue = 100 };
        [Tooltip("Mana recovered per second before bonuses.")]
        public float baseRecoveryRate = 1;

        // recovery comes in fractions (0.05 per Willpower point), so the remainder is kept
        float recoveryRemainder;

        int GetBaseMana()
        {
            int currentLevel = entity.level.current;
            // Players follow the stat balance: level mana plus their specialization's profile.
            PlayerStatBalance balance = entity is Player ? PlayerStatBalance.Instance : null;
            if (balance != null)
                return balance.GetBaseMana(currentLevel) +
                       balance.GetSpecializationManaProfileBonus(((Player)entity).specialization, currentLevel);
            return baseMana.Get(currentLevel);
        }

        public override int max
        {
            get
            {
                int baseValue = GetBaseMana();
                int bonus = 0;
                foreach (IManaBonus component in GetComponents<IManaBonus>())
                    bonus += component.GetManaBonus(baseValue);
                return Mathf.Max(0, baseValue + bonus);
            }
        }

        // mana per second with Willpower and other recovery bonuses
        public float effectiveRecoveryRate
        {
            get
            {
                float rate = baseRecoveryRate;
                foreach (IManaBonus component in GetComponents<IManaBonus>())
                    rate += component.GetManaRecoveryBonus();
                return Mathf.Max(0, rate);
            }
        }

        [Server]
        protected override void Recover()
        {
            // e.g. 1.5 per second over 1 second recovers 1, then 2 on the next tick
            recoveryRemainder += effectiveRecoveryRate * recoveryInterval;
            int whole = Mathf.FloorToInt(recoveryRemainder);
            if (whole <= 0) return;
            recoveryRemainder -= whole;
            current += whole;
        }
    }
}
