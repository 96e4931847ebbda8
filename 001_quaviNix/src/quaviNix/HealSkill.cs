using UnityEngine;

namespace quaviNix
{
    /// <summary>
    /// A skill that restores health and mana. The heal's impact is shown on the client by the
    /// heal impact effect (Prayer's effect is the shared one).
    /// </summary>
    public abstract class HealSkill : ScriptableSkill
    {
        [Header("Healing")]
        public LinearInt healsHealth;
        public LinearInt healsMana;

        [Header("Attribute Scaling")]
        [Tooltip("The caster attribute whose points add to the health healed.")]
        public DamageScalingAttribute scalingAttribute = DamageScalingAttribute.None;
        [Min(0)] public float healPerAttributePoint = 1;

        [Header("Effect")]
        public OneTimeTargetSkillEffect effect;

        public int GetAttributeHeal(Entity caster)
        {
            return DamageSkill.GetScalingAttributeBonus(caster, scalingAttribute, healPerAttributePoint);
        }

        public int GetTotalHeal(Entity caster, int skillLevel)
        {
            return Mathf.Max(0, healsHealth.Get(skillLevel) + GetAttributeHeal(caster));
        }

        public override string ToolTip(int skillLevel, bool showRequirements = false, int characterLevel = 1)
        {
            return base.ToolTip(skillLevel, showRequirements, characterLevel)
                .Replace("{HEALSHEALTH}", healsHealth.Get(skillLevel).ToString())
                .Replace("{HEALSMANA}", healsMana.Get(skillLevel).ToString());
        }
    }
}
