/*
 * Builds and updates one clickable party-member frame on a Unity UI canvas. Create assembles the
 * whole widget in code and leaves it inactive: a bordered button holding a health socket with a
 * fill, a class icon, a slot number, a name and health text, and three buff pips, with a thin
 * resource bar underneath. Refresh is then called with the member's name and resolved Player. It
 * shows or hides the frame, sizes the bars, tints the buffs and picks a border colour. Bars are
 * drawn by moving a fill's right anchor rather than by the Image fill amount, and clicking the
 * frame asks WTPartyTargetResolver to target that slot.
 */
using System;
using UnityEngine;
using UnityEngine.UI;
using quaviNix;

namespace ElriTec
{
    public sealed class WTPartyFrameView : MonoBehaviour
    {
        /// <summary>
        /// Zero-based slot among the visible allies; the slot label and the click handler both use
        /// it plus one.
        /// </summary>
        public int AllyIndex { get; private set; }
        /// <summary>
        /// Whichever Player the last Refresh received, null when that slot had no resolved member.
        /// </summary>
        public Entity ObservedMember => member;

        Player member;
        CanvasGroup group;
        Image border;
        Image classIcon;
        Text indexText, nameText, healthText;
        Image healthFill;
        Image[] buffIcons;
        GameObject resourceRow;
        Image resourceFill;

        /// <summary>
        /// Frames stack downward from the parent's top centre: slot n sits at y = -16 - 76n, so
        /// with a 72-unit height each frame leaves a 4-unit gap, e.g. slot 2 at -168.
        /// </summary>
        internal static WTPartyFrameView Create(Transform parent, int allyIndex)
        {
            var frame = new GameObject("WT Party " + (allyIndex + 1),
                typeof(RectTransform), typeof(Image), typeof(Button),
                typeof(CanvasGroup), typeof(WTPartyFrameView), typeof(WTMouseoverFrameTarget));
            frame.layer = parent.gameObject.layer;
            var rect = frame.GetComponent<RectTransform>();
            rect.SetParent(parent, false);
            rect.anchorMax = rect.anchorMin = new Vector2(0.5f, 1f);
            rect.pivot = new Vector2(0.5f, 1f);
            rect.anchoredPosition = new Vector2(0f, -16f - allyIndex * 76f);
            rect.sizeDelta = new Vector2(88f, 72f);
            var view = frame.GetComponent<WTPartyFrameView>();
            view.AllyIndex = allyIndex;
            view.border = frame.GetComponent<Image>();
            view.border.color = new Color(0.12f, 0.12f, 0.12f, 0.9f);
            var button = frame.GetComponent<Button>();
            button.transition = Selectable.Transition.None;
            // Passes the slot one-based because TryTargetPartyMember converts it back to
            // zero-based; Player.localPlayer is read at click time, not at creation.
            button.onClick.AddListener(() => WTPartyTargetResolver.TryTargetPartyMember(Player.localPlayer, allyIndex + 1));
            view.group = frame.GetComponent<CanvasGroup>();
            // The socket is anchored to cover the frame above its bottom 8 percent, which leaves
            // room for the resource strip.
            var healthSocket = MakePanel("Health", frame.transform, Vector2.zero, new Vector2(84f, 64f), new Color(0.1f, 0.04f, 0.04f, 0.94f));
            var socketRect = healthSocket.GetComponent<RectTransform>();
            socketRect.anchorMin = new Vector2(0f, 0.08f);
            socketRect.anchorMax = new Vector2(1f, 1f);
            socketRect.offsetMin = new Vector2(2f, 0f);
            socketRect.offsetMax = new Vector2(-2f, -2f);
            socketRect.anchoredPosition = Vector2.zero;
            socketRect.sizeDelta = Vector2.zero;
            view.healthFill = MakeImage("Fill", healthSocket.transform, Vector2.zero, Vector2.zero, new Color(0.72f, 0.14f, 0.12f, 1f));
            // MakeImage creates Filled images; switching to Simple means the bar length comes only
            // from the anchors set by Stretch and SetBar.
            view.healthFill.type = Image.Type.Simple;
            Stretch(view.healthFill.rectTransform, 0f, 1f);
            view.classIcon = MakeImage("Class", healthSocket.transform, new Vector2(-32f, 24f), new Vector2(12f, 12f), Color.white);
            view.classIcon.type = Image.Type.Simple;
            view.indexText = MakeText("Index", healthSocket.transform, (allyIndex + 1).ToString(), 10, new Vector2(30f, 24f), new Vector2(16f, 14f), TextAnchor.MiddleRight);
            view.nameText = MakeText("Name", healthSocket.transform, string.Empty, 12, new Vector2(0f, 4f), new Vector2(76f, 32f), TextAnchor.MiddleCenter);
            view.healthText = MakeText("Health Value", healthSocket.transform, string.Empty, 9, new Vector2(0f, -16f), new Vector2(76f, 14f), TextAnchor.MiddleCenter);
            // The pips start hidden; SetBuffs turns on one per buff, up to this count.
            view.buffIcons = new Image[3];
            for (var i = 0; i < view.buffIcons.Length; ++i)
            {
                view.buffIcons[i] = MakeImage("Buff" + i, healthSocket.transform, new Vector2(-24f + i * 14f, -26f), new Vector2(10f, 10f), Color.white);
                view.buffIcons[i].type = Image.Type.Simple;
                view.buffIcons[i].gameObject.SetActive(false);
            }
            // The resource strip is pinned to the bottom edge, spans the width less 2 units per
            // side and is 3 units tall.
            view.resourceRow = MakePanel("Resource", frame.transform, new Vector2(0f, -33f), new Vector2(84f, 3f), new Color(0.05f, 0.08f, 0.14f, 0.95f));
            var resourceRect = view.resourceRow.GetComponent<RectTransform>();
            resourceRect.anchorMin = new Vector2(0f, 0f);
            resourceRect.anchorMax = new Vector2(1f, 0f);
            resourceRect.pivot = new Vector2(0.5f, 0f);
            resourceRect.anchoredPosition = new Vector2(0f, 2f);
            resourceRect.sizeDelta = new Vector2(-4f, 3f);
            view.resourceFill = MakeImage("Fill", view.resourceRow.transform, Vector2.zero, Vector2.zero, new Color(0.25f, 0.55f, 0.92f, 1f));
            view.resourceFill.type = Image.Type.Simple;
            Stretch(view.resourceFill.rectTransform, 0f, 1f);
            frame.SetActive(false);
            return view;
        }

