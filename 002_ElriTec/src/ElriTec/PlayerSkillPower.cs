/*
 * Derives power values from a player's class normal attack, so other skills can scale from the
 * same weapon damage and attribute bonuses. TryGetClassNormalAttack finds that skill by name. The
 * helpers fall back to bare weapon attack, or to a zero bonus, when the caster is not a player or
 * the skill is not registered as a DamageSkill.
 */
using UnityEngine;

namespace ElriTec
{
    public static class PlayerSkillPower
    {
        public static int WeaponAttack(quaviNix.Entity caster)
        {
            // A null caster, equipment or combat each contribute zero instead of throwing.
            int weaponDamageVariance = 0;
            if (caster != null && caster.equipment != null)
                weaponDamageVariance = caster.equipment.GetEquippedWeaponDamageRollAdjustment();
            return (caster != null && caster.combat != null ? caster.combat.damage : 0) +
                   weaponDamageVariance;
        }

        public static bool TryGetClassNormalAttack(
            quaviNix.Player player,
            out quaviNix.DamageSkill skill)
        {
            skill = null;
            if (player == null || quaviNix.ScriptableSkill.All == null) return false;
            // Skills are looked up in ScriptableSkill.All by the stable hash of the class-specific
            // name, so the asset name must match ClassNormalAttackName exactly.
            int hash = quaviNix.Extensions.GetStableHashCode(ClassNormalAttackName(player));
            if (quaviNix.ScriptableSkill.All.TryGetValue(hash, out quaviNix.ScriptableSkill candidate) &&
                candidate is quaviNix.DamageSkill damage)
            {
                skill = damage;
                return true;
            }
            return false;
        }

        public static int AttributeBonusMatchingNormalAttack(quaviNix.Entity caster)
        {
            return caster is quaviNix.Player player && TryGetClassNormalAttack(player, out var skill)
                ? skill.GetAttributeDamage(caster)
                : 0;
        }

        public static int AttackPowerMatchingNormalAttack(quaviNix.Entity caster)
        {
            return WeaponAttack(caster) + AttributeBonusMatchingNormalAttack(caster);
        }

        /// <summary>
        /// Unlike AttackPowerMatchingNormalAttack, this adds level power and uses the offensive
        /// attribute damage instead of GetAttributeDamage.
        /// </summary>
        public static int OffensivePowerMatchingNormalAttack(quaviNix.Entity caster)
        {
            return caster is quaviNix.Player player && TryGetClassNormalAttack(player, out var skill)
                ? quaviNix.DamageSkill.GetLevelPower(caster) + WeaponAttack(caster) + skill.GetOffensiveAttributeDamage(caster)
                : WeaponAttack(caster);
        }

        public static int CoefficientFromNormalAttack(quaviNix.Entity caster, float coefficient)
        {
            // The result is at least 1. Example: power 40 with coefficient 0.6 gives 24, while
            // power 40 with coefficient 0.01 gives 0.4, which rounds to 0 and is raised to 1.
            return Mathf.Max(1, Mathf.RoundToInt(AttackPowerMatchingNormalAttack(caster) * coefficient));
        }

        public static int OffensiveCoefficientFromNormalAttack(quaviNix.Entity caster, float coefficient)
        {
            return Mathf.Max(1, Mathf.RoundToInt(OffensivePowerMatchingNormalAttack(caster) * coefficient));
        }

        private static string ClassNormalAttackName(quaviNix.Player player)
        {
            switch (player.baseClass)
            {
                case quaviNix.PlayerBaseClass.Acolyte: return "Normal Attack (Acolyte)";
                case quaviNix.PlayerBaseClass.Mage: return "Normal Attack (Mage)";
                case quaviNix.PlayerBaseClass.Scout: return "Normal Attack (Scout)";
                case quaviNix.PlayerBaseClass.Rogue: return "Normal Attack (Rogue)";
                // Bloodbound maps to two skills depending on specialization, and any class not
                // listed falls back to the Warrior attack.
                case quaviNix.PlayerBaseClass.Bloodbound:
                    return player.specialization == WTProfessionCatalog.BloodboundBloodmenderSpecialization
                        ? "Normal Attack (Bloodmender)" : "Normal Attack (Bloodbound)";
                default: return "Normal Attack (Warrior)";
            }
        }
    }
}
