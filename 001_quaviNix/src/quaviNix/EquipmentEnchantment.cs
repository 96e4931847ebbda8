/*
 * Enchantment assets carry an optional display name and are looked up by a stable hash of their
 * asset name. The first lookup lazily indexes every EquipmentEnchantment found under Resources.
 */
using System.Collections.Generic;
using UnityEngine;

namespace quaviNix
{
    [CreateAssetMenu(menuName="quaviNix Equipment/Enchantment", order=999)]
    public class EquipmentEnchantment : ScriptableObject
    {
        [Tooltip("Player-facing enchantment name. Leave empty until this enchantment has authored display data.")]
        public string displayName;

        public bool HasDisplayName => !string.IsNullOrWhiteSpace(displayName);

        static Dictionary<int, EquipmentEnchantment> cache;

        public static bool TryGet(int hash, out EquipmentEnchantment enchantment)
        {
            enchantment = null;
            // A hash of 0 means no enchantment, so it returns false without building the index.
            if (hash == 0) return false;

            if (cache == null)
            {
                cache = new Dictionary<int, EquipmentEnchantment>();
                // The index is built once and kept. If two asset names produce the same hash, the
                // asset loaded later replaces the earlier one.
                foreach (EquipmentEnchantment data in Resources.LoadAll<EquipmentEnchantment>(""))
                    cache[data.name.GetStableHashCode()] = data;
            }

            return cache.TryGetValue(hash, out enchantment);
        }
    }
}
