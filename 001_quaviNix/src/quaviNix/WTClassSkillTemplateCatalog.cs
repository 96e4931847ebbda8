/*
 * Holds one fixed list of skill asset paths per base class and returns the matching list from
 * PathsFor. Each list puts the class's shared skills first and then the skills of its
 * specialization folders, although a few entries sit outside that grouping. Paths are
 * slash-separated, have no file extension, and are used exactly as written.
 */
namespace quaviNix
{
    /// <summary>
    /// The only way in is PathsFor; the six arrays are private and are never rebuilt after type
    /// initialisation.
    /// </summary>
    public static class WTClassSkillTemplateCatalog
    {
        /// <summary>
        /// Starts with the normal attack, whose path has its own top-level folder, then the shared
        /// Warrior skills, then the Guardian folder, then Berserker Rage from the Warrior folder,
        /// followed by the Berserker folder.
        /// </summary>
        private static readonly string[] Warrior = {
            "Skills, Buffs, Status Effects/Warrior/Normal Attack (Warrior)",
            "Skills/Warrior/Battle Hardened",
            "Skills/Warrior/Martial Training",
            "Skills/Warrior/Heavy Strike",
            "Skills/Warrior/Cleave",
            "Skills/Warrior/Charge",
            "Skills/Warrior/Pummel",
            "Skills/Warrior/Challenge",
            "Skills/Warrior/Brace",
            "Skills/Warrior/Rage",
            "Skills/Warrior/Persistence",
            "Skills/Guardian/Shield Mastery",
            "Skills/Guardian/Shield Crush",
            "Skills/Guardian/Sweeping Guard",
            "Skills/Guardian/Guard Charge",
            "Skills/Guardian/Shield Bash",
            "Skills/Guardian/Provoke",
            "Skills/Guardian/Iron Guard",
            "Skills/Guardian/Counterstrike",
            "Skills/Guardian/Shield Toss",
            "Skills/Guardian/Groundbreaker",
            "Skills/Guardian/Challenging Shout",
            "Skills/Guardian/Cover",
            "Skills/Guardian/Battle Frenzy",
            "Skills/Warrior/Berserker Rage",
            "Skills/Berserker/Heavy Handed",
            "Skills/Berserker/Ruthless Execution",
            "Skills/Berserker/Unstoppable Weight",
            "Skills/Berserker/Savage Blow",
            "Skills/Berserker/Crescent Cleave",
            "Skills/Berserker/Blood Rush",
            "Skills/Berserker/Skullbreaker",
            "Skills/Berserker/Crippling Blow",
            "Skills/Berserker/Unyielding",
            "Skills/Berserker/Overhead Smash",
            "Skills/Berserker/Shockwave",
            "Skills/Berserker/Intimidating Roar",
            "Skills/Berserker/Execution",
            "Skills/Berserker/Rage Unbound"
        };

        /// <summary>
        /// Shared Rogue skills come first, then the Dirty Fighter folder, then the Frenzy Claws
        /// folder, all nested under Skills/Rogue.
        /// </summary>
        private static readonly string[] Rogue = {
            "Skills/Rogue/Normal Attack (Rogue)",
            "Skills/Rogue/Quick Cut", "Skills/Rogue/Raking Sweep",
            "Skills/Rogue/Feint", "Skills/Rogue/Quickstep",
            "Skills/Rogue/Throat Jab", "Skills/Rogue/Dust Toss",
            "Skills/Rogue/Caltrops", "Skills/Rogue/Rogue Training",
            "Skills/Rogue/Light Footwork",
            "Skills/Rogue/Dirty Fighter/Precision Strike",
            "Skills/Rogue/Dirty Fighter/Opportunist",
            "Skills/Rogue/Dirty Fighter/Low Slash",
            "Skills/Rogue/Dirty Fighter/Riposte",
            "Skills/Rogue/Dirty Fighter/Powder Charge",
            "Skills/Rogue/Dirty Fighter/Trigger Charge",
            "Skills/Rogue/Dirty Fighter/Blinding Powder",
            "Skills/Rogue/Dirty Fighter/Disarm",
            "Skills/Rogue/Dirty Fighter/Sidestep",
            "Skills/Rogue/Dirty Fighter/Fight Dirty",
            "Skills/Rogue/Dirty Fighter/No Rules",
            "Skills/Rogue/Frenzy Claws/Twin Slash",
            "Skills/Rogue/Frenzy Claws/Predator Rhythm",
            "Skills/Rogue/Frenzy Claws/Rake Through",
            "Skills/Rogue/Frenzy Claws/Throat Rip",
            "Skills/Rogue/Frenzy Claws/Savage Rend",
            "Skills/Rogue/Frenzy Claws/Pounce",
            "Skills/Rogue/Frenzy Claws/Whirlclaw",
            "Skills/Rogue/Frenzy Claws/Eviscerate",
            "Skills/Rogue/Frenzy Claws/Crippling Swipe",
            "Skills/Rogue/Frenzy Claws/Rending Dash",
            "Skills/Rogue/Frenzy Claws/Slip Away",
            "Skills/Rogue/Frenzy Claws/Pack Hunter",
            "Skills/Rogue/Frenzy Claws/Blood Scent",
            "Skills/Rogue/Frenzy Claws/Open Wounds",
            "Skills/Rogue/Frenzy Claws/Feral Rush",
            "Skills/Rogue/Frenzy Claws/Killing Flurry"
        };

