/*
 * A taunt that can only be cast on an attackable current target carrying a
 * MonsterThreatController, within cast range measured to the target's closest point. Applying it
 * hands the taunt to that controller.
 */
using UnityEngine;
using quaviNix;

namespace ElriTec
{
    [CreateAssetMenu(menuName = "Wandering Tales Skill/Warrior Taunt")]
    public sealed class WarriorTauntSkill : ScriptableSkill
    {
        public override bool CheckTarget(Entity caster)
        {
            Entity target = caster != null ? caster.target : null;
            return target != null && caster.CanAttack(target) &&
                   target.GetComponent<MonsterThreatController>() != null;
        }

        /// <summary>
        /// With no target, the destination falls back to the caster's own position, but the check
        /// then returns false.
        /// </summary>
        public override bool CheckDistance(
            Entity caster, int skillLevel, out Vector3 destination)
        {
            destination = caster.target != null
                ? Utils.ClosestPoint(caster.target, caster.transform.position)
                : caster.transform.position;
            return caster.target != null &&
                   Utils.ClosestDistance(caster, caster.target) <= castRange.Get(skillLevel);
        }

        public override void Apply(Entity caster, int skillLevel)
        {
            MonsterThreatController.TryTaunt(caster.target, caster);
        }
    }
}
