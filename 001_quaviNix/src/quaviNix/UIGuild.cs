/*
 * Drives the Clan window from the local player's PlayerGuild every frame. Invitation, founding and
 * member rows are shown or hidden by whether the player is in a Clan and has a pending invitation.
 * Every action is sent as a command on that component.
 */
using UnityEngine;
using UnityEngine.UI;

namespace quaviNix
{
    /// <summary>
    /// The Clan window. Outside a Clan it offers founding one (for PlayerGuild.creationPrice) and
    /// answers a pending invitation; inside it lists the members, with a kick button where the
    /// local member's rank allows it, and the Leave button.
    /// </summary>
    public class UIGuild : MonoBehaviour
    {
        public KeyCode hotKey = KeyCode.G;
        public GameObject panel;
        public Text nameText;
        public Text capacityText;
        public UIGuildMemberSlot slotPrefab;
        public Transform memberContent;
        public Button leaveButton;

        [Header("Founding")]
        public GameObject createPanel;
        public InputField createNameInput;
        public Text createPriceText;
        public Button createButton;

        [Header("Invitation")]
        public GameObject invitePanel;
        public Text inviteText;
        public Button acceptButton;
        public Button declineButton;

        public Color onlineColor = Color.cyan;
        public Color offlineColor = Color.gray;

        void Update()
        {
            Player player = Player.localPlayer;
            if (player == null)
            {
                // Without a local player, the window hides and nothing else runs.
                panel.SetActive(false);
                return;
            }
            PlayerGuild clan = player.guild;

            // The hotkey toggles the window, except while some input field or key capture takes
            // keys.
            if (Input.GetKeyDown(hotKey) && !UIUtils.AnyInputActive())
                panel.SetActive(!panel.activeSelf);

            // An invitation opens the window by itself, so it cannot go unseen.
            bool invited = !clan.InGuild() && !string.IsNullOrEmpty(clan.inviteFrom);
            // This runs after the hotkey check, so while an invitation is pending the window
            // cannot stay closed.
            if (invited && !panel.activeSelf) panel.SetActive(true);
            if (!panel.activeSelf) return;

            if (invitePanel != null)
            {
                invitePanel.SetActive(invited);
                if (invited)
                {
                    inviteText.text = clan.inviteFrom + " invites you to a Clan.";
                    // Listeners are set anew each frame while the invitation shows.
                    acceptButton.onClick.SetListener(() => clan.CmdInviteAccept());
                    declineButton.onClick.SetListener(() => clan.CmdInviteDecline());
                }
            }

            bool inClan = clan.InGuild();
            if (createPanel != null)
            {
                createPanel.SetActive(!inClan);
                if (!inClan)
                {
                    if (createPriceText != null) createPriceText.text = CurrencyFormatter.Format(clan.creationPrice);
                    // Founding needs enough gold and a non-blank name; the name is trimmed only
                    // when the command is sent.
                    createButton.interactable = player.gold >= clan.creationPrice &&
                                                !string.IsNullOrWhiteSpace(createNameInput.text);
                    createButton.onClick.SetListener(() => clan.CmdCreate(createNameInput.text.Trim()));
                }
            }

            Guild guild = clan.guild;
            // Outside a Clan, the list is empty, so BalancePrefabs removes every member row.
            GuildMember[] members = inClan && guild.members != null ? guild.members : new GuildMember[0];
            nameText.text = inClan ? guild.name : "";
            // For example, "3 / 10": members listed over the guild's effective capacity.
            if (capacityText != null) capacityText.text = inClan ? members.Length + " / " + guild.EffectiveCapacity() : "";
            leaveButton.gameObject.SetActive(inClan);
            // Shown in a Clan but usable only when the guild allows this player to leave.
            leaveButton.interactable = inClan && guild.CanLeave(player.name);
            leaveButton.onClick.SetListener(() => clan.CmdLeave());

            UIUtils.BalancePrefabs(slotPrefab.gameObject, members.Length, memberContent);
            for (int i = 0; i < members.Length; ++i)
            {
                UIGuildMemberSlot slot = memberContent.GetChild(i).GetComponent<UIGuildMemberSlot>();
                GuildMember member = members[i];
                slot.onlineStatusImage.color = member.online ? onlineColor : offlineColor;
                slot.nameText.text = member.name;
                slot.levelText.text = member.level.ToString();
                slot.rankText.text = member.rank.ToString();
                // Copied so each row's kick listener keeps its own member's name.
                string memberName = member.name;
                // Whether the kick button shows is decided per row, for the local player acting on
                // this member.
                slot.kickButton.gameObject.SetActive(guild.CanKick(player.name, memberName));
                slot.kickButton.onClick.SetListener(() => clan.CmdKick(memberName));
                // Clans have no rank changes yet (PlayerGuild offers none), so these stay hidden.
                if (slot.promoteButton != null) slot.promoteButton.gameObject.SetActive(false);
                if (slot.demoteButton != null) slot.demoteButton.gameObject.SetActive(false);
                if (slot.transferButton != null) slot.transferButton.gameObject.SetActive(false);
            }
        }
    }
}
