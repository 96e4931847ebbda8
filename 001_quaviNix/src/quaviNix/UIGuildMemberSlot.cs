using UnityEngine;
using UnityEngine.UI;

namespace quaviNix
{
    // One Clan member row: name, level, rank, online mark and the rank buttons.
    public class UIGuildMemberSlot : MonoBehaviour
    {
        public Image onlineStatusImage;
        public Text nameText;
        public Text levelText;
        public Text rankText;
        public Button promoteButton;
        public Button demoteButton;
        public Button kickButton;
        public Button transferButton;
    }
}
