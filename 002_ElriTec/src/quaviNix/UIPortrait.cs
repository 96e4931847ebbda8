/*
 * Shows the local player's portrait sprite, name and level, and hides the panel without a local
 * player. The name is optional and is skipped while nameText is unset.
 */
using UnityEngine;
using UnityEngine.UI;

namespace quaviNix
{
    // The local player's portrait with name and level.
    public class UIPortrait : MonoBehaviour
    {
        public GameObject panel;
        public Image image;
        public Text nameText;
        public Text levelText;

        void Update()
        {
            Player player = Player.localPlayer;
            if (player == null)
            {
                panel.SetActive(false);
                return;
            }
            panel.SetActive(true);

            image.sprite = player.portraitIcon;
            if (nameText != null) nameText.text = player.name;
            levelText.text = player.level.current.ToString();
        }
    }
}
