/*
 * Restricts the inherited interrupt skill so that only a Player with the Berserker specialization
 * can cast it, and only if the base self-check also passes.
 */
using Mirror;
using quaviNix;
using UnityEngine;

namespace ElriTec
{
    [CreateAssetMenu(
        menuName = "Wandering Tales Skill/Berserker Skullbreaker"
    )]
    public sealed class BerserkerSkullbreakerSkill : WarriorInterruptSkill
    {
        public override bool CheckSelf(Entity caster, int skillLevel)
        {
            return caster is Player player && player.specialization == SpecializationId.Berserker
                && CheckBaseSelf(caster, skillLevel);
        }
    }
}
