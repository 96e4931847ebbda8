/*
 * Answers three questions for female players from the visibly equipped items: which sections to
 * hide under light chest armour, which underlayer sections apply under heavy chests and medium
 * chest or leg pieces, and which tint a given section gets. Each query has an overload taking
 * PlayerEquipment, which lazily enumerates non-empty equipment slots, and one taking an explicit
 * item list, used for preview items. Every query returns an empty mask or false when the player is
 * not female or the items are null.
 */
namespace quaviNix
{
    using System.Collections.Generic;
    using UnityEngine;

    /// <summary>
    /// Compatibility rules for female upper-body armour.
    /// Female body meshes keep torso skin under visible female armour; these
    /// helpers report which body sections to hide and which underlayer
    /// sections to tint.
    /// </summary>
    public static class FemaleArmourBodyCompat
    {
        public static readonly Color HeavyGambeson = new Color(0.055f, 0.055f, 0.060f, 1f);
        public static readonly Color MediumLeather = new Color(0.180f, 0.110f, 0.070f, 1f);
        /// <summary>
        /// Cleared from every underlayer mask, so hands and head/neck are never reported as
        /// underlayer even if a rule adds them.
        /// </summary>
        public const BodySectionMask ProtectedSkin = BodySectionMask.Hands | BodySectionMask.HeadNeck;

        public static bool Applies(Player player)
        {
            return player != null && PlayerGameplayIdentity.IsFemale(player.gender);
        }

        public static BodySectionMask ExtraHide(PlayerEquipment equipment)
        {
            return ExtraHide(equipment != null ? equipment.player : null, Enumerate(equipment));
        }

        public static BodySectionMask ExtraHide(Player player, IEnumerable<EquipmentItem> items)
        {
            var mask = BodySectionMask.None;
            if (!Applies(player) || items == null) return mask;
            foreach (EquipmentItem item in items)
            {
                if (IsVisible(player, item) &&
                    item.armorCategory == EquipmentArmorCategory.Light &&
                    IsChest(item))
                {
                    mask |= BodySectionMask.Torso;
                }
            }
            return mask;
        }

        public static BodySectionMask ExtraUnderlayer(PlayerEquipment equipment)
        {
            return ExtraUnderlayer(equipment != null ? equipment.player : null, Enumerate(equipment));
        }

        public static BodySectionMask ExtraUnderlayer(Player player, IEnumerable<EquipmentItem> items)
        {
            var mask = BodySectionMask.None;
            if (!Applies(player) || items == null) return mask;
            foreach (EquipmentItem item in items)
            {
                if (!IsVisible(player, item)) continue;
                // Example: a visible heavy chest plus medium pants give
                // Arms|Torso|PelvisUpperLegs. Masking out ProtectedSkin then leaves that
                // unchanged, since none of those bits are protected.
                if (item.armorCategory == EquipmentArmorCategory.Heavy && IsChest(item))
                {
                    mask |= BodySectionMask.Arms | BodySectionMask.Torso;
                }
                else if (item.armorCategory == EquipmentArmorCategory.Medium &&
                         (IsChest(item) || IsLegs(item)))
                {
                    mask |= BodySectionMask.PelvisUpperLegs;
                }
            }
            return mask & ~ProtectedSkin;
        }

        public static bool TryColor(PlayerEquipment equipment, BodySectionMask section, out Color color)
        {
            return TryColor(equipment != null ? equipment.player : null,
                            Enumerate(equipment),
                            section,
                            out color);
        }

        public static bool TryColor(Player player, IEnumerable<EquipmentItem> items, BodySectionMask section, out Color color)
        {
            color = default;
            // The flags below depend on the requested section. A heavy chest only counts when the
            // section includes Arms or Torso, and a medium piece only counts when it includes
            // PelvisUpperLegs.
            if (!Applies(player) || items == null || section == BodySectionMask.None) return false;

            bool heavyChest = false;
            bool mediumChestOrLegs = false;
            foreach (EquipmentItem item in items)
            {
                if (!IsVisible(player, item)) continue;
                if (item.armorCategory == EquipmentArmorCategory.Heavy && IsChest(item) &&
                    (section & (BodySectionMask.Arms | BodySectionMask.Torso)) != 0)
                {
                    heavyChest = true;
                }
                else if (item.armorCategory == EquipmentArmorCategory.Medium &&
                         (IsChest(item) || IsLegs(item)) &&
                         (section & BodySectionMask.PelvisUpperLegs) != 0)
                {
                    mediumChestOrLegs = true;
                }
            }

            // Heavy takes priority whatever the item order. With section Torso|PelvisUpperLegs and
            // both a heavy chest and medium legs equipped, the result is HeavyGambeson. A section
            // outside Arms, Torso and PelvisUpperLegs never sets a flag, so it returns false.
            if (heavyChest)
            {
                color = HeavyGambeson;
                return true;
            }
            if (mediumChestOrLegs)
            {
                color = MediumLeather;
                return true;
            }
            return false;
        }

        /// <summary>
        /// Reads the slots when enumerated, so each caller sees the current equipment. Empty slots
        /// and non-equipment items are skipped.
        /// </summary>
        static IEnumerable<EquipmentItem> Enumerate(PlayerEquipment equipment)
        {
            if (equipment == null) yield break;
            foreach (ItemSlot slot in equipment.slots)
            {
                if (slot.amount <= 0 || !(slot.item.data is EquipmentItem item)) continue;
                yield return item;
            }
        }

        /// <summary>
        /// Same visibility filter RefreshBodyVisibility applies: the item must show an equipped
        /// model and resolve a prefab for this player.
        /// </summary>
        static bool IsVisible(Player player, EquipmentItem item)
        {
            return item != null && SecondaryEquipment.ShowsEquippedModel(item) &&
                   item.GetEquippedModelPrefab(player) != null;
        }

        static bool IsChest(EquipmentItem item) { return HasCategory(item, "Chest"); }
        static bool IsLegs(EquipmentItem item) { return HasCategory(item, "Legs") || HasCategory(item, "Pants"); }

        /// <summary>
        /// Case-insensitive prefix test, which the Equals check is already covered by, so
        /// categories like "chestplate" or "PantsLong" match. A null or empty category or token
        /// gives false.
        /// </summary>
        static bool HasCategory(EquipmentItem item, string token)
        {
            if (item == null || string.IsNullOrEmpty(item.category) || string.IsNullOrEmpty(token)) return false;
            return item.category.Equals(token, System.StringComparison.OrdinalIgnoreCase) ||
                   item.category.StartsWith(token, System.StringComparison.OrdinalIgnoreCase);
        }
    }
}
