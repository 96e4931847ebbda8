using System;
using System.Collections.Generic;
using Mirror;
using UnityEngine;

namespace quaviNix
{
    /// <summary>
    /// The player's worn items, one slot per slotInfo entry. Equipping swaps with an inventory
    /// slot; the server checks level, slot category, class/specialization and hand combination.
    /// On clients each worn item's model is placed at its slot location.
    /// </summary>
    [DisallowMultipleComponent]
    public class PlayerEquipment : Equipment
    {
        // Filled by the presentation code at load (WTEquipmentRaritySparks,
        // WTWeaponEnhancementGlow) and called on every freshly placed model.
        public static Action<GameObject, EquipmentGrade, int, bool, string> presentEquipmentSparks;
        public static Action<GameObject, int, string> presentEnhancementGlow;

        [Header("Components")]
        public Player player;
        public PlayerInventory inventory;

        [Header("Equipment Info")]
        public EquipmentInfo[] slotInfo = new EquipmentInfo[0];

        // A death not caused by a player wears each worn item by this share of its maximum.
        const float DeathDurabilityLoss = 0.1f;

        // models placed per slot, and the creation preview's armour
        GameObject[] slotModels = new GameObject[0];
        readonly List<GameObject> creationModels = new List<GameObject>();

        void Awake()
        {
            if (player == null) player = GetComponent<Player>();
            if (inventory == null) inventory = GetComponent<PlayerInventory>();
        }

        public override void OnStartClient()
        {
            base.OnStartClient();
            slots.Callback += OnEquipmentChanged;
            for (int i = 0; i < slots.Count; ++i)
                RefreshLocation(i);
        }

        void OnEquipmentChanged(SyncList<ItemSlot>.Operation operation, int index, ItemSlot oldSlot, ItemSlot newSlot)
        {
            // Removals and clears shift or drop slots, so every location is rebuilt then.
            if (operation == SyncList<ItemSlot>.Operation.OP_SET || operation == SyncList<ItemSlot>.Operation.OP_ADD)
                RefreshLocation(index);
            else
                for (int i = 0; i < slotInfo.Length; ++i)
                    RefreshLocation(i);
        }

        // queries /////////////////////////////////////////////////////////////
        public bool HasEquippedShieldItem()
        {
            foreach (ItemSlot slot in slots)
                if (slot.amount > 0 && slot.item.data is EquipmentItem item && SecondaryEquipment.IsShield(item))
                    return true;
            return false;
        }

        public float GetEquipmentSecondaryTotal(EquipmentSecondaryStatType type)
        {
            return EquipmentSecondaryStatEffects.GetEquippedTotal(this, type);
        }

        // equipping ///////////////////////////////////////////////////////////
        /// <summary>
        /// Swaps the inventory slot with the equipment slot. An empty inventory slot takes the
        /// worn item off; an item going on must pass EquipmentItem.CanEquip.
        /// </summary>
        [Server]
        public void SwapInventoryEquip(int inventoryIndex, int equipmentIndex)
        {
            if (inventory == null || !inventory.InventoryOperationsAllowed() ||
                inventoryIndex < 0 || inventoryIndex >= inventory.slots.Count ||
                equipmentIndex < 0 || equipmentIndex >= slots.Count)
                return;

            ItemSlot incoming = inventory.slots[inventoryIndex];
            if (incoming.amount > 0 &&
                !(incoming.item.data is EquipmentItem equipmentItem && equipmentItem.CanEquip(player, equipmentIndex)))
                return;

            ItemSlot outgoing = slots[equipmentIndex];
            if (incoming.amount > 0)
            {
                Item item = incoming.item;
                item.BindOnEquip();
                ElriTec.WTItemIdentity.Ensure(ref item);
                incoming.item = item;
            }
            if (outgoing.amount > 0)
            {
                Item item = outgoing.item;
                ElriTec.WTItemIdentity.Ensure(ref item);
                outgoing.item = item;
            }

            slots[equipmentIndex] = incoming;
            inventory.slots[inventoryIndex] = outgoing;

            if (incoming.amount > 0)
                ElriTec.WTItemLifecycle.Note(incoming.item, ElriTec.WTItemAuditReason.Equipped, player.name, player.name,
                    incoming.amount, incoming.amount, ElriTec.WTItemLocations.Inventory, ElriTec.WTItemLocations.Equipment);
            if (outgoing.amount > 0)
                ElriTec.WTItemLifecycle.Note(outgoing.item, ElriTec.WTItemAuditReason.Unequipped, player.name, player.name,
                    outgoing.amount, outgoing.amount, ElriTec.WTItemLocations.Equipment, ElriTec.WTItemLocations.Inventory);
        }

        [Command]
        public void CmdSwapInventoryEquip(int inventoryIndex, int equipmentIndex)
        {
            SwapInventoryEquip(inventoryIndex, equipmentIndex);
        }

        // Right click in the inventory: a class/specialization refusal is told to the player
        // here, anything else goes to the best fitting slot.
        [Client]
        public override void RequestEquipFromInventory(int inventoryIndex)
        {
            if (player == null || inventory == null || inventoryIndex < 0 || inventoryIndex >= inventory.slots.Count)
                return;
            ItemSlot slot = inventory.slots[inventoryIndex];
            if (slot.amount <= 0 || !(slot.item.data is EquipmentItem item))
                return;

            EquipmentIdentityDenial denial = EquipmentIdentityRestriction.GetDenial(item, player.baseClass, player.specialization);
            if (denial != EquipmentIdentityDenial.None)
            {
                if (player.chat != null) player.chat.AddMsgInfo(EquipmentIdentityRestriction.PlayerMessage(denial));
                return;
            }

            int equipmentIndex = item.FindEquipableSlotFor(player);
            if (equipmentIndex != -1)
                CmdSwapInventoryEquip(inventoryIndex, equipmentIndex);
        }

