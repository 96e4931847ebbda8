/*
 * A self-only buff skill: it is usable while the caster is alive and is always in range at the
 * caster's own position. Applying it adds or refreshes the buff on the caster and plays its effect
 * on them.
 */
using UnityEngine;
using quaviNix;

namespace ElriTec
{
    [CreateAssetMenu(menuName = "Wandering Tales Skill/Warrior Self Buff")]
    public sealed class WarriorSelfBuffSkill : BuffSkill
    {
        public override bool CheckTarget(Entity caster) =>
            caster != null && caster.health.current > 0;

        public override bool CheckDistance(
            Entity caster, int skillLevel, out Vector3 destination)
        {
            destination = caster.transform.position;
            return true;
        }

        public override void Apply(Entity caster, int skillLevel)
        {
            caster.skills.AddOrRefreshBuff(new Buff(this, skillLevel));
            base.SpawnEffect(caster, caster);
        }
    }
}
