/*
 * Decides page nesting, the Escape action and search matching for the options pages. FirstMatch
 * tests pages in a fixed order through Matches, which compares the query with each page's term
 * list, checking both the raw keys and their localized text.
 */
using System;

namespace ElriTec
{
    /// <summary>Pure decisions for the fixed OPTIONS pages and Escape-chain behavior.</summary>
    public static class WTOptionsPages
    {
        public static bool TryParent(WTOptionsPage page, out WTOptionsPage parent)
        {
            // Only four pages have a parent; every other page reports itself and false.
            if (page == WTOptionsPage.ActionBars || page == WTOptionsPage.UnitFrames) { parent = WTOptionsPage.Display; return true; }
            if (page == WTOptionsPage.Keybindings || page == WTOptionsPage.Macros) { parent = WTOptionsPage.Controls; return true; }
            parent = page; return false;
        }

        public static WTOptionsEscape DecideEscape(WTOptionsPage page, bool inputFocused)
        {
            // The page does not affect the choice; when an input is focused, the first Escape only
            // clears that focus.
            return inputFocused ? WTOptionsEscape.ClearFocus : WTOptionsEscape.CloseOptions;
        }

        public static bool Matches(WTOptionsPage page, string query)
        {
            // An empty or whitespace query matches every page, so FirstMatch then returns General.
            if (string.IsNullOrWhiteSpace(query)) return true;
            string[] terms = Terms(page);
            string needle = query.Trim();
            for (int i = 0; i < terms.Length; i++)
            {
                // Case-insensitive substring test on the trimmed query: "  Chat " becomes "Chat"
                // and is found in the Display key ui.chat_size.
                if (terms[i].IndexOf(needle, StringComparison.OrdinalIgnoreCase) >= 0) return true;
                // Keys with no localized text are skipped.
                string localized = WTLocalization.Get(terms[i]);
                if (!string.IsNullOrEmpty(localized) && localized.IndexOf(needle, StringComparison.OrdinalIgnoreCase) >= 0) return true;
            }
            return false;
        }

        public static WTOptionsPage FirstMatch(string query)
        {
            WTOptionsPage[] pages = {
                WTOptionsPage.General, WTOptionsPage.Display, WTOptionsPage.ActionBars,
                WTOptionsPage.UnitFrames, WTOptionsPage.Controls, WTOptionsPage.Keybindings,
                WTOptionsPage.Macros, WTOptionsPage.Audio, WTOptionsPage.Language
            };
            // Order decides ties: a query matching several pages opens the earliest listed, and a
            // query matching none falls back to General.
            for (int i = 0; i < pages.Length; i++) if (Matches(pages[i], query)) return pages[i];
            return WTOptionsPage.General;
        }

        static string[] Terms(WTOptionsPage page)
        {
            switch (page)
            {
                case WTOptionsPage.General: return new[] { "ui.technical_messages", "ui.exit_game", "ui.options_general", "gameplay" };
                case WTOptionsPage.Display: return new[] { "ui.player_overhead_hp", "ui.visual_effects", "ui.chat_size", "ui.ignored_players", "ui.reset_window_positions", "ui.options_display", "chat", "ignore" };
                case WTOptionsPage.ActionBars: return new[] { "ui.action_bars", "action bar" };
                case WTOptionsPage.UnitFrames: return new[] { "ui.unit_frames", "unit frame" };
                case WTOptionsPage.Controls: return new[] { "ui.options_controls", "controls" };
                case WTOptionsPage.Keybindings: return new[] { "ui.keybindings", "keybind" };
                case WTOptionsPage.Macros: return new[] { "ui.macros", "macro" };
                case WTOptionsPage.Audio: return new[] { "ui.master_volume", "ui.music_volume", "ui.effects_volume", "ui.options_sound", "audio" };
                // Language and any page not listed above share this term list.
                default: return new[] { "ui.language", "ui.options_text", "language" };
            }
        }
    }
}
