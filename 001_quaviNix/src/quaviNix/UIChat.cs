/*
 * Keeps the chat panel in step with the local player. Incoming messages pass through AddMessage
 * into a WTChatLog, filtered by the player's name and ignore list. Changes to the log, tab, scale
 * or ignore list only set a dirty flag, and Update rebuilds the whole line list at most once per
 * frame. Typed text leaves through OnEndEdit to the player's chat, after which the input row is
 * cleared and loses focus. Each rebuilt line with a sender gets a WTChatNameClick, which opens the
 * name menu for whispering or ignoring that speaker.
 */
using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace quaviNix
{
    /// <summary>
    /// The chat window: the message log with its tabs (WTChatLog), the input row that shows where
    /// typed text goes, and the speaker-name menu. Enter opens the input; what is typed goes to the
    /// local player's chat (PlayerChat.OnSubmit), which plans and sends it.
    /// </summary>
    public class UIChat : MonoBehaviour
    {
        /// <summary>
        /// Set by the instance that wakes last, and cleared in OnDestroy only while it still points
        /// to that instance, so destroying an older window does not wipe a newer one.
        /// </summary>
        public static UIChat singleton;

        // Raised when the player opens the input row to type.
        public static event Action EnteredChat;

        public GameObject panel;
        public Transform content;
        public ScrollRect scrollRect;
        public InputField messageInput;
        public Text channelText;
        // A message line (Text or TMP_Text) for messages whose channel brings no prefab of its own.
        public GameObject textPrefab;
        // One button for each WTChatTab, in the enum's order.
        public Button[] tabButtons = new Button[0];
        public int baseFontSize = 12;

        [Header("Name Menu")]
        public GameObject nameMenu;
        public Text nameMenuTitle;
        public Button nameMenuWhisperButton;
        public Button nameMenuIgnoreButton;

        readonly WTChatLog log = new WTChatLog();
        bool dirty;
        float scale = 1f;
        /// <summary>
        /// The panel size captured in Awake before any scaling; ApplyScale always scales from this
        /// value, so repeated calls do not compound. If it stays zero, the panel is never resized.
        /// </summary>
        Vector2 baseSize;
        /// <summary>
        /// The name the open menu acts on; the button listeners read this field at click time.
        /// </summary>
        string menuName;

        void Awake()
        {
            singleton = this;
            RectTransform rect = panel != null ? panel.transform as RectTransform : null;
            if (rect != null) baseSize = rect.sizeDelta;
            if (messageInput != null)
            {
                // Typing stops at the routing's maximum length, so an over-long line cannot be
                // entered.
                messageInput.characterLimit = WTChatRouting.MaxLength;
                messageInput.onEndEdit.AddListener(OnEndEdit);
            }
            for (int i = 0; i < tabButtons.Length; ++i)
            {
                // Copied into a local on each pass so every listener keeps its own tab; button 2
                // selects (WTChatTab)2.
                WTChatTab tab = (WTChatTab)i;
                if (tabButtons[i] != null) tabButtons[i].onClick.SetListener(() => SelectTab(tab));
            }
            if (nameMenu != null) nameMenu.SetActive(false);
            // Runs after baseSize is captured above; with baseSize still zero, the stored scale
            // could not resize the panel.
            ApplyScale(WTChatScale.Load());
        }

        void OnEnable()
        {
            // Subscribed only while enabled, so a disabled window does not react to ignore-list
            // changes.
            PlayerChat.IgnoredPlayersChanged += OnIgnoredPlayersChanged;
        }

        void OnDisable()
        {
            PlayerChat.IgnoredPlayersChanged -= OnIgnoredPlayersChanged;
        }

        void OnDestroy()
        {
            if (singleton == this) singleton = null;
        }

        public void AddMessage(ChatMessage message)
        {
            Player player = Player.localPlayer;
            string owner = player != null ? player.name : "";
            // Without a local player, the owner is empty and nothing is ignored. Only a message
            // the log accepts schedules a rebuild.
            IReadOnlyList<string> ignored = player != null && player.chat != null ? player.chat.IgnoredPlayers : Array.Empty<string>();
            if (log.TryAdd(owner, ignored, message)) dirty = true;
        }

        public bool IsMessageFieldFocused()
        {
            EventSystem events = EventSystem.current;
            return messageInput != null && events != null && messageInput.gameObject.activeInHierarchy &&
                   events.currentSelectedGameObject == messageInput.gameObject;
        }

        public void SelectTab(WTChatTab tab)
        {
            log.Select(tab);
            // The tab change shows at the next Update, through the dirty flag.
            dirty = true;
        }

        // Whispering a speaker: the input row switches to them and opens.
        public void WhisperTo(string playerName)
        {
            Player player = Player.localPlayer;
            if (player == null || player.chat == null || string.IsNullOrWhiteSpace(playerName)) return;
            player.chat.channel = WTChatOutgoing.Whisper;
            player.chat.whisperTarget = playerName;
            FocusInput();
        }

        public void ShowNameMenu(string playerName, WTChatCategory category, Vector2 position)
        {
            Player player = Player.localPlayer;
            if (nameMenu == null || player == null || player.chat == null) return;
            // The routing rule decides whether this name in this category may open the menu; when
            // it refuses, nothing is shown and menuName is kept.
            if (!WTChatRouting.NameClickOpensIgnore(true, playerName, category, player.name)) return;
            menuName = playerName;
            if (nameMenuTitle != null) nameMenuTitle.text = playerName;
            // The ignore button's label reflects the state at the moment the menu opens.
            bool ignored = WTChatIgnore.Contains(player.chat.IgnoredPlayers, playerName);
            if (nameMenuIgnoreButton != null)
            {
                Text label = nameMenuIgnoreButton.GetComponentInChildren<Text>();
                if (label != null) label.text = WTChatIgnore.MenuLabel(ignored);
                nameMenuIgnoreButton.onClick.SetListener(() =>
                {
                    nameMenu.SetActive(false);
                    Player local = Player.localPlayer;
                    // The local player is read again at the click, because the menu can stay open
                    // while the player changes.
                    if (local != null && local.chat != null) local.chat.ToggleIgnored(menuName);
                });
            }
            if (nameMenuWhisperButton != null)
                nameMenuWhisperButton.onClick.SetListener(() =>
                {
                    nameMenu.SetActive(false);
                    WhisperTo(menuName);
                });
            nameMenu.transform.position = position;
            nameMenu.SetActive(true);
            // Moved last among its siblings so it draws above the rest of the chat.
            nameMenu.transform.SetAsLastSibling();
        }

        // The whole panel and the message font follow one scale (see WTChatScale).
        public void ApplyScale(float value)
        {
            // Clamped first, so an out-of-range stored value cannot resize the panel. The new font
            // size takes effect at the next rebuild.
            scale = WTChatScale.Clamp(value);
            RectTransform rect = panel != null ? panel.transform as RectTransform : null;
            if (rect != null && baseSize != Vector2.zero) rect.sizeDelta = WTChatScale.ScaledSize(baseSize, scale);
            dirty = true;
        }

        void FocusInput()
        {
            if (messageInput == null) return;
            messageInput.ActivateInputField();
            // Raised only when there is an input field to focus.
            EnteredChat?.Invoke();
        }

        void OnEndEdit(string text)
        {
            Player player = Player.localPlayer;
            if (player != null && player.chat != null && !string.IsNullOrWhiteSpace(text))
                player.chat.OnSubmit(text);
            // The field is reset whether or not a line was sent; blank or whitespace-only text is
            // dropped without sending.
            messageInput.SetTextWithoutNotify("");
            // The keyboard goes back to the game once the line is sent.
            EventSystem events = EventSystem.current;
            // Deselected only while the field still holds the selection, so focus that has already
            // moved elsewhere is not taken away.
            if (events != null && events.currentSelectedGameObject == messageInput.gameObject)
                events.SetSelectedGameObject(null);
        }

        void OnIgnoredPlayersChanged()
        {
            Player player = Player.localPlayer;
            if (player == null || player.chat == null) return;
            // The log is filtered by owner, so every ignored name's earlier lines are removed for
            // this player.
            foreach (string name in player.chat.IgnoredPlayers)
                log.DropSender(player.name, name);
            dirty = true;
        }

        void Update()
        {
            Player player = Player.localPlayer;
            if (panel == null) return;
            // Without a local player, the panel hides and a pending rebuild waits until a player
            // exists.
            if (player == null)
            {
                panel.SetActive(false);
                return;
            }
            panel.SetActive(true);

            if (channelText != null && player.chat != null) channelText.text = player.chat.ChannelLabel;

            // Enter opens the input row; while typing, the field itself takes the key.
            if ((Input.GetKeyDown(KeyCode.Return) || Input.GetKeyDown(KeyCode.KeypadEnter)) &&
                !IsMessageFieldFocused() && !UIUtils.AnyInputActive())
                FocusInput();

            // Many messages in one frame still cost only one rebuild.
            if (dirty) Rebuild();
        }

        void Rebuild()
        {
            dirty = false;
            if (content == null) return;
            // Decided before the old lines are destroyed, from the current scroll position and
            // heights. With no scroll rect, the view always follows.
            bool follow = scrollRect == null ||
                          WTChatScrollState.ShouldFollowBottom(scrollRect.verticalNormalizedPosition,
                              ((RectTransform)content).rect.height,
                              scrollRect.viewport != null ? scrollRect.viewport.rect.height : 0f);

            // Every line is destroyed and recreated from the visible log on each rebuild; no line
            // is reused.
            for (int i = content.childCount - 1; i >= 0; --i)
                Destroy(content.GetChild(i).gameObject);

            int fontSize = WTChatScale.ScaledFont(baseFontSize, scale);
            foreach (ChatMessage message in log.Visible())
            {
                // A message's own prefab wins over the default; a message with neither is skipped.
                GameObject prefab = message.textPrefab != null ? message.textPrefab : textPrefab;
                if (prefab == null) continue;
                GameObject line = Instantiate(prefab, content, false);
                string value = message.Construct();
                // A legacy Text is tried first; TMP_Text is used only when the line has no Text.
                Text text = line.GetComponentInChildren<Text>();
                if (text != null)
                {
                    text.text = value;
                    text.fontSize = fontSize;
                }
                else
                {
                    TMP_Text tmp = line.GetComponentInChildren<TMP_Text>();
                    if (tmp != null)
                    {
                        tmp.text = value;
                        tmp.fontSize = fontSize;
                    }
                }
                UIChatEntry entry = line.GetComponent<UIChatEntry>();
                if (entry != null) entry.message = message;
                // Only lines with a sender get a name click; a click component already on the
                // prefab is reused.
                if (!string.IsNullOrEmpty(message.sender))
                {
                    WTChatNameClick click = line.GetComponent<WTChatNameClick>();
                    if (click == null) click = line.AddComponent<WTChatNameClick>();
                    click.chat = this;
                    click.playerName = message.sender;
                    click.category = message.category;
                }
            }

            // In a ScrollRect, 0 is the bottom, so the newest lines stay in view.
            if (follow && scrollRect != null) scrollRect.verticalNormalizedPosition = 0f;
        }
    }
}
