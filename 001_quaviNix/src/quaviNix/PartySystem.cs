using System.Collections.Generic;

namespace quaviNix
{
    /// <summary>
    /// Server-side registry of parties. Every change is copied to the online members'
    /// PlayerParty, whose SyncVar carries it to their clients. A party that drops below two
    /// members is dissolved.
    /// </summary>
    public static class PartySystem
    {
        static readonly Dictionary<int, Party> parties = new Dictionary<int, Party>();
        // Ids start at 1: the party map treats an id of 0 or less as no party.
        static int nextPartyId = 1;

        public static bool TryGetParty(int partyId, out Party party)
        {
            return parties.TryGetValue(partyId, out party);
        }

        // New parties share experience and gold until the master turns it off.
        public static void FormParty(string creator, string firstMember)
        {
            Party party = new Party
            {
                partyId = nextPartyId++,
                members = new[] { creator, firstMember },
                shareExperience = true,
                shareGold = true
            };
            parties[party.partyId] = party;
            BroadcastChanges(party);
        }

        public static bool AddToParty(int partyId, string member)
        {
            if (!parties.TryGetValue(partyId, out Party party) || party.IsFull() || party.Contains(member))
                return false;
            string[] members = new string[party.members.Length + 1];
            party.members.CopyTo(members, 0);
            members[members.Length - 1] = member;
            party.members = members;
            parties[partyId] = party;
            BroadcastChanges(party);
            return true;
        }

        // Only the master may kick, and never himself; leaving is how the master goes.
        public static void KickFromParty(int partyId, string requester, string member)
        {
            if (parties.TryGetValue(partyId, out Party party) &&
                party.master == requester && member != requester && party.Contains(member))
                RemoveMember(party, member);
        }

        // When the master leaves, the next member in the list becomes master.
        public static void LeaveParty(int partyId, string member)
        {
            if (parties.TryGetValue(partyId, out Party party) && party.Contains(member))
                RemoveMember(party, member);
        }

        public static void SetPartyExperienceShare(int partyId, string requester, bool value)
        {
            if (!parties.TryGetValue(partyId, out Party party) || party.master != requester) return;
            party.shareExperience = value;
            parties[partyId] = party;
            BroadcastChanges(party);
        }

        public static void SetPartyGoldShare(int partyId, string requester, bool value)
        {
            if (!parties.TryGetValue(partyId, out Party party) || party.master != requester) return;
            party.shareGold = value;
            parties[partyId] = party;
            BroadcastChanges(party);
        }

        static void RemoveMember(Party party, string member)
        {
            List<string> remaining = new List<string>(party.members);
            remaining.Remove(member);
            BroadcastTo(member, Party.Empty);
            if (remaining.Count < 2)
            {
                parties.Remove(party.partyId);
                foreach (string other in remaining)
                    BroadcastTo(other, Party.Empty);
                return;
            }
            party.members = remaining.ToArray();
            parties[party.partyId] = party;
            BroadcastChanges(party);
        }

        static void BroadcastChanges(Party party)
        {
            foreach (string member in party.members)
                BroadcastTo(member, party);
        }

        static void BroadcastTo(string member, Party party)
        {
            if (Player.onlinePlayers.TryGetValue(member, out Player player) && player != null && player.party != null)
                player.party.party = party;
        }
    }
}
