/*
 * Draws a debug overlay for the owning player and sends Mirror commands that the server runs on
 * this player object. The grant command adds each configured BagItem whose asset name isn't
 * already in the inventory. The equip command picks the first inventory slot holding exactly one
 * unsummoned BagItem and passes it to PlayerBagEquipment.TryEquipBag along with the requested bag
 * slot. The unequip command passes the bag slot index to TryUnequipBag. The overlay reads
 * effectiveCapacity and the first two bag slots to show the current state.
 */
using Mirror;
using UnityEngine;

namespace quaviNix
{
    /// <summary>
    /// Temporary runtime bridge for testing item-backed bags in Odin Brim.
    ///
    /// The helper does not create bags itself. It asks the server to grant
    /// the selected item assets when they are missing, then uses the normal
    /// PlayerBagEquipment methods to equip or unequip them.
    /// </summary>
    [DisallowMultipleComponent]
    public class BagRuntimeTestHelper : NetworkBehaviour
    {
        [Header("Temporary Bag Capacity Test")]
        public ElriTec.BagItem[] testBags;
        [Tooltip("Shows the temporary bag test overlay for a local development client.")]
        public bool showDevOverlay;

        /// <summary>
        /// Returns how many bags were actually added. A null array entry is logged and skipped. A
        /// bag is also skipped when GetItemIndexByName finds its name in the inventory, or when Add
        /// returns false, so pressing the button again adds no duplicates.
        /// </summary>
        [Server]
        int GrantMissingBags(Player player)
        {
            int granted = 0;

            for (int i = 0; i < testBags.Length; ++i)
            {
                ElriTec.BagItem bag = testBags[i];
                if (bag == null)
                {
                    Debug.LogWarning("Bag runtime test helper has a missing BagItem reference.", this);
                    continue;
                }

                Item item = new Item(bag);
                // The match is by asset name only, so any item with the same name counts as
                // already owned.
                if (player.inventory.GetItemIndexByName(bag.name) != -1) continue;
                if (!player.inventory.Add(item, 1)) continue;

                ++granted;
            }

            return granted;
        }

        /// <summary>
        /// Scans from slot 0 and returns the first index whose slot holds exactly one item with no
        /// summoned value and BagItem data, otherwise -1. Empty slots (amount 0) and stacks larger
        /// than one are never chosen.
        /// </summary>
        int FindFirstBagIndex(Player player)
        {
            for (int i = 0; i < player.inventory.slots.Count; ++i)
            {
                ItemSlot slot = player.inventory.slots[i];

                if (slot.amount != 1) continue;
                if (slot.item.summoned != null) continue;
                if (!(slot.item.data is ElriTec.BagItem)) continue;

                return i;
            }

            return -1;
        }

        /// <summary>
        /// Grants only in debug builds, and the number granted is written to the log.
        /// </summary>
        [Command]
        void CmdGrantTestBags()
        {
            if (!Debug.isDebugBuild) return;

            Player player = GetComponent<Player>();
            if (player == null) return;

            int granted = GrantMissingBags(player);
            Debug.Log($"DEV Bag test: granted {granted} missing Bag item(s) to {player.name}.", this);
        }

        /// <summary>
        /// The client sends only the target bag slot. The server chooses the inventory slot itself
        /// and returns without logging when no bag qualifies.
        /// </summary>
        [Command]
        void CmdEquipFirstBag(int bagSlotIndex)
        {
            Player player = GetComponent<Player>();
            ElriTec.PlayerBagEquipment bags = GetComponent<ElriTec.PlayerBagEquipment>();
            if (player == null || bags == null) return;

            int inventoryIndex = FindFirstBagIndex(player);
            if (inventoryIndex == -1) return;

            bool equipped = bags.TryEquipBag(inventoryIndex, bagSlotIndex);
            Debug.Log($"DEV Bag test: equip first Bag into slot {bagSlotIndex} = {equipped}.", this);
        }

        [Command]
        void CmdUnequipBag(int bagSlotIndex)
        {
            ElriTec.PlayerBagEquipment bags = GetComponent<ElriTec.PlayerBagEquipment>();
            if (bags == null) return;

            bool unequipped = bags.TryUnequipBag(bagSlotIndex);
            Debug.Log($"DEV Bag test: unequip slot {bagSlotIndex} = {unequipped}.", this);
        }

        void OnGUI()
        {
            // Shown only on the owning client's own player object and only when the flag is set.
            if (!showDevOverlay || !isLocalPlayer) return;

            ElriTec.PlayerBagEquipment bags = GetComponent<ElriTec.PlayerBagEquipment>();
            if (bags == null) return;

            GUI.Box(new Rect(312, 4, 360, 224), "DEV: Bag Capacity Test (temporary)");
            GUI.Label(new Rect(328, 30, 328, 20), $"Current capacity: {bags.effectiveCapacity}");
            GUI.Label(new Rect(328, 52, 328, 20), "Bag Slot 1: " + DescribeSlot(bags, 0));
            GUI.Label(new Rect(328, 74, 328, 20), "Bag Slot 2: " + DescribeSlot(bags, 1));

            if (GUI.Button(new Rect(328, 98, 328, 30), "Grant Test Bags"))
                CmdGrantTestBags();

            if (GUI.Button(new Rect(328, 132, 160, 30), "Equip first -> Slot 1"))
                CmdEquipFirstBag(0);
            if (GUI.Button(new Rect(496, 132, 160, 30), "Equip first -> Slot 2"))
                CmdEquipFirstBag(1);

            if (GUI.Button(new Rect(328, 166, 160, 30), "Unequip Slot 1"))
                CmdUnequipBag(0);
            if (GUI.Button(new Rect(496, 166, 160, 30), "Unequip Slot 2"))
                CmdUnequipBag(1);
        }

        /// <summary>
        /// Returns "Loading" for an index outside the slots list, so with Count 1, index 1 reads
        /// "Loading". An unlocked slot whose name is null, empty or whitespace reads as empty.
        /// </summary>
        static string DescribeSlot(ElriTec.PlayerBagEquipment bags, int index)
        {
            if (index < 0 || index >= bags.slots.Count) return "Loading";
            ElriTec.BagSlot slot = bags.slots[index];
            if (!slot.unlocked) return "Locked";
            return string.IsNullOrWhiteSpace(slot.bagItemName) ? "Unlocked / Empty" : "Unlocked / " + slot.bagItemName;
        }
    }
}
