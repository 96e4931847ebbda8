using System;

namespace ElriTec
{
    /// <summary>
    /// Standard stats of a normal monster at one level, as listed in MonsterBalanceFoundation.
    /// </summary>
    [Serializable]
    public struct MonsterLevelBenchmark
    {
        public int level;
        public MonsterBalanceStats standardStats;
    }
}
