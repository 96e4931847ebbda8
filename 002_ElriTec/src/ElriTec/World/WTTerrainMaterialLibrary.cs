/*
 * Keeps terrain layer entries in a ScriptableObject asset and resolves a TerrainLayer from an
 * exact string id with a linear scan, returning null when the id is empty or no entry matches.
 */
using System;
using UnityEngine;

namespace ElriTec.World
{
    /// <summary>
    /// Serialized roster of <see cref="TerrainLayer"/> assets; layers are looked up by <c>id</c>.
    /// </summary>
    [CreateAssetMenu(fileName = "WTTerrainMaterialLibrary", menuName = "Wandering Tales/World/Terrain Material Library")]
    public sealed class WTTerrainMaterialLibrary : ScriptableObject
    {
        public WTTerrainMaterialEntry[] entries = Array.Empty<WTTerrainMaterialEntry>();

        /// <summary>
        /// The first entry whose id matches by ordinal string equality wins, so a duplicate id
        /// hides later entries. Null entries are skipped, and a matching entry with no layer
        /// assigned still returns null.
        /// </summary>
        public TerrainLayer FindLayer(string id)
        {
            if (entries == null || string.IsNullOrEmpty(id))
            {
                return null;
            }

            for (int i = 0; i < entries.Length; i++)
            {
                if (entries[i] != null && entries[i].id == id)
                {
                    return entries[i].layer;
                }
            }

            return null;
        }
    }

    [Serializable]
    public sealed class WTTerrainMaterialEntry
    {
        public string id;
        public string displayName;
        public WTTerrainSurfaceCategory category;
        public TerrainLayer layer;
        public Vector2 tileSize;
        public bool isPolyHaven;
        public string sourceFolder;
        public string notes;
    }
}
