/*
 * Attaches localization to UI Text whose current text exactly matches a known English caption, at
 * startup and on every scene load. Install subscribes to scene loads before the first scene loads
 * and binds immediately; each later load rescans all open scenes and skips Text that already has a
 * localized component, so repeated scans bind nothing twice. SetButton is a separate helper that
 * writes a localized string straight into a button's child Text.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace ElriTec
{
    // Binds static widget labels (button captions, input placeholders) in the
    // open scenes to the localization table. Each known caption text gets a
    // WTLocalizedText with its key, once per Text component.
    public static class WTUiLabels
    {
        /// <summary>
        /// Keys are exact caption strings, case and punctuation included: "CREATE" and "Create" are
        /// different entries, and a caption with extra spaces matches neither.
        /// </summary>
        static readonly Dictionary<string, string> staticLabels =
            new Dictionary<string, string>
            {
                { "Login", "ui.login" },
                { "Create Account", "ui.create_account" },
                { "Quit", "ui.quit" },
                { "Cancel", "ui.cancel" },
                { "BACK", "ui.back" },
                { "Gender", "ui.gender" },
                { "Hair Style", "ui.hair_style" },
                { "Hair Colour", "ui.hair_colour" },
                { "Eye Colour", "ui.eye_colour" },
                { "Skin", "ui.skin" },
                { "Facial Hair", "ui.facial_hair" },
                { "Height", "ui.height" },
                { "CHARACTER NAME", "ui.character_name_caps" },
                { "CHARACTERS", "ui.characters" },
                { "Character Creation", "ui.character_creation" },
                { "Character Selection", "ui.character_selection" },
                { "CREATE CHARACTER", "ui.create_character" },
                { "CREATE", "ui.create_caps" },
                { "Create", "ui.create" },
                { "Delete", "ui.delete" },
                { "Start", "ui.start" },
                { "Server & Play", "ui.server_and_play" },
                { "Server Only", "ui.server_only" },
                { "Class", "ui.class" },
                { "Class:", "ui.class_label" },
                { "Name:", "ui.name_label" },
                { "Server:", "ui.server_label" },
                { "Pass:", "ui.password_label" },
                { "Enter name", "ui.enter_name" },
                { "Enter notice...", "ui.enter_notice" },
                { "Create Clan", "ui.create_clan" },
                { "Disband Clan", "ui.disband_clan" },
                { "Leave Clan", "ui.leave_clan" },
                { "Clan Invite", "ui.clan_invite" },
                { "Has invited you to their Party.", "ui.party_invited" },
                { "Party Invite", "ui.party_invite" },
                { "Party Invitation", "ui.party_invitation" },
                { "Party", "ui.party" },
                { "Trade", "ui.trade" },
                { "Player Trading", "ui.player_trading" },
                { "Player Trade Request", "ui.trade_request" },
                { "Wants to trade with you!", "ui.trade_wants" },
                { "My Offer:", "ui.my_offer" },
                { "Player's Offer:", "ui.their_offer" },
                { "Lock", "ui.lock" },
                { "Npc Trading", "ui.npc_trading" },
                { "Repair Items", "ui.repair" },
                { "Sell!", "ui.sell" },
                { "You Died!", "ui.you_died" },
                { "Respawn", "ui.respawn" },
                { "Quests", "ui.quests" },
                { "Capacity:", "ui.capacity" },
                { "Gold", "ui.gold_word" },
                { "Rank", "ui.rank" },
                { "Member", "ui.member" },
                { "Name", "ui.name" },
                { "Edit", "ui.edit" },
                { "Set", "ui.set" },
                { "Send", "ui.send" },
                { "Decline", "ui.decline" },
                { "Accept", "ui.accept" }
            };

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        static void Install()
        {
            // Removing before adding keeps the handler registered once if Install runs more than
            // once.
            SceneManager.sceneLoaded -= OnSceneLoaded;
            SceneManager.sceneLoaded += OnSceneLoaded;
            // Also binds any Text already present when Install runs.
            BindOpenScenes();
        }

        /// <summary>
        /// Rescans every open scene, not just the loaded one; Text bound earlier is skipped.
        /// </summary>
        static void OnSceneLoaded(Scene scene, LoadSceneMode mode)
        {
            BindOpenScenes();
        }

        public static void BindOpenScenes()
        {
            // Includes inactive objects so hidden panels are bound before they are shown.
            Text[] texts =
                Object.FindObjectsByType<Text>(FindObjectsInactive.Include);
            foreach (Text text in texts)
            {
                if (text == null) continue;
                // Text that already carries a WTLocalizedText is left alone, so a second component
                // is never added.
                if (text.GetComponent<WTLocalizedText>() != null) continue;
                // Lookup uses the text as it currently reads; unmatched captions are left
                // untouched.
                if (!staticLabels.TryGetValue(text.text, out string key))
                    continue;
                WTLocalizedText label =
                    text.gameObject.AddComponent<WTLocalizedText>();
                label.SetKey(key);
            }
        }

        /// <summary>
        /// Uses the first Text found under the button and assigns the localized value only when it
        /// differs from the current text.
        /// </summary>
        public static void SetButton(Button button, string key)
        {
            if (button == null) return;
            Text label = button.GetComponentInChildren<Text>();
            if (label == null) return;
            string value = WTLocalization.Get(key);
            if (label.text != value) label.text = value;
        }
    }
}
