/*
 * Builds the lobby's character list message from a list of players. Load allocates one preview per
 * player in the same order and copies each player's name, class, game master flag, equipment slots
 * and appearance values into it. It then passes the message type, this message, the "Load_" prefix
 * and the players to Utils.InvokeMany. Load_CharacterSelectionPreviewData is the only code shown
 * that writes a preview's level, so the level stays 0 unless that method runs after the array is
 * filled.
 */
using System.Collections.Generic;
using System.Linq;
using Mirror;
using UnityEngine;
using TMPro;

namespace quaviNix {
    public struct CharactersAvailableMsg : NetworkMessage
    {
        /// <summary>
        /// One player's lobby snapshot. Equipment is a new array made by ToArray from the player's
        /// slot list, and the other fields are copied from Player.
        /// </summary>
        public struct CharacterPreview
        {
            // the preview shows the character's current level.
            public int level;
            public string name;
            public string className;
            public bool isGameMaster;
            public ItemSlot[] equipment;
            // Persisted identity safe for the lobby: no vitals, Bronze, comparison,
            // movement, or authority.
            public int gender;
            public int skinToneIndex;
            public int hairStyleIndex;
            public int facialHairIndex;
            public int hairColorIndex;
            public int eyeColorIndex;
            public float bodyScale;
            public int race;
            public int demonSkinIndex;
            public int hornStyleIndex;
            public int hornLayout;
        }
        public CharacterPreview[] characters;

        void Load_CharacterSelectionPreviewData(List<Player> players)
        {
            // Stops at the shorter of the two lengths, so a size mismatch leaves the extra entries
            // untouched instead of throwing. The assignment changes the stored element because
            // elements of a struct array are variables.
            for (int i = 0; i < characters.Length && i < players.Count; ++i)
                characters[i].level = players[i].level.current;
        }

        void Load_Example(List<Player> players)
        {
        }

        public void Load(List<Player> players)
        {
            // load characters into arrays
            characters = new CharacterPreview[players.Count];
            // Index i in characters matches index i in players, and the level writer relies on
            // that match.
            for (int i = 0; i < players.Count; ++i)
            {
                Player p = players[i];
                characters[i] = new CharacterPreview{
                    name = p.name,
                    className = p.className,
                    isGameMaster = p.isGameMaster,
                    equipment = p.equipment.slots.ToArray(),
                    gender = p.gender,
                    skinToneIndex = p.skinToneIndex,
                    hairStyleIndex = p.hairStyleIndex,
                    facialHairIndex = p.facialHairIndex,
                    hairColorIndex = p.hairColorIndex,
                    eyeColorIndex = p.eyeColorIndex,
                    bodyScale = p.bodyScale,
                    race = p.race,
                    demonSkinIndex = p.demonSkinIndex,
                    hornStyleIndex = p.hornStyleIndex,
                    hornLayout = p.hornLayout
                };
            }

            // let mods fill out more fields
            Utils.InvokeMany(typeof(CharactersAvailableMsg), this, "Load_", players);
        }
    }
}
