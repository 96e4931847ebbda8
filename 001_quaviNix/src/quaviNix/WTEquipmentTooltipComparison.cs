using System.Collections.Generic;
using System.Text;
using UnityEngine;

namespace quaviNix
{
    /// <summary>
    /// Pure decision logic for the EquipmentTooltip comparison panel: given the item a
    /// player is hovering and the item in its matching equipment slot, we decide which
    /// equipped item (if any) the comparison panel should show and compose the heading.
    /// Kept side-effect free so it can be unit-tested without Unity UI or networking.
    /// </summary>
    public static class WTEquipmentTooltipComparison
    {
        /// <summary>
        /// Index of the PlayerEquipment slot whose requiredCategory fits the given item,
        /// or -1 when nothing fits. The first match wins.
        /// </summary>
        public static int FindFittingSlot(EquipmentInfo[] slotInfo, EquipmentItem item)
        {
            if (slotInfo == null || item == null) return -1;
            for (int i = 0; i < slotInfo.Length; ++i)
                if (SecondaryEquipment.MatchesSlot(slotInfo[i].requiredCategory, item))
                    return i;
            return -1;
        }

        /// <summary>
        /// A comparison is worth showing only when the player actually has something
        /// equipped in the slot and it isn't the very item we're already inspecting.
        /// </summary>
        public static bool ShouldShow(Item hovered, ItemSlot equipped)
        {
            // An empty slot never qualifies, so an emptied slot holding a stale item is ignored.
            return equipped.amount > 0 && !hovered.Equals(equipped.item);
        }

        /// <summary>
        /// Heading of the comparison panel: just the equipped item's name for a normal
        /// same-slot comparison, plus a note explaining why when the comparison stands in
        /// for something the item would displace instead (hand combination).
        /// </summary>
        public static string BuildComparisonTooltipText(string heading, string body, string conflictNote, string additionalConflictBody = null)
        {
            StringBuilder tooltip = new StringBuilder();
            tooltip.Append("<b>").Append(heading).Append("</b>\n");
            // Without an additional body the note sits under the heading; with one it moves down
            // to introduce that second body, so it never appears twice.
            if (!string.IsNullOrWhiteSpace(conflictNote) && string.IsNullOrWhiteSpace(additionalConflictBody))
                tooltip.Append("<color=#D9C18E>").Append(conflictNote).Append("</color>\n");
            tooltip.Append(body);
            if (!string.IsNullOrWhiteSpace(additionalConflictBody))
                tooltip.Append("\n\n<color=#D9C18E>").Append(conflictNote).Append("</color>\n").Append(additionalConflictBody);
            return tooltip.ToString();
        }

        /// <summary>
        /// True when two equipment items cannot be held together under the character's
        /// hand-combination rule: one is a two-handed weapon while the other is a shield.
        /// </summary>
        public static bool IsHandednessConflict(EquipmentItem hovered, EquipmentItem equipped)
        {
            return hovered != null && equipped != null
                && ((hovered.IsTwoHandedWeapon() && SecondaryEquipment.IsShield(equipped))
                 || (SecondaryEquipment.IsShield(hovered) && equipped.IsTwoHandedWeapon()));
        }

        /// <summary>
        /// Resolves the comparison target for hovering an equipment item, returning false
        /// when there is nothing worth comparing (not hovering an equippable item, nothing
        /// fitting or equipped in the slot, or the target is the same item).
        ///
        /// When the player also holds a conflicting partner (two-handed weapon vs shield),
        /// the conflicting partner is carried alongside as an additional comparison
        /// instead of being a separate mode.
        /// </summary>
        public static bool TryGetEquippedComparison(Player viewer, ItemSlot hovered, out ItemSlot comparison, out bool isHandednessConflict, out ItemSlot additionalConflict)
        {
            comparison = new ItemSlot();
            isHandednessConflict = false;
            additionalConflict = new ItemSlot();
            // All out values are already reset, so every early false leaves them as empty slots.
            if (viewer == null || hovered.amount <= 0) return false;
            EquipmentItem item = hovered.item.data as EquipmentItem;
            if (item == null) return false;
            PlayerEquipment equipment = viewer.equipment as PlayerEquipment;
            if (equipment == null || equipment.slots == null) return false;
            int slot = FindFittingSlot(equipment.slotInfo, item);
            // Guards against slotInfo listing more slots than the synced slot list currently
            // holds.
            if (slot < 0 || slot >= equipment.slots.Count) return false;
            ItemSlot matching = equipment.slots[slot];
            // The conflict search runs over all slots, not just the matching one, since a shield
            // and a two-handed weapon live in different slots.
            bool hasConflict = TryFindHandednessConflict(item, equipment.slots, out ItemSlot conflicting);
            return TryResolveComparison(hovered.item, matching, hasConflict, conflicting, out comparison, out isHandednessConflict, out additionalConflict);
        }

