/*
 * A client names a spawned drop by net id. The server checks that the player is alive, that the
 * drop exists and may be taken, and that it is within range, then sends it down the gold path or
 * the item path. Taken drops are destroyed on the server, and each chat line goes only to the
 * player it concerns.
 */
using System.Collections.Generic;
using ElriTec;
using Mirror;
using UnityEngine;

namespace quaviNix
{
    /// <summary>
    /// Picking up ground loot. Gold is split with the party when the drop was made with gold
    /// sharing on; a clicked item also collects identical drops lying right next to it. Every
    /// pickup is summed into one loot line.
    /// </summary>
    [DisallowMultipleComponent]
    public class PlayerLooting : NetworkBehaviour
    {
        [Header("Components")]
        public Player player;

        void Awake()
        {
            if (player == null) player = GetComponent<Player>();
        }

        [Command]
        public void CmdPickupGroundLoot(uint lootNetId)
        {
            if (player.health.current <= 0) return;
            // TryGetValue fails for an id that is no longer spawned, such as a drop already taken.
            // The null check rejects an entry whose object is gone.
            if (!NetworkServer.spawned.TryGetValue(lootNetId, out NetworkIdentity identity) || identity == null) return;
            GroundLoot loot = identity.GetComponent<GroundLoot>();
            if (loot == null || !CanPickup(loot)) return;

            // Gold is reachable from the drop's own auto-pickup range, while items need the
            // player's interaction range.
            float range = loot.kind == GroundLootKind.Gold ? loot.goldAutoPickupRange : player.interactionRange;
            if (Vector3.Distance(player.transform.position, loot.transform.position) > range) return;

            if (loot.kind == GroundLootKind.Gold) PickupGold(loot);
            else PickupItem(loot);
        }

        /// <summary>
        /// Used for the clicked drop and again for every swept neighbour, so a neighbour the player
        /// may not take stays on the ground.
        /// </summary>
        [Server]
        bool CanPickup(GroundLoot loot)
        {
            return loot.IsGoldPickupEligible() && loot.CanPickup(player);
        }

        [Server]
        void PickupGold(GroundLoot loot)
        {
            long total = loot.goldAmount;
            List<Player> recipients = new List<Player>();
            if (loot.ShouldShareGold() && player.party.InParty())
            {
                // Members who were protected at the drop and are close by share it.
                foreach (Player member in player.party.MembersInShareRange())
                    if (loot.WasProtectedPlayer(member)) recipients.Add(member);
            }
            // The picker always gets a share, even when not in share range or not protected.
            // Contains keeps the picker from being listed, and paid, twice.
            if (!recipients.Contains(player)) recipients.Add(player);

            NetworkServer.Destroy(loot.gameObject);
            foreach (Player recipient in recipients)
            {
                // Each share is derived from the total, the recipient count and whether this
                // recipient is the picker. A share of zero or less pays nothing and sends no line.
                long share = WTChatRouting.AwardedShare(total, recipients.Count, recipient == player);
                if (share <= 0) continue;
                recipient.ApplyDelta(share, WTGoldReason.GroundLoot, "ground loot");
                recipient.chat.TargetMsgLoot(WTChatRouting.MoneyLine(share));
            }
        }

        [Server]
        void PickupItem(GroundLoot loot)
        {
            Item item = loot.item;
            int clicked = TakeItem(loot);
            // When the clicked drop does not fit, nothing is swept and only the inventory-full
            // message is sent.
            if (clicked == 0)
            {
                player.chat.TargetMsgInfo(ElriTec.WTLocalization.Get("msg.inventory_full"));
                return;
            }

            // Identical drops right beside the clicked one come along.
            int swept = 0;
            // Candidates are gathered first and taken only after the loop, because taking a drop
            // destroys a spawned object while NetworkServer.spawned is being enumerated.
            List<GroundLoot> nearby = new List<GroundLoot>();
            foreach (NetworkIdentity spawned in NetworkServer.spawned.Values)
            {
                GroundLoot other = spawned != null ? spawned.GetComponent<GroundLoot>() : null;
                if (other != null && other != loot && other.kind == GroundLootKind.Item &&
                    other.item.hash == item.hash && CanPickup(other) &&
                    Vector3.Distance(other.transform.position, loot.transform.position) <= loot.sameItemPickupRadius)
                    nearby.Add(other);
            }
            foreach (GroundLoot other in nearby)
                swept += TakeItem(other);

            // The chat line announces the clicked and swept amounts summed under the clicked
            // item's name.
            int granted = WTChatRouting.TotalGranted(clicked, swept);
            if (WTChatRouting.ShouldAnnounce(granted))
                player.chat.TargetMsgLoot(WTChatRouting.ItemLine(item.name, granted));
        }

        // Moves one drop into the inventory; returns the amount taken, 0 when it does not fit.
        [Server]
        int TakeItem(GroundLoot loot)
        {
            // All or nothing: a stack that does not fully fit is left whole, never partly taken.
            if (loot.amount <= 0 || !player.inventory.CanAdd(loot.item, loot.amount)) return 0;
            int amount = loot.amount;
            player.inventory.Add(loot.item, amount);
            WTItemLifecycle.Note(loot.item, WTItemAuditReason.PickedUp, "", player.name, 0, amount,
                WTItemLocations.Ground, WTItemLocations.Inventory);
            NetworkServer.Destroy(loot.gameObject);
            return amount;
        }
    }
}
