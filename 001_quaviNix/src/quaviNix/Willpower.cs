/*
 * Turns Willpower points into mana recovery per second and grants no maximum mana.
 */
using UnityEngine;

namespace quaviNix
{
    [DisallowMultipleComponent]
    public class Willpower : PlayerAttribute, IManaBonus
    {
        public override PrimaryAttributeType attributeType => PrimaryAttributeType.Willpower;

        public int GetManaBonus(int baseMana) => 0;

        public float GetManaRecoveryBonus()
        {
            PlayerStatBalance balance = PlayerStatBalance.Instance;
            if (balance == null) return 0;
            // With defaults, 20 points × 0.05 give 1 mana per second. A missing balance asset
            // gives 0.
            return totalValue * balance.manaRecoveryPerWillpower;
        }
    }
}
