/*
 * Shows up to eight status icons for a unit in a grid that wraps after seven columns, using a
 * fixed pool of slots built once by Create. RefreshPlayer and Refresh fill one reused status list,
 * first from provider components cached per player, then from static runtimes, then from timed
 * buffs that have an icon. ApplyStatuses trims that list to the configured maximum, sizes the
 * strip and shows or hides each slot. Each WTAuraSlot draws a polarity-tinted backing, the icon,
 * the remaining time, a stack count and a tooltip, and rewrites text only when it changes. The
 * strip hides itself whenever nothing can be shown.
 */
using System.Collections.Generic;
using System.Globalization;
using Mirror;
using UnityEngine;
using UnityEngine.UI;
using quaviNix;

namespace ElriTec
{
    /// <summary>
    /// Compact player/target status row. The enclosing unit frame owns health
    /// and resource fills; empty rows collapse without synthesizing prototypes.
    /// </summary>
    public sealed class WTUnitAuraStrip : MonoBehaviour
    {
        /// <summary>
        /// MaxIcons is both the pool size built in Create and the upper bound for ConfigureMaximum;
        /// with seven columns an eighth icon starts a second row.
        /// </summary>
        public const int MaxIcons = 8;
        public const int Columns = 7;
        public const float IconSize = 30f;
        /// <summary>
        /// Zero while hidden; otherwise the pixel height of the visible rows as computed in
        /// ApplyStatuses, so callers can lay out around the strip.
        /// </summary>
        public float CurrentHeight { get; private set; }

        /// <summary>
        /// Fixed pool: Create adds exactly MaxIcons slots and nothing else adds or removes any.
        /// </summary>
        private readonly List<WTAuraSlot> slots = new List<WTAuraSlot>(MaxIcons);
        /// <summary>
        /// Cleared and refilled on each refresh instead of being reallocated, and passed straight
        /// to ApplyStatuses.
        /// </summary>
        private readonly List<TargetStatusDisplay> statuses = new List<TargetStatusDisplay>(MaxIcons);
        /// <summary>
        /// Both provider lists are valid only for providerPlayer and are rebuilt when either
        /// refresh path receives a different player.
        /// </summary>
        private readonly List<ITargetStatusProvider> providers = new List<ITargetStatusProvider>();
        private readonly List<ILocalPlayerStatusProvider> selfProviders = new List<ILocalPlayerStatusProvider>();
        private RectTransform rect;
        private Player providerPlayer;
        private GameObject tooltipPrefab;
        /// <summary>
        /// Always between 1 and MaxIcons after ConfigureMaximum; it caps both collection and
        /// display.
        /// </summary>
        private int maximumStatuses = MaxIcons;

        /// <summary>
        /// rect and the slot pool are set only here, so a strip added any other way has no slots
        /// and a null rect.
        /// </summary>
        public static WTUnitAuraStrip Create(RectTransform parent)
        {
            GameObject go = new GameObject("Aura Strip", typeof(RectTransform), typeof(GridLayoutGroup), typeof(WTUnitAuraStrip));
            go.layer = parent.gameObject.layer;
            RectTransform rt = go.GetComponent<RectTransform>();
            rt.SetParent(parent, false);
            // Anchored and pivoted at the parent's top centre, so changes to the strip's height
            // extend it downward.
            rt.anchorMin = rt.anchorMax = new Vector2(0.5f, 1f);
            rt.pivot = new Vector2(0.5f, 1f);
            GridLayoutGroup grid = go.GetComponent<GridLayoutGroup>();
            grid.cellSize = new Vector2(IconSize, IconSize);
            grid.spacing = new Vector2(2f, 2f);
            grid.startCorner = GridLayoutGroup.Corner.UpperLeft;
            grid.startAxis = GridLayoutGroup.Axis.Horizontal;
            grid.childAlignment = TextAnchor.UpperLeft;
            // A fixed column count makes the grid wrap after seven icons, whatever width the strip
            // has.
            grid.constraint = GridLayoutGroup.Constraint.FixedColumnCount;
            grid.constraintCount = Columns;

            WTUnitAuraStrip strip = go.GetComponent<WTUnitAuraStrip>();
            strip.rect = rt;
            for (int i = 0; i < MaxIcons; ++i)
                strip.slots.Add(WTAuraSlot.Create(rt));
            // Starts hidden until a refresh finds at least one status with an icon.
            go.SetActive(false);
            return strip;
        }

        /// <summary>
        /// A null template or tooltip leaves the previous prefab in place, which is still pushed to
        /// every slot.
        /// </summary>
        public void ConfigureTooltip(UIBuffSlot template)
        {
            if (template != null && template.tooltip != null)
                tooltipPrefab = template.tooltip.tooltipPrefab;
            for (int i = 0; i < slots.Count; ++i)
                slots[i].SetTooltipPrefab(tooltipPrefab);
        }

