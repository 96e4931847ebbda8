/*
 * Maps an ally frame slot to a party member and targets that member on request. MemberNameAt
 * defines the slot order, TryResolveObserved turns the name into an online Player, and
 * TryTargetPartyMember sends the target command for it.
 */
using System;
using Mirror;
using quaviNix;
using UnityEngine;

namespace ElriTec
{
    public static class WTPartyTargetResolver
    {
        public const int MaximumAllyFrames = 4;

        /// <summary>
        /// Slots count only non-blank roster names other than the local player's, compared
        /// ordinally: with members "", "Me", "A", "B" and local "Me", slot 0 is A, slot 1 is B and
        /// slot 2 is null.
        /// </summary>
        public static string MemberNameAt(Party party, string localPlayerName, int zeroBasedAllyIndex)
        {
            if (zeroBasedAllyIndex < 0 || zeroBasedAllyIndex >= MaximumAllyFrames || party.members == null) return null;
            var visibleIndex = 0;
            for (var i = 0; i < party.members.Length; ++i)
            {
                var name = party.members[i];
                if (string.IsNullOrWhiteSpace(name)) continue;
                if (string.Equals(name, localPlayerName, StringComparison.Ordinal)) continue;
                if (visibleIndex == zeroBasedAllyIndex) return name;
                ++visibleIndex;
            }
            return null;
        }

        /// <summary>
        /// Fails with member null when there is no party, the slot is empty, or the name is not
        /// online, is the local player or has no network identity.
        /// </summary>
        public static bool TryResolveObserved(Player localPlayer, int zeroBasedAllyIndex, out Player member)
        {
            member = null;
            if (localPlayer == null || localPlayer.party == null || !localPlayer.party.InParty()) return false;
            var name = MemberNameAt(localPlayer.party.party, localPlayer.name, zeroBasedAllyIndex);
            if (string.IsNullOrEmpty(name)) return false;
            if (!Player.onlinePlayers.TryGetValue(name, out member) || member == null || member == localPlayer || member.netIdentity == null)
            {
                member = null;
                return false;
            }
            return true;
        }

        /// <summary>
        /// Takes one-based slots 1 to 4 to match the frame labels.
        /// </summary>
        public static bool TryTargetPartyMember(Player localPlayer, int oneBasedPartyIndex)
        {
            if (oneBasedPartyIndex < 1 || oneBasedPartyIndex > MaximumAllyFrames ||
                !TryResolveObserved(localPlayer, oneBasedPartyIndex - 1, out var member))
            {
                return false;
            }
            localPlayer.CmdSetTarget(member.netIdentity);
            return true;
        }
    }
}
