using ElriTec;
using Mirror;
using UnityEngine;

namespace quaviNix
{
    /// <summary>
    /// Revives a dead pet or mount at a reviving Npc: the summonable item's stored health is
    /// restored to full for the item's revive price.
    /// </summary>
    [DisallowMultipleComponent]
    public class PlayerNpcRevive : NetworkBehaviour
    {
        [Header("Components")]
        public Player player;

        void Awake()
        {
            if (player == null) player = GetComponent<Player>();
        }

        [Command]
        public void CmdRevive(int index)
        {
            if (player.health.current <= 0 || (player.state != "IDLE" && player.state != "MOVING")) return;
            if (!(player.target is Npc npc) || npc.GetComponent<NpcRevive>() == null ||
                Utils.ClosestDistance(player, npc) > player.interactionRange) return;
            if (index < 0 || index >= player.inventory.slots.Count) return;

            ItemSlot slot = player.inventory.slots[index];
            if (slot.amount <= 0 || !(slot.item.data is SummonableItem summonable) || summonable.summonPrefab == null) return;
            // Only a dead summon is revived, and only when the price can be paid in full.
            if (slot.item.summonedHealth != 0 || player.gold < summonable.revivePrice) return;

            player.ApplyDelta(-summonable.revivePrice, WTGoldReason.Revive, summonable.name);
            slot.item.summonedHealth = summonable.summonPrefab.health.max;
            player.inventory.slots[index] = slot;
        }
    }
}
