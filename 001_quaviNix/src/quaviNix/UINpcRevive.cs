/*
 * Lets the local player revive a summonable item at a nearby Npc. itemIndex names an inventory
 * slot, with -1 for none; each frame, if that slot holds a SummonableItem, the panel shows its
 * icon, tooltip and revive price and enables the revive button when the item's summonedHealth is
 * zero and the player has enough gold. Any other slot content shows an empty, non-draggable slot
 * with price 0 and a disabled button. Leaving the target or range hides the panel.
 */
using UnityEngine;
using UnityEngine.UI;

namespace quaviNix
{
    public class UINpcRevive : MonoBehaviour
    {
        public static UINpcRevive singleton;
        public GameObject panel;
        public UIDragAndDropable itemSlot;
        public Text costsText;
        public Button reviveButton;

        /// <summary>
        /// Inventory slot chosen for revival; -1 means none.
        /// </summary>
        [HideInInspector] public int itemIndex = -1;

        public UINpcRevive()
        {
            if (singleton == null) singleton = this;
        }

        // Update is called once per frame
        void Update()
        {
            Player player = Player.localPlayer;
            if (player != null && player.target != null && player.target is Npc npc &&
                Utils.ClosestDistance(player, player.target) <= player.interactionRange)
            {
                // The index must be in range and the slot non-empty; a stale index shows the empty
                // slot but is kept.
                if (itemIndex != -1 && itemIndex < player.inventory.slots.Count && player.inventory.slots[itemIndex].amount > 0)
                {
                    ItemSlot slot = player.inventory.slots[itemIndex];
                    if (slot.item.data is SummonableItem summonableItem)
                    {
                        itemSlot.GetComponent<Image>().color = Color.white;
                        itemSlot.GetComponent<Image>().sprite = slot.item.image;

                        // show item tooltip
                        itemSlot.GetComponent<UIShowToolTip>().enabled = true;
                        if (itemSlot.GetComponent<UIShowToolTip>().IsVisible())
                        {
                            // only refresh item while it's visible.
                            // we don't want to call .ToolTip() every time
                            itemSlot.GetComponent<UIShowToolTip>().text = slot.ToolTip(false);
                        }

                        itemSlot.dragable = true;
                        costsText.text = summonableItem.revivePrice.ToString();
                        // Both conditions are needed: the item must have no summoned health left,
                        // and gold must cover revivePrice.
                        reviveButton.interactable = slot.item.summonedHealth == 0 && player.gold >= summonableItem.revivePrice;
                        // The listener reads itemIndex when clicked, then resets it to -1 so the
                        // next frame shows the slot as empty.
                        reviveButton.onClick.SetListener(() => {
                            player.npcRevive.CmdRevive(itemIndex);
                            itemIndex = -1;
                        });

                        return;
                    }
                }
                // Reached for no selection, an empty slot or a non-summonable item.
                itemSlot.GetComponent<Image>().color = Color.clear;
                itemSlot.GetComponent<Image>().sprite = null;
                itemSlot.GetComponent<UIShowToolTip>().enabled = false;
                itemSlot.dragable = false;
                costsText.text = "0";
                reviveButton.interactable = false;
            }
            else panel.SetActive(false);
        }
    }
}
