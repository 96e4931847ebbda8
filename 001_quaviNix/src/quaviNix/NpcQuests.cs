/*
 * Builds, for one player, the quests the quest window lists and decides whether the Npc dialogue
 * shows a quests button. QuestsVisibleFor filters the authored array, then lets a guild board and
 * a reception on the same object append their contracts. HasOffer is true only when that list is
 * non-empty, and OnSelect hides the dialogue panel before opening the quest window.
 */
using System.Collections.Generic;
using ElriTec;
using UnityEngine;

namespace quaviNix
{
    /// <summary>
    /// Quest giver service. Lists the authored quests the player may take or still has running,
    /// plus the contracts of an Adventurer Guild board or reception on the same Npc.
    /// </summary>
    [DisallowMultipleComponent]
    public class NpcQuests : NpcOffer
    {
        [Tooltip("Quests this Npc hands out and takes back.")]
        public ScriptableQuest[] quests = new ScriptableQuest[0];

        public List<ScriptableQuest> QuestsVisibleFor(Player player)
        {
            List<ScriptableQuest> visible = new List<ScriptableQuest>();
            // A missing player or quest component gives an empty list, so HasOffer reports no
            // offer instead of throwing.
            if (player == null || player.quests == null) return visible;

            // An active quest stays listed even when CanAccept is false for it, and null entries
            // are skipped.
            foreach (ScriptableQuest quest in quests)
                if (quest != null && (player.quests.CanAccept(quest) || player.quests.HasActive(quest.StableId)))
                    visible.Add(quest);

            NpcAdventurerGuildBoard board = GetComponent<NpcAdventurerGuildBoard>();
            if (board != null) board.AppendVisibleQuests(player, visible);
            NpcAdventurerGuildReception reception = GetComponent<NpcAdventurerGuildReception>();
            if (reception != null) reception.AppendVisibleQuests(player, visible);
            return visible;
        }

        public override bool HasOffer(Player player)
        {
            return QuestsVisibleFor(player).Count > 0;
        }

        public override string GetOfferName()
        {
            return WTLocalization.Get("ui.quests");
        }

        public override void OnSelect(Player player)
        {
            if (UINpcDialogue.singleton != null) UINpcDialogue.singleton.panel.SetActive(false);
            if (UINpcQuests.singleton != null) UINpcQuests.singleton.ShowAnimated();
        }
    }
}
