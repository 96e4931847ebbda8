using UnityEngine;
using UnityEngine.UI;

namespace quaviNix
{
    // One offer slot of the trade window; the drag source and drop target is named by its index.
    public class UIPlayerTradingSlot : MonoBehaviour
    {
        public UIShowToolTip tooltip;
        public UIDragAndDropable dragAndDropable;
        public Image image;
        public Text nameText;
        public Text amountText;
    }
}
