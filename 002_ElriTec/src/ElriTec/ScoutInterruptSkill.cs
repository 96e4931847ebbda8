/*
 * Scout version of the warrior interrupt. It cancels the current target's cast only while that
 * target is casting, and it uses Scout class and weapon gates and the Scout range rules in place
 * of the inherited ones.
 */
using quaviNix;
using UnityEngine;

namespace ElriTec
{
    [CreateAssetMenu(menuName = "Wandering Tales Skill/Scout Interrupt")]
    public sealed class ScoutInterruptSkill : WarriorInterruptSkill
    {
        public override bool CheckSelf(Entity caster, int skillLevel)
        {
            var player = caster as Player;
            return player != null && player.baseClass == PlayerBaseClass.Scout &&
                ScoutWeapon.HasRequiredCombatWeapon(caster) && CheckBaseSelf(caster, skillLevel);
        }

        public override bool CheckTarget(Entity caster)
        {
            Entity target = caster != null ? caster.target : null;
            return target != null && target.health != null && target.health.current > 0 && caster.CanAttack(target);
        }

        public override void Apply(Entity caster, int skillLevel)
        {
            Entity target = caster != null ? caster.target : null;
            if (target == null || target.skills == null) return;

            if (!ShouldInterrupt(target.state, target.skills.currentSkill)) return;

            target.skills.CancelCast(true, true);
        }

        /// <summary>
        /// Both conditions must hold: a CASTING state with index -1, or another state with a valid
        /// skill index, does not interrupt.
        /// </summary>
        public static bool ShouldInterrupt(string state, int currentSkill)
        {
            return state == "CASTING" && currentSkill >= 0;
        }

        public override bool CheckDistance(Entity caster, int skillLevel, out Vector3 destination)
        {
            // Uses ScoutAttackRange, so Hawkeye extends interrupt reach with an archer bow.
            destination = caster.target != null ? quaviNix.Utils.ClosestPoint(caster.target, caster.transform.position) : caster.transform.position;
            float range = ScoutAttackRange.Get(caster as Player, this, skillLevel);
            return caster.target != null && quaviNix.Utils.ClosestDistance(caster, caster.target) <= range;
        }
    }
}
