using System;

namespace quaviNix
{
    /// <summary>
    /// One row of a Clan's member list. Level and online state are filled in when the Clan is
    /// loaded and kept current while members log in and out.
    /// </summary>
    [Serializable]
    public struct GuildMember
    {
        public string name;
        public int level;
        public bool online;
        public GuildRank rank;
    }
}
