/*
 * Loads JSON string tables from the Resources "Localization" folder on first use (Bootstrap forces
 * this before the first scene) and resolves keys in the current language, then English, then the
 * key itself with a one-time warning. The chosen language is saved in PlayerPrefs and announced
 * through LanguageChanged. WTLocalizedText components listen to that event while enabled and
 * reapply their text. The class also maps fixed English server messages onto keys, turns weapon
 * category names into labels, and works around missing glyphs twice: it adds a fallback TMP font
 * at startup, and it swaps a single TMP text for a legacy Text child when its font cannot draw the
 * string.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;
using UnityEngine.UI;
using TMPro;

namespace ElriTec
{
    /// <summary>
    /// String table for user-visible gameplay/UI copy, loaded from the
    /// Localization resources. English is the fallback; Polish, German,
    /// Brazilian Portuguese, Spanish, French and Czech fall back to English
    /// for missing keys.
    /// </summary>
    public static class WTLocalization
    {
        /// <summary>
        /// PlayerPrefs key for the saved language; the stored value passes through Normalize on
        /// load, so unknown codes become English.
        /// </summary>
        public const string PreferenceKey = "WT.Language";
        public const string English = "en";
        public const string Polish = "pl";
        public const string German = "de";
        public const string PortugueseBrazil = "pt-BR";
        public const string Spanish = "es";
        public const string French = "fr";
        public const string Czech = "cs";

        /// <summary>
        /// Field names must match the JSON for JsonUtility. Several files may declare the same
        /// language; their entries are merged.
        /// </summary>
        [Serializable] private class WTLocalizationFile { public string language; public WTLocalizationEntry[] entries; }
        [Serializable] private class WTLocalizationEntry { public string key; public string text; }

        /// <summary>
        /// Language code to key to text, filled once by EnsureLoaded.
        /// </summary>
        private static readonly Dictionary<string, Dictionary<string, string>> tables =
            new Dictionary<string, Dictionary<string, string>>();
        /// <summary>
        /// Keys already warned about, so each missing key logs only once per session.
        /// </summary>
        private static readonly System.Collections.Generic.HashSet<string> warnedMissingEnglish =
            new System.Collections.Generic.HashSet<string>();
        /// <summary>
        /// Set before loading begins and never reset, so Resources are read only once.
        /// </summary>
        private static bool loaded;
        private static string current = English;
        /// <summary>
        /// Raised only by SetLanguage, and only when the normalized code actually changes.
        /// </summary>
        public static event Action<string> LanguageChanged;

        public static string Current
        {
            // Loading first ensures the saved preference or system language is applied before the
            // value is read.
            get { EnsureLoaded(); return current; }
        }

        public static string FormatDecimal(float value)
        {
            EnsureLoaded();
            // Polish uses the pl-PL culture and every other language the invariant one, so 1.5
            // shows as "1,5" in Polish and "1.5" otherwise. The format keeps at most two decimals,
            // and 2.0 shows as "2".
            CultureInfo culture = current == Polish ? CultureInfo.GetCultureInfo("pl-PL") : CultureInfo.InvariantCulture;
            return value.ToString("0.##", culture);
        }

        /// <summary>
        /// Runs before the first scene loads, so the tables and fallback fonts are ready before any
        /// UI asks for text.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        private static void Bootstrap()
        {
            EnsureLoaded();
            InstallReadableFallback();
        }

        /// <summary>Formats a comma-separated list of weapon categories as localized labels.</summary>
        public static string FormatRequiredWeapons(string raw)
        {
            // Null, empty or whitespace-only input yields an empty string.
            if (string.IsNullOrWhiteSpace(raw)) return "";
            // Example: "WeaponBow, WeaponScoutCrossbow" gives the bow and crossbow labels joined
            // by the localized skill.or text.
            string[] pieces = raw.Split(',');
            List<string> labels = new List<string>(pieces.Length);
            for (int i = 0; i < pieces.Length; i++)
            {
                string piece = pieces[i].Trim();
                // Empty pieces from ",," or a trailing comma are skipped rather than producing
                // blank labels.
                if (piece.Length == 0) continue;
                string key = WeaponCategoryKey(piece);
                labels.Add(key != null ? Get(key) : LegacyWeaponLabel(piece));
            }
            // The separator is used exactly as translated, so any spaces around it must be in the
            // table entry.
            return string.Join(Get("skill.or"), labels);
        }

        public static string WeaponCategoryLabel(string category)
        {
            // Null for unknown categories; callers such as WTCreatorCopy.Weapon supply their own
            // fallback.
            string key = WeaponCategoryKey(category);
            return key == null ? null : Get(key);
        }

        /// <summary>
        /// Matching is exact and case-sensitive; several aliases share one key.
        /// </summary>
        private static string WeaponCategoryKey(string category)
        {
            switch (category)
            {
                case "WeaponWarriorSword":
                case "WeaponSword": return "item.one_handed_sword";
                case "WeaponWarriorTwoHandedSword": return "item.two_handed_sword";
                case "WeaponWarriorTwoHandedAxe": return "item.two_handed_axe";
                case "WeaponScoutBow":
                case "WeaponBow": return "item.bow";
                case "WeaponScoutCrossbow": return "item.crossbow";
                case "WeaponMageStaff":
                case "WeaponStaff": return "item.staff";
                case "WeaponAcolyteHolyStaff": return "item.holy_staff";
                case "WeaponAcolyteHammer": return "item.hammer";
                case "WeaponScepter": return "item.scepter";
                case "WeaponMageEstoc": return "item.estoc";
                case "WeaponRogueDagger":
                case "WeaponDagger": return "item.dagger";
                case "WeaponRogueClaws": return "item.claws";
                case "Shield": return "item.family.shield";
                case "WeaponWarrior": return "item.weapon.warrior";
                case "WeaponMage": return "item.weapon.mage";
                case "WeaponScout": return "item.weapon.scout";
                case "WeaponRogue": return "item.weapon.rogue";
                case "Weapon": return "item.weapon.any";
                default: return null;
            }
        }

        private static string LegacyWeaponLabel(string category)
        {
            // Only a leading "Weapon" is removed and no spaces are inserted, so
            // "WeaponTwoHandedAxe" becomes "Two-HandedAxe".
            if (category.StartsWith("Weapon")) category = category.Substring("Weapon".Length);
            return category.Replace("OneHanded", "One-Handed").Replace("TwoHanded", "Two-Handed");
        }

        // Adds the bundled fallback font to TextMesh Pro's default font and
        // global fallback list so characters outside the default atlas render.
        public static void InstallReadableFallback()
        {
            TMP_FontAsset fallback = Resources.Load<TMP_FontAsset>("Fonts/WT_NotoSans_Fallback");
            // Without the font asset nothing is changed.
            if (fallback == null) return;
            // The fallback is also added to the default font's own fallback table, not just the
            // global list.
            AddFallback(TMP_Settings.defaultFontAsset, fallback);
            List<TMP_FontAsset> defaults = TMP_Settings.fallbackFontAssets;
            // The Contains checks here and in AddFallback keep repeated calls from adding
            // duplicates.
            if (defaults != null && !defaults.Contains(fallback)) defaults.Add(fallback);
        }

        private static void AddFallback(TMP_FontAsset font, TMP_FontAsset fallback)
        {
            // Skips nulls and a font that would fall back to itself.
            if (font == null || fallback == null || font == fallback) return;
            if (font.fallbackFontAssetTable == null) font.fallbackFontAssetTable = new List<TMP_FontAsset>();
            if (!font.fallbackFontAssetTable.Contains(fallback)) font.fallbackFontAssetTable.Add(fallback);
        }

        public static void SetLanguage(string languageCode)
        {
            EnsureLoaded();
            // Unrecognized codes normalize to English, so SetLanguage("xx") switches to English.
            string next = Normalize(languageCode);
            // No save and no event when the language is unchanged.
            if (next == current) return;
            current = next;
            // Saved at once so that EnsureLoaded picks it up on the next start.
            PlayerPrefs.SetString(PreferenceKey, current);
            PlayerPrefs.Save();
            LanguageChanged?.Invoke(current);
        }

        /// <summary>Game logic can store a key and resolve it at presentation time.</summary>
        public static string Get(string key)
        {
            EnsureLoaded();
            // Null or empty keys resolve to an empty string and are not warned about.
            if (string.IsNullOrEmpty(key)) return "";
            string found;
            if (TryGet(current, key, out found)) return found;
            // Missing entries in the current language fall back to English.
            if (current != English && TryGet(English, key, out found)) return found;
            WarnMissingEnglish(key);
            // The raw key is shown so that a missing entry stays visible on screen.
            return key;
        }

        public static void UseReadableFont(TMP_Text text)
        {
            if (text == null) return;
            // A child with this exact name is reused on later calls instead of a new one being
            // made.
            Transform fallbackTransform = text.transform.Find("WT Localized Fallback");
            Text fallback = fallbackTransform != null ? fallbackTransform.GetComponent<Text>() : null;
            // When the TMP font covers every character, TMP is shown and any earlier fallback
            // child is hidden.
            if (CanRender(text.font, text.text))
            {
                text.enabled = true;
                if (fallback != null) fallback.gameObject.SetActive(false);
                return;
            }
            if (fallback == null)
            {
                // Created once, then stretched to fill the parent's rect with zero offsets.
                GameObject go = new GameObject("WT Localized Fallback", typeof(RectTransform), typeof(Text));
                go.layer = text.gameObject.layer;
                RectTransform rt = go.GetComponent<RectTransform>();
                rt.SetParent(text.transform, false);
                rt.anchorMin = Vector2.zero; rt.anchorMax = Vector2.one;
                rt.offsetMin = Vector2.zero; rt.offsetMax = Vector2.zero;
                fallback = go.GetComponent<Text>();
            }
            fallback.gameObject.SetActive(true);
            // Uses Unity's built-in legacy runtime font.
            fallback.font = Resources.GetBuiltinResource<Font>("LegacyRuntime.ttf");
            fallback.text = text.text;
            // TMP font sizes are floats; the size is rounded and kept at least 1.
            fallback.fontSize = Mathf.Max(1, Mathf.RoundToInt(text.fontSize));
            fallback.color = text.color;
            fallback.alignment = AnchorFor(text.alignment);
            // Overflow on both axes means the fallback neither wraps nor clips, unlike a TMP box
            // with wrapping on.
            fallback.horizontalOverflow = HorizontalWrapMode.Overflow;
            fallback.verticalOverflow = VerticalWrapMode.Overflow;
            fallback.raycastTarget = false;
            fallback.enabled = true;
            // The TMP text stays disabled until a later call finds its font can render the string.
            text.enabled = false;
        }

        private static TextAnchor AnchorFor(TextAlignmentOptions alignment)
        {
            // Only the left and right variants listed map to a side. Top and bottom variants,
            // justified and all others centre, and the vertical anchor is always middle.
            switch (alignment)
            {
                case TextAlignmentOptions.Left:
                case TextAlignmentOptions.BaselineLeft:
                case TextAlignmentOptions.MidlineLeft:
                case TextAlignmentOptions.CaplineLeft:
                    return TextAnchor.MiddleLeft;
                case TextAlignmentOptions.Right:
                case TextAlignmentOptions.BaselineRight:
                case TextAlignmentOptions.MidlineRight:
                case TextAlignmentOptions.CaplineRight:
                    return TextAnchor.MiddleRight;
                default:
                    return TextAnchor.MiddleCenter;
            }
        }

        /// <summary>Conservative script coverage without an extra TMP shaping call.</summary>
        public static bool CanRender(TMP_FontAsset font, string value)
        {
            // A null font always fails; an empty string passes when there is a font.
            if (font == null || string.IsNullOrEmpty(value)) return font != null;
            for (int i = 0; i < value.Length; i++)
            {
                char c = value[i];
                // Only these four whitespace characters are skipped. Each UTF-16 unit, rich-text
                // tag characters included, is checked on its own.
                if (c == ' ' || c == '\n' || c == '\r' || c == '\t') continue;
                // The two true flags let the lookup search fallback fonts and add missing glyphs
                // to the atlas if possible.
                if (!font.HasCharacter(c, true, true)) return false;
            }
            return true;
        }

        /// <summary>Positional arguments keep translations independent of sentence order.</summary>
        public static string Get(string key, params object[] args)
        {
            string pattern = Get(key);
            // With no arguments the pattern is returned as is, so literal braces survive.
            if (args == null || args.Length == 0) return pattern;
            // A malformed pattern or an index past the arguments, e.g. "{1}" with one argument,
            // returns the unformatted pattern.
            try { return string.Format(pattern, args); }
            catch (FormatException) { return pattern; }
        }

        /// <summary>Localizes the stable system copy emitted by the server.</summary>
        public static string PresentSystem(string message)
        {
            // Null or empty messages are returned unchanged.
            if (string.IsNullOrEmpty(message)) return message;
            // Exact, case-sensitive matches for fixed server sentences.
            switch (message)
            {
                case "That Adventurer Guild Contract is not available.": return Get("contract.unavailable");
                case "That Adventurer Guild Contract is no longer offered.": return Get("contract.stale");
                case "Register with the Guild Receptionist before accepting a Contract.": return Get("contract.register_first");
                case "You are now registered with the Adventurers' Guild.": return Get("contract.registered");
                case "You have no Contracts in progress.": return Get("contract.none_in_progress");
                case "Not enough mana": return Get("msg.not_enough_mana");
                case "Out of range": return Get("msg.out_of_range");
                case "Invalid target": return Get("msg.invalid_target");
                case "Not facing target": return Get("msg.not_facing");
                case "Global cooldown": return Get("msg.global_cooldown");
                case "Your class cannot equip this item.": return Get("item.equip_denied.class");
                case "Your specialization cannot equip this item.": return Get("item.equip_denied.spec");
                case "Not enough gold for this enhancement attempt.": return Get("msg.enhance_gold");
                case "This item cannot be enhanced.": return Get("msg.enhance_cannot");
                case "This item's Grade enhancement cap has been reached.": return Get("msg.enhance_cap");
                case "Enhancement rules are not configured for this target level.": return Get("msg.enhance_rules");
                case "Safeguards can only protect attempts to +7, +8, or +9.": return Get("msg.enhance_safeguard_range");
                case "Enhancement Charm is not configured.": return Get("msg.enhance_charm_config");
                case "Enhancement Safeguard is not configured.": return Get("msg.enhance_safeguard_config");
                case "Required enhancement material is missing.": return Get("msg.enhance_material");
                case "Enhancement Charm is missing.": return Get("msg.enhance_charm");
                case "Enhancement Safeguard is missing.": return Get("msg.enhance_safeguard_item");
                case "The selected item changed before enhancement.": return Get("msg.enhance_changed");
                case "Failure: item remains at its current enhancement.": return Get("msg.enhance_fail_keep");
                case "Failure: item loses 1 enhancement level.": return Get("msg.enhance_fail_down");
                case "Failure: Safeguard prevents the reset; item loses 1 enhancement level.": return Get("msg.enhance_fail_safeguard");
                case "Failure: item resets to +0.": return Get("msg.enhance_fail_reset");
                case "Enhancement failed. Item reset to +0.": return Get("msg.enhance_reset");
                case "Can't enter instance without a party.": return Get("msg.instance_party");
                default:
                    // The rest of the text becomes the only argument: "Portal requires level 20"
                    // passes "20".
                    if (message.StartsWith("Portal requires level ", StringComparison.Ordinal)) return Get("msg.portal_level", message.Substring("Portal requires level ".Length));
                    if (message.StartsWith("You learned:\n", StringComparison.Ordinal)) return Get("msg.learned_many", message.Substring("You learned:\n".Length));
                    const string learned = "You learned ";
                    if (message.StartsWith(learned, StringComparison.Ordinal) && message.EndsWith(".", StringComparison.Ordinal))
                    {
                        // Length minus prefix minus the final period: "You learned Fireball."
                        // gives 21 - 12 - 1 = 8, i.e. "Fireball".
                        int count = message.Length - learned.Length - 1;
                        if (count > 0) return Get("msg.learned", message.Substring(learned.Length, count));
                    }
                    const string instancePrefix = "There are already too many ";
                    const string instanceSuffix = " instances. Please try again later.";
                    if (message.StartsWith(instancePrefix, StringComparison.Ordinal) && message.EndsWith(instanceSuffix, StringComparison.Ordinal))
                    {
                        // Whatever lies between prefix and suffix becomes the argument; an empty
                        // middle falls through.
                        int count = message.Length - instancePrefix.Length - instanceSuffix.Length;
                        if (count > 0) return Get("msg.instance_full", message.Substring(instancePrefix.Length, count));
                    }
                    string left;
                    string right;
                    // Example: "Enhancement succeeded: Iron Sword is now +5." gives left "Iron
                    // Sword" and right "5".
                    if (TrySplitTail(message, "Enhancement succeeded: ", " is now +", out left, out right))
                        return Get("msg.enhance_success", left, right);
                    if (TryLevelTail(message, "Enhancement failed. The item remains +", out right))
                        return Get("msg.enhance_remain", right);
                    if (TryLevelTail(message, "Enhancement failed. Safeguard prevented the reset; item is now +", out right))
                        return Get("msg.enhance_safeguard", right);
                    if (TryLevelTail(message, "Enhancement failed. Item is now +", out right))
                        return Get("msg.enhance_down", right);
                    // Messages with no mapping are shown in their original English.
                    return message;
            }
        }

        private static bool TryLevelTail(string message, string prefix, out string level)
        {
            level = null;
            if (!message.StartsWith(prefix, StringComparison.Ordinal) || !message.EndsWith(".", StringComparison.Ordinal)) return false;
            // Takes the text between prefix and final period: "...remains +3." gives "3"; an empty
            // level returns false.
            level = message.Substring(prefix.Length, message.Length - prefix.Length - 1);
            return level.Length > 0;
        }

        private static bool TrySplitTail(string message, string prefix, string middle, out string left, out string right)
        {
            left = null; right = null;
            if (!message.StartsWith(prefix, StringComparison.Ordinal) || !message.EndsWith(".", StringComparison.Ordinal)) return false;
            string rest = message.Substring(prefix.Length, message.Length - prefix.Length - 1);
            // LastIndexOf splits at the final occurrence, so an item name containing the middle
            // text stays intact.
            int split = rest.LastIndexOf(middle, StringComparison.Ordinal);
            // Zero also rejects an empty left part.
            if (split <= 0) return false;
            left = rest.Substring(0, split);
            right = rest.Substring(split + middle.Length);
            return left.Length > 0 && right.Length > 0;
        }

        private static void EnsureLoaded()
        {
            if (loaded) return;
            loaded = true;
            // Cleared before filling so the tables hold only what this single load finds.
            tables.Clear();
            TextAsset[] assets = Resources.LoadAll<TextAsset>("Localization");
            for (int i = 0; i < assets.Length; i++)
            {
                // Null assets and empty files are skipped, as are files without a language or
                // entries below.
                if (assets[i] == null || string.IsNullOrEmpty(assets[i].text)) continue;
                WTLocalizationFile file = JsonUtility.FromJson<WTLocalizationFile>(assets[i].text);
                if (file == null || string.IsNullOrEmpty(file.language) || file.entries == null) continue;
                Dictionary<string, string> table;
                if (!tables.TryGetValue(file.language, out table))
                {
                    table = new Dictionary<string, string>();
                    tables.Add(file.language, table);
                }
                for (int e = 0; e < file.entries.Length; e++)
                {
                    WTLocalizationEntry entry = file.entries[e];
                    if (entry == null || string.IsNullOrEmpty(entry.key)) continue;
                    // Later entries for the same key overwrite earlier ones. Null text is stored
                    // as "", which is returned as found instead of falling back to English.
                    table[entry.key] = entry.text ?? "";
                }
            }
            // An explicit player choice remains authoritative once saved.
            if (PlayerPrefs.HasKey(PreferenceKey)) { current = Normalize(PlayerPrefs.GetString(PreferenceKey, English)); return; }
            // Without a saved choice only a Polish system language is detected; every other system
            // language starts in English.
            current = Application.systemLanguage == SystemLanguage.Polish ? Polish : English;
        }

        private static string Normalize(string languageCode)
        {
            // Comparison is exact and case-sensitive, so "PL" or "pt" become English.
            if (languageCode == Polish) return Polish;
            if (languageCode == German) return German;
            if (languageCode == PortugueseBrazil) return PortugueseBrazil;
            if (languageCode == Spanish) return Spanish;
            if (languageCode == French) return French;
            if (languageCode == Czech) return Czech;
            return English;
        }

        private static bool TryGet(string language, string key, out string text)
        {
            text = null;
            Dictionary<string, string> table;
            // False when the language has no table at all, as well as when the key is absent.
            return tables.TryGetValue(language, out table) && table.TryGetValue(key, out text);
        }

        private static void WarnMissingEnglish(string key)
        {
            // HashSet.Add returns false for a key already warned about.
            if (!warnedMissingEnglish.Add(key)) return;
            Debug.LogWarning("WT localization has no English entry for '" + key + "'.");
        }
    }

    /// <summary>
    /// Localizes the TMP or legacy Text component on this GameObject by key
    /// and refreshes it when the language changes.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class WTLocalizedText : MonoBehaviour
    {
        /// <summary>
        /// Serialized key; while it is empty Apply does nothing and the component's text is left as
        /// it was.
        /// </summary>
        public string key;
        private TMP_Text tmp;
        private Text legacy;

        // Assigns a key at runtime and refreshes the text immediately.
        public void SetKey(string value)
        {
            // Applies at once, even if the component is disabled.
            key = value;
            Cache(); Apply();
        }

        void Awake() { Cache(); }
        /// <summary>
        /// Applying on enable catches up on language changes made while disabled.
        /// </summary>
        void OnEnable() { WTLocalization.LanguageChanged += OnLanguageChanged; Apply(); }
        /// <summary>
        /// Unsubscribing stops the static event from calling into a disabled or destroyed
        /// component.
        /// </summary>
        void OnDisable() { WTLocalization.LanguageChanged -= OnLanguageChanged; }

        private void OnLanguageChanged(string language) { Apply(); }

        private void Cache()
        {
            // Looks up each component only while it is still null.
            if (tmp == null) tmp = GetComponent<TMP_Text>();
            if (legacy == null) legacy = GetComponent<Text>();
        }

        private void Apply()
        {
            if (string.IsNullOrEmpty(key)) return;
            Cache();
            string localized = WTLocalization.Get(key);
            // TMP wins when both components exist; only TMP gets the glyph check and legacy
            // fallback.
            if (tmp != null) { tmp.text = localized; WTLocalization.UseReadableFont(tmp); }
            else if (legacy != null) { legacy.text = localized; }
        }
    }
}
