/*
 * Lets a right click on a character sheet equipment slot move its item out. It checks that there
 * is a local player, that the slot index is in range and that the slot holds something. It then
 * calls CmdSwapInventoryEquip with the first empty inventory slot. If no inventory slot is empty,
 * nothing happens.
 */
using UnityEngine;
using UnityEngine.EventSystems;

namespace quaviNix
{
    public sealed class UICharacterSheetEquipmentRightClick : MonoBehaviour, IPointerClickHandler
    {
        /// <summary>
        /// Stays -1 until whoever builds the slot sets it, and while it is -1 every click does
        /// nothing.
        /// </summary>
        [HideInInspector]
        public int equipmentIndex = -1;

        public void OnPointerClick(PointerEventData eventData)
        {
            if (eventData.button != PointerEventData.InputButton.Right)
                return;

            Player player = Player.localPlayer;
            if (player == null) return;
            PlayerEquipment equipment = player.equipment as PlayerEquipment;
            if (equipment == null || equipmentIndex < 0 || equipmentIndex >= equipment.slots.Count || equipment.slots[equipmentIndex].amount <= 0)
                return;

            for (int inventoryIndex = 0; inventoryIndex < player.inventory.slots.Count; ++inventoryIndex)
            {
                if (player.inventory.slots[inventoryIndex].amount != 0)
                    continue;

                equipment.CmdSwapInventoryEquip(inventoryIndex, equipmentIndex);
                return;
            }
        }
    }
}
