using System;
using ElriTec;
using Mirror;
using UnityEngine;

namespace quaviNix
{
    /// <summary>
    /// Buying from, selling to and repairing at the targeted merchant. All prices are computed on
    /// the server from EquipmentVendorValue through the racial price rules; sold items wait in a
    /// short buy-back list at the price they fetched.
    /// </summary>
    [DisallowMultipleComponent]
    public class PlayerNpcTrading : NetworkBehaviour
    {
        [Serializable]
        public struct BuybackEntry
        {
            public Item item;
            public int amount;
            // total paid out for the stack, and charged to buy it back
            public long price;
        }

        [Header("Components")]
        public Player player;

        [Header("Buy Back")]
        [Tooltip("Most recent sales kept for buying back; the oldest drops off first.")]
        public int buybackCapacity = 12;

        public readonly SyncList<BuybackEntry> buyback = new SyncList<BuybackEntry>();

        void Awake()
        {
            if (player == null) player = GetComponent<Player>();
        }

        // The merchant the player is talking to: alive, targeted and within reach.
        [Server]
        NpcTrading MerchantInRange()
        {
            if (player.health.current <= 0) return null;
            if (!(player.target is Npc npc) || npc.trading == null) return null;
            return Utils.ClosestDistance(player, npc) <= player.interactionRange ? npc.trading : null;
        }

        // Saturates instead of wrapping, so a huge amount can never turn into a small price.
        static long Total(long unit, int amount)
        {
            return amount > 0 && unit > long.MaxValue / amount ? long.MaxValue : unit * amount;
        }

        [Command]
        public void CmdBuyItem(int index, int amount)
        {
            NpcTrading merchant = MerchantInRange();
            if (merchant == null || index < 0 || index >= merchant.saleItems.Length) return;
            ScriptableItem data = merchant.saleItems[index];
            if (data == null || amount < 1 || amount > data.maxStack) return;

            // bought equipment is rolled as the vendor policy says: a profile, no natural stats
            Item item = EquipmentStatProfileRoller.CreateFreshGameplayItem(data, EquipmentItemCreationPolicy.Vendor);
            long price = Total(RacialAbilityRules.NpcBuyPrice(player, item), amount);
            if (player.gold < price || !player.inventory.CanAdd(item, amount)) return;

            player.ApplyDelta(-price, WTGoldReason.VendorBuy, data.name);
            // the new stack and its audit row carry one id
            WTItemIdentity.Ensure(ref item);
            player.inventory.Add(item, amount);
            WTItemLifecycle.Note(item, WTItemAuditReason.VendorPurchased, "", player.name, 0, amount,
                WTItemLocations.Vendor, WTItemLocations.Inventory, merchant.name);
        }

        [Command]
        public void CmdSellItem(int inventoryIndex, int amount)
        {
            if (MerchantInRange() == null || inventoryIndex < 0 || inventoryIndex >= player.inventory.slots.Count) return;
            ItemSlot slot = player.inventory.slots[inventoryIndex];
            if (slot.amount <= 0 || amount < 1 || amount > slot.amount || !slot.item.data.sellable) return;

            long price = Total(RacialAbilityRules.NpcSellPrice(player, slot.item), amount);
            Item sold = slot.item;
            int before = slot.amount;
            slot.amount -= amount;
            // An emptied slot is cleared so no item data lingers in it.
            player.inventory.slots[inventoryIndex] = slot.amount > 0 ? slot : new ItemSlot();
            player.ApplyDelta(price, WTGoldReason.VendorSell, sold.name);
            WTItemLifecycle.Note(sold, WTItemAuditReason.VendorSold, player.name, "", before, before - amount,
                WTItemLocations.Inventory, WTItemLocations.Vendor);

            buyback.Add(new BuybackEntry { item = sold, amount = amount, price = price });
            while (buyback.Count > buybackCapacity)
                buyback.RemoveAt(0);
        }

        [Command]
        public void CmdBuybackItem(int index)
        {
            if (MerchantInRange() == null || index < 0 || index >= buyback.Count) return;
            BuybackEntry entry = buyback[index];
            if (player.gold < entry.price || !player.inventory.CanAdd(entry.item, entry.amount)) return;

            buyback.RemoveAt(index);
            player.ApplyDelta(-entry.price, WTGoldReason.VendorBuyback, entry.item.name);
            WTItemIdentity.Ensure(ref entry.item);
            player.inventory.Add(entry.item, entry.amount);
            WTItemLifecycle.Note(entry.item, WTItemAuditReason.VendorPurchased, "", player.name, 0, entry.amount,
                WTItemLocations.Vendor, WTItemLocations.Inventory, "buyback");
        }

        [Command]
        public void CmdRepairAllItems()
        {
            NpcTrading merchant = MerchantInRange();
            if (merchant == null || !merchant.offersRepair) return;
            int missing = player.inventory.GetTotalMissingDurability() + player.equipment.GetTotalMissingDurability();
            long price = Total(merchant.repairCostPerDurabilityPoint, missing);
            if (missing <= 0 || player.gold < price) return;

            player.ApplyDelta(-price, WTGoldReason.Repair, merchant.name);
            Repair(player.inventory.slots);
            Repair(player.equipment.slots);
        }

        static void Repair(System.Collections.Generic.IList<ItemSlot> slots)
        {
            for (int i = 0; i < slots.Count; ++i)
            {
                ItemSlot slot = slots[i];
                if (slot.amount > 0 && slot.item.maxDurability > 0 && slot.item.durability < slot.item.maxDurability)
                {
                    slot.item.durability = slot.item.maxDurability;
                    slots[i] = slot;
                }
            }
        }
    }
}