        /// <summary>
        /// Pure comparison-target resolution: the matching-slot item, unless it is not
        /// worth showing, in which case the conflicting partner (which we show
        /// as a handedness conflict). No comparison at all otherwise. Convenience
        /// overload for callers that don't need the simultaneous-display extra row.
        /// </summary>
        public static bool TryResolveComparison(Item hovered, ItemSlot equippedInMatchingSlot, bool hasHandednessConflict, ItemSlot conflicting, out ItemSlot comparison, out bool isHandednessConflict)
        {
            return TryResolveComparison(hovered, equippedInMatchingSlot, hasHandednessConflict, conflicting, out comparison, out isHandednessConflict, out _);
        }

        /// <summary>
        /// Pure comparison-target resolution: the matching-slot item when worth
        /// comparing; when the player also holds a conflicting partner,
        /// it is reported alongside as <paramref name="additionalConflict"/> (shown at the
        /// same time); when the matching slot is empty or is the hovered item itself but
        /// a conflict exists, the conflicting partner becomes the comparison target
        /// (<paramref name="isHandednessConflict"/> then reports true). Returns false when
        /// there is nothing worth showing.
        /// </summary>
        public static bool TryResolveComparison(Item hovered, ItemSlot equippedInMatchingSlot, bool hasHandednessConflict, ItemSlot conflicting, out ItemSlot comparison, out bool isHandednessConflict, out ItemSlot additionalConflict)
        {
            comparison = new ItemSlot();
            isHandednessConflict = false;
            additionalConflict = new ItemSlot();
            if (ShouldShow(hovered, equippedInMatchingSlot))
            {
                // The matching slot takes priority; a conflicting partner only rides along as the
                // extra row.
                comparison = equippedInMatchingSlot;
                // The partner is checked with ShouldShow too, so an empty or identical partner is
                // not added.
                if (hasHandednessConflict && ShouldShow(hovered, conflicting))
                    additionalConflict = conflicting;
                return true;
            }
            // Reached when the matching slot is empty or holds the hovered item itself; the
            // partner then becomes the main comparison.
            if (hasHandednessConflict && ShouldShow(hovered, conflicting))
            {
                comparison = conflicting;
                isHandednessConflict = true;
                return true;
            }
            return false;
        }

        /// <summary>
        /// Locates an equipped item the hovered item conflicts with: a two-handed
        /// weapon against an equipped shield, or a shield against an equipped
        /// two-handed weapon. False when the hovered item is neither a two-handed weapon
        /// nor a shield, or when nothing conflicts.
        /// </summary>
        public static bool TryFindHandednessConflict(EquipmentItem hovered, IReadOnlyList<ItemSlot> equippedSlots, out ItemSlot conflicting)
        {
            conflicting = new ItemSlot();
            if (hovered == null || equippedSlots == null)
                return false;
            bool hoveredIsTwoHanded = hovered.IsTwoHandedWeapon();
            bool hoveredIsShield = SecondaryEquipment.IsShield(hovered);
            // Only two-handed weapons and shields can conflict, so anything else skips the slot
            // scan.
            if (!hoveredIsTwoHanded && !hoveredIsShield)
                return false;
            for (int i = 0; i < equippedSlots.Count; ++i)
            {
                ItemSlot slot = equippedSlots[i];
                if (slot.amount <= 0) continue;
                // Slots holding non-equipment data are skipped rather than failing the cast.
                if (!(slot.item.data is EquipmentItem equipped)) continue;
                if (IsHandednessConflict(hovered, equipped))
                {
                    // The first conflicting slot in slot order wins; any later ones are not
                    // reported.
                    conflicting = slot;
                    return true;
                }
            }
            return false;
        }
    }
}
