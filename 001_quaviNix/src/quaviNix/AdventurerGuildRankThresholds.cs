/*
 * Editor-created asset holding the highest available rank and two int arrays, cumulative progress
 * and same-rank completions required, each seven entries by default.
 */
using UnityEngine;

namespace quaviNix
{
    [CreateAssetMenu(menuName = "Wandering Tales/Adventurer Guild/Rank Thresholds")]
    public sealed class AdventurerGuildRankThresholds : ScriptableObject
    {
        public AdventurerGuildRank maximumAvailableRank;
        public int[] cumulativeProgress = new int[7];
        public int[] sameRankCompletionsRequired = new int[7];
    }
}
