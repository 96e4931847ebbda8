using UnityEngine;
using UnityEngine.UI;

namespace quaviNix
{
    // One ally in the party HUD; the group fades the row with the ally's distance.
    public class UIPartyHUDMemberSlot : MonoBehaviour
    {
        public CanvasGroup group;
        public Text nameText;
        public Text levelText;
        public Slider healthSlider;
        public Slider manaSlider;
    }
}
