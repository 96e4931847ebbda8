/*
 * Skill asset that activates its configured stance on the caster through the stance runtime.
 * CheckSelf needs an eligible player and, if a runtime already exists, a ready cooldown; a player
 * with no runtime passes because no cooldown has started. Targeting is the caster itself. Apply
 * adds the runtime if it is missing and ignores TryActivate's result.
 */
using Mirror;
using UnityEngine;
using quaviNix;

namespace ElriTec
{
    [CreateAssetMenu(menuName = "Wandering Tales Skill/Battlemage Elemental Stance")]
    public sealed class BattlemageElementalStanceSkill : ScriptableSkill
    {
        /// <summary>
        /// Chosen per asset. A value of None makes TryActivate return false.
        /// </summary>
        public BattlemageElementalStance stance;

        public override bool CheckSelf(Entity caster, int skillLevel)
        {
            return caster is Player player &&
                   BattlemageElementalStanceRuntime.IsEligible(player) &&
                   (player.GetComponent<BattlemageElementalStanceRuntime>() == null ||
                    player.GetComponent<BattlemageElementalStanceRuntime>().IsStanceCooldownReady) &&
                   base.CheckSelf(caster, skillLevel);
        }

        public override bool CheckTarget(Entity caster) =>
            caster != null && caster.health.current > 0;

        public override bool CheckDistance(Entity caster, int skillLevel, out Vector3 destination)
        {
            destination = caster != null ? caster.transform.position : Vector3.zero;
            return caster != null;
        }

        public override void Apply(Entity caster, int skillLevel)
        {
            if (caster is Player player)
                // Self-activation is both server-authoritative and cooldown-gated.
                BattlemageElementalStanceRuntime.GetOrAdd(player)?.TryActivate(player, stance);
        }
    }
}
