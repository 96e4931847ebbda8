/*
 * A usable scroll that starts a return channel on the player. CanUse checks the slot, the base
 * rules, WTReturnScrollRules and that no return is pending. A refused use shows a reason on the
 * local client. Use runs on the server and begins the channel. The static helper removes one
 * scroll only after a completed return.
 */
using UnityEngine;
using UnityEngine.AI;
using Mirror;
using quaviNix;

namespace ElriTec
{
    [CreateAssetMenu(menuName="ElriTec Item/Return Scroll", fileName="Return Scroll")]
    public sealed class WTReturnScrollItem : UsableItem
    {
        public override bool CanUse(Player player, int inventoryIndex)
        {
            float returnRunePercent;
            float returnRuneAmount;

            // The return rune query must report nothing in progress. A player without a channel
            // component counts as not channelling.
            return player != null &&
                   player.inventory != null &&
                   inventoryIndex >= 0 &&
                   inventoryIndex < player.inventory.slots.Count &&
                   player.inventory.slots[inventoryIndex].amount > 0 &&
                   base.CanUse(player, inventoryIndex) &&
                   WTReturnScrollRules.CanBegin(player) &&
                   !player.WTTryGetReturnRuneProgress(out returnRunePercent, out returnRuneAmount) &&
                   (player.GetComponent<WTReturnScrollChannel>() == null ||
                    !player.GetComponent<WTReturnScrollChannel>().IsChanneling);
        }

        public override void OnUseRejected(Player player, int inventoryIndex)
        {
            // Feedback is shown only on the owning client.
            if (player == null || !player.isLocalPlayer)
                return;

            WTReturnScrollChannel channel = player.GetComponent<WTReturnScrollChannel>();
            bool alreadyWaitingForReturnRune =
                (channel != null && channel.IsChanneling) ||
                player.WTTryGetReturnRuneProgress(out float _, out float _);
            bool moving = player.state == "MOVING" ||
                          (player.movement != null && player.movement.IsMoving());
            bool mounted = player.mountControl != null && player.mountControl.IsMounted();
            bool recentlyInCombat = !WTReturnScrollRules.IsOutOfCombat(player);
            // Active combat here means any state but IDLE, a skill in progress or a running auto
            // attack, which is separate from the recent-combat check.
            bool activeCombat = player.state != "IDLE" ||
                                (player.skills != null && player.skills.currentSkill >= 0) ||
                                CombatAutoAttack.Executing;
            bool blockingActivity = WTReturnScrollRules.HasBlockingActivity(player);
            bool hasCityA = WTReturnScrollRules.HasValidCityAReturnPoint(player);

            UICastBar.ShowReturnRuneFeedback(WTReturnScrollRules.FailureText(
                alreadyWaitingForReturnRune,
                moving,
                mounted,
                recentlyInCombat,
                activeCombat,
                blockingActivity,
                hasCityA));
        }

        public override void Use(Player player, int inventoryIndex)
        {
            // Clients return before base.Use.
            if (player == null || !NetworkServer.active)
                return;

            base.Use(player, inventoryIndex);

            WTReturnScrollChannel channel = player.GetComponent<WTReturnScrollChannel>();
            // The channel component is added lazily on first use.
            if (channel == null)
                channel = player.gameObject.AddComponent<WTReturnScrollChannel>();

            channel.TryBegin(this);
        }

        public static bool TryConsumeOneAfterCompletedReturn(ref ItemSlot slot, WTReturnScrollItem expectedItem, bool returnCompleted)
        {
            // Nothing is consumed unless the return finished and the slot still holds this exact
            // scroll.
            if (!returnCompleted || expectedItem == null || slot.amount <= 0 || slot.item.data != expectedItem)
                return false;

            Item canonicalItem = slot.item;
            // Identity is ensured on a copy and written back before one is removed through the ref
            // slot.
            WTItemIdentity.Ensure(ref canonicalItem);
            slot.item = canonicalItem;
            slot.DecreaseAmount(1);
            return true;
        }
    }
}
