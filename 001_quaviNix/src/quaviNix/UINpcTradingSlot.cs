using UnityEngine;
using UnityEngine.UI;

namespace quaviNix
{
    // One sale item of the plain merchant window.
    public class UINpcTradingSlot : MonoBehaviour
    {
        public UIShowToolTip tooltip;
        public Button button;
        public Image image;
        public Text nameText;
        public Text priceText;
    }
}
