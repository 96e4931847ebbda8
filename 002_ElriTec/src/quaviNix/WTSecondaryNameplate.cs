using ElriTec;
using TMPro;
using UnityEngine;

namespace quaviNix
{
    /// <summary>
    /// Adds a single localized descriptor line to an existing NameOverlay.
    /// The original Name component remains the source for identity text; this
    /// presentational child never writes game-owned fields.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class WTSecondaryNameplate : MonoBehaviour
    {
        public string secondaryNameplateLocalizationKey;
        public string secondaryNameplateFallback;
        public SecondaryNameplatePlacement placement = SecondaryNameplatePlacement.BelowName;

        [Header("Secondary Styling")]
        [Range(0.4f, 1f)] public float relativeFontSize = 0.82f;
        [Min(0f)] public float verticalGap = 0.12f;
        public Color color = new Color(1f, 0.95f, 0.78f, 1f);

        TextMeshPro secondary;
        float nextRefreshTime;

        /// <summary>
        /// Subscribing here and unsubscribing in OnDisable keeps disabled overlays out of
        /// language-change events.
        /// </summary>
        void OnEnable()
        {
            WTLocalization.LanguageChanged += OnLanguageChanged;
            Refresh();
        }

        void OnDisable()
        {
            WTLocalization.LanguageChanged -= OnLanguageChanged;
        }

        void LateUpdate()
        {
            // Identity strings change rarely, so refresh on a bounded interval
            // instead of every frame.
            if (Time.unscaledTime < nextRefreshTime) return;
            // Uses unscaled time so the refresh still runs while the game is paused or slowed.
            nextRefreshTime = Time.unscaledTime + 0.5f;
            Refresh();
        }

        /// <summary>Resolves one optional secondary descriptor into a sibling of
        /// the existing "NameOverlay" TextMeshPro.</summary>
        public void Refresh()
        {
            TextMeshPro nameplate = FindNameplate();
            if (nameplate == null) return;

            string text = ResolveText();
            // An empty result hides an existing secondary line instead of showing a bare "<>".
            if (string.IsNullOrWhiteSpace(text))
            {
                if (secondary != null) secondary.gameObject.SetActive(false);
                return;
            }

            EnsureSecondary(nameplate);
            secondary.gameObject.SetActive(true);
            secondary.text = "<" + text + ">";

            // Keep the supplemental line visually tied to the original nameplate
            // without replacing or reparenting it.
            secondary.font = nameplate.font;
            secondary.fontSharedMaterial = nameplate.fontSharedMaterial;
            // The serialized size is never allowed below 0.82; for a nameplate of size 4 the line
            // gets 3.28, and never less than 1.6.
            float relativeSize = Mathf.Max(relativeFontSize, 0.82f);
            secondary.fontSize = Mathf.Max(1.6f, nameplate.fontSize * relativeSize);
            secondary.fontStyle = FontStyles.Bold;
            secondary.alignment = TextAlignmentOptions.Center;
            // The colour is fixed here, so the serialized color field does not affect the line.
            secondary.color = new Color(1f, 0.95f, 0.78f, 1f);
            secondary.outlineWidth = 0.25f;
            secondary.outlineColor = new Color(0.04f, 0.03f, 0.02f, 1f);
            secondary.rectTransform.sizeDelta = nameplate.rectTransform.sizeDelta;

            // Place the secondary line from the measured glyph bounds of both
            // lines plus a small gap.
            nameplate.ForceMeshUpdate(false, false);
            secondary.ForceMeshUpdate(false, false);
            float primaryHeight = Mathf.Max(
                nameplate.GetRenderedValues(false).y,
                0.01f);
            float secondaryHeight = Mathf.Max(
                secondary.GetRenderedValues(false).y,
                0.01f);
            // Centres are offset by half of each height plus the gap; heights 0.4 and 0.3 with gap
            // 0.12 give 0.47.
            float computedGap = (primaryHeight + secondaryHeight) * 0.5f + verticalGap;
            secondary.rectTransform.anchoredPosition = new Vector2(
                0f,
                placement == SecondaryNameplatePlacement.BelowName
                    ? -computedGap
                    : computedGap);
            WTLocalization.UseReadableFont(secondary);
        }

        string ResolveText()
        {
            if (!string.IsNullOrWhiteSpace(secondaryNameplateLocalizationKey))
            {
                string localized = WTLocalization.Get(secondaryNameplateLocalizationKey);
                // A lookup that returns the key itself is treated as missing, and the fallback is
                // used.
                if (!string.Equals(localized, secondaryNameplateLocalizationKey,
                    System.StringComparison.Ordinal))
                    return localized;
            }
            return secondaryNameplateFallback ?? "";
        }

        void EnsureSecondary(TextMeshPro nameplate)
        {
            if (secondary != null) return;
            // Reusing an existing child by name avoids creating a duplicate line after the cached
            // reference is lost.
            Transform existing = nameplate.transform.parent.Find("WT Secondary Nameplate");
            if (existing != null) secondary = existing.GetComponent<TextMeshPro>();
            if (secondary != null) return;

            GameObject child = new GameObject("WT Secondary Nameplate",
                typeof(RectTransform), typeof(MeshRenderer), typeof(TextMeshPro),
                typeof(WTNpcOverlayFaceCamera));
            child.layer = nameplate.gameObject.layer;
            // Share the original overlay pivot so the secondary line stays in
            // the same world-space nameplate stack.
            child.transform.SetParent(nameplate.transform.parent, false);
            secondary = child.GetComponent<TextMeshPro>();
            secondary.raycastTarget = false;
        }

        TextMeshPro FindNameplate()
        {
            foreach (TextMeshPro text in GetComponentsInChildren<TextMeshPro>(true))
            {
                // Looks for the child named exactly "NameOverlay", including inactive ones; the
                // first match wins.
                if (text.gameObject.name == "NameOverlay") return text;
            }
            return null;
        }

        void OnLanguageChanged(string language)
        {
            Refresh();
        }
    }
}
