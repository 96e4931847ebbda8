/*
 * Builds a duel and PvP-zone panel in code for the local player and keeps it in step with that
 * player's duel state every frame. A persistent bootstrap object, created after the first scene
 * loads, polls for the local player and calls Ensure. Ensure parents a new panel under the
 * skillbar's canvas and lays out its labels and buttons once. Refresh then reads the player's zone
 * count, duel presentation, countdown end and target to decide what is shown, and the buttons
 * forward to the player's duel commands. Duel messages are stored in static fields, so a message
 * that arrives before any panel exists is still shown later.
 */
using Mirror;
using TMPro;
using quaviNix;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace ElriTec
{
    [DisallowMultipleComponent]
    public sealed class WTPvPStatusHUD : MonoBehaviour
    {
        /// <summary>
        /// The panel that ShowDuelMessage refreshes. Ensure sets it, and OnDestroy clears it only
        /// when the destroyed panel is this one.
        /// </summary>
        static WTPvPStatusHUD local;
        static string pendingMessage;
        /// <summary>
        /// Deadline in unscaled time after which the message label hides, so the four-second window
        /// does not depend on Time.timeScale.
        /// </summary>
        static float messageUntil;

        Player player;
        TextMeshProUGUI zoneLabel;
        TextMeshProUGUI duelLabel;
        TextMeshProUGUI messageLabel;
        Button duelButton;
        Button acceptButton;
        Button declineButton;
        Button forfeitButton;

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        static void InstallBootstrap()
        {
            // Creation is skipped if a bootstrap already exists. The host is marked
            // DontDestroyOnLoad so its polling survives scene changes.
            if (FindAnyObjectByType<WTPvPStatusHudBootstrap>() != null)
                return;

            GameObject host = new GameObject("WT PvP HUD Bootstrap");
            DontDestroyOnLoad(host);
            host.AddComponent<WTPvPStatusHudBootstrap>();
        }

        public static void ShowDuelMessage(string message)
        {
            // A null message becomes an empty string so the label never receives null. The expiry
            // is four seconds from now, and an existing panel is refreshed at once rather than on
            // its next Update.
            pendingMessage = message ?? "";
            messageUntil = Time.unscaledTime + 4f;

            if (local != null)
                local.Refresh();
        }

        internal static void Ensure(Player current)
        {
            // Only the local player gets a panel. A panel already bound to this same player is
            // reused, so the bootstrap's per-frame call returns early after the first build.
            if (current == null || !current.isLocalPlayer)
                return;

            if (local != null && local.player == current)
                return;

            UISkillbar skillbar = FindAnyObjectByType<UISkillbar>();
            // The canvas holding the skillbar is preferred so the panel shares its UI, and any
            // canvas is used otherwise. With no canvas, local stays null and the bootstrap retries
            // on its next frame.
            Canvas canvas = skillbar != null ? skillbar.GetComponentInParent<Canvas>() : FindAnyObjectByType<Canvas>();
            if (canvas == null)
                return;

            GameObject root = new GameObject("WT PvP Status HUD", typeof(RectTransform));
            // The root takes the canvas's layer and is parented with worldPositionStays false, so
            // its anchors are read in the canvas's space.
            root.layer = canvas.gameObject.layer;
            root.transform.SetParent(canvas.transform, false);

            // AddComponent runs OnEnable, which subscribes to duel messages, before player is
            // assigned. Refresh returns early while player is null, so this order is tolerated.
            local = root.AddComponent<WTPvPStatusHUD>();
            local.player = current;
            local.Build();
        }

        void Build()
        {
            // The panel is 460 by 150 units and hangs from the top centre of the canvas, 36 units
            // down. Every child uses the same top-centre anchor and pivot, so each child's y
            // position is an offset downward from the panel's top edge.
            RectTransform panel = (RectTransform)transform;
            panel.anchorMin = new Vector2(0.5f, 1f);
            panel.anchorMax = new Vector2(0.5f, 1f);
            panel.pivot = new Vector2(0.5f, 1f);
            panel.anchoredPosition = new Vector2(0f, -36f);
            panel.sizeDelta = new Vector2(460f, 150f);

            zoneLabel = Label("PvP Zone", new Vector2(0f, 0f), new Vector2(240f, 28f), 18, new Color(1f, 0.34f, 0.28f, 1f));
            duelLabel = Label("Duel State", new Vector2(0f, -28f), new Vector2(380f, 28f), 16, new Color(1f, 0.84f, 0.36f, 1f));
            messageLabel = Label("Duel Message", new Vector2(0f, -54f), new Vector2(440f, 26f), 13, Color.white);

            // The four buttons share one row 87 units below the top. Accept and Decline send the
            // response command with true or false, and Forfeit calls the cancel command on the
            // player bound at build time.
            duelButton = Button("Duel", new Vector2(-115f, -87f), new Vector2(90f, 26f), RequestDuel);
            acceptButton = Button("Accept", new Vector2(-40f, -87f), new Vector2(70f, 26f), () => player.CmdRespondToDuel(true));
            declineButton = Button("Decline", new Vector2(40f, -87f), new Vector2(70f, 26f), () => player.CmdRespondToDuel(false));
            forfeitButton = Button("Forfeit", new Vector2(125f, -87f), new Vector2(80f, 26f), player.CmdCancelDuel);

            Refresh();
        }

        void Update()
        {
            Refresh();
        }

        void Refresh()
        {
            if (player == null || !player.isLocalPlayer)
                return;

            // The zone label is shown whenever the player's zone count is positive, and its text
            // never changes.
            bool zoneActive = player.PvPZoneCount > 0;
            zoneLabel.gameObject.SetActive(zoneActive);
            zoneLabel.text = "PVP ZONE";

            WTDuelPresentation presentation = player.DuelPresentation;
            // The name falls back to a generic word when the opponent name is null or empty.
            string opponent = string.IsNullOrEmpty(player.DuelOpponentName) ? "Opponent" : player.DuelOpponentName;

            // The duel label hides only in the None state. Any state other than Countdown, Active
            // or PendingIncoming gets the challenge-sent text.
            duelLabel.gameObject.SetActive(presentation != WTDuelPresentation.None);
            if (presentation == WTDuelPresentation.Countdown)
            {
                // Seconds left are rounded up and clamped to 1..3. For example, 2.3 seconds shows
                // 3 and 0.2 shows 1, while a countdown already past its end shows 1 and one five
                // seconds away shows 3.
                int count = Mathf.Clamp(Mathf.CeilToInt((float)(player.DuelCountdownEnd - NetworkTime.time)), 1, 3);
                duelLabel.text = "DUEL STARTING: " + count;
            }
            else if (presentation == WTDuelPresentation.Active)
                duelLabel.text = "DUEL: " + opponent;
            else if (presentation == WTDuelPresentation.PendingIncoming)
                duelLabel.text = opponent + " challenges you to a duel";
            else
                duelLabel.text = "DUEL CHALLENGE SENT: " + opponent;

            // Duel is offered only outside any duel state. The current target must also be another
            // Player whose health exists and is above zero.
            bool canDuel = presentation == WTDuelPresentation.None
                && TrySelectedPlayer(out Player selected)
                && selected != player
                && selected.health != null
                && selected.health.current > 0;

            duelButton.gameObject.SetActive(canDuel);
            acceptButton.gameObject.SetActive(presentation == WTDuelPresentation.PendingIncoming);
            declineButton.gameObject.SetActive(presentation == WTDuelPresentation.PendingIncoming);
            // Forfeit appears while a duel is counting down or running, or while the player's own
            // challenge is outstanding. Accept and Decline appear only for an incoming challenge.
            forfeitButton.gameObject.SetActive(
                presentation == WTDuelPresentation.Active
                || presentation == WTDuelPresentation.PendingOutgoing
                || presentation == WTDuelPresentation.Countdown);

            // The label hides once the deadline passes, but its text is rewritten every frame from
            // the shared message.
            messageLabel.gameObject.SetActive(Time.unscaledTime < messageUntil);
            messageLabel.text = pendingMessage;
        }

        void RequestDuel()
        {
            // The target is read again at click time. Nothing is sent if the target has no network
            // identity, because the request command takes the target's netId.
            if (TrySelectedPlayer(out Player selected) && selected.netIdentity != null)
                player.CmdRequestDuel(selected.netIdentity.netId);
        }

        bool TrySelectedPlayer(out Player selected)
        {
            // This succeeds only when the player's target is a Player; any other target type, or
            // no target, yields null and false.
            selected = player != null ? player.target as Player : null;
            return selected != null;
        }

        TextMeshProUGUI Label(string name, Vector2 position, Vector2 size, int fontSize, Color color)
        {
            // Each label is anchored at the top centre of this panel. Turning raycastTarget off
            // keeps text from intercepting clicks meant for the buttons.
            GameObject go = new GameObject(name, typeof(RectTransform), typeof(CanvasRenderer), typeof(TextMeshProUGUI));
            go.layer = gameObject.layer;
            RectTransform rect = go.GetComponent<RectTransform>();
            rect.SetParent(transform, false);
            rect.anchorMin = new Vector2(0.5f, 1f);
            rect.anchorMax = new Vector2(0.5f, 1f);
            rect.pivot = new Vector2(0.5f, 1f);
            rect.anchoredPosition = position;
            rect.sizeDelta = size;

            TextMeshProUGUI text = go.GetComponent<TextMeshProUGUI>();
            text.fontSize = fontSize;
            text.alignment = TextAlignmentOptions.Center;
            text.color = color;
            text.raycastTarget = false;
            return text;
        }

        Button Button(string name, Vector2 position, Vector2 size, UnityAction action)
        {
            GameObject go = new GameObject(name, typeof(RectTransform), typeof(Image), typeof(Button));
            go.layer = gameObject.layer;

            RectTransform rect = go.GetComponent<RectTransform>();
            rect.SetParent(transform, false);
            rect.anchorMin = new Vector2(0.5f, 1f);
            rect.anchorMax = new Vector2(0.5f, 1f);
            rect.pivot = new Vector2(0.5f, 1f);
            rect.anchoredPosition = position;
            rect.sizeDelta = size;

            Image image = go.GetComponent<Image>();
            image.color = new Color(0.12f, 0.12f, 0.16f, 0.92f);

            Button button = go.GetComponent<Button>();
            button.onClick.AddListener(action);

            // The caption is built with Label, which parents it to the panel, and is then moved
            // under the button and stretched to fill it. Anchors of 0..1 with a zero sizeDelta
            // make its rect match the button's.
            TextMeshProUGUI label = Label(name + " Label", Vector2.zero, Vector2.zero, 12, Color.white);
            label.transform.SetParent(go.transform, false);
            RectTransform labelRect = label.rectTransform;
            labelRect.anchorMin = Vector2.zero;
            labelRect.anchorMax = Vector2.one;
            labelRect.pivot = new Vector2(0.5f, 0.5f);
            labelRect.anchoredPosition = Vector2.zero;
            labelRect.sizeDelta = Vector2.zero;
            label.text = name;
            return button;
        }

        void OnDestroy()
        {
            // This pairs with the subscription in OnEnable. local is cleared only if it still
            // points to this panel, so a panel that replaced it keeps its reference.
            Player.onLocalDuelMessage -= ShowDuelMessage;
            if (local == this)
                local = null;
        }

        void OnEnable()
        {
            Player.onLocalDuelMessage += ShowDuelMessage;
        }
    }

    /// <summary>
    /// Persistent poller created by InstallBootstrap.
    /// </summary>
    sealed class WTPvPStatusHudBootstrap : MonoBehaviour
    {
        void Update()
        {
            // This polls every frame, and Ensure returns early once the panel for this player
            // exists.
            if (Player.localPlayer != null)
                WTPvPStatusHUD.Ensure(Player.localPlayer);
        }
    }
}
