/*
 * Keeps the local character's macro definitions in memory and persists them as JSON in PlayerPrefs
 * under a per-character key. EnsureLoaded runs at the top of nearly every accessor and reloads the
 * list whenever the local player's name differs from the last loaded one, clearing the sequence
 * runtime at the same time. Mutating calls change the shared in-memory list and then call Save,
 * which writes the whole list back. Bodies are validated through WTMacroParser before an update is
 * accepted.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using quaviNix;

namespace ElriTec
{
    public static class WTMacroStore
    {
        public const int SaveVersion = 1;
        /// <summary>
        /// Cap on stored macros; CreateNew stops adding once the list reaches this count.
        /// </summary>
        private const int MaxMacros = 48;
        private static readonly List<WTMacroDefinition> macros = new List<WTMacroDefinition>();
        /// <summary>
        /// Name of the character whose macros are in memory; null when none are loaded.
        /// </summary>
        private static string loadedCharacter;

        /// <summary>
        /// The version number is part of the key, so each save version is stored under its own key;
        /// "Ayla" maps to "Ayla_WT_Macros_v1".
        /// </summary>
        public static string PersistenceKey(string characterName)
        {
            return characterName + "_WT_Macros_v" + SaveVersion;
        }

        public static IReadOnlyList<WTMacroDefinition> Macros
        {
            get
            {
                EnsureLoaded();
                return macros;
            }
        }

        /// <summary>
        /// Without a local player, or with an unnamed one, the list and all sequence state are
        /// emptied, so nothing from a previous character remains visible.
        /// </summary>
        public static void EnsureLoaded()
        {
            Player player = Player.localPlayer;
            string character = player != null ? player.name : null;
            if (string.IsNullOrEmpty(character))
            {
                macros.Clear();
                loadedCharacter = null;
                WTMacroSequenceRuntime.ClearAll();
                return;
            }
            if (loadedCharacter == character)
                return;

            loadedCharacter = character;
            macros.Clear();
            WTMacroSequenceRuntime.ClearAll();

            // The list and runtime are already cleared at this point, so a missing, unreadable or
            // wrong-version save leaves the character with no macros.
            string json = PlayerPrefs.GetString(PersistenceKey(character), "");
            if (string.IsNullOrEmpty(json))
                return;

            WTMacroSave save;
            try
            {
                save = JsonUtility.FromJson<WTMacroSave>(json);
            }
            catch (Exception)
            {
                save = null;
            }
            if (save == null || save.version != SaveVersion || save.macros == null)
                return;

            // Entries without an id are dropped, since lookups, deletes and sequence state all key
            // on id.
            for (int i = 0; i < save.macros.Length; ++i)
            {
                WTMacroDefinition macro = save.macros[i];
                if (macro == null || string.IsNullOrEmpty(macro.id))
                    continue;
                macros.Add(macro);
            }
        }

        public static void Save()
        {
            Player player = Player.localPlayer;
            if (player == null)
                return;
            EnsureLoaded();
            // Writes the entire list each time, replacing the previous save for this character.
            WTMacroSave save = new WTMacroSave { version = SaveVersion, macros = macros.ToArray() };
            PlayerPrefs.SetString(PersistenceKey(player.name), JsonUtility.ToJson(save));
            PlayerPrefs.Save();
        }

        public static WTMacroDefinition GetById(string id)
        {
            EnsureLoaded();
            if (string.IsNullOrEmpty(id))
                return null;
            for (int i = 0; i < macros.Count; ++i)
            {
                if (macros[i].id == id)
                    return macros[i];
            }
            return null;
        }

        public static bool Exists(string id)
        {
            return GetById(id) != null;
        }

        public static WTMacroDefinition CreateNew()
        {
            EnsureLoaded();
            // The "N" format gives 32 hex digits with no hyphens, unique enough to key macros and
            // sequence state.
            WTMacroDefinition macro = new WTMacroDefinition
            {
                id = Guid.NewGuid().ToString("N"),
                name = "New Macro",
                body = ""
            };
            if (macros.Count < MaxMacros)
                macros.Add(macro);
            Save();
            return macro;
        }

        /// <summary>
        /// Rejects unknown ids and blank names, then requires the body to parse; the macro is
        /// changed only after all checks pass.
        /// </summary>
        public static bool TryUpdate(string id, string name, string body, out string error)
        {
            error = null;
            EnsureLoaded();
            WTMacroDefinition macro = GetById(id);
            if (macro == null)
            {
                error = "Macro name required.";
                return false;
            }
            if (string.IsNullOrWhiteSpace(name))
            {
                error = "Macro name required.";
                return false;
            }
            WTMacroCommand parsed;
            if (!WTMacroParser.TryParse(body, out parsed, out error))
                return false;

            string previousBody = macro.body ?? "";
            macro.name = name.Trim();
            macro.body = body ?? "";
            // Sequence progress is dropped only when the body text actually changed, so a rename
            // keeps the current step.
            if (previousBody != macro.body)
                WTMacroSequenceRuntime.Clear(id);
            Save();
            return true;
        }

        public static void SetIconId(string id, string iconId)
        {
            EnsureLoaded();
            WTMacroDefinition macro = GetById(id);
            if (macro == null)
                return;
            macro.iconId = iconId ?? "";
            Save();
        }

        /// <summary>
        /// A macro can be dragged only if it has an id and its body currently parses.
        /// </summary>
        public static bool CanDrag(WTMacroDefinition definition)
        {
            WTMacroCommand command;
            string ignored;
            return definition != null && !string.IsNullOrEmpty(definition.id) &&
                   WTMacroParser.TryParse(definition.body, out command, out ignored);
        }

        public static void Delete(string id)
        {
            EnsureLoaded();
            // Iterates backwards so RemoveAt does not skip entries, removing every macro with that
            // id.
            for (int i = macros.Count - 1; i >= 0; --i)
            {
                if (macros[i].id == id)
                    macros.RemoveAt(i);
            }
            WTMacroSequenceRuntime.Clear(id);
            Save();
        }
    }
}
