/*
 * Manages four bag equipment slots on a player, where each equipped bag adds its capacity to the
 * player's inventory once the slot's character-level requirement is met. Slot unlocks come from
 * the static level helpers, and on the server they are rechecked every Update, which adds
 * inventory slots when an unlock flips. Capacity is the sum of inventory.size, the racial bonus
 * and the capacity of each bag in an unlocked slot, and it is stored in the synced
 * effectiveCapacity. Equipping and unequipping run through TryEquipBag and TryUnequipBag, which do
 * every capacity and placement check before they change anything.
 */
using System;
using Mirror;
using quaviNix;
using UnityEngine;

namespace ElriTec
{
    /// <summary>
    /// One entry per bag slot. An empty or blank bagItemName means no bag, and a named bag is
    /// resolved by the stable hash of its name.
    /// </summary>
    [Serializable]
    public struct BagSlot
    {
        /// <summary>
        /// A cached flag that SyncUnlocksToCurrentLevel rewrites from the level. Capacity math
        /// checks the level directly and never reads this flag.
        /// </summary>
        public bool unlocked;
        public string bagItemName;
        /// <summary>
        /// Copied onto the item that is rebuilt when the bag returns to the inventory.
        /// </summary>
        public bool isBound;

        public BagSlot(bool unlocked, string bagItemName = "", bool isBound = false)
        {
            this.unlocked = unlocked;
            this.bagItemName = bagItemName;
            this.isBound = isBound;
        }
    }

    /// <summary>
    /// Reset and OnValidate fill the inventory field from the required PlayerInventory on the same
    /// object.
    /// </summary>
    [DisallowMultipleComponent]
    [RequireComponent(typeof(quaviNix.PlayerInventory))]
    public class PlayerBagEquipment : NetworkBehaviour
    {
        public const int SlotCount = 4;
        /// <summary>
        /// Slot i unlocks at SlotUnlockLevels[i], so slot 2 needs level 10. The array length should
        /// match SlotCount.
        /// </summary>
        static readonly int[] SlotUnlockLevels = { 1, 5, 10, 15 };

        [Header("Components")]
        public quaviNix.PlayerInventory inventory;

        [Header("Bag Slots")]
        [SerializeField, HideInInspector]
        [Tooltip("Legacy serialized field. Bag slot unlocks now derive from character level.")]
        int defaultUnlockedSlots = 1;

        /// <summary>
        /// Written only through RefreshEffectiveCapacity, which recomputes it from scratch.
        /// </summary>
        [SyncVar, Tooltip("Server-calculated base backpack plus equipped unlocked Bag capacity. Read-only at runtime.")]
        public int effectiveCapacity;

        /// <summary>
        /// Index order matters, because the list position selects the unlock level used for that
        /// slot.
        /// </summary>
        public readonly SyncList<BagSlot> slots = new SyncList<BagSlot>();

        void Reset()
        {
            inventory = GetComponent<quaviNix.PlayerInventory>();
        }

        protected override void OnValidate()
        {
            base.OnValidate();
            if (inventory == null)
                inventory = GetComponent<quaviNix.PlayerInventory>();
            defaultUnlockedSlots = 1;
        }

        /// <summary>
        /// An index outside the table returns int.MaxValue, so no level can meet it.
        /// </summary>
        public static int RequiredUnlockLevelForSlot(int bagSlotIndex)
        {
            if (bagSlotIndex < 0 || bagSlotIndex >= SlotUnlockLevels.Length)
                return int.MaxValue;

            return SlotUnlockLevels[bagSlotIndex];
        }

        /// <summary>
        /// At level 7, slots 0 and 1 are unlocked (levels 1 and 5), while slot 2 still needs level
        /// 10.
        /// </summary>
        public static bool IsBagSlotUnlockedAtLevel(int characterLevel, int bagSlotIndex)
        {
            if (bagSlotIndex < 0 || bagSlotIndex >= SlotCount) return false;
            return characterLevel >= RequiredUnlockLevelForSlot(bagSlotIndex);
        }

