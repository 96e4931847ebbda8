/*
 * Maps class names and specialization ids onto base classes, decides which specializations each
 * base class may take, supplies attribute presets and UI text for them, and stores each
 * character's specialization presets in SQLite. ResolveBaseClass turns a class name into a
 * PlayerBaseClass. IsAllowed and GetChoices use that base class to pick valid specializations, and
 * CreationDenial combines IsKnown and IsAllowed into one message. GetTemplate prefers the level-60
 * values from PlayerStatBalance and falls back to fixed numbers. PlayerSpecializationPersistence
 * copies rows between the character_specialization_attributes table and Player, and Save rewrites
 * all of a character's rows each time.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace quaviNix
{
    public static class PlayerSpecializationCatalog
    {
        public const int SpecializationUnlockLevel = 10;

        /// <summary>
        /// Matching is exact and case-sensitive, so several model-variant names collapse onto the
        /// same base class; for example both "Mage_QuaterniusTest" and "Mage" give Mage, while
        /// "mage" or null fall to Unknown.
        /// </summary>
        public static PlayerBaseClass ResolveBaseClass(string className)
        {
            switch (className)
            {
                case "Warrior_VisualRefactor_TEST":
                case "Warrior_Female_VisualRefactor_TEST":
                case "Warrior_QuaterniusTest":
                case "Warrior_Quaternius_FemalePeasantTest":
                case "Warrior":
                    return PlayerBaseClass.Warrior;
                case "Rogue_QuaterniusTest":
                case "Rogue_Quaternius_FemaleTest":
                case "Rogue":
                    return PlayerBaseClass.Rogue;
                case "Scout_CC_MaleTest":
                case "Scout_CC_FemaleTest":
                case "Scout":
                    return PlayerBaseClass.Scout;
                case "Mage_QuaterniusTest":
                case "Mage_QuaterniusFemaleTest":
                case "Mage":
                    return PlayerBaseClass.Mage;
                case "Acolyte_QuaterniusMaleTest":
                case "Acolyte_QuaterniusFemaleTest":
                case "Acolyte":
                    return PlayerBaseClass.Acolyte;
                case "Bloodbound_QuaterniusMaleTest":
                case "Bloodbound_QuaterniusFemaleTest":
                case "Bloodbound":
                    return PlayerBaseClass.Bloodbound;
                default:
                    return PlayerBaseClass.Unknown;
            }
        }

        /// <summary>
        /// The reverse lookup of IsAllowed: each base class owns exactly two specializations here,
        /// and None or any unlisted value gives Unknown.
        /// </summary>
        public static PlayerBaseClass BaseClassOf(SpecializationId specialization)
        {
            switch (specialization)
            {
                case SpecializationId.Guardian:
                case SpecializationId.Berserker: return PlayerBaseClass.Warrior;
                case SpecializationId.VeilMaster:
                case SpecializationId.FrenzyClaws: return PlayerBaseClass.Rogue;
                case SpecializationId.Archer:
                case SpecializationId.Boltmaster: return PlayerBaseClass.Scout;
                case SpecializationId.Elementalist:
                case SpecializationId.Battlemage: return PlayerBaseClass.Mage;
                case SpecializationId.Priest:
                case SpecializationId.WardKeeper: return PlayerBaseClass.Acolyte;
                case SpecializationId.Bloodforged:
                case SpecializationId.Bloodmender: return PlayerBaseClass.Bloodbound;
                default: return PlayerBaseClass.Unknown;
            }
        }

        /// <summary>
        /// Accepts None as well as the twelve named specializations, so an integer cast to
        /// SpecializationId, such as one read from the database, can be screened before it is used.
        /// </summary>
        public static bool IsKnown(SpecializationId specialization)
        {
            switch (specialization)
            {
                case SpecializationId.None:
                case SpecializationId.Guardian:
                case SpecializationId.Berserker:
                case SpecializationId.VeilMaster:
                case SpecializationId.FrenzyClaws:
                case SpecializationId.Archer:
                case SpecializationId.Boltmaster:
                case SpecializationId.Elementalist:
                case SpecializationId.Battlemage:
                case SpecializationId.Priest:
                case SpecializationId.WardKeeper:
                case SpecializationId.Bloodforged:
                case SpecializationId.Bloodmender:
                    return true;
                default:
                    return false;
            }
        }

        public static bool IsAllowed(PlayerBaseClass baseClass, SpecializationId specialization)
        {
            // Unknown is rejected before the None check, so an unresolved class cannot even keep
            // "no specialization".
            if (baseClass == PlayerBaseClass.Unknown) return false;
            // Any known base class may stay without a specialization; only a named specialization
            // has to match the class.
            if (specialization == SpecializationId.None) return true;
            switch (baseClass)
            {
                case PlayerBaseClass.Warrior:
                    return specialization == SpecializationId.Guardian ||
                        specialization == SpecializationId.Berserker;
                case PlayerBaseClass.Rogue:
                    return specialization == SpecializationId.VeilMaster ||
                        specialization == SpecializationId.FrenzyClaws;
                case PlayerBaseClass.Scout:
                    return specialization == SpecializationId.Archer ||
                        specialization == SpecializationId.Boltmaster;
                case PlayerBaseClass.Mage:
                    return specialization == SpecializationId.Elementalist ||
                        specialization == SpecializationId.Battlemage;
                case PlayerBaseClass.Acolyte:
                    return specialization == SpecializationId.Priest ||
                        specialization == SpecializationId.WardKeeper;
                case PlayerBaseClass.Bloodbound:
                    return specialization == SpecializationId.Bloodforged ||
                        specialization == SpecializationId.Bloodmender;
                default:
                    return false;
            }
        }

        /// <summary>
        /// Returns the level-60 automatic attributes for a specialization, taken from the balance
        /// data when it has an entry and otherwise from GetLegacyTemplate.
        /// </summary>
        public static SpecializationAttributePreset GetTemplate(SpecializationId specialization)
        {
            var balance = PlayerStatBalance.Instance;
            SpecializationAutomaticAttributeDefinition definition;
            // Falls through when no PlayerStatBalance instance exists or when it has no entry for
            // this specialization.
            if (balance != null && balance.TryGetSpecializationAutomaticAttributes(specialization, out definition))
                return definition.level60AutomaticAttributes;

            return GetLegacyTemplate(specialization);
        }

        /// <summary>
        /// Fixed fallback presets grouped by primary attribute: strength, agility or intelligence
        /// is 120 and vitality is 69, giving 189 points in every case; for example Bloodforged uses
        /// the strength set while Bloodmender uses the intelligence set.
        /// </summary>
        internal static SpecializationAttributePreset GetLegacyTemplate(SpecializationId specialization)
        {
            switch (specialization)
            {
                case SpecializationId.Guardian:
                case SpecializationId.Berserker:
                case SpecializationId.Bloodforged:
                    return new SpecializationAttributePreset(
                        strength: 120,
                        agility: 0,
                        intelligence: 0,
                        vitality: 69,
                        willpower: 0);

                case SpecializationId.VeilMaster:
                case SpecializationId.FrenzyClaws:
                case SpecializationId.Archer:
                case SpecializationId.Boltmaster:
                    return new SpecializationAttributePreset(
                        strength: 0,
                        agility: 120,
                        intelligence: 0,
                        vitality: 69,
                        willpower: 0);

                case SpecializationId.Elementalist:
                case SpecializationId.Battlemage:
                case SpecializationId.Priest:
                case SpecializationId.WardKeeper:
                case SpecializationId.Bloodmender:
                    return new SpecializationAttributePreset(
                        strength: 0,
                        agility: 0,
                        intelligence: 120,
                        vitality: 69,
                        willpower: 0);

                // None and any unrecognised id get the type's default value rather than a preset.
                default:
                    return default;
            }
        }

        /// <summary>
        /// Player-facing label; the label can differ from the enum name, as VeilMaster shows as
        /// "Cutthroat", and anything unlisted, including None, reads "None".
        /// </summary>
        public static string DisplayName(SpecializationId specialization)
        {
            switch (specialization)
            {
                case SpecializationId.Guardian: return "Guardian";
                case SpecializationId.Berserker: return "Berserker";
                case SpecializationId.VeilMaster: return "Cutthroat";
                case SpecializationId.FrenzyClaws: return "Frenzy Claws";
                case SpecializationId.Archer: return "Archer";
                case SpecializationId.Boltmaster: return "Boltmaster";
                case SpecializationId.Elementalist: return "Elementalist";
                case SpecializationId.Battlemage: return "Battlemage";
                case SpecializationId.Priest: return "Priest";
                case SpecializationId.WardKeeper: return "Ward Keeper";
                case SpecializationId.Bloodforged: return "Bloodforged";
                case SpecializationId.Bloodmender: return "Bloodmender";
                default: return "None";
            }
        }

        /// <summary>
        /// Returns null when the request may be used at character creation and a denial message
        /// otherwise; callers test for null rather than for a bool.
        /// </summary>
        public static string CreationDenial(PlayerBaseClass baseClass,
                                            SpecializationId requested)
        {
            // None is refused here even though IsAllowed accepts it, so creation always needs a
            // named specialization; for example Warrior with Archer fails IsAllowed and returns
            // the message.
            if (!IsKnown(requested) ||
                requested == SpecializationId.None ||
                !IsAllowed(baseClass, requested))
                return "That specialization is not available.";
            return null;
        }

        // ── Choice presentation data for UI ─────────────────────────────────
        public static SpecializationId[] GetChoices(PlayerBaseClass baseClass)
        {
            // Unknown gets an empty array without walking the enum.
            if (baseClass == PlayerBaseClass.Unknown)
                return Array.Empty<SpecializationId>();
            // Enum.GetValues returns values in ascending numeric order, so the choices come out in
            // the enum's declared numeric order rather than the order of the switch in IsAllowed.
            Array specializations = Enum.GetValues(typeof(SpecializationId));
            // Sized for two because IsAllowed grants each base class two specializations; the list
            // still grows if that changes.
            var result = new List<SpecializationId>(2);
            for (int i = 0; i < specializations.Length; ++i)
            {
                SpecializationId candidate = (SpecializationId)specializations.GetValue(i);
                // None is skipped explicitly because IsAllowed would accept it for every known
                // class, which would show "no specialization" as a choice.
                if (candidate != SpecializationId.None && IsAllowed(baseClass, candidate))
                    result.Add(candidate);
            }
            return result.ToArray();
        }

        /// <summary>
        /// Three lines joined by newlines for the choice panel; unlisted values, including None,
        /// fall back to the display name alone.
        /// </summary>
        public static string ChoiceSummary(SpecializationId specialization)
        {
            switch (specialization)
            {
                case SpecializationId.VeilMaster:
                    return "Short Sword\nSingle-target specialist\nOpenings / dirty tricks / disruption";
                case SpecializationId.FrenzyClaws:
                    return "Claws\nFast AoE melee\nPack grinding / aggressive play";
                case SpecializationId.Guardian:
                    return "Sword and Shield\nProtection and control\nHolds the line";
                case SpecializationId.Berserker:
                    return "Two-handed melee\nHigh damage\nRelentless aggression";
                case SpecializationId.Archer:
                    return "Bow combat\nRanged single-target\nPrecision at distance";
                case SpecializationId.Boltmaster:
                    return "Crossbow combat\nHeavy bolts\nMeasured ranged pressure";
                case SpecializationId.Elementalist:
                    return "Elemental magic\nRanged spell damage\nControl through the elements";
                case SpecializationId.Battlemage:
                    return "Spellblade combat\nMelee and magic together\nClose-range caster";
                case SpecializationId.Priest:
                    return "Holy magic\nHealing and support\nProtects allies";
                case SpecializationId.WardKeeper:
                    return "Wards and barriers\nProtective magic\nAnchors the group";
                case SpecializationId.Bloodforged:
                    return "Greatweapon combat\nSelf-powered offense\nBloodbound fury";
                case SpecializationId.Bloodmender:
                    return "Scepter melee\nOffensive healing\nDamage dealt heals nearby allies";
                default:
                    return DisplayName(specialization);
            }
        }

        /// <summary>
        /// Only the Warrior and Rogue specializations have custom text; every other value gets a
        /// generic sentence built from DisplayName, for example "Priest will become this
        /// character's specialization."
        /// </summary>
        public static string ConfirmationBody(SpecializationId specialization)
        {
            switch (specialization)
            {
                case SpecializationId.VeilMaster:
                    return "Cutthroat specializes in Short Sword combat, single-target damage, Openings and dirty tricks.";
                case SpecializationId.FrenzyClaws:
                    return "Frenzy Claws specializes in Claw combat, fast AoE melee, and aggressive pack grinding.";
                case SpecializationId.Guardian:
                    return "Guardian specializes in Sword and Shield combat, protection, and holding the line.";
                case SpecializationId.Berserker:
                    return "Berserker specializes in two-handed melee, high damage, and relentless aggression.";
                default:
                    return DisplayName(specialization) + " will become this character's specialization.";
            }
        }

        /// <summary>
        /// Small per-class starting presets; Warrior and Bloodbound share one set, Rogue and Scout
        /// share another, and Mage and Acolyte share a third.
        /// </summary>
        public static SpecializationAttributePreset GetBaseTemplate(PlayerBaseClass baseClass)
        {
            switch (baseClass)
            {
                case PlayerBaseClass.Warrior:
                    return new SpecializationAttributePreset(2, 0, 0, 2, 0);
                case PlayerBaseClass.Rogue:
                    return new SpecializationAttributePreset(0, 2, 0, 2, 0);
                case PlayerBaseClass.Scout:
                    return new SpecializationAttributePreset(0, 2, 0, 2, 0);
                case PlayerBaseClass.Mage:
                    return new SpecializationAttributePreset(0, 0, 2, 1, 0);
                case PlayerBaseClass.Acolyte:
                    return new SpecializationAttributePreset(0, 0, 2, 1, 0);
                case PlayerBaseClass.Bloodbound:
                    return new SpecializationAttributePreset(2, 0, 0, 2, 0);
                // Unknown or any other value returns the type's default value.
                default:
                    return default;
            }
        }
    }

    /// <summary>
    /// Plain carrier between Player and the database; the specialization is kept as its integer
    /// value so unknown stored numbers can pass through without a cast.
    /// </summary>
    public sealed class PlayerSpecializationPersistenceRow
    {
        public int specialization;
        public int strength;
        public int agility;
        public int intelligence;
        public int vitality;
        public int willpower;
        public bool active;
    }

    /// <summary>
    /// The database side of specialization presets, used through Database's SQLite connection and
    /// keyed by the player's name.
    /// </summary>
    public static class PlayerSpecializationPersistence
    {
        /// <summary>
        /// The class and property names become the table and column names through sqlite-net
        /// mapping, and the raw SQL below repeats these names, so renaming one requires changing
        /// the other.
        /// </summary>
        private class character_specialization_attributes
        {
            public string character { get; set; }
            public int specialization { get; set; }
            public int strength { get; set; }
            public int agility { get; set; }
            public int intelligence { get; set; }
            public int vitality { get; set; }
            public int willpower { get; set; }
            public bool active { get; set; }
        }

        /// <summary>
        /// Hands the mapped row type to Database.TableMissingColumns, which compares it against the
        /// current table.
        /// </summary>
        public static bool HasPendingSchema(SQLite.SQLiteConnection connection)
        {
            return Database.TableMissingColumns(
                connection,
                typeof(character_specialization_attributes));
        }

        /// <summary>
        /// CreateTable builds the table from the row type, then the unique index allows only one
        /// row per character and specialization pair; IF NOT EXISTS lets this run on every start.
        /// </summary>
        public static void CreateTable(Database database)
        {
            database.connection.CreateTable<character_specialization_attributes>();
            database.connection.Execute("CREATE UNIQUE INDEX IF NOT EXISTS " +
                "character_specialization_attributes_character_specialization " +
                "ON character_specialization_attributes(character, specialization)");
        }

        public static void Load(Database database, Player player)
        {
            var rows = new System.Collections.Generic.List<PlayerSpecializationPersistenceRow>();
            // The active row sorts first, then the rest by specialization id, so
            // LoadSpecializationPresets receives a stable order; a character with no rows passes
            // an empty list.
            var stored = database.connection.Query<character_specialization_attributes>(
                "SELECT * FROM character_specialization_attributes WHERE character=? " +
                "ORDER BY active DESC, specialization ASC", player.name);
            foreach (character_specialization_attributes row in stored)
                rows.Add(new PlayerSpecializationPersistenceRow {
                    specialization = row.specialization,
                    strength = row.strength,
                    agility = row.agility,
                    intelligence = row.intelligence,
                    vitality = row.vitality,
                    willpower = row.willpower,
                    active = row.active
                });

            player.LoadSpecializationPresets(rows);
        }

        /// <summary>
        /// Replaces all of the character's rows: the delete has to come first, otherwise inserting
        /// a pair that is already stored would break the unique index created in CreateTable.
        /// </summary>
        public static void Save(Database database, Player player)
        {
            database.connection.Execute(
                "DELETE FROM character_specialization_attributes WHERE character=?",
                player.name);
            // Whatever Player reports is written out as-is; a row whose specialization repeats
            // another in the same batch would make Insert throw on the unique index.
            foreach (PlayerSpecializationPersistenceRow row in player.BuildSpecializationPersistenceRows())
            {
                database.connection.Insert(new character_specialization_attributes {
                    character = player.name,
                    specialization = row.specialization,
                    strength = row.strength,
                    agility = row.agility,
                    intelligence = row.intelligence,
                    vitality = row.vitality,
                    willpower = row.willpower,
                    active = row.active
                });
            }
        }
    }
}
