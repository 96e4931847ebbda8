/*
 * Stores an enemy nameplate mode in PlayerPrefs and answers, for each enemy, whether its name and
 * health bar should show. Modes are ordered so that each higher value adds to the one below: 0
 * shows the target only, 1 adds nearby hostile health, and 2 also adds nearby hostile names. A
 * settings label can be attached, and it is rewritten when the mode is cycled or the localization
 * language changes.
 */
using UnityEngine;
using UnityEngine.UI;
using quaviNix;

namespace ElriTec
{
    public static class WTEnemyNameplates
    {
        public const string PrefsKey = "WT_EnemyNameplateMode";
        public const int TargetOnly = 0;
        public const int NearbyHealth = 1;
        public const int NearbyNamesAndHealth = 2;
        public const float NearbyDistance = 24f;
        static Text attachedLabel; static bool localizationSubscribed;
        /// <summary>
        /// Out-of-range stored values are clamped, so 7 reads as 2 and -3 reads as 0.
        /// </summary>
        public static int CurrentMode { get { return Mathf.Clamp(PlayerPrefs.GetInt(PrefsKey, TargetOnly), 0, NearbyNamesAndHealth); } }
        /// <summary>
        /// Wraps 2 back to 0. Any value outside 0..2 also resets to 0.
        /// </summary>
        public static int NextMode(int mode) { return (mode < NearbyNamesAndHealth && mode >= TargetOnly) ? mode + 1 : TargetOnly; }
        /// <summary>
        /// A targeted entity always shows its name. Otherwise the name needs mode 2, a hostile
        /// entity and a distance within the limit, with the limit itself counting as inside.
        /// </summary>
        public static bool ShowName(int mode, bool targeted, bool hostile, float distance, float maximumDistance) { return targeted || (mode >= NearbyNamesAndHealth && hostile && distance <= maximumDistance); }
        /// <summary>
        /// Same rule as names, but from mode 1 onward, so mode 1 shows nearby health bars without
        /// names.
        /// </summary>
        public static bool ShowHealth(int mode, bool targeted, bool hostile, float distance, float maximumDistance) { return targeted || (mode >= NearbyHealth && hostile && distance <= maximumDistance); }
        public static void Cycle() { PlayerPrefs.SetInt(PrefsKey, NextMode(CurrentMode)); PlayerPrefs.Save(); RefreshLabel(); }
        /// <summary>
        /// The language subscription is made at most once, however many labels are attached. A
        /// later call only replaces the label that gets refreshed.
        /// </summary>
        public static void AttachLabel(Text label) { attachedLabel = label; if (!localizationSubscribed) { WTLocalization.LanguageChanged += OnLanguageChanged; localizationSubscribed = true; } RefreshLabel(); }
        static void OnLanguageChanged(string language) { RefreshLabel(); }
        static void RefreshLabel() { if (attachedLabel == null) return; string value; switch (CurrentMode) { case NearbyHealth: value = GetOrFallback("ui.enemy_nameplates_health", "Nearby health bars"); break; case NearbyNamesAndHealth: value = GetOrFallback("ui.enemy_nameplates_all", "Nearby names + health"); break; default: value = GetOrFallback("ui.enemy_nameplates_target", "Target only"); break; } attachedLabel.text = GetOrFallback("ui.enemy_nameplates", "Enemy nameplates") + ": " + value; }
        /// <summary>
        /// A blank lookup, or one that returns the key itself, counts as missing, and the English
        /// fallback is used instead.
        /// </summary>
        static string GetOrFallback(string key, string fallback) { string value = WTLocalization.Get(key); return !string.IsNullOrWhiteSpace(value) && value != key ? value : fallback; }
    }
}
