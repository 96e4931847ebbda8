/*
 * Provides an NPC option, shown only to association members, for turning in contracts. Selecting
 * it hides the dialogue panel, opens the NPC quest window, and sends the player an info message
 * when no uncompleted association contract exists. The helpers scan the player's uncompleted
 * quests, resolve each name through the contract board and keep only association contracts.
 */
using System.Collections.Generic;
using ElriTec;
using UnityEngine;

namespace quaviNix
{
    public class NpcAdventurerGuildReception : NpcOffer
    {
        public const string NoContractsMessage = "You have no Contracts in progress.";

        public override bool HasOffer(Player player)
        {
            return player != null && player.associationMember;
        }

        public override string GetOfferName()
        {
            return WTLocalization.Get("ui.complete_contracts");
        }

        public override void OnSelect(Player player)
        {
            if (UINpcDialogue.singleton != null)
            {
                UINpcDialogue.singleton.panel.SetActive(false);
            }

            if (UINpcQuests.singleton != null)
            {
                UINpcQuests.singleton.ShowAnimated();
            }

            // HasActiveContract decides whether the message is sent, and it goes only to this
            // player through TargetMsgInfo.
            if (player != null && player.chat != null && !HasActiveContract(player.quests))
            {
                player.chat.TargetMsgInfo(NoContractsMessage);
            }
        }

        /// <summary>
        /// Non-members get nothing appended. Unlike the board's version, this adds in-progress
        /// contracts only and does not check ScriptableQuest.All.
        /// </summary>
        public void AppendVisibleQuests(Player player, List<ScriptableQuest> visible)
        {
            if (player == null || player.quests == null || visible == null || !player.associationMember)
            {
                return;
            }

            HashSet<string> seen = new HashSet<string>();
            for (int i = 0; i < visible.Count; i++)
            {
                if (visible[i] != null)
                {
                    seen.Add(visible[i].StableId);
                }
            }

            for (int i = 0; i < player.quests.quests.Count; i++)
            {
                Quest entry = player.quests.quests[i];
                if (entry.completed)
                {
                    continue;
                }

                ScriptableQuest quest = WTAdventurerGuildContractBoard.ResolveQuest(entry.name);
                if (quest == null || !quest.IsAssociationContract)
                {
                    continue;
                }

                if (seen.Add(quest.StableId))
                {
                    visible.Add(quest);
                }
            }
        }

        /// <summary>
        /// Membership is read through quests.player, and the method returns true on the first
        /// uncompleted association contract that CanComplete accepts by name.
        /// </summary>
        public bool HasCompletableContract(PlayerQuests quests)
        {
            if (quests == null || quests.player == null || !quests.player.associationMember)
            {
                return false;
            }

            for (int i = 0; i < quests.quests.Count; i++)
            {
                Quest entry = quests.quests[i];
                if (entry.completed)
                {
                    continue;
                }

                ScriptableQuest quest = WTAdventurerGuildContractBoard.ResolveQuest(entry.name);
                if (quest != null && quest.IsAssociationContract && quests.CanComplete(entry.name))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// This method is static and does no membership check; it returns true if any uncompleted
        /// quest resolves to an association contract.
        /// </summary>
        public static bool HasActiveContract(PlayerQuests quests)
        {
            if (quests == null)
            {
                return false;
            }

            for (int i = 0; i < quests.quests.Count; i++)
            {
                if (quests.quests[i].completed)
                {
                    continue;
                }

                ScriptableQuest quest = WTAdventurerGuildContractBoard.ResolveQuest(quests.quests[i].name);
                if (quest != null && quest.IsAssociationContract)
                {
                    return true;
                }
            }

            return false;
        }
    }
}
