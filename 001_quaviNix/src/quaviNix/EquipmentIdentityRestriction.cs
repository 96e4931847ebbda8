/*
 * Decides whether a piece of equipment may be equipped by a player's base class and
 * specialization, and builds the localized denial message and tooltip lines for those limits.
 * GetDenial runs the class check before the specialization check and reports the first failure.
 * CanEquip only tests that result for None. PlayerMessage turns a denial into text. The two
 * tooltip builders read the same allowed lists and format names through the class and
 * specialization display-name lookups.
 */
using UnityEngine;

namespace quaviNix
{
    /// <summary>
    /// Authoritative equip restrictions for gear: base class (Warrior, Rogue, ...) and committed
    /// onslaught specialization. Weapons and shields ignore specialization; armor and accessories honor it.
    /// </summary>
    public static class EquipmentIdentityRestriction
    {
        /// <summary>
        /// True exactly when GetDenial finds no reason to refuse, so a null item counts as
        /// equippable.
        /// </summary>
        public static bool CanEquip(EquipmentItem equipment, PlayerBaseClass baseClass, SpecializationId specialization)
        {
            return GetDenial(equipment, baseClass, specialization) == EquipmentIdentityDenial.None;
        }

        /// <summary>
        /// The order of checks decides the result. A Warrior trying an item limited to Mage and to
        /// a specialization the Warrior lacks gets Class, never Specialization, because the first
        /// failing check returns.
        /// </summary>
        public static EquipmentIdentityDenial GetDenial(EquipmentItem equipment, PlayerBaseClass baseClass, SpecializationId specialization)
        {
            if (equipment == null)
                return EquipmentIdentityDenial.None;

            if (!IsBaseClassAllowed(equipment, baseClass))
                return EquipmentIdentityDenial.Class;

            // Weapons and shields skip the specialization test entirely, so only other gear can
            // produce a Specialization denial.
            if (!IgnoresSpecialization(equipment) && !IsSpecializationAllowed(equipment, specialization))
                return EquipmentIdentityDenial.Specialization;

            return EquipmentIdentityDenial.None;
        }

        /// <summary>Weapons and offhand shields are universal within an allowed base class.</summary>
        public static bool IgnoresSpecialization(EquipmentItem equipment)
        {
            return equipment is WeaponItem || SecondaryEquipment.IsShield(equipment);
        }

        public static bool IsBaseClassAllowed(EquipmentItem equipment, PlayerBaseClass baseClass)
        {
            PlayerBaseClass[] allowed = equipment.allowedBaseClasses;
            // A null or empty list means the item has no class limit. Otherwise the player's class
            // must appear in it: allowed {Rogue, Scout} accepts Scout and rejects Warrior.
            if (allowed == null || allowed.Length == 0)
                return true;

            for (int i = 0; i < allowed.Length; ++i)
            {
                if (allowed[i] == baseClass)
                    return true;
            }

            return false;
        }

        public static bool IsSpecializationAllowed(EquipmentItem equipment, SpecializationId specialization)
        {
            // A player with no committed specialization passes every specialization limit, so only
            // the base-class list still applies.
            if (specialization == SpecializationId.None)
                return true;

            SpecializationId[] allowed = equipment.allowedSpecializations;
            if (allowed == null || allowed.Length == 0)
                return true;

            for (int i = 0; i < allowed.Length; ++i)
            {
                if (allowed[i] == specialization)
                    return true;
            }

            return false;
        }

        public static string PlayerMessage(EquipmentIdentityDenial denial)
        {
            string key;
            switch (denial)
            {
                case EquipmentIdentityDenial.Class:
                    key = "item.equip_denied.class";
                    break;
                case EquipmentIdentityDenial.Specialization:
                    key = "item.equip_denied.spec";
                    break;
                default:
                    // None and any other unlisted denial yield an empty string, so callers can
                    // show the result without a separate check.
                    return "";
            }
            return ElriTec.WTLocalization.Get(key);
        }

        /// <summary>Grey tooltip line listing allowed classes; empty when unrestricted.</summary>
        public static string TooltipClassLine(EquipmentItem equipment)
        {
            // Reads allowedBaseClasses directly, so the item must not be null here.
            PlayerBaseClass[] allowed = equipment.allowedBaseClasses;
            if (allowed == null || allowed.Length == 0)
                return "";

            string names = FormatBaseClasses(allowed);
            // One entry selects the singular localization key and more than one selects the plural
            // key. The joined names are passed as the format argument.
            return allowed.Length == 1
                ? ElriTec.WTLocalization.Get("item.class", names)
                : ElriTec.WTLocalization.Get("item.classes", names);
        }

        /// <summary>Grey tooltip line listing allowed specializations; empty when unrestricted or N/A.</summary>
        public static string TooltipSpecializationLine(EquipmentItem equipment)
        {
            // Nothing is shown for weapons and shields, because their specialization list is never
            // enforced.
            if (IgnoresSpecialization(equipment))
                return "";

            SpecializationId[] allowed = equipment.allowedSpecializations;
            if (allowed == null || allowed.Length == 0)
                return "";

            string names = FormatSpecializations(allowed);
            return allowed.Length == 1
                ? ElriTec.WTLocalization.Get("item.specialization", names)
                : ElriTec.WTLocalization.Get("item.specializations", names);
        }

        private static string FormatBaseClasses(PlayerBaseClass[] allowed)
        {
            string result = "";
            for (int i = 0; i < allowed.Length; ++i)
            {
                // Unknown entries are skipped so they add no empty name. A separator is added only
                // once a name is already present, giving "Warrior, Rogue".
                if (allowed[i] == PlayerBaseClass.Unknown)
                    continue;
                if (result.Length > 0)
                    result += ", ";
                result += PlayerGameplayIdentity.DisplayName(allowed[i]);
            }
            return result;
        }

        private static string FormatSpecializations(SpecializationId[] allowed)
        {
            string result = "";
            for (int i = 0; i < allowed.Length; ++i)
            {
                // None entries are skipped in the same way Unknown is skipped for classes.
                if (allowed[i] == SpecializationId.None)
                    continue;
                if (result.Length > 0)
                    result += ", ";
                result += PlayerSpecializationCatalog.DisplayName(allowed[i]);
            }
            return result;
        }
    }
}