        public void ConfigureMaximum(int maximum)
        {
            // For example, 0 becomes 1 and 12 becomes 8.
            maximumStatuses = Mathf.Clamp(maximum, 1, MaxIcons);
        }

        public void Hide()
        {
            CurrentHeight = 0f;
            // Checking activeSelf first avoids a redundant SetActive call on refreshes that keep
            // finding nothing.
            if (gameObject.activeSelf) gameObject.SetActive(false);
            for (int i = 0; i < slots.Count; ++i)
                slots[i].Hide();
        }

        /// <summary>
        /// Own-player self-buffs, including local specialization procs and
        /// buffs loaded with a character.
        /// </summary>
        public void RefreshPlayer(Player player)
        {
            // A null player goes through ApplyStatuses(null), which finds nothing visible and
            // hides the strip.
            if (player == null) { ApplyStatuses(null); return; }
            statuses.Clear();
            // The same cache rebuild as in CollectProviderStatuses; the two paths share
            // providerPlayer, so switching between players forces GetComponents again.
            if (providerPlayer != player)
            {
                providerPlayer = player;
                providers.Clear();
                selfProviders.Clear();
                foreach (MonoBehaviour behaviour in player.GetComponents<MonoBehaviour>())
                {
                    ITargetStatusProvider provider = behaviour as ITargetStatusProvider;
                    if (provider != null) providers.Add(provider);
                    ILocalPlayerStatusProvider selfProvider = behaviour as ILocalPlayerStatusProvider;
                    if (selfProvider != null) selfProviders.Add(selfProvider);
                }
            }
            // Each provider receives the cap, and the loop stops once the list reaches it.
            for (int i = 0; i < selfProviders.Count && statuses.Count < maximumStatuses; ++i)
                selfProviders[i].CollectLocalPlayerStatuses(statuses, maximumStatuses);
            // Called even when the cap is already reached; any extra entries are cut off by
            // ApplyStatuses.
            BloodboundRuntime.CollectLocalPlayerStatuses(player, statuses, maximumStatuses);
            // Compacting before the buff loop keeps entries without an icon from counting toward
            // the cap and crowding out buffs.
            CompactUsableStatuses();

            if (player.skills != null)
            {
                for (int i = 0; i < player.skills.buffs.Count && statuses.Count < maximumStatuses; ++i)
                {
                    Buff buff = player.skills.buffs[i];
                    // Buffs with zero or negative remaining time or without an image are skipped.
                    if (HasRemainingTime(buff.BuffTimeRemaining()) && buff.image != null)
                        statuses.Add(new TargetStatusDisplay(buff));
                }
            }
            ApplyStatuses(statuses);
        }

        /// <summary>
        /// Target statuses from providers and the target's displayable buffs,
        /// capped at the configured maximum.
        /// </summary>
        public void Refresh(Player player, Entity entity)
        {
            // Either argument being null hides the strip instead of showing stale icons.
            if (player == null || entity == null) { ApplyStatuses(null); return; }
            statuses.Clear();
            // The provider list is cached per player, so GetComponents is not
            // called for every frame, target, and visible row.
            CollectProviderStatuses(player, entity, maximumStatuses);
            CompactUsableStatuses();

            if (entity.skills != null)
            {
                for (int i = 0; i < entity.skills.buffs.Count && statuses.Count < maximumStatuses; ++i)
                {
                    Buff buff = entity.skills.buffs[i];
                    if (HasRemainingTime(buff.BuffTimeRemaining()) && buff.image != null)
                        statuses.Add(new TargetStatusDisplay(buff));
                }
            }
            ApplyStatuses(statuses);
        }

        private static bool HasRemainingTime(float seconds)
        {
            return seconds > 0f;
        }

        /// <summary>
        /// Moves usable entries to the front of the list: for [A without image, B, C], B goes to
        /// index 0 and C to index 1, giving visible = 2.
        /// </summary>
        private void ApplyStatuses(List<TargetStatusDisplay> values)
        {
            int visible = 0;
            if (values != null)
            {
                for (int i = 0; i < values.Count && visible < maximumStatuses; ++i)
                {
                    TargetStatusDisplay status = values[i];
                    if (status.image == null) continue;
                    // The status lists are reused; overwriting only the
                    // active prefix keeps this cheap.
                    if (visible != i) values[visible] = status;
                    ++visible;
                }
            }
            if (visible == 0) { Hide(); return; }

            gameObject.SetActive(true);
            // With gaps of 2 pixels: 3 icons give 1 row and a height of 30; 8 icons give 2 rows
            // and 2*30 + 1*2 = 62.
            int rows = Mathf.CeilToInt(visible / (float)Columns);
            CurrentHeight = rows * IconSize + (rows - 1) * 2f;
            // Width stays at 220 whatever the count; only the height follows the rows.
            rect.sizeDelta = new Vector2(220f, CurrentHeight);
            for (int i = 0; i < slots.Count; ++i)
            {
                // Slots beyond the visible count are hidden so icons from an earlier, longer list
                // do not stay on screen.
                if (i < visible) slots[i].Show(values[i]);
                else slots[i].Hide();
            }
        }

