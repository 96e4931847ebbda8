/*
 * Builds the rich-text descriptions shown in the character creator: one per race, a class summary
 * with a block for each of its specializations, and a specialization tooltip. Every visible string
 * is a key resolved through WTLocalization, with positional arguments filled in by number.
 * Headings are wrapped in colour tags. Specialization details are drawn from
 * PlayerSpecializationCatalog (choices, base class, display name) and from
 * WTSpecializationWeaponReadiness (weapon rules), and stat multipliers are turned into
 * whole-number percentages before formatting.
 */
#nullable enable
using UnityEngine;
using quaviNix;

namespace ElriTec
{
    /// <summary>
    /// Localized creator explanations with gold rich-text headings.
    /// </summary>
    public static class WTCreatorCopy
    {
        /// <summary>
        /// Open/close tag pair that Heading wraps around titles; a text component with rich text
        /// off shows the tags literally.
        /// </summary>
        private const string GoldOpen = "<color=#E6C36A>";
        private const string GoldClose = "</color>";

        /// <summary>
        /// Races 0 to 3 have their own cases; any other value, negative ones included, falls
        /// through to the stoneborn text.
        /// </summary>
        public static string Race(int race)
        {
            switch (race)
            {
                case 0:
                    // Example: BonusPercent(1.35f) gives 35 and Seconds(6f) gives 6 for the active
                    // body; range 0 omits the range line, and cooldown 90 adds it.
                    return ComposeRace("ui.race_human", "creator.race.human.flavour", "creator.race.human.active", Get("creator.race.human.active_body", BonusPercent(1.35f), Seconds(6f)), 0f, 90f, "creator.race.human.passive", Get("creator.race.human.passive_body", 10, 10));
                case 1:
                    return ComposeRace("ui.race_demonkin", "creator.race.demonkin.flavour", "creator.race.demonkin.active", Get("creator.race.demonkin.active_body", Seconds(8f)), 0f, 60f, "creator.race.demonkin.passive", Get("creator.race.demonkin.passive_body", BonusPercent(1.05f), Seconds(3f), Seconds(2f)));
                case 2:
                    // ReducedPercent(0.7f) gives 30; range 8 is above zero, so a range line is
                    // added.
                    return ComposeRace("ui.race_dragonkin", "creator.race.dragonkin.flavour", "creator.race.dragonkin.active", Get("creator.race.dragonkin.active_body", ReducedPercent(0.7f), Seconds(3f)), 8f, 90f, "creator.race.dragonkin.passive", Get("creator.race.dragonkin.passive_body", 5, 3));
                case 3:
                    return ComposeRace("ui.race_revenant", "creator.race.revenant.flavour", "creator.race.revenant.active", Get("creator.race.revenant.active_body", ReducedPercent(0.6f), Seconds(5f)), 25f, 75f, "creator.race.revenant.passive", Get("creator.race.revenant.passive_body", 5));
                // Default case, so it also catches unexpected race values.
                default:
                    return ComposeRace("ui.race_stoneborn", "creator.race.stoneborn.flavour", "creator.race.stoneborn.active", Get("creator.race.stoneborn.active_body", Seconds(6f), ReducedPercent(0.8f), ReducedPercent(0.6f)), 0f, 120f, "creator.race.stoneborn.passive", Get("creator.race.stoneborn.passive_body", 25, ReducedPercent(0.8f)));
            }
        }

        /// <summary>
        /// Returns an empty string for base classes that ClassKey does not list. Otherwise it gives
        /// the name heading, flavour and style, then one block per specialization in the order the
        /// catalog returns them.
        /// </summary>
        public static string Class(PlayerBaseClass baseClass)
        {
            string classKey = ClassKey(baseClass);
            if (classKey == null) return "";
            SpecializationId[] choices = PlayerSpecializationCatalog.GetChoices(baseClass);
            string text = Heading(Get(classKey + ".name")) + "\n" + Get(classKey + ".flavour") + "\n" + Get(classKey + ".style");
            for (int i = 0; i < choices.Length; i++)
            {
                SpecializationId id = choices[i];
                // Each block is "heading - role", then the body; Body is empty for specializations
                // with no key.
                text += "\n\n" + Heading(Name(id)) + " - " + Role(id) + "\n" + Body(id);
            }
            return text;
        }

