/*
 * Shows the local player's health and mana as two bars, each with a current-over-max text, and
 * hides the whole panel while there is no local player.
 */
using UnityEngine;
using UnityEngine.UI;

namespace quaviNix
{
    // The local player's health and mana bars.
    public class UIHealthMana : MonoBehaviour
    {
        public GameObject panel;
        public Slider healthSlider;
        public Text healthStatus;
        public Slider manaSlider;
        public Text manaStatus;

        void Update()
        {
            Player player = Player.localPlayer;
            if (player == null)
            {
                panel.SetActive(false);
                return;
            }
            panel.SetActive(true);

            healthSlider.value = player.health.Percent();
            // The text shows the raw values, so 75 current and 120 max read "75 / 120"; the slider
            // gets Percent() instead.
            healthStatus.text = player.health.current + " / " + player.health.max;
            manaSlider.value = player.mana.Percent();
            manaStatus.text = player.mana.current + " / " + player.mana.max;
        }
    }
}