        public static bool CanEquipBagAtLevel(int characterLevel, int bagSlotIndex)
        {
            return IsBagSlotUnlockedAtLevel(characterLevel, bagSlotIndex);
        }

        /// <summary>
        /// A locked slot or a missing bag leaves the capacity unchanged. For example, capacity 20
        /// at level 3 with an 8-capacity bag in slot 1 (which needs level 5) stays 20.
        /// </summary>
        public static int AddUnlockedBagCapacity(int currentCapacity, int characterLevel,
            int bagSlotIndex, BagItem bag)
        {
            if (!IsBagSlotUnlockedAtLevel(characterLevel, bagSlotIndex) || bag == null)
                return currentCapacity;

            return currentCapacity + bag.Capacity;
        }

        /// <summary>
        /// Returns false when there is no Player or level. CurrentCharacterLevel handles the same
        /// case by falling back to level 1.
        /// </summary>
        public bool IsSlotUnlocked(int bagSlotIndex)
        {
            quaviNix.Player player = GetComponent<quaviNix.Player>();
            return player != null &&
                player.level != null &&
                IsBagSlotUnlockedAtLevel(player.level.current, bagSlotIndex);
        }

        int CurrentCharacterLevel
        {
            get
            {
                quaviNix.Player player = GetComponent<quaviNix.Player>();
                // Falling back to level 1 keeps slot 0 counted as unlocked when no Player or level
                // is found.
                return player != null && player.level != null ? player.level.current : 1;
            }
        }

        public override void OnStartServer()
        {
            base.OnStartServer();
            // An empty list gets four fresh default slots. A loaded list is padded or trimmed to
            // four. Both paths then resync the unlock flags to the current level and recompute
            // capacity.
            if (slots.Count == 0)
                ResetToDefaultSlots();
            else
                EnsureFixedSlotCount();

            SyncUnlocksToCurrentLevel();
            RefreshEffectiveCapacity();
        }

        void Update()
        {
            // Runs on the server only, and skips the frame until the slots exist.
            if (!isServer || inventory == null || slots.Count == 0) return;

            // Capacity is recomputed only when an unlock flag changes. This path only adds
            // inventory slots and never removes them.
            if (SyncUnlocksToCurrentLevel())
            {
                int targetCapacity = CalculateEffectiveCapacity();
                while (inventory.slots.Count < targetCapacity)
                    inventory.slots.Add(new quaviNix.ItemSlot());
                RefreshEffectiveCapacity();
            }
        }

        /// <summary>
        /// For example, with size 20, a racial bonus of 2, level 6, and bags of 6, 8 and 10 in
        /// slots 0 to 2, the result is 20 + 2 + 6 + 8 = 36. The slot 2 bag is skipped because that
        /// slot needs level 10.
        /// </summary>
        public int CalculateEffectiveCapacity()
        {
            int capacity = inventory != null ? inventory.size : 0;
            quaviNix.Player player = GetComponent<quaviNix.Player>();
            if (player != null)
                capacity += RacialAbilityRules.BonusInventorySlots(player.race);

            int characterLevel = CurrentCharacterLevel;
            for (int i = 0; i < slots.Count; ++i)
            {
                BagItem bag;
                // When the lookup fails, bag stays null, so AddUnlockedBagCapacity adds nothing
                // for that slot.
                TryGetBagItem(slots[i].bagItemName, out bag);
                capacity = AddUnlockedBagCapacity(capacity, characterLevel, i, bag);
            }
            return capacity;
        }

        /// <summary>
        /// Discards every equipped bag and rebuilds four empty slots, each unlocked according to
        /// the current level.
        /// </summary>
        public void ResetToDefaultSlots()
        {
            slots.Clear();
            for (int i = 0; i < SlotCount; ++i)
                slots.Add(new BagSlot(IsBagSlotUnlockedAtLevel(CurrentCharacterLevel, i), "", false));
            RefreshEffectiveCapacity();
        }

