/*
 * Priest utility skill that removes one harmful buff from a friendly player. It relies on
 * base-class helpers to check the caster, resolve the friendly target and measure range.
 * CheckTarget stores that target on the caster, and Apply then acts on the caster's current
 * target.
 */
using UnityEngine;
using quaviNix;

namespace ElriTec
{
    [CreateAssetMenu(menuName = "Wandering Tales Skill/Priest Purify")]
    public sealed class PriestPurifySkill : PriestUtilitySkill
    {
        public override bool CheckSelf(Entity caster, int skillLevel) { return CheckPriestSelf(caster, skillLevel); }
        public override bool CheckTarget(Entity caster)
        {
            Entity target = ResolveFriendlyPlayer(caster);
            if (target == null) return false;
            caster.SetTarget(target);
            return true;
        }
        public override bool CheckDistance(Entity caster, int skillLevel, out Vector3 destination)
        {
            Entity target = ResolveFriendlyPlayer(caster); destination = Destination(caster, target);
            return IsWithinRange(caster, target, castRange.Get(skillLevel));
        }
        /// <summary>
        /// Each ?. step makes the call do nothing if the caster, its target or the target's skills
        /// are null.
        /// </summary>
        public override void Apply(Entity caster, int skillLevel) { caster?.target?.skills?.TryRemoveOldestCleanseableHarmfulBuff(); }
    }
}
