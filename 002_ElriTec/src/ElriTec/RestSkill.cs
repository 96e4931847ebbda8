/*
 * An out-of-combat rest skill whose effect starts when the server begins the cast, not in Apply.
 */
using UnityEngine;
using quaviNix;

namespace ElriTec
{
    [CreateAssetMenuAttribute(menuName="Wandering Tales Skill/Rest")]
    public sealed class RestSkill : ScriptableSkill
    {
        /// <summary>
        /// The cooldown starts when the cast starts, not when it completes.
        /// </summary>
        public override bool BeginCooldownOnCastStart => true;
        public override bool IsRestChannel => true;

        public override bool CheckSelf(Entity caster, int skillLevel)
        {
            // Only players who have been out of combat for their racial grace period can rest.
            return caster is Player player
                && RacialAbilityRules.IsOutOfCombat(player, RacialAbilityRules.CombatGraceSeconds(player))
                && base.CheckSelf(caster, skillLevel);
        }

        public override bool CheckTarget(Entity caster)
        {
            return caster != null && caster.health != null && caster.health.current > 0;
        }

        public override bool CheckDistance(Entity caster, int skillLevel, out Vector3 destination)
        {
            destination = caster != null ? caster.transform.position : Vector3.zero;
            return caster != null;
        }

        public override void Apply(Entity caster, int skillLevel)
        {
        }

        public override void OnServerCastStarted(Entity caster)
        {
            // RestCast begins the rest only for players, while the channel VFX, keyed by this
            // asset's name, starts for any caster.
            if (caster is Player player) RestCast.Begin(player);
            WTRestChannelVfx.Begin(caster, base.name);
        }
    }
}