        /// <summary>
        /// Shared Scout skills with Triple Bolt from the Boltmaster folder among them, then the
        /// Archer folder, then the remaining Boltmaster entries.
        /// </summary>
        private static readonly string[] Scout = {
            "Skills/Scout/Normal Attack (Scout)",
            "Skills/Scout/Scout Training",
            "Skills/Scout/Fieldcraft",
            "Skills/Scout/Quick Shot",
            "Skills/Scout/Multi-Shot",
            "Skills/Scout/Boltmaster/Triple Bolt",
            "Skills/Scout/Aimed Shot",
            "Skills/Scout/Backstep",
            "Skills/Scout/Disrupting Shot",
            "Skills/Scout/Snare Trap",
            "Skills/Scout/Camouflage",
            "Skills/Scout/Archer/Arrow Rain",
            "Skills/Scout/Archer/Titan Arrow",
            "Skills/Scout/Archer/Hawkeye",
            "Skills/Scout/Archer/Piercing Shot",
            "Skills/Scout/Archer/Volley Mastery",
            "Skills/Scout/Archer/Rapid Volley",
            "Skills/Scout/Archer/Storm of Arrows",
            "Skills/Scout/Boltmaster/Lock-On",
            "Skills/Scout/Boltmaster/Explosive Bolt",
            "Skills/Scout/Boltmaster/Shrapnel Bolt",
            "Skills/Scout/Boltmaster/Heavy Bolt",
            "Skills/Scout/Boltmaster/Deadeye",
            "Skills/Scout/Boltmaster/Calibrated Mechanism",
            "Skills/Scout/Boltmaster/Rapid Reload",
            "Skills/Scout/Boltmaster/Execution Bolt",
            "Skills/Scout/Boltmaster/Ballista Barrage"
        };

        /// <summary>
        /// Every Mage path sits directly in Skills/Mage with no specialization subfolder, so
        /// nothing in a path separates shared skills from specialization ones.
        /// </summary>
        private static readonly string[] Mage = {
            "Skills/Mage/Normal Attack (Mage)",
            "Skills/Mage/Mage Training", "Skills/Mage/Arcane Studies", "Skills/Mage/Spellweave",
            "Skills/Mage/Ember", "Skills/Mage/Firebolt",
            "Skills/Mage/Frost Shard", "Skills/Mage/Ice Bolt",
            "Skills/Mage/Spark", "Skills/Mage/Fire Wave", "Skills/Mage/Blink",
            "Skills/Mage/Arcane Ward", "Skills/Mage/Elemental Resonance",
            "Skills/Mage/Glacial Field", "Skills/Mage/Static Nova",
            "Skills/Mage/Searing Lance", "Skills/Mage/Ice Prison",
            "Skills/Mage/Arc Lightning", "Skills/Mage/Icicle Shower",
            "Skills/Mage/Thunderstorm", "Skills/Mage/Arcane Disruption",
            "Skills/Mage/Elemental Convergence",
            "Skills/Mage/Flame Stance", "Skills/Mage/Frost Stance", "Skills/Mage/Storm Stance",
            "Skills/Mage/Arcane Slash", "Skills/Mage/Mana Shield",
            "Skills/Mage/Arcane Sweep", "Skills/Mage/Elemental Thrust",
            "Skills/Mage/Elemental Shock", "Skills/Mage/Elemental Overdrive"
        };

