/*
 * Lets Bloodforged and Bloodmender Bloodbound players trigger the shared party major, with
 * SharedPartyMajor deciding whether it can be cast and what it does. CheckSelf chains
 * authorization, SharedPartyMajor.CanCast and the base check, while the target and distance checks
 * only require the caster to be a Player and use the caster's own position as the destination.
 */
using quaviNix;
using UnityEngine;

namespace ElriTec
{
    [CreateAssetMenu(
        menuName = "Wandering Tales Skill/Bloodcall"
    )]
    /// <summary>Activation facade for the shared Bloodcall party major.</summary>
    public sealed class BloodboundBloodcallSkill : ScriptableSkill
    {
        /// <summary>
        /// Only Bloodbound players with the Bloodforged or Bloodmender specialization may cast
        /// Bloodcall.
        /// </summary>
        private static bool Authorized(Player player)
        {
            return player != null && player.baseClass == PlayerBaseClass.Bloodbound
                && (player.specialization == SpecializationId.Bloodforged
                    || player.specialization == SpecializationId.Bloodmender);
        }

        public override bool CheckSelf(Entity caster, int skillLevel)
        {
            Player player = caster as Player;
            // Authorized repeats the null check, so the first test here only short-circuits.
            return player != null && Authorized(player)
                && SharedPartyMajor.CanCast(player)
                && base.CheckSelf(caster, skillLevel);
        }

        public override bool CheckTarget(Entity caster)
        {
            return caster is Player;
        }

        public override bool CheckDistance(
            Entity caster,
            int skillLevel,
            out Vector3 destination)
        {
            destination = caster != null
                ? caster.transform.position
                : Vector3.zero;
            return caster is Player;
        }

        /// <summary>
        /// Apply does nothing for a non-Player caster and makes no cost or eligibility check of its
        /// own; it hands the player straight to SharedPartyMajor.Apply.
        /// </summary>
        public override void Apply(Entity caster, int skillLevel)
        {
            Player player = caster as Player;
            if (player != null)
                SharedPartyMajor.Apply(player);
        }
    }
}
