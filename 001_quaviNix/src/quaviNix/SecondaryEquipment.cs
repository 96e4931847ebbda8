/*
 * Decides which equipment counts as a secondary item, which family it belongs to, and which
 * paper-doll slots accept it. ResolveFamily is the single test the other checks build on. An
 * explicit secondaryFamily wins there, and a category starting with the legacy prefix counts as a
 * shield. The remaining methods turn slots and families into localized labels.
 */
using ElriTec;

namespace quaviNix
{
    public static class SecondaryEquipment
    {
        // One explicit paper-doll/equipment slot. The old category prefix remains a
        // compatibility key for existing shield assets.
        public const string LegacySlotCategory = "Shield";
        public const string DisplaySlotName = "Secondary";

        public static bool IsSecondarySlot(string requiredCategory)
        {
            if (string.IsNullOrEmpty(requiredCategory)) return false;
            // Either prefix marks the secondary slot, so both "Shield…" and "Secondary…" slot
            // categories match.
            return requiredCategory.StartsWith(LegacySlotCategory) ||
                   requiredCategory.StartsWith(DisplaySlotName);
        }

        public static string DisplaySlotLabel(string requiredCategory)
        {
            return IsSecondarySlot(requiredCategory)
                ? DisplaySlotName
                : "";
        }

        public static SecondaryFamily ResolveFamily(EquipmentItem equipment)
        {
            if (equipment == null) return SecondaryFamily.None;
            // An explicit family other than None takes precedence over the category prefix.
            if (equipment.secondaryFamily != SecondaryFamily.None)
            {
                return equipment.secondaryFamily;
            }
            // Transitional bridge: legacy shields may not carry the explicit enum.
            if (!string.IsNullOrWhiteSpace(equipment.category) &&
                equipment.category.StartsWith(LegacySlotCategory))
            {
                return SecondaryFamily.Shield;
            }
            return SecondaryFamily.None;
        }

        public static bool IsSecondaryItem(EquipmentItem equipment)
        {
            return ResolveFamily(equipment) != SecondaryFamily.None;
        }

        public static bool IsShield(EquipmentItem equipment)
        {
            return ResolveFamily(equipment) == SecondaryFamily.Shield;
        }

        public static bool ShowsEquippedModel(EquipmentItem equipment)
        {
            SecondaryFamily family = ResolveFamily(equipment);
            // Items outside any secondary family show a model, and so do shields, but other
            // families do not.
            return family == SecondaryFamily.None || family == SecondaryFamily.Shield;
        }

        public static bool MatchesSlot(string requiredCategory, EquipmentItem equipment)
        {
            if (equipment == null || string.IsNullOrEmpty(requiredCategory)) return false;
            // The order here matters: the secondary slot accepts only secondary items, and
            // secondary items are refused by every other slot.
            if (IsSecondarySlot(requiredCategory)) return IsSecondaryItem(equipment);
            // Explicit Secondary content must not silently occupy main weapon/shield slots.
            if (IsSecondaryItem(equipment)) return false;

            // Any slot starting with "Weapon" accepts any item whose category starts with
            // "Weapon", whatever the rest of either string is.
            if (requiredCategory.StartsWith("Weapon") &&
                !string.IsNullOrWhiteSpace(equipment.category) &&
                equipment.category.StartsWith("Weapon"))
            {
                return true;
            }

            // Otherwise the item's category must start with the slot's full required category.
            return !string.IsNullOrWhiteSpace(equipment.category) &&
                equipment.category.StartsWith(requiredCategory);
        }

        public static string DisplayFamilyName(SecondaryFamily family)
        {
            switch (family)
            {
                case SecondaryFamily.Shield: return WTLocalization.Get("item.family.shield");
                case SecondaryFamily.Quiver: return WTLocalization.Get("item.family.quiver");
                case SecondaryFamily.Source: return WTLocalization.Get("item.family.source");
                case SecondaryFamily.Tome: return WTLocalization.Get("item.family.tome");
                case SecondaryFamily.WarTrophy: return WTLocalization.Get("item.family.trophy");
                case SecondaryFamily.RogueKit: return WTLocalization.Get("item.family.rogue_kit");
                default: return "";
            }
        }

        public static string DisplayItemCategory(EquipmentItem equipment)
        {
            SecondaryFamily family = ResolveFamily(equipment);
            if (family == SecondaryFamily.None) return "";
            // Joins the localized family name and the secondary slot label with a bullet, and
            // items that are not secondaries get an empty string.
            return DisplayFamilyName(family) + " • " + WTLocalization.Get("item.slot.secondary");
        }
    }
}
