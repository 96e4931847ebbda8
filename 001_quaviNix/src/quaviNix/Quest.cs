using System;
using System.Collections.Generic;

namespace quaviNix
{
    /// <summary>
    /// A quest a character holds: which quest (by hash of its StableId), the progress made, and
    /// its completion history. Completed one-shot quests stay in the list so they are not offered
    /// again; repeatable ones are reopened when accepted again.
    /// </summary>
    [Serializable]
    public struct Quest
    {
        public int hash;
        public int progress;
        public bool completed;
        public int completionCount;
        public long lastCompletionUnixMs;
        // Identity of the last completion's rewards, shared by their audit rows.
        public string rewardCorrelationId;

        public Quest(ScriptableQuest data)
        {
            hash = data.StableId.GetStableHashCode();
            progress = 0;
            completed = false;
            completionCount = 0;
            lastCompletionUnixMs = 0;
            rewardCorrelationId = "";
        }

        public ScriptableQuest data
        {
            get
            {
                if (!ScriptableQuest.All.TryGetValue(hash, out ScriptableQuest quest))
                    throw new KeyNotFoundException("There is no ScriptableQuest with hash=" + hash + ". Make sure that all ScriptableQuests are in the Resources folder so they are loaded properly.");
                return quest;
            }
        }

        public string name => data.StableId;

        public string ToolTip(Player player)
        {
            return data.ToolTip(player, this);
        }
    }
}
