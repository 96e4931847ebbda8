/*
 * A Priest skill that interrupts an attackable target's cast and then applies a configured harmful
 * status. It reuses the shared Priest checks for eligibility, range and destination.
 */
using UnityEngine;
using quaviNix;

namespace ElriTec
{
    [CreateAssetMenu(menuName = "Wandering Tales Skill/Priest Silence")]
    public sealed class PriestSilenceSkill : PriestUtilitySkill
    {
        [Tooltip("Explicit harmful status applied after a successful Silence.")]
        public BuffSkill silenceStatus;

        public override bool CheckSelf(Entity caster, int skillLevel)
        {
            return CheckPriestSelf(caster, skillLevel);
        }

        public override bool CheckTarget(Entity caster)
        {
            // Requires an existing target that the caster may attack. Unlike the heals, it never
            // redirects to the caster.
            return caster != null && caster.target != null && caster.CanAttack(caster.target);
        }

        public override bool CheckDistance(Entity caster, int skillLevel, out Vector3 destination)
        {
            Entity target = caster != null ? caster.target : null;
            destination = Destination(caster, target);
            // Range is measured to the target's nearest point, and that point is also the
            // destination.
            return IsWithinRange(caster, target, castRange.Get(skillLevel));
        }

        public override void Apply(Entity caster, int skillLevel)
        {
            Entity target = caster != null ? caster.target : null;
            // Nothing happens if the target has no skills component or no status asset is
            // assigned.
            if (target?.skills == null || silenceStatus == null) return;
            target.skills.CancelCast();
            // The status is applied at level 1 whatever this skill's level; an existing instance
            // is refreshed.
            target.skills.AddOrRefreshBuff(new Buff(silenceStatus, 1));
            silenceStatus.SpawnEffect(caster, target);
        }
    }
}
