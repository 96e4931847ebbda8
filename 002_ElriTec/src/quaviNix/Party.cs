using System;

namespace quaviNix
{
    /// <summary>
    /// A group of players that share experience and gold. The first member is the master. A value
    /// type, so each member's PlayerParty holds its own synced copy while PartySystem keeps the
    /// server's one; an empty member list means no party.
    /// </summary>
    [Serializable]
    public struct Party
    {
        // The player and four allies: the party frames and their target keys cover four allies.
        public const int Capacity = 5;

        public static readonly Party Empty = new Party();

        public int partyId;
        public string[] members;
        public bool shareExperience;
        public bool shareGold;

        public string master => members != null && members.Length > 0 ? members[0] : "";

        public bool IsFull()
        {
            return members != null && members.Length >= Capacity;
        }

        public bool Contains(string memberName)
        {
            if (members == null) return false;
            for (int i = 0; i < members.Length; ++i)
                if (members[i] == memberName) return true;
            return false;
        }
    }
}
