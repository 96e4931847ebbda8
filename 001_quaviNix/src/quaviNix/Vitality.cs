/*
 * Turns Vitality points into extra maximum health, with each point giving flat health plus a
 * percentage of base health. It gives no recovery bonus.
 */
using UnityEngine;

namespace quaviNix
{
    [DisallowMultipleComponent]
    public class Vitality : PlayerAttribute, IHealthBonus
    {
        public override PrimaryAttributeType attributeType => PrimaryAttributeType.Vitality;

        public int GetHealthBonus(int baseHealth)
        {
            PlayerStatBalance balance = PlayerStatBalance.Instance;
            if (balance == null) return 0;
            // With defaults and base health 1000, each point gives round(2) + 25 = 27, so ten
            // points give 270.
            int percentHealthBonus = Mathf.RoundToInt(baseHealth * balance.baseHealthPercentPerVitality);
            int healthPerPoint = balance.flatHealthPerVitality + percentHealthBonus;
            return totalValue * healthPerPoint;
        }

        public float GetHealthRecoveryBonus() => 0;
    }
}
