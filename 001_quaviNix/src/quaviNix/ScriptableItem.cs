using System.Collections.Generic;
using System.Text;
using Mirror;
using UnityEngine;

namespace quaviNix
{
    /// <summary>
    /// Shared data of one kind of item. Runtime state (durability, upgrades, identity) lives in
    /// Item; items find their data again through All by the stable hash of the asset name.
    /// </summary>
    [CreateAssetMenu(menuName="quaviNix Item/General", order=999)]
    public class ScriptableItem : ScriptableObject
    {
        [Header("Base Stats")]
        [Min(1)] public int maxStack = 1;
        // 0 means the item does not wear out.
        [Min(0)] public int maxDurability = 0;
        // Prices are in Bronze.
        [Min(0)] public long buyPrice;
        [Min(0)] public long sellPrice;
        public bool sellable = true;
        public bool destroyable = true;
        [Tooltip("Stone generation for enhancement materials; 0 for everything else.")]
        [Min(0)] public int enhancementGeneration;
        [TextArea(1, 30)] public string toolTip;
        public Sprite image;

        // The base item never binds; equipment and bags choose their own rule.
        public virtual EquipmentBindingRule BindingRule => EquipmentBindingRule.None;

        // Items show their asset name; the lookup by name hash depends on it staying unique.
        public string DisplayName => name;
        public string displayName => DisplayName;

        // tooltip ////////////////////////////////////////////////////////////
        public virtual string ToolTip() => ToolTip(true);

        public virtual string ToolTip(bool includeSellPrice)
        {
            StringBuilder tip = new StringBuilder();
            tip.Append("<b>").Append(DisplayName).Append("</b>");
            if (!string.IsNullOrWhiteSpace(toolTip))
                tip.Append('\n').Append(toolTip);
            if (!destroyable) tip.Append("\nCannot be destroyed");
            if (includeSellPrice)
                tip.Append(sellable ? "\nSells for " + CurrencyFormatter.Format(sellPrice) : "\nCannot be sold");
            return tip.ToString();
        }

        // caching /////////////////////////////////////////////////////////////
        static Dictionary<int, ScriptableItem> cache;

        /// <summary>
        /// Every item asset under Resources, keyed by the stable hash of its name. Loaded on first
        /// use; two assets with one name would make saved items ambiguous, so that is reported.
        /// </summary>
        public static Dictionary<int, ScriptableItem> All
        {
            get
            {
                if (cache == null)
                {
                    Dictionary<int, ScriptableItem> loaded = new Dictionary<int, ScriptableItem>();
                    foreach (ScriptableItem item in Resources.LoadAll<ScriptableItem>(""))
                    {
                        int hash = item.name.GetStableHashCode();
                        if (loaded.TryGetValue(hash, out ScriptableItem other))
                            Debug.LogError("ScriptableItem: " + item.name + " and " + other.name + " share one name hash; only the first is used.");
                        else
                            loaded[hash] = item;
                    }
                    cache = loaded;
                }
                return cache;
            }
        }

        // Static fields survive entering Play Mode without a domain reload; the items are loaded
        // again so the cache never holds the assets of an earlier run.
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetCache()
        {
            cache = null;
        }
    }
}
