/*
 * Scales the damage of direct player normal attacks by role. Pure-caster setups deal 10% and every
 * other player 35%, while non-player casters are left unscaled. RegisterDamageSkillHook installs
 * the scaler into DamageSkill before the first scene loads, and MageNormalAttackSkill also calls
 * ScaleDirect itself.
 */
using UnityEngine;

namespace ElriTec
{
    public static class PlayerNormalAttackDamage
    {
        public const float WeaponCentricMultiplier = 0.35f;
        public const float PureCasterMultiplier = 0.1f;

        public static bool IsPureCasterNormalAttack(quaviNix.Entity caster)
        {
            var player = caster as quaviNix.Player;
            if (player == null) return false;

            // The listed specializations decide outright; any other specialization falls through
            // to the weapon checks below.
            switch (player.specialization)
            {
                case WTProfessionCatalog.MageArcaneHeatSpecialization:
                case WTProfessionCatalog.AcolyteSoulResonanceSpecialization:
                case WTProfessionCatalog.BloodboundBloodmenderSpecialization:
                    return true;
                case WTProfessionCatalog.MageSlumberingMagicProjectionSpecialization:
                    return false;
            }

            // A mage counts as a pure caster only with a staff, and an acolyte only with a holy
            // staff. Every other class or weapon is weapon-centric.
            if (player.baseClass == quaviNix.PlayerBaseClass.Mage)
                return IsWeaponCategory(player, "WeaponMageStaff");

            return player.baseClass == quaviNix.PlayerBaseClass.Acolyte &&
                   IsWeaponCategory(player, "WeaponAcolyteHolyStaff");
        }

        public static float GetMultiplier(quaviNix.Entity caster)
        {
            if (!(caster is quaviNix.Player)) return 1f;
            return IsPureCasterNormalAttack(caster)
                ? PureCasterMultiplier
                : WeaponCentricMultiplier;
        }

        public static bool IsDirectPlayerNormalAttackSkill(
            quaviNix.ScriptableSkill skill,
            quaviNix.Entity caster)
        {
            return caster is quaviNix.Player &&
                   skill != null &&
                   !string.IsNullOrEmpty(skill.name) &&
                   skill.name.StartsWith("Normal Attack", System.StringComparison.Ordinal);
        }

        public static int ScaleDirect(quaviNix.Entity caster, int amount)
        {
            // Zero or negative amounts pass through unchanged, and positive ones never round down
            // to zero. Example: 3 * 0.1 = 0.3 rounds to 0 and is raised to 1, while 80 * 0.35 =
            // 28.
            if (!(caster is quaviNix.Player) || amount <= 0) return amount;
            return Mathf.Max(1, Mathf.RoundToInt(amount * GetMultiplier(caster)));
        }

        private static bool IsWeaponCategory(quaviNix.Player player, string category)
        {
            return player.equipment != null &&
                   player.equipment.GetEquippedWeaponCategory() == category;
        }

        /// <summary>
        /// Runs before the first scene loads, so the hook is set before scene objects start.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        private static void RegisterDamageSkillHook()
        {
            // Only skills whose name begins with "Normal Attack" (ordinal comparison) are scaled;
            // all other damage passes through unchanged.
            quaviNix.DamageSkill.ScaleDirectPlayerNormalAttack =
                (caster, skill, amount) =>
                    IsDirectPlayerNormalAttackSkill(skill, caster)
                        ? ScaleDirect(caster, amount)
                        : amount;
        }
    }
}