        public static string Specialization(SpecializationId id)
        {
            // None and specializations the catalog does not know produce an empty tooltip rather
            // than a partial one.
            if (id == SpecializationId.None || !PlayerSpecializationCatalog.IsKnown(id)) return "";
            // Tooltip layout: heading, role and distance line, weapon line, armour line, blank
            // line, body.
            return Heading(Name(id)) + "\n" + Get("creator.tip.role_distance", Role(id), Distance(id)) + "\n" +
                Get("creator.tip.weapon", Weapon(id)) + "\n" + Get("creator.tip.armour", Armour(id)) + "\n\n" + Body(id);
        }

        /// <summary>
        /// Specializations without a key show the catalog's display name, which does not go through
        /// localization.
        /// </summary>
        public static string Name(SpecializationId id)
        {
            string key = SpecKey(id);
            return key == null ? PlayerSpecializationCatalog.DisplayName(id) : Get(key + ".name");
        }

        /// <summary>
        /// Three specializations are tanks and two are healers; all others, None included, are
        /// labelled damage.
        /// </summary>
        public static string Role(SpecializationId id)
        {
            switch (id)
            {
                case SpecializationId.Guardian:
                case SpecializationId.WardKeeper:
                case SpecializationId.Bloodforged:
                    return Get("creator.role.tank");
                case SpecializationId.Priest:
                case SpecializationId.Bloodmender:
                    return Get("creator.role.healer");
                default:
                    return Get("creator.role.damage");
            }
        }

        private static string ComposeRace(string nameKey, string flavourKey, string activeKey, string activeBody,
            float range, float cooldown, string passiveKey, string passiveBody)
        {
            // Layout: name heading, flavour, blank line, active heading, active body, then the
            // optional range and cooldown lines, then the passive section.
            string text = Heading(Get(nameKey)) + "\n" + Get(flavourKey) + "\n\n" + Heading(Get("creator.tip.active", Get(activeKey))) + "\n" + activeBody;
            // Zero or negative ranges omit the line; the value is rounded through Seconds, so 8f
            // becomes 8.
            if (range > 0f) text += "\n" + Get("creator.tip.range", Seconds(range));
            // Same rule for cooldown; every race above passes a positive cooldown, so the line
            // always appears for them.
            if (cooldown > 0f) text += "\n" + Get("creator.tip.cooldown", Seconds(cooldown));
            text += "\n\n" + Heading(Get("creator.tip.passive", Get(passiveKey))) + "\n" + passiveBody;
            return text;
        }

        private static string Body(SpecializationId id)
        {
            string key = SpecKey(id);
            return key == null ? "" : Get(key + ".body");
        }

        private static string Distance(SpecializationId id)
        {
            // Four specializations count as ranged; every other id, None included, is melee.
            return id == SpecializationId.Archer || id == SpecializationId.Boltmaster ||
                id == SpecializationId.Elementalist ||
                id == SpecializationId.Priest ? Get("creator.distance.ranged") : Get("creator.distance.melee");
        }

        private static string Armour(SpecializationId id)
        {
            // Armour follows the base class, not the specialization. Mage, Acolyte and any
            // unlisted class get light armour.
            switch (PlayerSpecializationCatalog.BaseClassOf(id))
            {
                case PlayerBaseClass.Warrior:
                case PlayerBaseClass.Bloodbound:
                    return Get("creator.armour.heavy");
                case PlayerBaseClass.Rogue:
                case PlayerBaseClass.Scout:
                    return Get("creator.armour.medium");
                default:
                    return Get("creator.armour.light");
            }
        }

