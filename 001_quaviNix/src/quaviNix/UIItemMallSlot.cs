/*
 * Only holds references to one item mall entry's widgets; other code must fill and wire them.
 */
using UnityEngine;
using UnityEngine.UI;

namespace quaviNix
{
    public class UIItemMallSlot : MonoBehaviour
    {
        public UIShowToolTip tooltip;
        public Image         image;
        public UIDragAndDropable dragAndDropable;
        public Text          nameText;
        public Text          priceText;
        public Button        unlockButton;
    }
}
