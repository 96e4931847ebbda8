/*
 * Racial skill that interrupts and slows the current target. Only players whose race value is 3
 * can use it, and range is measured to the target's closest point.
 */
using UnityEngine;
using quaviNix;

namespace ElriTec
{
    [CreateAssetMenu(menuName = "Wandering Tales Skill/Gravebind")]
    public sealed class GravebindSkill : ScriptableSkill
    {
        public override bool CheckSelf(Entity caster, int skillLevel) => caster is Player player &&
            player.race == 3 && base.CheckSelf(caster, skillLevel);
        public override bool CheckTarget(Entity caster) => caster != null && caster.target != null && caster.CanAttack(caster.target);
        public override bool CheckDistance(Entity caster, int skillLevel, out Vector3 destination)
        {
            // Without a target, the destination falls back to the caster's own position, or to the
            // origin with no caster; the range check below still fails in both cases.
            destination = caster != null && caster.target != null ? Utils.ClosestPoint(caster.target, caster.transform.position) : caster != null ? caster.transform.position : Vector3.zero;
            return caster != null && caster.target != null && Utils.ClosestDistance(caster, caster.target) <=
                castRange.Get(skillLevel);
        }

        public override void Apply(Entity caster, int skillLevel)
        {
            if (caster == null || caster.target == null) return;
            // Passes 0.6 and 5 to the shared racial interrupt-and-slow helper; no damage is dealt.
            RacialCombat.TryInterruptAndSlow(caster.target, .6f, 5f);
        }
    }
}
