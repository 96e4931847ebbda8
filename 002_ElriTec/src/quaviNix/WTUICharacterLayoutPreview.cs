/*
 * Lets a layout preview host show the character sheet without live game data. It exposes two
 * windows: Character, with Collapsed and Expanded states, and DistributeStats, which uses
 * Character as its context. Build must run first, since Show, Apply, RefreshPresentation and Hide
 * all do nothing while the sheet is null.
 */
using UnityEngine;
using UnityEngine.UI;

namespace quaviNix
{
    public sealed class WTUICharacterLayoutPreview : WTUILayoutPreviewSource
    {
        UICharacterSheet sheet;

        /// <summary>
        /// Returns a new array on each read.
        /// </summary>
        public override WTUILayoutWindowInfo[] Windows
        {
            get
            {
                return new[]
                {
                    new WTUILayoutWindowInfo { id = "Character", displayName = "Character Sheet", states = new[] { "Collapsed", "Expanded" } },
                    new WTUILayoutWindowInfo { id = "DistributeStats", displayName = "Distribute Stats", states = new[] { "Default" }, contextWindowId = "Character" }
                };
            }
        }

        /// <summary>
        /// Reuses components already on the host or adds them. It also creates an Attributes Text
        /// if the info has none, so the sheet's preview build has a target.
        /// </summary>
        public override void Build(GameObject host)
        {
            sheet = host.GetComponent<UICharacterSheet>();
            if (sheet == null) sheet = host.AddComponent<UICharacterSheet>();
            UICharacterInfo info = host.GetComponent<UICharacterInfo>();
            if (info == null) info = host.AddComponent<UICharacterInfo>();
            info.panel = host;
            if (info.attributesText == null)
            {
                GameObject text = new GameObject("Attributes",
                    typeof(RectTransform), typeof(Text));
                text.transform.SetParent(host.transform, false);
                info.attributesText = text.GetComponent<Text>();
            }
            sheet.BuildForLayoutPreview(info);
        }

        public override void Show(string windowId, string state, bool showContext)
        {
            if (sheet == null) return;
            bool distribution = windowId == "DistributeStats";
            // The state only matters for Character; DistributeStats has only the Default state.
            if (!distribution) sheet.SetStatsExpanded(state == "Expanded");
            sheet.SetDistributionPreviewVisible(distribution);
            // The sheet is always shown for Character, and for DistributeStats only when context
            // is requested.
            sheet.SetSheetVisible(!distribution || showContext);
        }

        public override void Apply(WTUILayout layout, string windowId, string state)
        {
            if (sheet != null) sheet.ApplyLayoutPreview(layout);
        }

        public override void RefreshPresentation()
        {
            if (sheet != null) sheet.RefreshEditorPresentation();
        }

        public override void Hide()
        {
            if (sheet == null) return;
            sheet.SetDistributionPreviewVisible(false);
            sheet.SetSheetVisible(false);
        }
    }
}
