using System.Collections.Generic;
using ElriTec;
using Mirror;
using UnityEngine;

namespace quaviNix
{
    /// <summary>
    /// Player-to-player trade. One player requests, the other accepts, and both enter the
    /// TRADING state. Each side puts items and gold on offer, locks it, and accepts; when both
    /// have accepted, the offers are exchanged in one server step. Cancelling or leaving range
    /// ends the trade for both.
    /// </summary>
    [DisallowMultipleComponent]
    public class PlayerTrading : NetworkBehaviour, IWTFastTravelActivityBlocker
    {
        [Header("Components")]
        public Player player;

        // Name of the player this one wants to trade with (or was asked by), empty if none.
        [SyncVar, HideInInspector] public string requestFrom = "";
        [SyncVar, HideInInspector] public TradingState state = TradingState.Free;
        [SyncVar, HideInInspector] public long offerGold;

        // Inventory indices on offer; -1 marks an empty offer slot.
        public readonly SyncList<int> offerItems = new SyncList<int>();

        [Header("Offer")]
        [Min(1)] public int offerSlots = 6;

        void Awake()
        {
            if (player == null) player = GetComponent<Player>();
        }

        public override void OnStartServer()
        {
            base.OnStartServer();
            for (int i = 0; i < offerSlots; ++i)
                offerItems.Add(-1);
        }

        // A trade in progress keeps the player from travelling away mid-exchange.
        public bool BlocksFastTravel => player != null && player.state == "TRADING";

        public bool CanStartTrade()
        {
            return player.health.current > 0 &&
                   (player.state == "IDLE" || player.state == "MOVING" || player.state == "CASTING");
        }

        public bool CanStartTradeWith(Entity entity)
        {
            return entity is Player other && other != player &&
                   CanStartTrade() && other.trading.CanStartTrade() &&
                   Utils.ClosestDistance(player, other) <= player.interactionRange;
        }

        // The inviting player, if he is still online.
        [Server]
        public Player FindPlayerFromInvitation()
        {
            if (!string.IsNullOrEmpty(requestFrom) &&
                Player.onlinePlayers.TryGetValue(requestFrom, out Player sender))
                return sender;
            return null;
        }

        // requests ////////////////////////////////////////////////////////////
        [Command]
        public void CmdSendRequest()
        {
            if (CanStartTradeWith(player.target))
                ((Player)player.target).trading.requestFrom = name;
        }

        // Pointing the request back at the sender makes both sides see EventTradeStarted.
        [Command]
        public void CmdAcceptRequest()
        {
            Player sender = FindPlayerFromInvitation();
            if (sender != null && CanStartTradeWith(sender))
                sender.trading.requestFrom = name;
        }

        [Command]
        public void CmdDeclineRequest()
        {
            requestFrom = "";
        }

        // Called by the state machine whenever the TRADING state is left.
        [Server]
        public void Cleanup()
        {
            offerGold = 0;
            for (int i = 0; i < offerItems.Count; ++i)
                offerItems[i] = -1;
            state = TradingState.Free;
            requestFrom = "";
        }

        [Command]
        public void CmdCancel()
        {
            if (player.state != "TRADING") return;
            // Clearing both requests makes both state machines see EventTradeDone.
            if (player.target is Player other) other.trading.requestFrom = "";
            requestFrom = "";
        }

        // offer ///////////////////////////////////////////////////////////////
        [Command]
        public void CmdOfferGold(long amount)
        {
            if (player.state == "TRADING" && state == TradingState.Free && amount >= 0 && amount <= player.gold)
                offerGold = amount;
        }

        [Command]
        public void CmdOfferItem(int inventoryIndex, int offerIndex)
        {
            if (player.state != "TRADING" || state != TradingState.Free) return;
            if (offerIndex < 0 || offerIndex >= offerItems.Count || offerItems.Contains(inventoryIndex)) return;
            if (inventoryIndex < 0 || inventoryIndex >= player.inventory.slots.Count) return;
            ItemSlot slot = player.inventory.slots[inventoryIndex];
            // Bound items stay with their owner.
            if (slot.amount > 0 && !slot.item.isBound)
                offerItems[offerIndex] = inventoryIndex;
        }