        /// <summary>
        /// An empty or null characterName hides the frame and returns early, but member is replaced
        /// first, so ObservedMember matches the last call. distanceAlpha is the caller's opacity,
        /// which is lowered further for absent or dead members.
        /// </summary>
        public void Refresh(string characterName, Player observed, Player local, float distanceAlpha)
        {
            member = observed;
            gameObject.SetActive(!string.IsNullOrEmpty(characterName));
            if (string.IsNullOrEmpty(characterName)) return;
            // Prefers the live player's display name and falls back to the roster name when no
            // player was resolved.
            nameText.text = observed != null ? WTUnitFrameView.PlayerFacingName(observed) : characterName;
            indexText.text = (AllyIndex + 1).ToString();
            // A member counts as present only when resolved with a health component; otherwise the
            // away state is shown.
            var exists = observed != null && observed.health != null;
            var dead = exists && observed.health.current <= 0;
            if (classIcon != null)
            {
                classIcon.sprite = exists ? observed.classIcon : null;
                classIcon.enabled = classIcon.sprite != null;
            }
            if (!exists)
            {
                SetBar(healthFill, 0f);
                healthText.text = "Away";
                resourceRow.SetActive(false);
                // Away members are dimmed to at most 45 percent opacity whatever the distance.
                group.alpha = Mathf.Min(0.45f, distanceAlpha);
                nameText.color = new Color(0.72f, 0.70f, 0.66f, 1f);
                SetBuffs(null);
            }
            else
            {
                // Max is floored at zero and current clamped into [0, max], so 150 of 120 reads
                // 120 / 120 with a full bar, and a zero max gives an empty bar instead of a
                // division by zero.
                var max = Mathf.Max(0, observed.health.max);
                var current = Mathf.Clamp(observed.health.current, 0, max);
                var ratio = max > 0 ? (float)current / max : 0f;
                SetBar(healthFill, dead ? 0f : ratio);
                healthText.text = dead ? "Dead" : current + " / " + max;
                // The strip appears only when mana exists with a positive max; clamping keeps
                // overfull or negative mana within the bar.
                var hasResource = observed.mana != null && observed.mana.max > 0;
                resourceRow.SetActive(hasResource);
                if (hasResource)
                {
                    SetBar(resourceFill, Mathf.Clamp01(observed.mana.current / (float)observed.mana.max));
                }
                group.alpha = dead ? Mathf.Min(distanceAlpha, 0.7f) : distanceAlpha;
                nameText.color = dead ? new Color(0.75f, 0.70f, 0.66f, 1f) : Color.white;
                SetBuffs(observed.skills);
            }
            // Selection wins over mouseover: gold when this member is the local player's displayed
            // target, light blue when the pointer's entity is this member, dark otherwise.
            var target = local != null ? local.DisplayedTarget : null;
            var selected = observed != null && target == observed;
            var moused = WTMouseoverFrameTarget.CurrentEntity == observed && observed != null;
            border.color = selected ? new Color(0.95f, 0.82f, 0.28f, 1f)
                : moused ? new Color(0.55f, 0.82f, 0.95f, 1f)
                : new Color(0.05f, 0.05f, 0.05f, 0.85f);
        }

