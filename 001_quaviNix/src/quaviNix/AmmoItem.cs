/*
 * Ammo asset type that adds nothing to EquipmentItem and is creatable from the editor asset menu.
 */
using UnityEngine;

namespace quaviNix
{
    [CreateAssetMenu(menuName="quaviNix Item/Ammo", order=999)]
    public class AmmoItem : EquipmentItem {}
}