        /// <summary>
        /// Stable in-place compaction: [X, null-image, Y] becomes [X, Y], and the tail is removed
        /// in one RemoveRange call.
        /// </summary>
        private void CompactUsableStatuses()
        {
            int write = 0;
            for (int read = 0; read < statuses.Count; ++read)
            {
                TargetStatusDisplay status = statuses[read];
                if (status.image != null) statuses[write++] = status;
            }
            if (write < statuses.Count) statuses.RemoveRange(write, statuses.Count - write);
        }

        /// <summary>
        /// Target-side counterpart of the RefreshPlayer collection; it shares the same provider
        /// cache.
        /// </summary>
        private void CollectProviderStatuses(Player player, Entity target, int maximum)
        {
            if (providerPlayer != player)
            {
                providerPlayer = player;
                providers.Clear();
                selfProviders.Clear();
                foreach (MonoBehaviour behaviour in player.GetComponents<MonoBehaviour>())
                {
                    ITargetStatusProvider provider = behaviour as ITargetStatusProvider;
                    if (provider != null) providers.Add(provider);
                    ILocalPlayerStatusProvider selfProvider = behaviour as ILocalPlayerStatusProvider;
                    if (selfProvider != null) selfProviders.Add(selfProvider);
                }
            }

            for (int i = 0; i < providers.Count && statuses.Count < maximum; ++i)
                providers[i].CollectTargetStatuses(target, statuses, maximum);
            // The static runtimes run after the providers whatever the count so far, and
            // ApplyStatuses trims any overflow.
            BoltmasterLockOnRuntime.CollectTargetStatuses(player, target, statuses, maximum);
            BloodboundRuntime.CollectTargetStatuses(player, target, statuses, maximum);
        }
    }

    /// <summary>
    /// One pooled icon cell: the root Image is the tinted backing and also holds the tooltip, with
    /// the icon and two text overlays as children.
    /// </summary>
    internal sealed class WTAuraSlot
    {
        /// <summary>
        /// Backings differ only slightly in tint by polarity; any polarity other than positive or
        /// negative uses the neutral one.
        /// </summary>
        private static readonly Color NeutralBacking = new Color(0.12f, 0.11f, 0.09f, 0.95f);
        private static readonly Color PositiveBacking = new Color(0.12f, 0.14f, 0.10f, 0.95f);
        private static readonly Color NegativeBacking = new Color(0.15f, 0.10f, 0.09f, 0.95f);

        public GameObject root;
        private Image icon;
        private Image backing;
        private Text durationText;
        private Text stackText;
        private UIShowToolTip tooltip;
        // GetComponent/AddComponent is a native-to-managed lookup. Resolve it
        // once while building the fixed eight-slot pool; this provider-backed
        // status pipeline can run every frame.
        private string lastDuration;
        /// <summary>
        /// Both remember the last string written; null means nothing has been written since the
        /// last Hide, which forces the next Show to write.
        /// </summary>
        private string lastTooltip;

        public static WTAuraSlot Create(RectTransform parent)
        {
            GameObject go = new GameObject("Aura", typeof(RectTransform), typeof(Image), typeof(UIShowToolTip));
            go.layer = parent.gameObject.layer;
            RectTransform rt = go.GetComponent<RectTransform>();
            rt.SetParent(parent, false);
            rt.sizeDelta = new Vector2(WTUnitAuraStrip.IconSize, WTUnitAuraStrip.IconSize);
            Image bg = go.GetComponent<Image>(); bg.color = NeutralBacking;

            GameObject iconGo = new GameObject("Icon", typeof(RectTransform), typeof(Image)) { layer = go.layer };
            RectTransform iconRt = iconGo.GetComponent<RectTransform>();
            iconRt.SetParent(go.transform, false);
            iconRt.anchorMin = Vector2.zero; iconRt.anchorMax = Vector2.one;
            iconRt.offsetMin = new Vector2(1f, 1f); iconRt.offsetMax = new Vector2(-1f, -1f);
            // The icon does not take raycasts, so pointer events reach the root, where the tooltip
            // component lives.
            Image icon = iconGo.GetComponent<Image>(); icon.raycastTarget = false;

            Text duration = CreateOverlayText(go.transform, "Duration", 10, TextAnchor.LowerCenter);
            Text stacks = CreateOverlayText(go.transform, "Stacks", 9, TextAnchor.LowerRight);

            WTAuraSlot slot = new WTAuraSlot();
            slot.root = go; slot.backing = bg; slot.icon = icon; slot.durationText = duration; slot.stackText = stacks; slot.tooltip = go.GetComponent<UIShowToolTip>();
            go.SetActive(false);
            return slot;
        }

