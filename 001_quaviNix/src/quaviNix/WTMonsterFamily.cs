/*
 * Asset that lists the exact monsters a family-based Guild contract accepts, matched by kill
 * identity. Contains tests one killed monster's asset id and name against each member, and
 * HasDuplicateMembers reports whether a family lists the same monster twice.
 */
using System.Collections.Generic;
using UnityEngine;

namespace quaviNix
{
    /// <summary>Exact-member family used by Adventurer Guild contracts. Cross-family and lookalikes are excluded.</summary>
    [CreateAssetMenu(menuName = "Wandering Tales/Adventurer Guild/Monster Family", order = 3)]
    public sealed class WTMonsterFamily : ScriptableObject
    {
        public string familyId = "";
        public Monster[] members = new Monster[0];
        public int contractLevel;

        /// <summary>
        /// A null array or null entries never match; any one matching member is enough.
        /// </summary>
        public bool Contains(uint assetId, string objectName)
        {
            if (members == null) return false;
            for (int index = 0; index < members.Length; ++index)
            {
                Monster member = members[index];
                if (member == null) continue;
                uint memberId; string memberName;
                WTQuestKillIdentity.Read(member, out memberId, out memberName);
                if (WTQuestKillIdentity.Matches(assetId, objectName, memberId, memberName)) return true;
            }
            return false;
        }

        public static bool HasDuplicateMembers(WTMonsterFamily family)
        {
            if (family == null || family.members == null) return false;
            HashSet<uint> ids = new HashSet<uint>();
            HashSet<string> namedOnly = new HashSet<string>();
            for (int index = 0; index < family.members.Length; ++index)
            {
                Monster member = family.members[index];
                if (member == null) continue;
                uint id; string name;
                WTQuestKillIdentity.Read(member, out id, out name);
                // Members with a nonzero id are compared by id; only members with id 0 are
                // compared by name, and two of those sharing a name count as a duplicate.
                if (id != 0)
                {
                    if (!ids.Add(id)) return true;
                }
                else if (!string.IsNullOrEmpty(name) && !namedOnly.Add(name)) return true;
            }
            return false;
        }
    }
}
