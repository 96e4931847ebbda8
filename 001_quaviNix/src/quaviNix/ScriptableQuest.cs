/*
 * Abstract quest asset that holds identity, requirements, kind, rewards and a tooltip template.
 * Subclasses track objectives through OnKilled and IsFulfilled. The base class supplies name
 * fallbacks and fills in the tooltip's placeholders. On first access, All loads every quest asset
 * from Resources into a static dictionary keyed by the stable hash of StableId. When a later
 * quest's hash matches one already stored, it is logged and left out. The dictionary is built once
 * and then reused.
 */
using System.Collections.Generic;
using System.Text;
using UnityEngine;

namespace quaviNix
{
    /// <summary>
    /// Authored quest data. Characters store quests by StableId, and the registry is keyed by its
    /// stable hash. A quest is either an ordinary quest or an Adventurer Guild contract; either
    /// kind may be repeatable.
    /// </summary>
    public abstract class ScriptableQuest : ScriptableObject
    {
        [Header("Identity")]
        [Tooltip("Identity saved with characters. Empty uses the asset name.")]
        [SerializeField] string stableId = "";
        [Tooltip("Name shown to players. Empty uses the asset name.")]
        [SerializeField] string displayName = "";

        [Header("General")]
        [SerializeField, TextArea(1, 30)] protected string toolTip =
            "<b>{NAME}</b>\nRewards: {REWARDGOLD}, {REWARDEXPERIENCE} experience {REWARDITEM}";

        [Header("Requirements")]
        public int requiredLevel;
        public ScriptableQuest predecessor;

        [Header("Kind")]
        public QuestCategory category = QuestCategory.Quest;
        public QuestRepeatPolicy repeatPolicy = QuestRepeatPolicy.OneShot;
        [Tooltip("Seconds after a completion before a repeatable quest can be taken again.")]
        [Min(0)] public double repeatCooldownSeconds;
        public AdventurerGuildRank requiredAssociationRank;

        [Header("Rewards")]
        public long rewardGold;
        public long rewardExperience;
        [Tooltip("Adventurer Guild reputation; only contracts pay it.")]
        public int rewardReputation;
        public ScriptableItem rewardItem;

        /// <summary>
        /// An empty stableId falls back to the asset name, so renaming such an asset changes both
        /// its saved identity and its registry key.
        /// </summary>
        public string StableId => string.IsNullOrEmpty(stableId) ? name : stableId;
        public string DisplayName => string.IsNullOrEmpty(displayName) ? name : displayName;
        public bool IsAssociationContract => category == QuestCategory.AssociationContract;
        public AdventurerGuildRank RequiredAssociationRank => requiredAssociationRank;

        // Level band the guild catalogue lists the quest under.
        public virtual int GuildCatalogueLevel => requiredLevel;

        // Server: a monster or player was killed by the quest holder.
        public abstract void OnKilled(Player player, int questIndex, Entity victim);

        // Whether the objective is met, so the quest can be handed in.
        public abstract bool IsFulfilled(Player player, Quest quest);

        /// <summary>
        /// Only the name, gold, experience and item placeholders are filled here; player and quest
        /// go unused in the base, and overrides can fill more.
        /// </summary>
        public virtual string ToolTip(Player player, Quest quest)
        {
            StringBuilder tip = new StringBuilder(toolTip);
            tip.Replace("{NAME}", DisplayName);
            // Gold goes through CurrencyFormatter, while experience is written as a plain number.
            tip.Replace("{REWARDGOLD}", CurrencyFormatter.Format(rewardGold));
            tip.Replace("{REWARDEXPERIENCE}", rewardExperience.ToString());
            // Without a reward item the placeholder becomes empty, so the default template ends in
            // "experience " with a trailing space.
            tip.Replace("{REWARDITEM}", rewardItem != null ? rewardItem.name : "");
            return tip.ToString();
        }

        // registry ////////////////////////////////////////////////////////////
        static Dictionary<int, ScriptableQuest> cache;
        public static Dictionary<int, ScriptableQuest> All
        {
            get
            {
                // The dictionary is filled only on the first read; assets added to Resources
                // afterwards never appear in it.
                if (cache == null)
                {
                    cache = new Dictionary<int, ScriptableQuest>();
                    foreach (ScriptableQuest quest in Resources.LoadAll<ScriptableQuest>(""))
                    {
                        int hash = quest.StableId.GetStableHashCode();
                        // The quest already stored keeps the key, and the colliding quest cannot
                        // be found through All at all.
                        if (cache.TryGetValue(hash, out ScriptableQuest other))
                            Debug.LogError("Quests " + other.name + " and " + quest.name + " share the stable id hash of " + quest.StableId + "; only the first one is loaded.");
                        else
                            cache[hash] = quest;
                    }
                }
                return cache;
            }
        }
    }
}
