/*
 * Turns a legacy Text that showed money into a row of per-denomination amount texts with coin
 * icons. On first use through Awake, AttachToLegacyText, SetPrefix or SetBronze, BuildIfNeeded
 * adds a horizontal layout to the Text's object. It then creates a prefix label and gold, silver
 * and bronze groups as children, copies the font settings from the Text, and blanks and disables
 * the Text. SetBronze splits a bronze total and hides each group whose part is zero, but keeps the
 * bronze group for a zero total. The built flag limits construction to once per component.
 */
using System;
using UnityEngine;
using UnityEngine.UI;

namespace quaviNix
{
    /// <summary>
    /// Runtime-composed gold/silver/bronze display. It replaces a legacy Text with a horizontal
    /// row of amount texts and coin icons built at runtime. The stored amount remains one bronze
    /// integer, so no currency is split, duplicated, or rebalanced here.
    /// </summary>
    public sealed class WTCurrencyDisplay : MonoBehaviour
    {
        /// <summary>
        /// Paths are relative to a Resources folder and have no extension. A missing sprite logs an
        /// error, but the icon is still created, just without a sprite.
        /// </summary>
        const string GoldTextureResource = "UI/Currency/WT_Coin_Gold";
        const string SilverTextureResource = "UI/Currency/WT_Coin_Silver";
        const string BronzeTextureResource = "UI/Currency/WT_Coin_Bronze";
        const float DefaultIconSize = 15f;
        const float DefaultOuterSpacing = 5f;
        const float DefaultNumberIconSpacing = 1f;

        /// <summary>
        /// These are public and so show in the inspector, but BuildIfNeeded overwrites every one of
        /// them with the objects it creates.
        /// </summary>
        public GameObject goldGroup;
        public GameObject silverGroup;
        public GameObject bronzeGroup;
        public Text goldAmount;
        public Text silverAmount;
        public Text bronzeAmount;
        public Image goldIcon;
        public Image silverIcon;
        public Image bronzeIcon;
        public Text prefixLabel;

        Text legacyText;
        HorizontalLayoutGroup rootLayout;
        bool built;

        [Serializable]
        public struct Parts { public long gold, silver, bronze; }

        /// <summary>
        /// There is no platinum here, so everything above gold stays in the gold part. Example:
        /// 1,234,567 bronze gives 123 gold, 4,567 / 100 = 45 silver and 67 bronze. Negative input
        /// becomes zero.
        /// </summary>
        public static Parts Split(long totalBronze)
        {
            totalBronze = Math.Max(0, totalBronze);
            return new Parts { gold = totalBronze / 10000, silver = (totalBronze % 10000) / 100, bronze = totalBronze % 100 };
        }

        public static WTCurrencyDisplay AttachToLegacyText(Text legacy, string prefix = null)
        {
            if (legacy == null) return null;
            // An existing display on the same object is reused, so repeated calls do not stack
            // components.
            WTCurrencyDisplay display = legacy.GetComponent<WTCurrencyDisplay>();
            if (display == null) display = legacy.gameObject.AddComponent<WTCurrencyDisplay>();
            // If Awake already built the display during AddComponent, this returns at once and
            // SetPrefix below applies the prefix.
            display.BuildIfNeeded(legacy, prefix);
            display.SetPrefix(prefix);
            return display;
        }

        void Awake()
        {
            // Builds at once when the object already has a Text; otherwise building waits for a
            // later call that finds one.
            Text source = GetComponent<Text>();
            if (source != null) BuildIfNeeded(source, null);
        }

        public void SetPrefix(string prefix)
        {
            // Populated messages can arrive before a delayed initial OnEnable. Build the
            // display lazily rather than silently dropping the first prefix/value update.
            if (!built) { Text source = GetComponent<Text>(); if (source != null) BuildIfNeeded(source, prefix); }
            if (prefixLabel == null) return;
            // A null or whitespace-only prefix hides the label rather than leaving an empty gap in
            // the row.
            bool visible = !string.IsNullOrWhiteSpace(prefix);
            prefixLabel.gameObject.SetActive(visible);
            if (visible) prefixLabel.text = prefix;
        }

        public void SetBronze(long totalBronze)
        {
            // If the object has no Text, the fields stay null and Set skips them, so the value is
            // silently not shown.
            if (!built) { Text source = GetComponent<Text>(); if (source != null) BuildIfNeeded(source, null); }
            Parts parts = Split(totalBronze);
            // The bronze group stays visible for a zero total so the row reads "0" with a bronze
            // coin instead of being empty.
            bool zero = parts.gold == 0 && parts.silver == 0 && parts.bronze == 0;
            Set(goldGroup, goldAmount, parts.gold, parts.gold > 0);
            Set(silverGroup, silverAmount, parts.silver, parts.silver > 0);
            Set(bronzeGroup, bronzeAmount, parts.bronze, parts.bronze > 0 || zero);
        }

