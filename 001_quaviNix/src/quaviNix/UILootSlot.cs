/*
 * Component that only holds inspector-assigned references to the button, tooltip, drag, image and
 * text parts of one loot slot, with no logic.
 */
using UnityEngine;
using UnityEngine.UI;

namespace quaviNix
{
    public class UILootSlot : MonoBehaviour
    {
        public Button button;
        public UIShowToolTip tooltip;
        public UIDragAndDropable dragAndDropable;
        public Image image;
        public Text nameText;
        public GameObject amountOverlay;
        public Text amountText;
    }
}
