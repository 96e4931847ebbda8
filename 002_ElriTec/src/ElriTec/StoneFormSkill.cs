/*
 * Self-buff for players of a single race: on cast it adds itself as a buff at the cast level.
 */
using UnityEngine;
using quaviNix;

namespace ElriTec
{
    /// <summary>
    /// Racial self-buff over the ordinary server buff path.
    /// </summary>
    [CreateAssetMenu(
        menuName = "Wandering Tales Skill/Stone Form")]
    public sealed class StoneFormSkill : BuffSkill
    {
        /// <summary>同族限定。</summary>
        public override bool CheckSelf(Entity caster, int skillLevel)
        {
            var player = caster as Player;
            // Only a Player whose race value equals 4 passes. Other entities and races fail before
            // the base checks run.
            return player != null && player.race == 4 && base.CheckSelf(caster, skillLevel);
        }

        public override bool CheckTarget(Entity caster) {
            return caster != null && caster.health != null && caster.health.current > 0;
        }

        public override bool CheckDistance(Entity caster, int skillLevel,
                                           out Vector3 destination) {
            destination = caster != null ? caster.transform.position : Vector3.zero;
            return caster != null;
        }

        public override void Apply(Entity caster, int skillLevel) {
            if (caster != null && caster.skills != null) {
                // Casting again uses AddOrRefreshBuff, so it refreshes the existing buff instead
                // of stacking a second copy.
                caster.skills.AddOrRefreshBuff(new Buff(this, skillLevel));
            }
        }
    }
}
