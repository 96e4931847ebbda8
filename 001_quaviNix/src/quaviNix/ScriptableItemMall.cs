/*
 * Item mall asset holding the list of purchasable categories, creatable from the editor asset
 * menu.
 */
using UnityEngine;

namespace quaviNix
{
    [CreateAssetMenu(menuName="quaviNix Item Mall", order=999)]
    public class ScriptableItemMall : ScriptableObject
    {
        [Tooltip("The items that can be purchased in the item mall.")]
        public ItemMallCategory[] categories;
    }
}
