/*
 * Decides which skill assets appear in the skillbook and whether each one belongs to the player's
 * specialization section. IsPlayerFacing hides assets by exact name or by a name suffix, and
 * IsPassive tests the runtime type. Classify sends a skill to Spec only when the player has a
 * non-default specialization that IsSpecSkill matches. All matching is plain string comparison on
 * the asset's name and its runtime class name, so renaming either one can move a skill between
 * sections.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using quaviNix;

namespace ElriTec
{
    /// <summary>
    /// Vocabulary and specialization map for the skillbook.
    /// Trigger-only and status selectors stay out of the browser;
    /// passives are accepted so specialization trees remain intact.
    /// </summary>
    public static class WTSkillbookCatalog
    {
        /// <summary>
        /// Classify returns only these two values, so an unmatched, null or unspecialized case also
        /// ends up in Base.
        /// </summary>
        public enum Section { Base, Spec }

        public static bool IsPlayerFacing(ScriptableSkill data)
        {
            // A null asset counts as hidden instead of throwing.
            if (data == null) return false;
            string name = data.name;
            // Exact names are case-sensitive matches, so an asset named "Covered" is hidden but a
            // differently cased "covered" would still be shown.
            if (name == "Trigger Charge" || name == "Covered" ||
                name == "Godsend Blessing" || name == "Heroic Fervor" ||
                name == "Scout Training" || name == "Fieldcraft" ||
                name == "Evasive Footing") return false;
            // Suffixes include their leading space: "Bleed Wound" ends with " Wound" and is
            // hidden, while an asset named just "Wound" stays visible.
            if (name.EndsWith(" Status") || name.EndsWith(" Slow") ||
                name.EndsWith(" Wound") || name.EndsWith(" Exhaustion")) return false;
            return true;
        }

        public static bool IsPassive(ScriptableSkill data)
        {
            // Also false for null, because an is test on a null reference fails.
            return data is PassiveSkill;
        }

        public static Section Classify(Player player, ScriptableSkill data)
        {
            // The enum's default value stands for no specialization, so such players see every
            // skill under Base.
            if (player == null || data == null || player.specialization == default(SpecializationId)) return Section.Base;
            return IsSpecSkill(player.specialization, data) ? Section.Spec : Section.Base;
        }

        private static bool IsSpecSkill(SpecializationId spec, ScriptableSkill data)
        {
            string name = data.name;
            // GetType returns the runtime class, so any subclass whose class name contains the
            // spec word matches through Contains without being listed by name.
            string type = data.GetType().Name;
            switch (spec)
            {
                case SpecializationId.Guardian:
                    // Some names are listed under several specs, such as Battle Frenzy here and
                    // under Berserker; only the player's own spec is tested, so such a skill lands
                    // in Spec for either one.
                    return type.Contains("Guardian") || name == "Persistence" || name == "Battle Frenzy";
                case SpecializationId.Berserker:
                    return type.Contains("Berserker") || name == "Berserker Rage" || name == "Battle Frenzy";
                case SpecializationId.VeilMaster:
                    return type.Contains("DirtyFighter") || name == "Opportunist" ||
                           name == "Fight Dirty" || name == "No Rules" || name == "Raking Sweep";
                case SpecializationId.FrenzyClaws:
                    // Only the class name is checked, so the asset's own name has no effect on
                    // this spec.
                    return type.Contains("Frenzy");
                case SpecializationId.Archer:
                    return type.Contains("Archer") || name == "Arrow Rain" || name == "Titan Arrow" ||
                           name == "Storm of Arrows" || name == "Piercing Shot" || name == "Rapid Volley" ||
                           name == "Hawkeye" || name == "Volley Mastery";
                case SpecializationId.Boltmaster:
                    return type.Contains("Boltmaster") || name == "Lock-On" || name == "Deadeye" ||
                           name == "Rapid Reload" || name == "Calibrated Mechanism";
                // Elementalist matches on names only, with no type check, so a new skill of this spec
                // must be added to this list.
                case SpecializationId.Elementalist:
                    return name == "Firebolt" || name == "Ice Bolt" || name == "Arc Lightning" ||
                           name == "Elemental Resonance" || name == "Searing Lance" || name == "Glacial Field" ||
                           name == "Ice Prison" || name == "Icicle Shower" || name == "Thunderstorm" ||
                           name == "Elemental Convergence" || name == "Static Nova" || name == "Arcane Disruption" ||
                           name == "Mage Fire Wave" || name == "Fire Wave";
                case SpecializationId.Battlemage:
                    // Any skill whose name contains "Stance" counts as Battlemage,
                    // whatever its type.
                    return name.Contains("Stance") || name == "Arcane Slash" || name == "Mana Shield" ||
                           name == "Arcane Sweep" || name == "Elemental Thrust" || name == "Elemental Shock" ||
                           name == "Elemental Overdrive" || name == "Static Nova" || name == "Arcane Disruption";
                case SpecializationId.Priest:
                    // Godsend is listed here and under WardKeeper, while "Godsend Blessing" is
                    // already hidden by IsPlayerFacing.
                    return type.Contains("Priest") || name == "Divine Light" || name == "Radiant Prayer" ||
                           name == "Silence" || name == "Purify" || name == "Lightstep" ||
                           name == "Effigy" || name == "Effigy of Salvation" ||
                           name == "Divine Intervention" || name == "Godsend";
                case SpecializationId.WardKeeper:
                    return type.Contains("WardKeeper") || name == "Hammer Seal" || name == "Runic Ward" ||
                           name == "Ward Pulse" || name == "Mirror Burst" || name == "Rebuke" ||
                           name == "Sigil Step" || name == "Mirror Bastion" || name == "Sanctuary" ||
                           name == "Godsend";
                case SpecializationId.Bloodforged:
                    // Bloodforged matches the substring "Bloodforged" in either the type name or
                    // the asset name, not the spec's own name.
                    return type.Contains("Bloodforged") || name.Contains("Bloodforged");
                case SpecializationId.Bloodmender:
                    return type.Contains("Bloodmender") || name == "Lifebloom" || name == "Vital Infusion" || name == "Bloodbreak";
                // A specialization with no case here, including the default value, classifies
                // every skill as Base.
                default:
                    return false;
            }
        }
    }
}
