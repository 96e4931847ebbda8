/*
 * Turns a contract tier into a localized tracker label and a colour, and maps progress and
 * thresholds onto a 0–1 bar. Fill and Tick share the same scale, so tick marks line up with the
 * fill.
 */
using UnityEngine;

namespace quaviNix
{
    public static class WTContractTrackerMilestones
    {
        public static string Label(AdventurerGuildContractTier tier)
        {
            switch (tier)
            {
                case AdventurerGuildContractTier.Minimum: return ElriTec.WTLocalization.Get("contract.tracker.min");
                case AdventurerGuildContractTier.Goal: return ElriTec.WTLocalization.Get("contract.tracker.goal");
                case AdventurerGuildContractTier.Maximum: return ElriTec.WTLocalization.Get("contract.tracker.max");
                default: return ElriTec.WTLocalization.Get("contract.tracker.in_progress");
            }
        }

        /// <summary>
        /// The three named tiers get red, green and purple; any other value falls back to grey.
        /// </summary>
        public static Color ColorFor(AdventurerGuildContractTier tier)
        {
            switch (tier)
            {
                case AdventurerGuildContractTier.Minimum: return new Color(0.74f, 0.16f, 0.14f, 1f);
                case AdventurerGuildContractTier.Goal: return new Color(0.15f, 0.55f, 0.28f, 1f);
                case AdventurerGuildContractTier.Maximum: return new Color(0.58f, 0.34f, 0.78f, 1f);
                default: return new Color(0.42f, 0.42f, 0.40f, 1f);
            }
        }

        /// <summary>
        /// A maximum of zero or less returns 0 to avoid dividing by it. Negative progress counts as
        /// 0, and the result is clamped: 30/40 gives 0.75 and 50/40 gives 1.
        /// </summary>
        public static float Fill(int progress, int maximum)
        {
            if (maximum <= 0) return 0f;
            if (progress < 0) progress = 0;
            return Mathf.Clamp01(progress / (float)maximum);
        }

        /// <summary>
        /// Uses the same scale as Fill, so a threshold of 20 out of 40 puts the tick at 0.5.
        /// </summary>
        public static float Tick(int threshold, int maximum)
        {
            if (maximum <= 0) return 0f;
            return Mathf.Clamp01(threshold / (float)maximum);
        }
    }
}
