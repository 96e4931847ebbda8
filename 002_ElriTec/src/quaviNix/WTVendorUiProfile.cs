/*
 * Describes how a vendor's stock is grouped for display and supplies the filtering, labels and
 * sort order used for it. WTVendorUiProfile is an asset holding a category list, an optional
 * display-name override, a flag for preselecting the viewer's class category, and authored tabs
 * that list items with a sale index per category; WTVendorUiProfileLink attaches such an asset to
 * a scene object. WTVendorUiFilters maps player base classes to categories, gives each category an
 * upper-case label, decides whether an item belongs in a category, and orders items for display.
 */
using System.Collections.Generic;
using UnityEngine;

namespace quaviNix
{
    [CreateAssetMenu(menuName = "Wandering Tales/UI/Vendor UI Profile", fileName = "WTVendorUiProfile")]
    public sealed class WTVendorUiProfile : ScriptableObject
    {
        public List<WTVendorUiCategory> categories = new List<WTVendorUiCategory>();
        public string displayNameOverride;
        [Tooltip("When opened, choose the category matching the viewing player's base class when one exists.")]
        public bool selectPlayerBaseClassOnOpen;
        [Tooltip("Author-time vendor pages. Runtime UI reads only the selected page; backend saleItems remain authoritative for purchase commands.")]
        public List<WTVendorUiTab> tabs = new List<WTVendorUiTab>();

        /// <summary>
        /// A single category gives nothing to switch between, so only two or more count.
        /// </summary>
        public bool HasUsefulCategories => categories != null && categories.Count > 1;
        public WTVendorUiTab GetTab(WTVendorUiCategory category)
        {
            // Returns the first tab whose category matches, or null when tabs is null or nothing
            // matches; null tabs in the list are skipped.
            return tabs == null ? null : tabs.Find(tab => tab != null && tab.category == category);
        }
    }

    [System.Serializable]
    public sealed class WTVendorUiTab
    {
        public WTVendorUiCategory category;
        public List<WTVendorUiTabEntry> entries = new List<WTVendorUiTabEntry>();
    }

    [System.Serializable]
    public sealed class WTVendorUiTabEntry
    {
        public ScriptableItem item;
        /// <summary>
        /// The same kind of index that WTNpcTradingSlot.BindSale records on a slot, kept next to
        /// the item it belongs to.
        /// </summary>
        public int originalSaleIndex;
    }

    public static class WTVendorUiFilters
    {
        /// <summary>
        /// Each base class maps to the category of the same name; any other value, including
        /// Unknown, falls back to All.
        /// </summary>
        public static WTVendorUiCategory CategoryFor(PlayerBaseClass baseClass)
        {
            switch (baseClass)
            {
                case PlayerBaseClass.Warrior: return WTVendorUiCategory.Warrior;
                case PlayerBaseClass.Rogue: return WTVendorUiCategory.Rogue;
                case PlayerBaseClass.Scout: return WTVendorUiCategory.Scout;
                case PlayerBaseClass.Mage: return WTVendorUiCategory.Mage;
                case PlayerBaseClass.Acolyte: return WTVendorUiCategory.Acolyte;
                case PlayerBaseClass.Bloodbound: return WTVendorUiCategory.Bloodbound;
                default: return WTVendorUiCategory.All;
            }
        }

        /// <summary>
        /// Labels are fixed upper-case English strings, not looked up through localization;
        /// unlisted categories read as "ALL".
        /// </summary>
        public static string Label(WTVendorUiCategory category)
        {
            switch (category)
            {
                case WTVendorUiCategory.Light: return "LIGHT";
                case WTVendorUiCategory.Medium: return "MEDIUM";
                case WTVendorUiCategory.Heavy: return "HEAVY";
                case WTVendorUiCategory.Warrior: return "WARRIOR";
                case WTVendorUiCategory.Rogue: return "ROGUE";
                case WTVendorUiCategory.Scout: return "SCOUT";
                case WTVendorUiCategory.Mage: return "MAGE";
                case WTVendorUiCategory.Acolyte: return "ACOLYTE";
                case WTVendorUiCategory.Bloodbound: return "BLOODBOUND";
                default: return "ALL";
            }
        }

