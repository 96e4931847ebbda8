using UnityEngine;
using UnityEngine.UI;

namespace quaviNix
{
    /// <summary>
    /// The party's controls beside the party frames: the prompt for an invitation waiting for the
    /// local player's answer (who invites, Accept, Decline) and, in a party, the Leave button.
    /// </summary>
    public class UIParty : MonoBehaviour
    {
        [Header("Invitation")]
        public GameObject invitePanel;
        public Text inviteNameText;
        public Button acceptButton;
        public Button declineButton;

        public Button leaveButton;

        void Update()
        {
            Player player = Player.localPlayer;
            PlayerParty party = player != null ? player.party : null;

            bool invited = party != null && !string.IsNullOrEmpty(party.inviteFrom);
            invitePanel.SetActive(invited);
            if (invited)
            {
                inviteNameText.text = party.inviteFrom;
                acceptButton.onClick.SetListener(() => party.CmdAcceptInvite());
                declineButton.onClick.SetListener(() => party.CmdDeclineInvite());
            }

            bool inParty = party != null && party.InParty();
            leaveButton.gameObject.SetActive(inParty);
            if (inParty) leaveButton.onClick.SetListener(() => party.CmdLeave());
        }
    }
}