        private static Text CreateOverlayText(Transform parent, string name, int size, TextAnchor alignment)
        {
            GameObject go = new GameObject(name, typeof(RectTransform), typeof(Text), typeof(Outline)) { layer = parent.gameObject.layer };
            RectTransform rt = go.GetComponent<RectTransform>();
            rt.SetParent(parent, false);
            rt.anchorMin = Vector2.zero; rt.anchorMax = Vector2.one;
            rt.offsetMin = Vector2.zero; rt.offsetMax = Vector2.zero;
            Text text = go.GetComponent<Text>();
            // Uses Unity's built-in font so the overlays need no font asset.
            text.font = Resources.GetBuiltinResource<Font>("LegacyRuntime.ttf");
            text.fontSize = size; text.fontStyle = FontStyle.Bold; text.alignment = alignment;
            text.color = Color.white; text.raycastTarget = false;
            Outline outline = go.GetComponent<Outline>(); outline.effectColor = Color.black;
            // A one-pixel black outline keeps white text readable over any icon.
            outline.effectDistance = new Vector2(1f, -1f);
            return text;
        }

        public void SetTooltipPrefab(GameObject prefab)
        {
            // A slot without a tooltip component simply keeps no prefab.
            if (tooltip != null) tooltip.tooltipPrefab = prefab;
        }

        public void Hide()
        {
            // A stale full-alpha icon is a real "effect still present" lie if a
            // slot is showing the next frame.
            if (root.activeSelf) root.SetActive(false);
            // Clearing the caches makes the next Show rewrite the duration and tooltip, even if
            // the same strings come back.
            lastDuration = null;
            lastTooltip = null;
        }

        public void Show(TargetStatusDisplay status)
        {
            // A status without an image hides the slot instead of showing an empty backing.
            if (status.image == null) { Hide(); return; }
            root.SetActive(true);
            backing.color = status.polarity == TargetStatusPolarity.Positive ? PositiveBacking :
                            status.polarity == TargetStatusPolarity.Negative ? NegativeBacking : NeutralBacking;
            icon.sprite = status.image;
            icon.color = Color.white;
            icon.enabled = true;
            // Remaining time never goes below zero: if timeEnd is 100.0 and NetworkTime.time is
            // 97.5, remaining is 2.5; once the time passes timeEnd it is 0, which FormatDuration
            // turns into empty text.
            float remaining = NetworkTime.time >= status.timeEnd ? 0f : (float)(status.timeEnd - NetworkTime.time);
            string duration = FormatDuration(remaining);
            if (duration != lastDuration)
            {
                durationText.text = duration;
                lastDuration = duration;
            }
            int count = StackCount(status);
            // A count of 0 or 1 shows no number.
            string stacks = count > 1 ? count.ToString() : "";
            if (stackText.text != stacks) stackText.text = stacks;
            // The tooltip is rebuilt only while it is visible or on the first Show after a Hide,
            // so unhovered slots do no string work.
            if (tooltip != null && (tooltip.IsVisible() || lastTooltip == null))
            {
                // UIShowToolTip rebuilds the same Buff.ToolTip on every frame
                // while hovered. Preserve the complete status and its normal
                // tooltip chrome, but allocate only when the payload changes.
                string toolTip = status.isBuff ? status.buff.ToolTip() : status.toolTip;
                // The tooltip begins with the same duration string shown on the icon, which can be
                // empty for an expired status.
                string text = duration + "\n" + toolTip;
                if (text != lastTooltip)
                {
                    tooltip.text = text;
                    lastTooltip = text;
                }
            }
        }

        private static int StackCount(TargetStatusDisplay status)
        {
            // An explicit stack count above 1 wins; otherwise only buffs are checked, for example
            // a Predator Rhythm buff at level 3 shows 3.
            if (status.stacks > 1) return status.stacks;
            if (!status.isBuff) return 0;
            Buff buff = status.buff;
            // A first-level Predator Rhythm is not a stack.
            return buff.name == "Predator Rhythm" && buff.level > 1 ? buff.level : 0;
        }

        private static string FormatDuration(float seconds)
        {
            // Expired or zero-length statuses show no text.
            if (seconds <= 0f) return "";
            // Use second resolution once no human reads tenths: this display
            // otherwise invalidates every slot every frame. Tenths are shown
            // only for the last ten seconds of a status.
            if (seconds >= 60f) return Mathf.FloorToInt(seconds / 60f) + "m";
            if (seconds >= 10f) return Mathf.FloorToInt(seconds).ToString();
            return seconds.ToString("0.0", CultureInfo.InvariantCulture);
        }
    }
}
