/*
 * Intelligence attribute component that adds mana per point, a flat amount plus a share of base
 * mana, and adds no mana recovery.
 */
using UnityEngine;

namespace quaviNix
{
    [DisallowMultipleComponent]
    public class Intelligence : PlayerAttribute, IManaBonus
    {
        public override PrimaryAttributeType attributeType => PrimaryAttributeType.Intelligence;

        public int GetManaBonus(int baseMana)
        {
            PlayerStatBalance balance = PlayerStatBalance.Instance;
            if (balance == null)
                return 0;

            // Example: flat 2, share 0.1 and base mana 150 give 2 + 15 = 17 mana per point, so 10
            // points give 170; without a balance instance the bonus is 0.
            int manaPerStep = balance.flatManaPerIntelligence + Mathf.RoundToInt(baseMana * balance.baseManaPercentPerIntelligence);
            return totalValue * manaPerStep;
        }

        public float GetManaRecoveryBonus() => 0f;
    }
}
