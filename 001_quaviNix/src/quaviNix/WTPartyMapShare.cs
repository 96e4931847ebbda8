/*
 * Shares party members' map positions. On the server, Build asks a PoseLookup for each member's
 * position and packs up to seven other members into a snapshot. On the client, Apply copies into a
 * cache only the entries whose names appear in the local roster. WTPasswordJob is a plain holder
 * of account and connection fields.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace quaviNix
{
    // Party-map pose sharing: pure server policy plus the client/cache apply.

    public sealed class WTPasswordJob
    {
        public int connectionId;
        public int connectionGeneration;
        public int epoch;
        public string account;
        public string address;
        public string password;
        public string confirm;
        public string email;
        public string stored;
        public string legacySalt;
        public bool registration;
    }

    public static class WTPartyMapRules
    {
        public const int MaxOthers = 7;
        // Client request + server send cadence.
        public const double IntervalSeconds = 1.0;

        public static WTPartyMapSnapshot Build(int partyId, string selfName,
            string[] members, PoseLookup lookup)
        {
            // Filled up to MaxOthers entries, then copied into an array of the exact size.
            WTPartyMapMember[] buffer = new WTPartyMapMember[MaxOthers];
            int count = 0;
            // Without a positive party id, a member list and a lookup, the snapshot is empty but
            // still carries partyId.
            if (partyId > 0 && members != null && lookup != null)
            {
                for (int i = 0; i < members.Length && count < MaxOthers; ++i)
                {
                    string name = members[i];
                    if (string.IsNullOrEmpty(name) || name == selfName) continue;
                    // Members with no pose are skipped and do not use up one of the seven slots.
                    if (!lookup(name, out float x, out float z, out float yaw)) continue;
                    buffer[count++] = new WTPartyMapMember { name = name, x = x, z = z, yaw = yaw };
                }
            }
            // Returns an empty array rather than null, so Apply still accepts the snapshot as
            // valid.
            if (count == 0)
                return new WTPartyMapSnapshot { partyId = partyId, members = Array.Empty<WTPartyMapMember>() };

            WTPartyMapMember[] trimmed = new WTPartyMapMember[count];
            Array.Copy(buffer, trimmed, count);
            return new WTPartyMapSnapshot { partyId = partyId, members = trimmed };
        }

        // Returns true for valid same-party snapshots (including empty
        // compatible snapshots). Returns false for null/stale/foreign/malformed
        // payloads; the cache is cleared either way.
        public static bool Apply(int localPartyId, string[] localMembers,
            WTPartyMapSnapshot snapshot, List<WTPartyMapMember> cache)
        {
            if (cache == null) return false;
            // The cache is cleared before any check, so a rejected snapshot also wipes the old
            // poses.
            cache.Clear();
            if (localPartyId <= 0 || snapshot.partyId != localPartyId) return false;
            if (snapshot.members == null) return false;
            int count = 0;
            for (int i = 0; i < snapshot.members.Length && count < MaxOthers; ++i)
            {
                WTPartyMapMember m = snapshot.members[i];
                if (string.IsNullOrEmpty(m.name)) continue;
                // Names missing from the local roster are dropped, so stale or foreign entries
                // never reach the cache.
                if (!Contains(localMembers, m.name)) continue;
                cache.Add(m);
                ++count;
            }
            // Returns true even if every entry was filtered out.
            return true;
        }

        private static bool Contains(string[] members, string name)
        {
            if (members == null) return false;
            for (int i = 0; i < members.Length; ++i)
                if (members[i] == name) return true;
            return false;
        }

        // Member name -> current XZ pose; return false if unavailable.
        public delegate bool PoseLookup(string memberName, out float x, out float z, out float yaw);
    }
}
