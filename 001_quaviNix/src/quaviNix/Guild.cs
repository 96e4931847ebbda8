using System;

namespace quaviNix
{
    /// <summary>
    /// A Clan as the server and its members see it. A value type: GuildSystem keeps the loaded
    /// copy and hands a fresh one to each online member. An empty name means no Clan.
    /// </summary>
    [Serializable]
    public struct Guild
    {
        // Vice and Master may invite and kick; a Master outranks everyone.
        public const GuildRank InviteMinimumRank = GuildRank.Vice;
        public const GuildRank KickMinimumRank = GuildRank.Vice;

        public static readonly Guild Empty = new Guild();

        public string name;
        public string notice;
        public int capacity;
        public GuildMember[] members;

        public int EffectiveCapacity()
        {
            return GuildSystem.SanitizeCapacity(capacity);
        }

        public bool IsFull()
        {
            return members != null && members.Length >= EffectiveCapacity();
        }

        public int GetMemberIndex(string memberName)
        {
            if (members == null) return -1;
            for (int i = 0; i < members.Length; ++i)
                if (members[i].name == memberName) return i;
            return -1;
        }

        public bool CanInvite(string requesterName, string targetName)
        {
            int requester = GetMemberIndex(requesterName);
            return requester != -1 &&
                   members[requester].rank >= InviteMinimumRank &&
                   requesterName != targetName &&
                   GetMemberIndex(targetName) == -1 &&
                   !IsFull();
        }

        // Only a higher rank may kick, so two Vices cannot kick each other.
        public bool CanKick(string requesterName, string targetName)
        {
            int requester = GetMemberIndex(requesterName);
            int target = GetMemberIndex(targetName);
            return requester != -1 && target != -1 &&
                   members[requester].rank >= KickMinimumRank &&
                   members[requester].rank > members[target].rank;
        }

        // A Master can only leave as the last member, which disbands the Clan.
        public bool CanLeave(string memberName)
        {
            int index = GetMemberIndex(memberName);
            return index != -1 && (members[index].rank != GuildRank.Master || members.Length == 1);
        }
    }
}
