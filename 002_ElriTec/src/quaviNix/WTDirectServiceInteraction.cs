/*
 * Opens an NPC's service window directly for the player, skipping the dialogue, according to the
 * configured service. TryOpenDirectly returns false without changing any UI when the NPC, player
 * or needed window cannot support the service. On success it hides the dialogue panel and brings
 * the opened windows to the front. Merchant opens both the trade and inventory windows; guild
 * reception also requires association membership, while the contract board needs only the NPC's
 * quests.
 */
using UnityEngine;
using UnityEngine.UI;

namespace quaviNix
{
    public sealed class WTDirectServiceInteraction : MonoBehaviour, INpcDirectInteraction
    {
        public enum Service { Merchant, GuildReception, ContractBoard }
        public Service service;

        public bool TryOpenDirectly(Player player, Npc npc)
        {
            if (player == null || npc == null) return false;
            switch (service)
            {
                case Service.Merchant:
                    // Requires that the NPC offers trades to this player and that the trading
                    // window exists.
                    if (npc.trading == null || !npc.trading.HasOffer(player) || UINpcTrading.singleton == null) return false;
                    // The presentation path is tried first; the plain animated show is the
                    // fallback when it declines.
                    if (!WTNpcTradingPresentation.TryOpenFor(player, npc))
                        UINpcTrading.singleton.ShowAnimated(player, npc);
                    if (UIInventory.singleton != null) UIInventory.singleton.ShowAnimated();
                    HideDialogue();
                    WTServiceWindow.BringToFront(UINpcTrading.singleton.panel);
                    // Inventory is raised after trading so it ends up on top.
                    if (UIInventory.singleton != null && UIInventory.singleton.panel != null)
                        WTServiceWindow.BringToFront(UIInventory.singleton.panel);
                    if (UIInventory.singleton != null && UIInventory.singleton.panel != null &&
                        UINpcTrading.singleton != null)
                    {
                        WTNpcTradingPresentation presentation = UINpcTrading.singleton.GetComponent<WTNpcTradingPresentation>();
                        RectTransform inventoryRect = UIInventory.singleton.panel.GetComponent<RectTransform>();
                        // The object cast compares only the reference and skips Unity's overloaded
                        // null check for destroyed objects.
                        if ((object)presentation != null)
                            presentation.KeepInventoryClearOfCategoryBar(inventoryRect);
                    }
                    return true;
                case Service.GuildReception:
                    if (!player.associationMember || npc.quests == null || UINpcQuests.singleton == null) return false;
                    UINpcQuests.singleton.ShowAnimated(); HideDialogue();
                    WTServiceWindow.BringToFront(UINpcQuests.singleton.panel);
                    return true;
                case Service.ContractBoard:
                    if (npc.quests == null || UINpcQuests.singleton == null) return false;
                    UINpcQuests.singleton.ShowAnimated(); HideDialogue();
                    WTServiceWindow.BringToFront(UINpcQuests.singleton.panel);
                    return true;
                default: return false;
            }
        }

        /// <summary>
        /// Hides only the panel and leaves the dialogue component itself alone.
        /// </summary>
        static void HideDialogue()
        {
            if (UINpcDialogue.singleton != null && UINpcDialogue.singleton.panel != null)
                UINpcDialogue.singleton.panel.SetActive(false);
        }
    }
}
