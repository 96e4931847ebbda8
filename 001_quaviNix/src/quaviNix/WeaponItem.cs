using System.Text;
using UnityEngine;

namespace quaviNix
{
    /// <summary>
    /// Weapon damage is resolved by EquipmentWeaponDamage: falchions and two-handed axes read its
    /// tables, other weapons scale their own D1 range below.
    /// </summary>
    [CreateAssetMenu(menuName="quaviNix Item/Weapon", order=999)]
    public class WeaponItem : EquipmentItem
    {
        [Header("Weapon")]
        [Tooltip("Uses the falchion damage table whatever the category.")]
        public bool ownsFalchionDamageProgression;
        [Tooltip("D1 damage range for weapons without a damage table; 0-0 means none.")]
        [Min(0)] public int minWeaponDamage;
        [Min(0)] public int maxWeaponDamage;
        [Tooltip("Seconds between normal attacks.")]
        [Min(0)] public float attackInterval = 2f;

        public bool HasWeaponDamageRange => minWeaponDamage > 0 || maxWeaponDamage > 0;

        public override string ToolTip(bool includeSellPrice)
        {
            StringBuilder tip = new StringBuilder(base.ToolTip(includeSellPrice));
            if (attackInterval > 0) tip.Append("\nSpeed: ").Append(attackInterval.ToString("0.0#")).Append("s");
            return tip.ToString();
        }
    }
}