        /// <summary>
        /// Shows one pip per buff, up to the number of pips, and tints each by its hash with hue =
        /// |hash % 100| / 100, so hash -237 gives remainder -37 and hue 0.37. A null Skills or buff
        /// list hides every pip.
        /// </summary>
        void SetBuffs(Skills skills)
        {
            if (buffIcons == null) return;
            var count = skills != null && skills.buffs != null ? skills.buffs.Count : 0;
            for (var i = 0; i < buffIcons.Length; ++i)
            {
                var active = i < count && i < 3;
                buffIcons[i].gameObject.SetActive(active);
                if (active)
                {
                    var hash = skills.buffs[i].hash;
                    buffIcons[i].color = Color.HSVToRGB(Mathf.Abs(hash % 100) / 100f, 0.45f, 0.90f);
                }
            }
        }
        /// <summary>
        /// Clamps ratio to [0, 1] and uses it as the fill's right anchor, so 0.25 covers the left
        /// quarter of the parent.
        /// </summary>
        static void SetBar(Image fill, float ratio)
        {
            if (fill == null) return;
            Stretch(fill.rectTransform, 0f, Mathf.Clamp01(ratio));
        }
        /// <summary>
        /// Anchors span the parent's full height from its left edge to maxX, and zero offsets make
        /// the rect match the anchors exactly.
        /// </summary>
        static void Stretch(RectTransform rect, float minX, float maxX)
        {
            rect.anchorMin = new Vector2(0f, 0f);
            rect.anchorMax = new Vector2(maxX, 1f);
            rect.pivot = new Vector2(0f, 0.5f);
            rect.offsetMin = Vector2.zero;
            rect.offsetMax = Vector2.zero;
        }
        /// <summary>
        /// Raycasts are off on child graphics, so clicks fall through to the frame's Button.
        /// </summary>
        static GameObject MakePanel(string name, Transform parent, Vector2 position, Vector2 size, Color color)
        {
            var go = new GameObject(name, typeof(RectTransform), typeof(Image)) { layer = parent.gameObject.layer };
            var rect = go.GetComponent<RectTransform>();
            rect.SetParent(parent, false);
            rect.anchorMax = rect.anchorMin = new Vector2(0.5f, 0.5f);
            rect.anchoredPosition = position;
            rect.sizeDelta = size;
            var image = go.GetComponent<Image>();
            image.color = color;
            image.raycastTarget = false;
            return go;
        }
        /// <summary>
        /// Like MakePanel but returns the Image preset as a left-origin horizontal fill; the bar
        /// callers switch it back to Simple.
        /// </summary>
        static Image MakeImage(string name, Transform parent, Vector2 position, Vector2 size, Color color)
        {
            var go = new GameObject(name, typeof(RectTransform), typeof(Image)) { layer = parent.gameObject.layer };
            var rect = go.GetComponent<RectTransform>();
            rect.SetParent(parent, false);
            rect.anchorMax = rect.anchorMin = new Vector2(0.5f, 0.5f);
            rect.anchoredPosition = position;
            rect.sizeDelta = size;
            var image = go.GetComponent<Image>();
            image.color = color;
            image.type = Image.Type.Filled;
            image.fillMethod = Image.FillMethod.Horizontal;
            image.fillOrigin = (int)Image.OriginHorizontal.Left;
            image.raycastTarget = false;
            return image;
        }
        /// <summary>
        /// Uses Unity's built-in legacy runtime font in a warm off-white and, like the other
        /// children, ignores raycasts.
        /// </summary>
        static Text MakeText(string name, Transform parent, string value, int size,
            Vector2 position, Vector2 dimensions, TextAnchor alignment)
        {
            var go = new GameObject(name, typeof(RectTransform), typeof(Text)) { layer = parent.gameObject.layer };
            var rect = go.GetComponent<RectTransform>();
            rect.SetParent(parent, false);
            rect.anchorMax = rect.anchorMin = new Vector2(0.5f, 0.5f);
            rect.anchoredPosition = position;
            rect.sizeDelta = dimensions;
            var text = go.GetComponent<Text>();
            text.font = Resources.GetBuiltinResource<Font>("LegacyRuntime.ttf");
            text.text = value;
            text.fontSize = size;
            text.alignment = alignment;
            text.color = new Color(0.92f, 0.86f, 0.70f, 1f);
            text.raycastTarget = false;
            return text;
        }
    }
}
