/*
 * Rally lets a player whose race value is 0 clear their own movement slows and gain a speed buff.
 * RallySpeedBuff is the buff asset it grants, and it is made uncastable so it only arrives through
 * Rally.
 */
using UnityEngine;
using quaviNix;

namespace ElriTec
{
    [CreateAssetMenu(menuName = "Wandering Tales Skill/Rally")]
    public sealed class RallySkill : ScriptableSkill
    {
        public BuffSkill speedBuff;

        public override bool CheckSelf(Entity caster, int skillLevel)
        {
            Player player = caster as Player;
            return player != null && player.race == 0 && base.CheckSelf(caster, skillLevel);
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

        /// <summary>
        /// Slows are cleared before the buff is added. The buff is always created at level 1,
        /// whatever skillLevel Rally was cast at, and it is skipped when no buff asset is assigned
        /// or the caster has no skills component.
        /// </summary>
        public override void Apply(Entity caster, int skillLevel)
        {
            MageControlStatusRuntime.GetOrAdd(caster)?.ClearMovementSlows();
            if (speedBuff != null && caster.skills != null)
            {
                caster.skills.AddOrRefreshBuff(new Buff(speedBuff, 1));
            }
        }
    }

    [CreateAssetMenu(menuName = "Wandering Tales Skill/Rally Speed")]
    public sealed class RallySpeedBuff : BuffSkill
    {
        /// <summary>
        /// Both checks fail, so this buff cannot be cast directly.
        /// </summary>
        public override bool CheckTarget(Entity caster) => false;

        public override bool CheckDistance(Entity caster, int skillLevel, out Vector3 destination)
        {
            destination = caster != null ? caster.transform.position : Vector3.zero;
            return false;
        }

        public override void Apply(Entity caster, int skillLevel)
        {
        }
    }
}
