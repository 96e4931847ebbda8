using Mirror;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace quaviNix
{
    /// <summary>
    /// Trading with another player. A request waiting for the local player's answer shows with
    /// Accept and Decline; while trading the window shows both offers: bag items dropped on one's
    /// own offer slots (dragged off again to take them back), the gold typed in, Lock, Accept once
    /// both sides are locked, and Cancel, which ends the trade for both.
    /// </summary>
    public class UIPlayerTrading : MonoBehaviour
    {
        public GameObject panel;
        public UIPlayerTradingSlot slotPrefab;

        [Header("Other")]
        public Text otherNameText;
        public Transform otherContent;
        public Text otherStatusText;
        public Text otherGoldText;

        [Header("Own")]
        public Transform myContent;
        public Text myStatusText;
        public InputField myGoldInput;
        public Button lockButton;
        public Button acceptButton;
        public Button cancelButton;

        [Header("Request")]
        public GameObject requestPanel;
        public Text requestNameText;
        public Button requestAcceptButton;
        public Button requestDeclineButton;

        void Awake()
        {
            // The typed amount goes on offer when editing ends; the server refuses more than one has.
            myGoldInput.onEndEdit.AddListener(text =>
            {
                Player player = Player.localPlayer;
                if (player != null && long.TryParse(text, out long amount)) player.trading.CmdOfferGold(amount);
            });
        }

        void Update()
        {
            Player player = Player.localPlayer;
            if (player == null)
            {
                panel.SetActive(false);
                requestPanel.SetActive(false);
                return;
            }
            PlayerTrading trading = player.trading;

            // A request waits until it is answered; once both have asked each other the trade starts.
            bool requested = player.state != "TRADING" && !string.IsNullOrEmpty(trading.requestFrom) &&
                             !(Player.onlinePlayers.TryGetValue(trading.requestFrom, out Player from) &&
                               from != null && from.trading.requestFrom == player.name);
            requestPanel.SetActive(requested);
            if (requested)
            {
                requestNameText.text = trading.requestFrom;
                requestAcceptButton.onClick.SetListener(() => trading.CmdAcceptRequest());
                requestDeclineButton.onClick.SetListener(() => trading.CmdDeclineRequest());
            }

            // The state machine targets the trading partner for the whole trade.
            Player other = player.target as Player;
            bool open = player.state == "TRADING" && other != null;
            panel.SetActive(open);
            if (!open) return;

            otherNameText.text = other.name;
            RefreshOffer(other, otherContent, false);
            otherStatusText.text = other.trading.state.ToString();
            otherGoldText.text = CurrencyFormatter.Format(other.trading.offerGold);

            RefreshOffer(player, myContent, true);
            myStatusText.text = trading.state.ToString();
            myGoldInput.interactable = trading.state == TradingState.Free;
            // The field shows the gold on offer unless it is being typed into.
            if (EventSystem.current == null || EventSystem.current.currentSelectedGameObject != myGoldInput.gameObject)
                myGoldInput.SetTextWithoutNotify(trading.offerGold.ToString());

            lockButton.interactable = trading.state == TradingState.Free;
            lockButton.onClick.SetListener(() => trading.CmdLockOffer());
            acceptButton.interactable = trading.state == TradingState.Locked && other.trading.state != TradingState.Free;
            acceptButton.onClick.SetListener(() => trading.CmdAcceptOffer());
            cancelButton.onClick.SetListener(() => trading.CmdCancel());
        }

        void RefreshOffer(Player owner, Transform content, bool own)
        {
            SyncList<int> offer = owner.trading.offerItems;
            UIUtils.BalancePrefabs(slotPrefab.gameObject, offer.Count, content);
            for (int i = 0; i < offer.Count; ++i)
            {
                UIPlayerTradingSlot slot = content.GetChild(i).GetComponent<UIPlayerTradingSlot>();
                // The drag protocol reads the offer slot from the name; only one's own take drops.
                slot.dragAndDropable.name = i.ToString();
                slot.dragAndDropable.dropable = own;

                int index = offer[i];
                bool filled = 0 <= index && index < owner.inventory.slots.Count && owner.inventory.slots[index].amount > 0;
                slot.dragAndDropable.dragable = own && filled;
                slot.tooltip.enabled = filled;
                if (filled)
                {
                    ItemSlot itemSlot = owner.inventory.slots[index];
                    slot.image.color = Color.white;
                    slot.image.sprite = itemSlot.item.image;
                    slot.nameText.text = itemSlot.item.displayName;
                    slot.amountText.text = itemSlot.amount > 1 ? itemSlot.amount.ToString() : "";
                    if (slot.tooltip.IsVisible()) slot.tooltip.text = itemSlot.ToolTip(Player.localPlayer);
                }
                else
                {
                    slot.image.color = Color.clear;
                    slot.image.sprite = null;
                    slot.nameText.text = "";
                    slot.amountText.text = "";
                }
            }
        }
    }
}