        private static string Weapon(SpecializationId id)
        {
            // Bloodmender has its own weapon text and never consults the weapon rules.
            if (id == SpecializationId.Bloodmender) return Get("creator.spec.bloodmender.weapon");
            WTSpecializationWeaponReadiness.Rule rule;
            // Specializations without a rule show the generic any-weapon label.
            if (!WTSpecializationWeaponReadiness.TryGetRule(id, out rule)) return Get("item.weapon.any");
            string weapon = WTLocalization.WeaponCategoryLabel(rule.weaponCategory);
            // When the category has no localized label (null or empty), the rule's starter weapon
            // name is shown unlocalized.
            if (string.IsNullOrEmpty(weapon)) weapon = rule.starterWeaponName;
            // Shield users get both items joined by the localized "and" pattern, e.g. weapon {0}
            // and shield {1}.
            return rule.requiresShield ? Get("creator.tip.and", weapon, Get("item.family.shield")) : weapon;
        }

        /// <summary>
        /// Null marks a base class with no creator copy; Class returns an empty string for it.
        /// </summary>
        private static string ClassKey(PlayerBaseClass baseClass)
        {
            switch (baseClass)
            {
                case PlayerBaseClass.Warrior: return "creator.class.warrior";
                case PlayerBaseClass.Rogue: return "creator.class.rogue";
                case PlayerBaseClass.Scout: return "creator.class.scout";
                case PlayerBaseClass.Mage: return "creator.class.mage";
                case PlayerBaseClass.Acolyte: return "creator.class.acolyte";
                case PlayerBaseClass.Bloodbound: return "creator.class.bloodbound";
                default: return null;
            }
        }

        /// <summary>
        /// Null here makes Name fall back to the catalog name and makes Body return an empty
        /// string.
        /// </summary>
        private static string SpecKey(SpecializationId id)
        {
            switch (id)
            {
                case SpecializationId.Guardian: return "creator.spec.guardian";
                case SpecializationId.Berserker: return "creator.spec.berserker";
                // VeilMaster uses the cutthroat key prefix.
                case SpecializationId.VeilMaster: return "creator.spec.cutthroat";
                case SpecializationId.FrenzyClaws: return "creator.spec.frenzy_claws";
                case SpecializationId.Archer: return "creator.spec.archer";
                case SpecializationId.Boltmaster: return "creator.spec.boltmaster";
                case SpecializationId.Elementalist: return "creator.spec.elementalist";
                case SpecializationId.Battlemage: return "creator.spec.battlemage";
                case SpecializationId.Priest: return "creator.spec.priest";
                case SpecializationId.WardKeeper: return "creator.spec.ward_keeper";
                case SpecializationId.Bloodforged: return "creator.spec.bloodforged";
                case SpecializationId.Bloodmender: return "creator.spec.bloodmender";
                default: return null;
            }
        }

        private static string Heading(string text) { return GoldOpen + text + GoldClose; }
        /// <summary>
        /// Goes through the formatting overload, so a malformed pattern comes back unformatted
        /// instead of throwing.
        /// </summary>
        private static string Get(string key, params object[] args) { return WTLocalization.Get(key, args); }
        /// <summary>
        /// Turns a multiplier into the percent it adds or removes: 1.35 becomes 35, and
        /// ReducedPercent(0.6) becomes 40.
        /// </summary>
        private static int BonusPercent(float multiplier) { return Mathf.RoundToInt((multiplier - 1f) * 100f); }
        private static int ReducedPercent(float multiplier) { return Mathf.RoundToInt((1f - multiplier) * 100f); }
        /// <summary>
        /// Rounds to the nearest whole number, and the range values are rounded here too;
        /// Mathf.RoundToInt sends exact halves to the even neighbour.
        /// </summary>
        private static int Seconds(float value) { return Mathf.RoundToInt(value); }
    }
}
