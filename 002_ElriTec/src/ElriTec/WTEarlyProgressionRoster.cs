/*
 * Holds a fixed table of early monster species, each pairing a level with a prefab name, plus a
 * separate list of benched prefab names. Lookups scan linearly by exact name.
 */
using UnityEngine;

namespace ElriTec
{
    /// <summary>
    /// Canonical authored early monster population.
    /// </summary>
    public static class WTEarlyProgressionRoster
    {
        /// <summary>
        /// Immutable pairing of a level and a prefab name. AssetPath builds the prefab location
        /// from a fixed folder, the name and ".prefab".
        /// </summary>
        public readonly struct Species
        {
            public readonly int Level; public readonly string PrefabName;
            public Species(int level, string prefabName) { Level = level; PrefabName = prefabName; }
            /// <summary>Project-relative prefab path.</summary>
            public string AssetPath { get { return "Assets/_Project/Prefabs/Monsters/Overworld/" + PrefabName + ".prefab"; } }
        }

        /// <summary>
        /// Levels run 1 to 8 in array order, one species per level.
        /// </summary>
        public static readonly Species[] Canonical = new[] {
            new Species(1,"Green_Clover"), new Species(2,"Meadow_Rat"), new Species(3,"Woodland_Fox"),
            new Species(4,"Grey_Wolf"), new Species(5,"Grass_Snake"), new Species(6,"Marsh_Slime"),
            new Species(7,"Swamp_Hopper"), new Species(8,"Bristle_Beetle")
        };
        public static readonly string[] BenchedPrefabNames = new[] { "Field_Rat", "Marsh_Frog", "Redbrush_Fox", "Reed_Snake", "Amberback_Beetle" };
        /// <summary>
        /// On a miss, level is set to 0 and false is returned. For example, "Grey_Wolf" yields
        /// level 4, while "grey_wolf" misses because string == is ordinal and case-sensitive.
        /// </summary>
        public static bool TryGetCanonical(string prefabName, out int level) { for (int i=0; i<Canonical.Length; i++) if (Canonical[i].PrefabName == prefabName) { level=Canonical[i].Level; return true; } level=0; return false; }
        /// <summary>
        /// Only membership is checked. A benched name has no level in this table.
        /// </summary>
        public static bool IsBenched(string prefabName) { for (int i=0; i<BenchedPrefabNames.Length; i++) if (BenchedPrefabNames[i] == prefabName) return true; return false; }
    }
}
