/*
 * Computes the range Scout skills check against: the skill's configured cast range, raised to at
 * least HawkeyeRange when the player wields an archer bow, has learned Hawkeye and casts a
 * qualifying skill.
 */
using UnityEngine;

namespace ElriTec
{
    public static class ScoutAttackRange
    {
        public const float HawkeyeRange = 19f;

        public static bool HasHawkeye(quaviNix.Player player)
        {
            if (player?.skills == null) return false;
            int index = player.skills.GetSkillIndexByName("Hawkeye");
            return index >= 0 && player.skills.skills[index].level > 0;
        }

        public static bool UsesHawkeyeRange(quaviNix.Player player, quaviNix.ScriptableSkill skill)
        {
            if (!ScoutWeapon.IsArcherBow(player) || !HasHawkeye(player) || skill == null) return false;
            // MultiShot is centred on the caster, so Hawkeye never extends it.
            if (skill is ScoutAbilitySkill ability && ability.mode == ScoutAbilityMode.MultiShot) return false;
            return skill is ScoutNormalAttackSkill || skill is ScoutAbilitySkill || skill is ScoutInterruptSkill || skill is ArcherAbilitySkill;
        }

        public static float Get(quaviNix.Player player, quaviNix.ScriptableSkill skill, int skillLevel)
        {
            // A null skill gives 0. With Hawkeye, a configured range of 15 becomes 19, and 22
            // stays 22.
            float configured = skill != null ? skill.castRange.Get(skillLevel) : 0f;
            return UsesHawkeyeRange(player, skill) ? Mathf.Max(configured, HawkeyeRange) : configured;
        }
    }
}