        void BuildIfNeeded(Text source, string prefix)
        {
            if (built) return;
            legacyText = source;

            rootLayout = GetComponent<HorizontalLayoutGroup>();
            if (rootLayout == null) rootLayout = gameObject.AddComponent<HorizontalLayoutGroup>();
            rootLayout.spacing = DefaultOuterSpacing;
            // Keeps the legacy Text's horizontal side but always centres the row vertically.
            rootLayout.childAlignment = ToMiddleAlignment(source.alignment);
            rootLayout.childControlWidth = true;
            rootLayout.childControlHeight = true;
            rootLayout.childForceExpandWidth = false;
            rootLayout.childForceExpandHeight = false;
            rootLayout.padding = new RectOffset(0, 0, 0, 0);

            // Children are created in the order prefix, gold, silver, bronze, and the horizontal
            // layout places them left to right in that order.
            prefixLabel = CreateText(transform, "Prefix", source);
            goldGroup = CreateDenomination(transform, "Gold", source, out goldAmount, out goldIcon, LoadSprite(GoldTextureResource));
            silverGroup = CreateDenomination(transform, "Silver", source, out silverAmount, out silverIcon, LoadSprite(SilverTextureResource));
            bronzeGroup = CreateDenomination(transform, "Bronze", source, out bronzeAmount, out bronzeIcon, LoadSprite(BronzeTextureResource));
            // Tints only the bronze icon; the gold and silver sprites keep the default white tint.
            bronzeIcon.color = new Color32(196, 122, 67, 255);

            // The legacy Text is cleared and disabled rather than destroyed, and it stays the
            // source that any later lookups find.
            legacyText.text = "";
            legacyText.enabled = false;
            // Set before SetPrefix and SetBronze so that their lazy-build checks do not start
            // construction again.
            built = true;
            SetPrefix(prefix);
            SetBronze(0);
        }

        static GameObject CreateDenomination(Transform parent, string name, Text source, out Text amount, out Image icon, Sprite sprite)
        {
            GameObject group = new GameObject(name + "Group", typeof(RectTransform), typeof(HorizontalLayoutGroup), typeof(ContentSizeFitter));
            group.transform.SetParent(parent, false);

            HorizontalLayoutGroup layout = group.GetComponent<HorizontalLayoutGroup>();
            layout.spacing = DefaultNumberIconSpacing;
            layout.childAlignment = TextAnchor.MiddleLeft;
            layout.childControlWidth = true;
            layout.childControlHeight = true;
            layout.childForceExpandWidth = false;
            layout.childForceExpandHeight = false;
            layout.padding = new RectOffset(0, 0, 0, 0);

            ContentSizeFitter fitter = group.GetComponent<ContentSizeFitter>();
            fitter.horizontalFit = ContentSizeFitter.FitMode.PreferredSize;
            fitter.verticalFit = ContentSizeFitter.FitMode.PreferredSize;

            amount = CreateText(group.transform, "Amount", source);

            // The LayoutElement holds the icon at 15 by 15 units with no flexible growth, so the
            // coin does not stretch with the text.
            GameObject iconObject = new GameObject("Icon", typeof(RectTransform), typeof(Image), typeof(LayoutElement));
            iconObject.transform.SetParent(group.transform, false);
            icon = iconObject.GetComponent<Image>();
            icon.sprite = sprite;
            icon.preserveAspect = true;
            icon.raycastTarget = false;

            LayoutElement element = iconObject.GetComponent<LayoutElement>();
            element.minWidth = DefaultIconSize;
            element.minHeight = DefaultIconSize;
            element.preferredWidth = DefaultIconSize;
            element.preferredHeight = DefaultIconSize;
            element.flexibleWidth = 0f;
            element.flexibleHeight = 0f;
            return group;
        }

        static Text CreateText(Transform parent, string name, Text source)
        {
            GameObject textObject = new GameObject(name, typeof(RectTransform), typeof(Text), typeof(ContentSizeFitter));
            textObject.transform.SetParent(parent, false);

            Text text = textObject.GetComponent<Text>();
            text.font = source.font;
            text.fontSize = source.fontSize;
            text.fontStyle = source.fontStyle;
            text.color = source.color;
            text.material = source.material;
            text.alignment = TextAnchor.MiddleLeft;
            // Overflow on both axes keeps long amounts from wrapping or being clipped, and the
            // size fitter then grows the text to fit.
            text.horizontalOverflow = HorizontalWrapMode.Overflow;
            text.verticalOverflow = VerticalWrapMode.Overflow;
            text.raycastTarget = false;

            ContentSizeFitter fitter = textObject.GetComponent<ContentSizeFitter>();
            fitter.horizontalFit = ContentSizeFitter.FitMode.PreferredSize;
            fitter.verticalFit = ContentSizeFitter.FitMode.PreferredSize;
            return text;
        }

        static Sprite LoadSprite(string resourcePath)
        {
            Sprite sprite = Resources.Load<Sprite>(resourcePath);
            if (sprite == null)
                Debug.LogError("WTCurrencyDisplay could not load currency icon at Resources/" + resourcePath);
            return sprite;
        }

        static void Set(GameObject group, Text amount, long value, bool visible)
        {
            if (group != null) group.SetActive(visible);
            // The amount text is updated even while its group is hidden, so it is already current
            // when the group shows again.
            if (amount != null) amount.text = value.ToString();
        }

        static TextAnchor ToMiddleAlignment(TextAnchor source)
        {
            // The vertical part is dropped. Any upper, middle or lower centre anchor gives
            // MiddleCenter, any right anchor gives MiddleRight, and all other values give
            // MiddleLeft.
            switch (source)
            {
                case TextAnchor.UpperCenter:
                case TextAnchor.MiddleCenter:
                case TextAnchor.LowerCenter:
                    return TextAnchor.MiddleCenter;
                case TextAnchor.UpperRight:
                case TextAnchor.MiddleRight:
                case TextAnchor.LowerRight:
                    return TextAnchor.MiddleRight;
                default:
                    return TextAnchor.MiddleLeft;
            }
        }
    }
}
