/*
 * Works out a normal attack for a caster holding a ranged weapon. The weapon category picks the
 * mage or archer normal attack, its projectile is looked up by skill name, and the range comes
 * from the category and learned skills. TryGet returns false, with range 0 and a null projectile,
 * when there is no caster or equipment, the weapon is not ranged, or no matching projectile skill
 * exists.
 */
using System;

namespace quaviNix
{
    public static class WeaponRangedNormalAttack
    {
        public const float LegacyRangedCastRange = 15f;
        private const string ArcherNormalAttackName = "Normal Attack (Archer)";
        private const string MageNormalAttackName = "Normal Attack (Mage)";

        private const string HawkeyeSkillName = "Hawkeye";
        private const float HawkeyeBowRange = 19f;

        public static bool TryGet(Entity caster, out float range, out ProjectileSkillEffect projectile)
        {
            range = 0f;
            projectile = null;

            if (caster == null || caster.equipment == null)
                return false;

            string category = caster.equipment.GetEquippedWeaponCategory();
            if (!IsRangedWeaponCategory(category))
                return false;

            // Any category containing Staff, in any case, uses the mage attack; every other ranged
            // category uses the archer one.
            string normalAttackName = category.IndexOf("Staff", StringComparison.OrdinalIgnoreCase) >= 0
                ? MageNormalAttackName
                : ArcherNormalAttackName;

            projectile = FindProjectileFromSkillName(normalAttackName);
            if (projectile == null)
                return false;

            range = ResolveNormalAttackRange(caster, category);
            return true;
        }

        private static float ResolveNormalAttackRange(Entity caster, string category)
        {
            // Exact, case-sensitive match: only this category can get the longer range, and only
            // for a player with Hawkeye above level 0; anything else gets 15.
            if (category == "WeaponScoutBow") // Scout!
            {
                Player player = caster as Player;
                if (player != null && player.skills != null)
                {
                    int p = player.skills.GetSkillIndexByName(HawkeyeSkillName);
                    if (p >= 0 &&
                        player.skills.skills[p].level > 0)
                        return HawkeyeBowRange;
                }
            }

            return LegacyRangedCastRange;
        }

        private static bool IsRangedWeaponCategory(string category)
        {
            if (string.IsNullOrEmpty(category))
                return false;

            // Case-insensitive substring tests, so names such as WeaponLongbow or weaponstaff
            // count as ranged.
            if (category.IndexOf("Crossbow", StringComparison.OrdinalIgnoreCase) >= 0)
                return true;

            if (category.IndexOf("Staff", StringComparison.OrdinalIgnoreCase) >= 0)
                return true;

            return category.IndexOf("Bow", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        private static ProjectileSkillEffect FindProjectileFromSkillName(string skillName)
        {
            // Returns the first skill with that exact name that is a target projectile skill with
            // a projectile set; same-named skills of other types are skipped.
            foreach (ScriptableSkill scriptableSkill in ScriptableSkill.All.Values)
            {
                if (scriptableSkill == null)
                    continue;

                if (scriptableSkill.name != skillName)
                    continue;

                if (scriptableSkill is TargetProjectileSkill targetProjectileSkill &&
                    targetProjectileSkill.projectile != null)
                    return targetProjectileSkill.projectile;
            }

            return null;
        }
    }
}
