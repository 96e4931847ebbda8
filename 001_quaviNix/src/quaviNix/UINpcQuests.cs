/*
 * Lists an NPC's quests for the local player in a panel, with accept or turn-in buttons, and adds
 * a standing, token and refresh header on adventurer guild boards. Opening and closing go through
 * a WTWindowTransition on the panel, which EnsureTransition finds or adds on first need. Each
 * frame Update checks the target and range, hides immediately when they fail, skips work while the
 * panel is closing or inactive, and hands drawing to an INpcQuestPresentationOverride on the same
 * object if one exists. Otherwise it rebuilds one slot per visible quest.
 */
using System;
using System.Collections.Generic;
using ElriTec;
using UnityEngine;
using UnityEngine.UI;

namespace quaviNix
{
    public class UINpcQuests : MonoBehaviour
    {
        public static UINpcQuests singleton;
        public GameObject panel;
        public UINpcQuestSlot slotPrefab;
        public Transform content;
        public string notice;
        /// <summary>
        /// Cached on first EnsureTransition; stays null only while panel is unassigned.
        /// </summary>
        WTWindowTransition transition;

        public UINpcQuests()
        {
            if (singleton == null) singleton = this;
        }

        void Awake()
        {
            EnsureTransition();
        }

        /// <summary>
        /// InitializeFromCurrentState runs once, right after the component is found or added, so it
        /// starts from the panel's state at that moment.
        /// </summary>
        void EnsureTransition()
        {
            if (panel == null)
                return;

            if (transition == null)
            {
                transition = panel.GetComponent<WTWindowTransition>();
                if (transition == null)
                    transition = panel.AddComponent<WTWindowTransition>();
                transition.InitializeFromCurrentState();
            }
        }

        public void ShowAnimated()
        {
            EnsureTransition();
            if (transition != null)
            {
                transition.ShowAnimated();
                return;
            }

            if (panel != null)
                panel.SetActive(true);
        }

        public void HideAnimated()
        {
            EnsureTransition();
            if (transition != null)
            {
                transition.HideAnimated();
                return;
            }

            if (panel != null)
                panel.SetActive(false);
        }

        public void HideImmediate()
        {
            EnsureTransition();
            if (transition != null)
            {
                transition.HideImmediate();
                return;
            }

            if (panel != null)
                panel.SetActive(false);
        }

        public static string FormatGuildStanding(AdventurerGuildRank rank, int reputation)
        {
            return WTLocalization.Get("ui.adventurers_guild", rank, reputation);
        }

        /// <summary>
        /// Negative input is clamped to zero; 60 seconds and up are shown as whole minutes by
        /// integer division, so 125 shows 2 minutes and 59 shows 59 seconds.
        /// </summary>
        public static string FormatRefreshCountdown(long secondsRemaining)
        {
            if (secondsRemaining < 0)
                secondsRemaining = 0;
            if (secondsRemaining >= 60)
                return WTLocalization.Get("ui.new_contracts_minutes", secondsRemaining / 60);
            return WTLocalization.Get("ui.new_contracts_seconds", secondsRemaining);
        }

        /// <summary>
        /// Appends the localized tier name in brackets, e.g. Goal gives complete plus goal in
        /// brackets; None and any other value give the plain complete text.
        /// </summary>
        public static string FormatTurnInLabel(AdventurerGuildContractTier tier)
        {
            string complete = WTLocalization.Get("ui.complete");
            switch (tier)
            {
                case AdventurerGuildContractTier.Minimum:
                    return complete + " (" + WTLocalization.Get("ui.minimum") + ")";
                case AdventurerGuildContractTier.Goal:
                    return complete + " (" + WTLocalization.Get("ui.goal") + ")";
                case AdventurerGuildContractTier.Maximum:
                    return complete + " (" + WTLocalization.Get("ui.maximum") + ")";
                default:
                    return complete;
            }
        }

