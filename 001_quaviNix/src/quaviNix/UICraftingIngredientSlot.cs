using UnityEngine;
using UnityEngine.UI;

namespace quaviNix
{
    // UI to show a crafting requirement item slot in the Crafting window
    public class UICraftingIngredientSlot : MonoBehaviour
    {
        /// <summary>
        /// Holds references only and has no behaviour of its own.
        /// </summary>
        public UIShowToolTip tooltip;
        public UIDragAndDropable dragAndDropable;

        public Image image;
        public UnityEngine.GameObject amountOverlay;
        public Text amountText;
    }
}
