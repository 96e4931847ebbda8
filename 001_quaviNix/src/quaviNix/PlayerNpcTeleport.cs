/*
 * A server command checks that the player is alive, idle or moving, and within range of a targeted
 * Npc with a teleport destination. It then works out the fare, charges it and warps the player.
 * Any failed check returns before gold changes.
 */
using ElriTec;
using Mirror;
using UnityEngine;

namespace quaviNix
{
    /// <summary>
    /// Travel with a teleporting Npc: the fare is charged and the player is moved to the Npc's
    /// destination in one server step.
    /// </summary>
    [DisallowMultipleComponent]
    public class PlayerNpcTeleport : NetworkBehaviour
    {
        [Header("Components")]
        public Player player;

        void Awake()
        {
            if (player == null) player = GetComponent<Player>();
        }

        [Command]
        public void CmdNpcTeleport()
        {
            if (player.health.current <= 0 || (player.state != "IDLE" && player.state != "MOVING")) return;
            if (!(player.target is Npc npc) || Utils.ClosestDistance(player, npc) > player.interactionRange) return;
            NpcTeleport teleport = npc.GetComponent<NpcTeleport>();
            if (teleport == null || teleport.destination == null) return;

            // The Npc's listed cost goes through the racial rule, so the charged fare can differ
            // from teleport.cost by race.
            long fare = RacialAbilityRules.AdjustGuildTeleportGold(player.race, teleport.cost);
            if (player.gold < fare)
            {
                player.chat.TargetMsgInfo("You need " + CurrencyFormatter.Format(fare) + " to travel.");
                return;
            }
            // A zero fare records no gold change but still warps the player.
            if (fare > 0) player.ApplyDelta(-fare, WTGoldReason.AdventurersGuildTeleport, teleport.destination.name);
            player.movement.Warp(teleport.destination.position);
        }
    }
}