        void Update()
        {
            Player player = Player.localPlayer;
            if (player != null && player.target != null && player.target is Npc npc &&
                Utils.ClosestDistance(player, player.target) <= player.interactionRange)
            {
                EnsureTransition();
                // Returns while the panel is closed or closing, so the slots are not rebuilt
                // then.
                if (transition != null && transition.IsClosing)
                    return;
                if (panel != null && !panel.activeSelf)
                    return;

                // An override component on this object takes over all slot drawing, so none of the
                // default layout below runs.
                INpcQuestPresentationOverride presentationOverride =
                    GetComponent(typeof(INpcQuestPresentationOverride)) as INpcQuestPresentationOverride;
                if (presentationOverride != null)
                {
                    presentationOverride.Refresh(player, npc);
                    return;
                }

                List<ScriptableQuest> quests = npc.quests.QuestsVisibleFor(player);

                // instantiate/destroy enough slots
                UIUtils.BalancePrefabs(slotPrefab.gameObject, quests.Count, content);

                // refresh all
                for (int i = 0; i < quests.Count; ++i)
                {
                    // find the quest in the player's quests (if any)
                    ScriptableQuest quest = quests[i];
                    UINpcQuestSlot slot = content.GetChild(i).GetComponent<UINpcQuestSlot>();
                    // A quest the player holds but has completed falls through to the accept
                    // branch, where CanAccept decides the button state.
                    int index = player.quests.GetIndexByName(quest.StableId);
                    if (index != -1 && !player.quests.quests[index].completed)
                    {
                        Quest questData = player.quests.quests[index];

                        ScriptableItem rewardItem = quest.rewardItem;
                        // The reward counts as ready when there is no reward item or one of it
                        // fits in the inventory; otherwise a red inventory-full line is appended.
                        bool rewardReady = rewardItem == null || player.inventory.CanAdd(new Item(rewardItem), 1);

                        slot.descriptionText.text = questData.ToolTip(player);
                        if (!rewardReady)
                            slot.descriptionText.text += "\n<color=red>" + WTLocalization.Get("msg.inventory_full") + "</color>";

                        // A board Npc without a reception component shows association contracts as
                        // in progress and cannot turn them in here.
                        if (npc.GetComponent<NpcAdventurerGuildBoard>() != null &&
                            npc.GetComponent<NpcAdventurerGuildReception>() == null &&
                            quest.IsAssociationContract)
                        {
                            slot.actionButton.interactable = false;
                            slot.actionButton.GetComponentInChildren<Text>().text = WTLocalization.Get("ui.contract_in_progress");
                            // Listeners are removed so a handler bound in an earlier frame cannot
                            // fire from this disabled button.
                            slot.actionButton.onClick.RemoveAllListeners();
                        }
                        else
                        {
                            slot.actionButton.interactable = player.quests.CanComplete(questData.name);
                            // Only a KillQuest gets a tier from its progress, which picks the
                            // suffix of the turn-in label.
                            AdventurerGuildContractTier tier = quest is KillQuest kq
                                ? AdventurerGuildContractTiers.TierForProgress(kq, questData.progress)
                                : AdventurerGuildContractTier.None;
                            slot.actionButton.GetComponentInChildren<Text>().text = FormatTurnInLabel(tier);

                            // The id is copied to a local so each listener keeps its own quest's
                            // id.
                            string questId = quest.StableId;
                            slot.actionButton.onClick.SetListener(() => {
                                player.quests.CmdCompleteByIdentity(questId);
                                HideAnimated(); // click caused changes; clean up to be safe
                            });
                        }
                    }
                    else
                    {
                        slot.descriptionText.text = new Quest(quest).ToolTip(player);

                        slot.actionButton.interactable = player.quests.CanAccept(quest);
                        slot.actionButton.GetComponentInChildren<Text>().text = WTLocalization.Get("ui.accept");
                        string questId = quest.StableId;
                        slot.actionButton.onClick.SetListener(() => player.quests.CmdAcceptByIdentity(questId));
                    }

                    NpcAdventurerGuildBoard board = npc.GetComponent<NpcAdventurerGuildBoard>();
                    // The header goes on the first slot only, so with no visible quests no header
                    // is shown.
                    if (board != null && i == 0)
                    {
                        long nextRefreshMs = board.DisplayedNextRefreshUnixMs;
                        long nowMs = WTQuestFoundation.UnixTimeMilliseconds();
                        // Milliseconds until refresh become whole seconds, 0 once past: next
                        // 90,000 ms ahead gives 90 seconds, shown as 1 minute.
                        long remaining = nextRefreshMs > nowMs ? (nextRefreshMs - nowMs) / 1000 : 0;
                        string headerLines = FormatGuildStanding(player.associationRank, player.associationReputation)
                            + "\n" + WTAdventurerTokens.FormatBalance(player.adventurerTokens)
                            + "\n" + FormatRefreshCountdown(remaining);
                        // The notice is shown once and then cleared, so later frames drop it.
                        if (!string.IsNullOrEmpty(notice))
                        {
                            headerLines = WTLocalization.PresentSystem(notice) + "\n" + headerLines;
                            notice = "";
                        }
                        // The description was just reassigned this frame, so prepending does not
                        // stack headers across frames.
                        slot.descriptionText.text = headerLines + "\n" + slot.descriptionText.text;
                    }
                }
            }
            else
            {
                // Leaving range also drops any pending notice, so it is not shown on a later
                // visit.
                notice = "";
                HideImmediate();
            }
        }

    }
}