        public void EnsureFixedSlotCount()
        {
            while (slots.Count < SlotCount)
                slots.Add(new BagSlot(IsBagSlotUnlockedAtLevel(CurrentCharacterLevel, slots.Count),
                                       "", false));
            // Extra entries are cut from the end, and any bag names stored in them are dropped.
            while (slots.Count > SlotCount)
                slots.RemoveAt(slots.Count - 1);
        }

        public void SetLoadedSlot(int index, bool unlocked, string bagItemName, bool isBound = false)
        {
            // An out-of-range index is ignored silently. The slot's unlock state is recomputed
            // from the level, and its bound flag is set to whether a bag name is present.
            if (index < 0 || index >= SlotCount) return;
            EnsureFixedSlotCount();
            bool hasBag = !string.IsNullOrWhiteSpace(bagItemName);
            slots[index] = new BagSlot(IsBagSlotUnlockedAtLevel(CurrentCharacterLevel, index),
                                        bagItemName, hasBag);
            RefreshEffectiveCapacity();
        }

        /// <summary>
        /// Returns null for an out-of-range index, a blank name, an unknown hash, or an item that
        /// is not a BagItem.
        /// </summary>
        public BagItem GetBagItem(int index)
        {
            BagItem bag;
            return index >= 0 && index < slots.Count &&
                TryGetBagItem(slots[index].bagItemName, out bag) ? bag : null;
        }

        /// <summary>
        /// The as-cast rejects registered items that exist but are not bags.
        /// </summary>
        static bool TryGetBagItem(string itemName, out BagItem bag)
        {
            bag = null;
            quaviNix.ScriptableItem data;
            return !string.IsNullOrWhiteSpace(itemName) &&
                quaviNix.ScriptableItem.All.TryGetValue(itemName.GetStableHashCode(), out data) &&
                (bag = data as BagItem) != null;
        }

        void RefreshEffectiveCapacity()
        {
            effectiveCapacity = CalculateEffectiveCapacity();
        }

        /// <summary>
        /// Rewrites only the slots whose flag differs, and keeps their bag name and bound state. It
        /// returns whether anything changed so that Update can skip the capacity work.
        /// </summary>
        bool SyncUnlocksToCurrentLevel()
        {
            bool changed = false;
            int characterLevel = CurrentCharacterLevel;
            for (int i = 0; i < slots.Count; ++i)
            {
                BagSlot slot = slots[i];
                bool unlocked = IsBagSlotUnlockedAtLevel(characterLevel, i);
                if (slot.unlocked == unlocked) continue;
                slots[i] = new BagSlot(unlocked, slot.bagItemName, slot.isBound);
                changed = true;
            }
            return changed;
        }

        // Grows the backpack to the full capacity before saved inventory slots are applied.
        public void PrepareInventoryForLoad()
        {
            int targetCapacity = CalculateEffectiveCapacity();
            // Only adds slots. Existing slots, including any beyond the target, are left alone.
            while (inventory.slots.Count < targetCapacity)
                inventory.slots.Add(new quaviNix.ItemSlot());
            RefreshEffectiveCapacity();
        }

        /// <summary>
        /// Repeats the capacity sum but puts replacement in bagSlotIndex, so null models an
        /// unequip. In the earlier 36 example, unequipping the 8-capacity bag from slot 1 gives 28.
        /// </summary>
        int CalculateCapacityAfterReplacing(int bagSlotIndex, BagItem replacement)
        {
            int capacity = inventory.size;
            quaviNix.Player player = GetComponent<quaviNix.Player>();
            capacity += RacialAbilityRules.BonusInventorySlots(player != null ? player.race : 0);

            int characterLevel = CurrentCharacterLevel;
            for (int i = 0; i < slots.Count; ++i)
            {
                if (!IsBagSlotUnlockedAtLevel(characterLevel, i)) continue;
                BagItem bag = i == bagSlotIndex ? replacement : GetBagItem(i);
                if (bag != null) capacity += bag.Capacity;
            }
            return capacity;
        }

