/*
 * Maps string ids to sprites through one catalog asset, loaded from Resources and cached in a
 * static field on first use; lookups scan entries in order.
 */
using UnityEngine;

namespace ElriTec
{
    /// <summary>Icon id -> sprite.</summary>
    [System.Serializable]
    public sealed class WTMacroIconEntry
    {
        public string id;
        public Sprite sprite;
        public string search;
    }

    [CreateAssetMenu(menuName = "Wandering Tales/Macro Icon Catalog")]
    public sealed class WTMacroIconCatalog : ScriptableObject
    {
        public const string ResourcePath = "WT/WTMacroIconCatalog";
        /// <summary>
        /// The cache is checked for null on each access, so a failed load is tried again on the
        /// next access.
        /// </summary>
        private static WTMacroIconCatalog cached;

        public WTMacroIconEntry[] entries = System.Array.Empty<WTMacroIconEntry>();

        public static WTMacroIconCatalog Instance
        {
            get
            {
                if (cached == null)
                    cached = Resources.Load<WTMacroIconCatalog>(ResourcePath);
                return cached;
            }
        }

        /// <summary>
        /// Counts array slots, including null entries.
        /// </summary>
        public int Count => entries == null ? 0 : entries.Length;

        /// <summary>
        /// Returns false for a null or empty id; otherwise the first entry whose id matches exactly
        /// and whose sprite is set wins, so an entry with that id but no sprite is skipped in
        /// favour of a later one.
        /// </summary>
        public bool TryGetSprite(string id, out Sprite sprite)
        {
            sprite = null;
            if (string.IsNullOrEmpty(id) || entries == null)
                return false;
            for (int i = 0; i < entries.Length; i++)
            {
                WTMacroIconEntry e = entries[i];
                if (e != null && e.id == id && e.sprite != null)
                {
                    sprite = e.sprite;
                    return true;
                }
            }
            return false;
        }
    }
}