        // drag and drop between the inventory and the character window
        [Client]
        void OnDragAndDrop_InventorySlot_EquipmentSlot(int[] slotIndices)
        {
            CmdSwapInventoryEquip(slotIndices[0], slotIndices[1]);
        }

        [Client]
        void OnDragAndDrop_EquipmentSlot_InventorySlot(int[] slotIndices)
        {
            CmdSwapInventoryEquip(slotIndices[1], slotIndices[0]);
        }

        /// <summary>
        /// After a specialization change, worn items the new identity may not wear go back to the
        /// bag. An item with no free bag slot to go to stays worn.
        /// </summary>
        [Server]
        public void UnequipItemsIncompatibleWithIdentity()
        {
            if (player == null || inventory == null) return;
            for (int i = 0; i < slots.Count; ++i)
            {
                ItemSlot worn = slots[i];
                if (worn.amount <= 0 || !(worn.item.data is EquipmentItem item) || item.CanEquipByIdentity(player))
                    continue;

                int free = -1;
                for (int j = 0; j < inventory.slots.Count && free == -1; ++j)
                    if (inventory.slots[j].amount == 0)
                        free = j;
                if (free == -1)
                {
                    Debug.LogWarning(name + " keeps " + item.name + " worn: no free inventory slot to unequip it to.");
                    continue;
                }

                Item unequipped = worn.item;
                ElriTec.WTItemIdentity.Ensure(ref unequipped);
                worn.item = unequipped;
                inventory.slots[free] = worn;
                slots[i] = new ItemSlot();
                ElriTec.WTItemLifecycle.Note(unequipped, ElriTec.WTItemAuditReason.Unequipped, player.name, player.name,
                    worn.amount, worn.amount, ElriTec.WTItemLocations.Equipment, ElriTec.WTItemLocations.Inventory);
            }
        }

        // durability //////////////////////////////////////////////////////////
        [Server]
        public void ApplyDeathDurabilityPenalty()
        {
            for (int i = 0; i < slots.Count; ++i)
            {
                ItemSlot slot = slots[i];
                if (slot.amount <= 0 || slot.item.maxDurability <= 0 || slot.item.durability <= 0)
                    continue;
                int loss = Mathf.Max(1, Mathf.RoundToInt(slot.item.maxDurability * DeathDurabilityLoss));
                slot.item.durability = Mathf.Max(0, slot.item.durability - loss);
                slots[i] = slot;
            }
        }

        // models //////////////////////////////////////////////////////////////
        /// <summary>
        /// Replaces the model at a slot's location with the worn item's model. The model is named
        /// after its prefab, since the character windows look it up by that name.
        /// </summary>
        public void RefreshLocation(int index)
        {
            if (index < 0 || index >= slotInfo.Length) return;
            if (slotModels.Length != slotInfo.Length)
                Array.Resize(ref slotModels, slotInfo.Length);
            // the holster moves a slot's visuals to hands and mounts, and binds the new model
            WTWeaponHolsterPresentation holster = GetComponent<WTWeaponHolsterPresentation>();
            if (slotModels[index] != null)
            {
                if (holster != null) holster.ClearTrackedVisuals(slotInfo[index]);
                Destroy(slotModels[index]);
                slotModels[index] = null;
            }

            Transform location = slotInfo[index].location;
            if (location == null || index >= slots.Count) return;
            ItemSlot slot = slots[index];
            if (slot.amount <= 0 || !(slot.item.data is EquipmentItem item) || !SecondaryEquipment.ShowsEquippedModel(item))
                return;
            GameObject prefab = item.GetEquippedModelPrefab(player);
            if (prefab == null) return;

            GameObject model = Instantiate(prefab, location, false);
            model.name = prefab.name;
            slotModels[index] = model;

            int level = slot.item.UpgradeLevel;
            string slotCategory = slotInfo[index].requiredCategory;
            presentEquipmentSparks?.Invoke(model, item.grade, level, item is WeaponItem, slotCategory);
            presentEnhancementGlow?.Invoke(model, level, slotCategory);
            if (holster != null) holster.OnEquipmentVisualsRefreshed(index);
        }

        // Character creation shows class armour on the preview without putting items in slots.
        public void PresentCreationArmour(EquipmentItem item)
        {
            if (item == null || !SecondaryEquipment.ShowsEquippedModel(item)) return;
            GameObject prefab = item.GetEquippedModelPrefab(player);
            if (prefab == null) return;
            for (int i = 0; i < slotInfo.Length; ++i)
            {
                if (slotInfo[i].location == null || !SecondaryEquipment.MatchesSlot(slotInfo[i].requiredCategory, item))
                    continue;
                GameObject model = Instantiate(prefab, slotInfo[i].location, false);
                model.name = prefab.name;
                creationModels.Add(model);
                return;
            }
        }

        public void ClearCreationArmour()
        {
            foreach (GameObject model in creationModels)
                if (model != null)
                    Destroy(model);
            creationModels.Clear();
        }
    }
}