        /// <summary>
        /// The preferred index is accepted whenever it lies below the new capacity. When equipping,
        /// this is the source slot, which is cleared before the old bag is placed. Otherwise the
        /// first empty slot below newCapacity is used.
        /// </summary>
        bool TryFindReturnSlot(int preferredIndex, int newCapacity, out int returnIndex)
        {
            returnIndex = -1;
            if (preferredIndex >= 0 && preferredIndex < newCapacity)
            {
                returnIndex = preferredIndex;
                return true;
            }
            for (int i = 0; i < newCapacity; ++i)
            {
                if (inventory.slots[i].amount == 0)
                {
                    returnIndex = i;
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Succeeds when every slot at or beyond newCapacity is empty. The one skipped index is the
        /// source slot that the equip is about to clear. A capacity at or above the current slot
        /// count passes immediately.
        /// </summary>
        bool CanShrinkTo(int newCapacity, int ignoredInventoryIndex = -1)
        {
            for (int i = newCapacity; i < inventory.slots.Count; ++i)
            {
                if (i != ignoredInventoryIndex && inventory.slots[i].amount > 0)
                    return false;
            }
            return true;
        }

        /// <summary>
        /// Removes slots from the end only while they are empty. An occupied slot stops the shrink
        /// and logs an error, which leaves the inventory larger than requested. Callers run
        /// CanShrinkTo first.
        /// </summary>
        void ResizeInventory(int newCapacity)
        {
            while (inventory.slots.Count < newCapacity)
                inventory.slots.Add(new quaviNix.ItemSlot());

            while (inventory.slots.Count > newCapacity)
            {
                int last = inventory.slots.Count - 1;
                if (inventory.slots[last].amount > 0)
                {
                    Debug.LogError("Refused to remove occupied inventory slot " + last + " for " + name + ".");
                    break;
                }
                inventory.slots.RemoveAt(last);
            }
        }

        [Server]
        public bool TryEquipBag(int inventoryIndex, int bagSlotIndex)
        {
            // Every check comes before the first change, so a false return leaves the inventory
            // and the slots untouched.
            if (inventory == null || !inventory.InventoryOperationsAllowed()) return false;
            if (inventoryIndex < 0 || inventoryIndex >= inventory.slots.Count) return false;
            if (bagSlotIndex < 0 || bagSlotIndex >= slots.Count) return false;

            BagSlot target = slots[bagSlotIndex];
            quaviNix.ItemSlot sourceSlot = inventory.slots[inventoryIndex];
            // The source must hold exactly one unsummoned BagItem, and the target slot must be
            // unlocked at the current level.
            if (!CanEquipBagAtLevel(CurrentCharacterLevel, bagSlotIndex) ||
                sourceSlot.amount != 1 || sourceSlot.item.summoned != null ||
                !(sourceSlot.item.data is BagItem newBag))
                return false;

            BagItem previous = GetBagItem(bagSlotIndex);
            // A stored name that no longer resolves blocks the swap, because overwriting it would
            // lose that record without returning an item.
            if (!string.IsNullOrWhiteSpace(target.bagItemName) && previous == null)
            {
                Debug.LogError("Refused Bag replacement for " + name + ": equipped Bag asset could not be resolved.");
                return false;
            }
            // For example, 30 inventory slots with a 10-capacity bag swapped for a 6-capacity one
            // gives 26, so slots 26 to 29 must be empty apart from the source slot.
            int newCapacity = CalculateCapacityAfterReplacing(bagSlotIndex, newBag);
            if (!CanShrinkTo(newCapacity, inventoryIndex)) return false;

            int returnIndex = -1;
            // The bag being replaced needs a landing slot inside the new capacity, or the equip is
            // refused.
            if (previous != null && !TryFindReturnSlot(inventoryIndex, newCapacity, out returnIndex))
                return false;

            // A transferable Bag becomes character-bound once it is placed in the Bag equipment slot.
            quaviNix.Item newBagItem = sourceSlot.item;
            newBagItem.BindOnEquip();

            // The source slot is cleared first, so when returnIndex equals inventoryIndex the two
            // bags simply trade places.
            inventory.slots[inventoryIndex] = new quaviNix.ItemSlot();
            if (previous != null)
            {
                quaviNix.Item returned = new quaviNix.Item(previous);
                // The returned bag takes the bound state that was stored in the slot, not any
                // default.
                returned.isBound = target.isBound;
                inventory.slots[returnIndex] = new quaviNix.ItemSlot(returned, 1);
            }

            // Records the bound state as it is after BindOnEquip.
            slots[bagSlotIndex] = new BagSlot(IsSlotUnlocked(bagSlotIndex), newBag.name,
                                               newBagItem.IsBound);
            // The resize runs after the items move, so any tail slots it removes are already
            // empty.
            ResizeInventory(newCapacity);
            RefreshEffectiveCapacity();
            return true;
        }

        [Server]
        public bool TryUnequipBag(int bagSlotIndex)
        {
            if (inventory == null || !inventory.InventoryOperationsAllowed()) return false;
            if (bagSlotIndex < 0 || bagSlotIndex >= slots.Count) return false;

            BagSlot target = slots[bagSlotIndex];
            BagItem bag = GetBagItem(bagSlotIndex);
            // A bag can only be removed from a slot that is unlocked at the current level.
            if (!IsSlotUnlocked(bagSlotIndex) || bag == null) return false;

            int newCapacity = CalculateCapacityAfterReplacing(bagSlotIndex, null);
            int returnIndex;
            // Passing -1 skips the preferred-slot shortcut, so the bag goes to the first empty
            // slot inside the reduced capacity.
            if (!CanShrinkTo(newCapacity) || !TryFindReturnSlot(-1, newCapacity, out returnIndex))
                return false;

            quaviNix.Item returned = new quaviNix.Item(bag);
            returned.isBound = target.isBound;
            inventory.slots[returnIndex] = new quaviNix.ItemSlot(returned, 1);
            // Keeps the slot but clears its bag name and bound flag.
            slots[bagSlotIndex] = new BagSlot(IsSlotUnlocked(bagSlotIndex), "", false);
            ResizeInventory(newCapacity);
            RefreshEffectiveCapacity();
            return true;
        }

        [Command]
        public void CmdEquipBag(int inventoryIndex, int bagSlotIndex)
        {
            // The result is discarded, so the client only sees the outcome through the synced
            // state.
            TryEquipBag(inventoryIndex, bagSlotIndex);
        }

        // The item value captured in the drag payload lets the server independently verify
        // that the slot still holds that exact item before processing a drop.
        [Command]
        public void CmdEquipBagExpected(int inventoryIndex, int bagSlotIndex, quaviNix.Item expectedItem)
        {
            // An out-of-range index is dropped without a reply. TryEquipBag still repeats its own
            // checks after this match.
            if (inventoryIndex < 0 || inventoryIndex >= inventory.slots.Count) return;
            quaviNix.ItemSlot currentSlot = inventory.slots[inventoryIndex];
            if (currentSlot.amount == 1 && currentSlot.item.Equals(expectedItem))
                TryEquipBag(inventoryIndex, bagSlotIndex);
        }

        [Command]
        public void CmdUnequipBag(int bagSlotIndex)
        {
            // Like CmdEquipBag, any failure is silent to the caller.
            TryUnequipBag(bagSlotIndex);
        }
    }
}