        public static bool Matches(ScriptableItem item, WTVendorUiCategory category)
        {
            // A null item never matches; under All every non-null item matches.
            if (item == null || category == WTVendorUiCategory.All) return item != null;
            EquipmentItem equipment = item as EquipmentItem;
            // Every category other than All applies only to equipment, so plain items are filtered
            // out of them.
            if (equipment == null) return false;
            if (category == WTVendorUiCategory.Light) return equipment.armorCategory == EquipmentArmorCategory.Light;
            if (category == WTVendorUiCategory.Medium) return equipment.armorCategory == EquipmentArmorCategory.Medium;
            if (category == WTVendorUiCategory.Heavy) return equipment.armorCategory == EquipmentArmorCategory.Heavy;

            // Unknown stays as the marker for categories that are neither armor weights nor
            // classes, and such categories match nothing.
            PlayerBaseClass requiredClass = PlayerBaseClass.Unknown;
            switch (category)
            {
                case WTVendorUiCategory.Warrior: requiredClass = PlayerBaseClass.Warrior; break;
                case WTVendorUiCategory.Rogue: requiredClass = PlayerBaseClass.Rogue; break;
                case WTVendorUiCategory.Scout: requiredClass = PlayerBaseClass.Scout; break;
                case WTVendorUiCategory.Mage: requiredClass = PlayerBaseClass.Mage; break;
                case WTVendorUiCategory.Acolyte: requiredClass = PlayerBaseClass.Acolyte; break;
                case WTVendorUiCategory.Bloodbound: requiredClass = PlayerBaseClass.Bloodbound; break;
            }
            if (requiredClass == PlayerBaseClass.Unknown || equipment.allowedBaseClasses == null) return false;
            // One listed class is enough, so an item allowed for both Warrior and Mage appears
            // under both categories.
            foreach (PlayerBaseClass allowed in equipment.allowedBaseClasses) if (allowed == requiredClass) return true;
            return false;
        }

        /// <summary>
        /// Sort keys in order: secondary flag, family key, division ascending, then asset name,
        /// with strings compared ordinally; non-equipment gets family "" and division 0, so it
        /// sorts ahead of equipment with a non-empty family key and the same secondary flag.
        /// </summary>
        public static int CompareForDisplay(ScriptableItem left, ScriptableItem right)
        {
            EquipmentItem leftEquipment = left as EquipmentItem;
            EquipmentItem rightEquipment = right as EquipmentItem;
            // Comparing 0/1 flags puts non-secondary items first, e.g. a non-secondary helmet
            // before any secondary item whatever their names.
            int size = (SecondaryEquipment.IsSecondaryItem(leftEquipment) ? 1 : 0).CompareTo(SecondaryEquipment.IsSecondaryItem(rightEquipment) ? 1 : 0);
            if (size != 0) return size;
            string leftFamily = FamilyKey(leftEquipment);
            string rightFamily = FamilyKey(rightEquipment);
            int family = string.Compare(leftFamily, rightFamily, System.StringComparison.Ordinal);
            if (family != 0) return family;
            int division = (leftEquipment != null ? leftEquipment.division : 0).CompareTo(rightEquipment != null ? rightEquipment.division : 0);
            if (division != 0) return division;
            // The final tie-break on name keeps the order stable between calls; a null item
            // compares as an empty name.
            return string.Compare(left != null ? left.name : "", right != null ? right.name : "", System.StringComparison.Ordinal);
        }

        private static string FamilyKey(EquipmentItem item)
        {
            if (item == null) return "";
            SecondaryFamily value = SecondaryEquipment.ResolveFamily(item);
            // A resolved secondary family groups items by that family's enum name.
            if (value != SecondaryFamily.None) return value.ToString();
            // Armor gets a two-digit slot number, e.g. a helmet "00" and a chest piece "02";
            // ordinally these digit keys sort before keys beginning with a letter, and pieces list
            // from head to legs.
            if (item.armorCategory != EquipmentArmorCategory.None) return ArmorSlotOrder(item).ToString("D2");
            // Anything else groups by its category text, with null treated as empty.
            return item.category ?? "";
        }

        private static int ArmorSlotOrder(EquipmentItem item)
        {
            string value = item.category ?? "";
            // Checks run in order as case-insensitive substring matches and the first hit wins,
            // e.g. "Leather Handwraps" fails the head, shoulder and chest tests and then matches
            // "Hand" for 3.
            if (value.IndexOf("Helmet", System.StringComparison.OrdinalIgnoreCase) >= 0 || value.IndexOf("Head", System.StringComparison.OrdinalIgnoreCase) >= 0) return 0;
            if (value.IndexOf("Shoulder", System.StringComparison.OrdinalIgnoreCase) >= 0) return 1;
            if (value.IndexOf("Chest", System.StringComparison.OrdinalIgnoreCase) >= 0) return 2;
            if (value.IndexOf("Glove", System.StringComparison.OrdinalIgnoreCase) >= 0 || value.IndexOf("Hand", System.StringComparison.OrdinalIgnoreCase) >= 0 || value.IndexOf("Bracer", System.StringComparison.OrdinalIgnoreCase) >= 0) return 3;
            if (value.IndexOf("Pant", System.StringComparison.OrdinalIgnoreCase) >= 0 || value.IndexOf("Leg", System.StringComparison.OrdinalIgnoreCase) >= 0) return 4;
            // A category matching none of the names, such as one called Boots, gets 5 and sorts
            // after legs.
            return 5;
        }
    }

    public sealed class WTVendorUiProfileLink : MonoBehaviour
    {
        public WTVendorUiProfile profile;
    }
}