        /// <summary>
        /// Like Mage, every Acolyte path sits directly in Skills/Acolyte without subfolders.
        /// </summary>
        private static readonly string[] Acolyte = {
            "Skills/Acolyte/Normal Attack (Acolyte)",
            "Skills/Acolyte/Mend", "Skills/Acolyte/Holy Spark", "Skills/Acolyte/Smite",
            "Skills/Acolyte/Blessing", "Skills/Acolyte/Radiant Burst",
            "Skills/Acolyte/Prayer", "Skills/Acolyte/Faith", "Skills/Acolyte/Sacred Ward",
            "Skills/Acolyte/Divine Light", "Skills/Acolyte/Effigy",
            "Skills/Acolyte/Effigy of Salvation", "Skills/Acolyte/Radiant Prayer",
            "Skills/Acolyte/Silence", "Skills/Acolyte/Purify",
            "Skills/Acolyte/Lightstep", "Skills/Acolyte/Divine Intervention", "Skills/Acolyte/Godsend",
            "Skills/Acolyte/Hammer Seal", "Skills/Acolyte/Runic Ward",
            "Skills/Acolyte/Ward Pulse", "Skills/Acolyte/Mirror Burst", "Skills/Acolyte/Rebuke",
            "Skills/Acolyte/Sigil Step", "Skills/Acolyte/Mirror Bastion", "Skills/Acolyte/Sanctuary"
        };

        /// <summary>
        /// Begins with two normal attacks, one named for the base class and one for Bloodmender,
        /// then the Base folder, the Bloodforged folder, two paths directly under
        /// Skills/Bloodbound, and the Bloodmender folder.
        /// </summary>
        private static readonly string[] Bloodbound = {
            "Skills/Bloodbound/Normal Attack (Bloodbound)",
            "Skills/Bloodbound/Normal Attack (Bloodmender)",
            "Skills/Bloodbound/Base/Blood Strike",
            "Skills/Bloodbound/Base/Blood Sweep",
            "Skills/Bloodbound/Base/Blood Mend",
            "Skills/Bloodbound/Base/Bloodbound Blood Ward",
            "Skills/Bloodbound/Base/Bloodbound Blood Rebuke",
            "Skills/Bloodbound/Base/Bloodbound Blood Rush",
            "Skills/Bloodbound/Bloodforged/Hammering Blood",
            "Skills/Bloodbound/Bloodforged/Crimson Cleave",
            "Skills/Bloodbound/Bloodforged/Blood Plague",
            "Skills/Bloodbound/Bloodforged/Sanguine Ground",
            "Skills/Bloodbound/Bloodforged/Bloodmark",
            "Skills/Bloodbound/Bloodforged/Crimson Mend",
            "Skills/Bloodbound/Bloodforged/Bloodforged Blood Rebuke",
            "Skills/Bloodbound/Bloodforged/Crimson Bulwark",
            "Skills/Bloodbound/Bloodforged/Sanguine Rush",
            "Skills/Bloodbound/Blood Surge",
            "Skills/Bloodbound/Bloodcall",
            "Skills/Bloodbound/Bloodmender/Bloodlash",
            "Skills/Bloodbound/Bloodmender/Bloodburst",
            "Skills/Bloodbound/Bloodmender/Sanguine Brand",
            "Skills/Bloodbound/Bloodmender/Vital Infusion",
            "Skills/Bloodbound/Bloodmender/Essence Purge",
            "Skills/Bloodbound/Bloodmender/Blood Link",
            "Skills/Bloodbound/Bloodmender/Lifebloom",
            "Skills/Bloodbound/Bloodmender/Bloodmender Blood Ward",
            "Skills/Bloodbound/Bloodmender/Bloodbreak",
            "Skills/Bloodbound/Bloodmender/Vein Step",
            "Skills/Bloodbound/Bloodmender/Coagulate"
        };

        /// <summary>
        /// Returns the shared static array itself, so a caller that writes into it changes the list
        /// for every later caller; readonly only stops the field from being reassigned. Unknown and
        /// any other unlisted base class get null, not an empty array, so callers must check before
        /// iterating.
        /// </summary>
        public static string[] PathsFor(PlayerBaseClass baseClass)
        {
            switch (baseClass)
            {
                case PlayerBaseClass.Warrior: return Warrior;
                case PlayerBaseClass.Rogue: return Rogue;
                case PlayerBaseClass.Scout: return Scout;
                case PlayerBaseClass.Mage: return Mage;
                case PlayerBaseClass.Acolyte: return Acolyte;
                case PlayerBaseClass.Bloodbound: return Bloodbound;
                default: return null;
            }
        }
    }
}
