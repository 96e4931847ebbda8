using UnityEngine;
using UnityEngine.UI;

namespace quaviNix
{
    /// <summary>
    /// The "You Died!" window: shown while the local player is dead. Its Respawn button asks the
    /// server to bring the player back at the nearest start position.
    /// </summary>
    public class UIRespawn : MonoBehaviour
    {
        public GameObject panel;
        public Button button;

        void Awake()
        {
            button.onClick.AddListener(() =>
            {
                Player player = Player.localPlayer;
                if (player != null) player.CmdRespawn();
            });
        }

        void Update()
        {
            Player player = Player.localPlayer;
            panel.SetActive(player != null && player.health.current == 0);
        }
    }
}
