/*
 * Classifies a player's equipped weapon against the two Scout weapon category strings for skill
 * gating. It offers any-Scout-weapon checks, per-specialization requirements, and strict checks
 * that also need the Scout base class.
 */
using quaviNix;

namespace ElriTec
{
    /// <summary>Stable class-weapon categories for Scout combat talents.</summary>
    public static class ScoutWeapon
    {
        public const string Bow = "WeaponScoutBow";
        public const string Crossbow = "WeaponScoutCrossbow";

        /// <summary>
        /// Non-players, and players without equipment, fail. Specialization and base class are not
        /// checked here.
        /// </summary>
        public static bool HasClassWeapon(Entity caster) {
            Player player = caster as Player;
            if (player == null || player.equipment == null) return false;
            string category = player.equipment.GetEquippedWeaponCategory();
            return category == Bow || category == Crossbow;
        }

        /// <summary>
        /// Archer needs the bow and Boltmaster needs the crossbow. Any other specialization accepts
        /// either category, and an unknown or null category fails every branch.
        /// </summary>
        public static bool HasRequiredCombatWeapon(
            SpecializationId specialization,
            string category) {
            if (specialization == SpecializationId.Archer) return category == Bow;
            if (specialization == SpecializationId.Boltmaster) return category == Crossbow;
            return category == Bow || category == Crossbow;
        }

        public static bool HasRequiredCombatWeapon(Entity caster) {
            Player player = caster as Player;
            return player != null && player.equipment != null &&
                   HasRequiredCombatWeapon(
                       player.specialization,
                       player.equipment.GetEquippedWeaponCategory());
        }

        /// <summary>
        /// Unlike HasRequiredCombatWeapon, this also requires the Scout base class, so a non-Scout
        /// with the same specialization value and a bow fails.
        /// </summary>
        public static bool IsArcherBow(Player player) {
            return player != null &&
                   player.baseClass == PlayerBaseClass.Scout &&
                   player.specialization == SpecializationId.Archer &&
                   player.equipment != null &&
                   player.equipment.GetEquippedWeaponCategory() == Bow;
        }

        public static bool IsBoltmasterCrossbow(Player player) {
            return player != null &&
                   player.baseClass == PlayerBaseClass.Scout &&
                   player.specialization == SpecializationId.Boltmaster &&
                   player.equipment != null &&
                   player.equipment.GetEquippedWeaponCategory() == Crossbow;
        }
    }
}
