using UnityEngine;
using UnityEngine.UI;

namespace quaviNix
{
    // One equipment slot: the worn item, or the slot's category while empty.
    public class UIEquipmentSlot : MonoBehaviour
    {
        public UIShowToolTip tooltip;
        public UIDragAndDropable dragAndDropable;
        public Image image;
        public GameObject categoryOverlay;
        public Text categoryText;
        public GameObject amountOverlay;
        public Text amountText;
    }
}
