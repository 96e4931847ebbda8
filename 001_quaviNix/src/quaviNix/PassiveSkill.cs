using UnityEngine;

namespace quaviNix
{
    /// <summary>
    /// A skill that is never cast: once learned, its bonuses always apply (e.g. more health)
    /// and rules look it up by name.
    /// </summary>
    [CreateAssetMenu(menuName = "quaviNix Skill/Passive", order = 999)]
    public class PassiveSkill : ScriptableSkill
    {
        [Header("Passive Bonuses")]
        public LinearInt healthMaxBonus;

        public override bool CheckTarget(Entity caster) { return false; }

        public override bool CheckDistance(Entity caster, int skillLevel, out Vector3 destination)
        {
            destination = caster != null ? caster.transform.position : Vector3.zero;
            return false;
        }

        // Never cast, so there is nothing to apply; the bonuses are read while learned.
        public override void Apply(Entity caster, int skillLevel) { }

        public override string ToolTip(int skillLevel, bool showRequirements = false, int characterLevel = 1)
        {
            return base.ToolTip(skillLevel, showRequirements, characterLevel)
                .Replace("{HEALTHMAXBONUS}", healthMaxBonus.Get(skillLevel).ToString());
        }
    }
}