        [Command]
        public void CmdClearOfferItem(int offerIndex)
        {
            if (player.state == "TRADING" && state == TradingState.Free && offerIndex >= 0 && offerIndex < offerItems.Count)
                offerItems[offerIndex] = -1;
        }

        [Command]
        public void CmdLockOffer()
        {
            if (player.state == "TRADING" && state == TradingState.Free)
                state = TradingState.Locked;
        }

        // Accepting needs both offers locked; the second acceptance performs the exchange.
        [Command]
        public void CmdAcceptOffer()
        {
            if (player.state != "TRADING" || state != TradingState.Locked || !(player.target is Player other)) return;
            if (other.trading.state == TradingState.Locked)
            {
                state = TradingState.Accepted;
            }
            else if (other.trading.state == TradingState.Accepted)
            {
                state = TradingState.Accepted;
                if (IsExchangePossible(other))
                    Exchange(other);
                // Done either way: a failed check ends the trade without moving anything.
                other.trading.requestFrom = "";
                requestFrom = "";
            }
        }

        // drag and drop ///////////////////////////////////////////////////////
        // A bag item dropped on an offer slot of the trade window goes on offer there.
        [Client]
        void OnDragAndDrop_InventorySlot_PlayerTradingSlot(int[] slotIndices)
        {
            // slotIndices[0] = inventory index, slotIndices[1] = offer slot
            CmdOfferItem(slotIndices[0], slotIndices[1]);
        }

        // An offer slot dragged off the window is emptied.
        [Client]
        void OnDragAndClear_PlayerTradingSlot(int offerIndex)
        {
            CmdClearOfferItem(offerIndex);
        }

        // exchange ////////////////////////////////////////////////////////////
        [Server]
        List<int> OfferedIndices()
        {
            List<int> indices = new List<int>();
            foreach (int index in offerItems)
                if (index >= 0 && index < player.inventory.slots.Count && player.inventory.slots[index].amount > 0)
                    indices.Add(index);
            return indices;
        }

        // Both can still pay their gold, and each has room for the other's stacks once his own
        // offered stacks are gone.
        [Server]
        bool IsExchangePossible(Player other)
        {
            if (player.gold < offerGold || other.gold < other.trading.offerGold) return false;
            int mine = OfferedIndices().Count;
            int theirs = other.trading.OfferedIndices().Count;
            return player.inventory.SlotsFree() + mine >= theirs &&
                   other.inventory.SlotsFree() + theirs >= mine;
        }

        [Server]
        void Exchange(Player other)
        {
            List<ItemSlot> mine = TakeOfferedItems();
            List<ItemSlot> theirs = other.trading.TakeOfferedItems();
            GiveItems(theirs, other);
            other.trading.GiveItems(mine, player);

            long delta = other.trading.offerGold - offerGold;
            if (delta != 0)
            {
                string correlationId = System.Guid.NewGuid().ToString("N");
                player.ApplyDelta(delta, WTGoldReason.Trade, other.name, correlationId);
                other.ApplyDelta(-delta, WTGoldReason.Trade, player.name, correlationId);
            }
        }

        [Server]
        List<ItemSlot> TakeOfferedItems()
        {
            List<ItemSlot> taken = new List<ItemSlot>();
            foreach (int index in OfferedIndices())
            {
                taken.Add(player.inventory.slots[index]);
                player.inventory.slots[index] = new ItemSlot();
            }
            return taken;
        }

        [Server]
        void GiveItems(List<ItemSlot> slots, Player from)
        {
            foreach (ItemSlot slot in slots)
            {
                player.inventory.Add(slot.item, slot.amount);
                WTItemLifecycle.Note(slot.item, WTItemAuditReason.Trade, from.name, player.name, slot.amount, slot.amount,
                    WTItemLocations.Inventory, WTItemLocations.Inventory);
            }
        }
    }
}
