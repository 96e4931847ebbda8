/*
 * Buff skill limited to Berserker players that targets the caster: the caster must be alive, the
 * destination is the caster's own position, and Apply adds or refreshes the buff before spawning
 * the effect on the caster.
 */
using UnityEngine;
using quaviNix;

namespace ElriTec
{
    [CreateAssetMenu(menuName = "Wandering Tales Skill/Berserker Self Buff")]
    public sealed class BerserkerSelfBuffSkill : BuffSkill
    {
        public override bool CheckSelf(Entity caster, int skillLevel) =>
            caster is Player player && player.specialization == SpecializationId.Berserker && base.CheckSelf(caster, skillLevel);
        public override bool CheckTarget(Entity caster) => caster != null && caster.health.current > 0;
        public override bool CheckDistance(Entity caster, int skillLevel, out Vector3 destination)
        {
            destination = caster != null ? caster.transform.position : Vector3.zero;
            return caster != null;
        }
        public override void Apply(Entity caster, int skillLevel)
        {
            // Recasting refreshes the existing buff instead of stacking a second one.
            caster.skills.AddOrRefreshBuff(new Buff(this, skillLevel));
            SpawnEffect(caster, caster);
        }
    }
}
