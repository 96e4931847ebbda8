using UnityEngine;
using UnityEngine.UI;

namespace quaviNix
{
    /// <summary>
    /// The equipment slots of the local player. On its own its panel is shown by whoever opens it; once the
    /// character sheet takes it over (managedByCharacterSheet) the sheet decides when it shows,
    /// through managedPanelVisible, and places the slots on its paper doll.
    /// </summary>
    public class UIEquipment : MonoBehaviour
    {
        public GameObject panel;
        public UIEquipmentSlot slotPrefab;
        public Transform content;

        // The character model shown beside the slots; the character sheet turns it off.
        public GameObject avatarPreview;
        public bool showAvatarPreview = true;

        [HideInInspector] public bool managedByCharacterSheet;
        [HideInInspector] public bool managedPanelVisible;

        void Update()
        {
            Player player = Player.localPlayer;
            if (player == null || panel == null)
            {
                if (panel != null) panel.SetActive(false);
                return;
            }

            if (managedByCharacterSheet && panel.activeSelf != managedPanelVisible)
                panel.SetActive(managedPanelVisible);

            if (avatarPreview != null && avatarPreview.activeSelf != (showAvatarPreview && panel.activeSelf))
                avatarPreview.SetActive(showAvatarPreview && panel.activeSelf);

            if (panel.activeSelf) Refresh(player);
        }

        void Refresh(Player player)
        {
            UIUtils.BalancePrefabs(slotPrefab.gameObject, player.equipment.slots.Count, content);
            PlayerEquipment equipment = player.equipment as PlayerEquipment;
            for (int i = 0; i < player.equipment.slots.Count; ++i)
            {
                UIEquipmentSlot slot = content.GetChild(i).GetComponent<UIEquipmentSlot>();
                ItemSlot itemSlot = player.equipment.slots[i];
                // The drag protocol and the character sheet read the index from the name.
                slot.dragAndDropable.name = i.ToString();

                if (itemSlot.amount > 0)
                {
                    slot.tooltip.enabled = true;
                    if (slot.tooltip.IsVisible()) slot.tooltip.text = itemSlot.ToolTip(player);
                    slot.dragAndDropable.dragable = true;
                    slot.image.color = Color.white;
                    slot.image.sprite = itemSlot.item.image;
                    if (slot.amountOverlay != null) slot.amountOverlay.SetActive(itemSlot.amount > 1);
                    if (slot.amountText != null) slot.amountText.text = itemSlot.amount.ToString();
                    // The sheet shows its own category marks on the doll.
                    if (!managedByCharacterSheet && slot.categoryOverlay != null) slot.categoryOverlay.SetActive(false);
                }
                else
                {
                    slot.tooltip.enabled = false;
                    slot.dragAndDropable.dragable = false;
                    slot.image.color = Color.clear;
                    slot.image.sprite = null;
                    if (slot.amountOverlay != null) slot.amountOverlay.SetActive(false);
                    if (!managedByCharacterSheet && slot.categoryOverlay != null)
                    {
                        slot.categoryOverlay.SetActive(true);
                        if (slot.categoryText != null && equipment != null && i < equipment.slotInfo.Length)
                            slot.categoryText.text = equipment.slotInfo[i].requiredCategory;
                    }
                }
            }
        }
    }
}
