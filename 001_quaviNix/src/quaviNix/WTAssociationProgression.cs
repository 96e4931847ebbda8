/*
 * Server-side Guild rank and reputation rules. Ranks F through S sit on a fixed spine whose index
 * must equal the enum value, and the comparison and sanitizing helpers fall back to false or to
 * rank F when that spine check fails. A thresholds asset, loaded from Resources or set by a test
 * override, supplies the cumulative reputation for each rank; TryGetPromotionLadder validates it
 * before ResolveRank or TryPromoteOneRank use it. ApplyAssociationReputation raises reputation on
 * the server and queues an audit row through the player's quests component. InsertReputationAudit
 * writes such rows to SQLite and skips a repeated correlation id and reason pair.
 */
using System;
using System.Collections.Generic;
using Mirror;
using SQLite;
using UnityEngine;

namespace quaviNix
{
    /// <summary>Authoritative W6C Guild reputation, rank rails, and exact audit helpers.</summary>
    public static class WTAssociationProgression
    {
        public const int ReputationMinimum = 0;
        public const int ReputationMaximum = int.MaxValue;

        /// <summary>
        /// When set, ActiveThresholds returns this instead of loading the asset.
        /// </summary>
        static AdventurerGuildRankThresholds thresholdOverride;

        /// <summary>Test hook: null uses Resources at the canonical key.</summary>
        public static void SetThresholdsForTests(AdventurerGuildRankThresholds thresholds)
        {
            thresholdOverride = thresholds;
        }

        public static void ClearThresholdsForTests()
        {
            thresholdOverride = null;
        }

        public static AdventurerGuildRankThresholds ActiveThresholds
        {
            get
            {
                if (thresholdOverride != null)
                    return thresholdOverride;
                // Loads on each access; a missing asset gives null, which then fails the ladder
                // check.
                return Resources.Load<AdventurerGuildRankThresholds>("AdventurerGuild/WT_AdventurerGuildRankThresholds");
            }
        }

        /// <summary>
        /// Array order is promotion order: F is index 0 and S is the top, at index 6.
        /// </summary>
        static readonly AdventurerGuildRank[] RankOrder =
        {
            AdventurerGuildRank.F,
            AdventurerGuildRank.E,
            AdventurerGuildRank.D,
            AdventurerGuildRank.C,
            AdventurerGuildRank.B,
            AdventurerGuildRank.A,
            AdventurerGuildRank.S
        };

        /// <summary>Canonical rank spine must match the enum exactly (index equals enum order).</summary>
        public static bool RankOrderIsCanonical()
        {
            // Checks the spine against a fixed count of 7 and against the enum's size, so adding
            // or removing an enum member makes every check that calls this return false.
            if (RankOrder.Length != 7)
                return false;

            Array enumValues = Enum.GetValues(typeof(AdventurerGuildRank));
            if (enumValues.Length != RankOrder.Length)
                return false;

            for (int index = 0; index < RankOrder.Length; index++)
            {
                // Each rank's enum value must equal its position, for example D must be 2, so a
                // stored int can be used directly as an index.
                if ((int)RankOrder[index] != index)
                    return false;
                if (!Enum.IsDefined(typeof(AdventurerGuildRank), RankOrder[index]))
                    return false;
            }

            return true;
        }

        public static int RankIndex(AdventurerGuildRank rank)
        {
            for (int index = 0; index < RankOrder.Length; index++)
            {
                if (RankOrder[index] == rank)
                    return index;
            }
            // Gives -1 for a value that is not on the spine, such as an int cast to the enum that
            // matches no member.
            return -1;
        }

        public static bool RankSatisfies(AdventurerGuildRank playerRank, AdventurerGuildRank requiredRank)
        {
            int player = RankIndex(playerRank);
            int required = RankIndex(requiredRank);
            // An unknown rank on either side fails the check.
            if (player < 0 || required < 0)
                return false;
            // On a misordered rail, membership-only comparison fails closed.
            if (!RankOrderIsCanonical())
                return player == required;
            // Higher ranks meet lower requirements: B (4) meets a D (2) requirement, but E (1)
            // does not.
            return player >= required;
        }

        public static AdventurerGuildRank SanitizeRank(int stored)
        {
            // Out-of-range stored values such as -1 or 7, or a broken spine, give F instead of
            // throwing.
            if (!RankOrderIsCanonical() || stored < 0 || stored >= RankOrder.Length)
                return AdventurerGuildRank.F;
            return RankOrder[stored];
        }

        public static string RankLabel(int stored)
        {
            return SanitizeRank(stored).ToString();
        }

        public static int ClampReputation(long value)
        {
            if (value < ReputationMinimum)
                return ReputationMinimum;
            // Longs above int.MaxValue saturate here instead of wrapping negative in the cast
            // below.
            if (value > ReputationMaximum)
                return ReputationMaximum;
            return (int)value;
        }

        /// <summary>
        /// Returns the authoritative promotion ladder for the given thresholds asset.
        /// Invalid or malformed ladders yield false (and promotion fails closed).
        /// </summary>
        public static bool TryGetPromotionLadder(AdventurerGuildRankThresholds thresholds, out int[] values, out int maxIndex)
        {
            // The outputs are reset first, so a false return always leaves values null and
            // maxIndex 0.
            values = null;
            maxIndex = 0;
            if (thresholds == null || thresholds.cumulativeProgress == null)
                return false;
            if (!RankOrderIsCanonical())
                return false;

            if (!Enum.IsDefined(typeof(AdventurerGuildRank), thresholds.maximumAvailableRank))
                return false;
            // The asset needs one entry for every rank, even when maximumAvailableRank is lower;
            // extra entries are allowed and ignored.
            if (thresholds.cumulativeProgress.Length < RankOrder.Length)
                return false;

            for (int index = 0; index < RankOrder.Length; index++)
            {
                if (thresholds.cumulativeProgress[index] < 0)
                    return false;
            }

            // Rank F must cost 0, so every character starts on the ladder.
            if (thresholds.cumulativeProgress[0] != 0)
                return false;

            maxIndex = RankIndex(thresholds.maximumAvailableRank);
            if (maxIndex < 0)
                return false;

            // Only entries up to the maximum available rank must strictly rise. For example,
            // {0,100,250,...} with maximum C passes, while {0,100,100,...} fails at D. Entries
            // past maxIndex are only checked for being non-negative.
            int previous = 0;
            for (int index = 1; index <= maxIndex; index++)
            {
                int value = thresholds.cumulativeProgress[index];
                if (value <= previous)
                    return false;
                previous = value;
            }

            values = thresholds.cumulativeProgress;
            return true;
        }

        /// <summary>
        /// Pure resolved rank: max(stored, reputation-derived index). Does not persist.
        /// </summary>
        public static AdventurerGuildRank ResolveRank(AdventurerGuildRank current, int reputation, AdventurerGuildRankThresholds thresholds)
        {
            // Casting back to int and sanitizing turns any unknown stored rank into F before the
            // comparison.
            AdventurerGuildRank storedSanitized = SanitizeRank((int)current);
            int[] ladder;
            int ladderMax;
            if (!TryGetPromotionLadder(thresholds, out ladder, out ladderMax))
                return storedSanitized;

            int storedIndex = RankIndex(storedSanitized);
            if (storedIndex < 0)
                storedIndex = 0;

            // Walks up the ladder and stops at the first threshold the reputation does not reach;
            // with {0,100,250,500} and reputation 300 it stops at index 2, which is D.
            int derivedIndex = 0;
            int clampedReputation = ClampReputation(reputation);
            for (int index = 1; index <= ladderMax; index++)
            {
                if (clampedReputation < ladder[index])
                    break;
                derivedIndex = index;
            }

            // Reputation never demotes: a stored C (3) with reputation worth only E (1) stays C.
            int resolvedIndex = storedIndex > derivedIndex ? storedIndex : derivedIndex;
            if (resolvedIndex < 0)
                resolvedIndex = 0;
            if (resolvedIndex >= RankOrder.Length)
                resolvedIndex = RankOrder.Length - 1;

            return RankOrder[resolvedIndex];
        }

        public static bool ApplyAssociationReputation(Player character, int delta, WTAssociationReputationReason reason, string context, string correlationId)
        {
            if (character == null || character.quests == null)
                return false;
            // Outside play mode, for example in editor tests, the server check is skipped; while
            // playing, only an active server may change reputation.
            if (Application.isPlaying && !NetworkServer.active)
                return false;
            // Only gains are accepted; zero and negative deltas change nothing.
            if (delta <= 0)
                return false;

            int before = ClampReputation(character.associationReputation);
            // Adding as a long avoids overflow, and the clamp saturates. For example, before =
            // int.MaxValue - 5 with delta 10 gives after = int.MaxValue and resolvedDelta 5.
            int after = ClampReputation((long)before + delta);
            int resolvedDelta = after - before;
            // Nothing is written or audited when reputation is already at the cap.
            if (resolvedDelta <= 0)
                return false;

            // Set through the Network-prefixed property, Mirror's SyncVar setter, so clients
            // receive the new value.
            character.NetworkassociationReputation = after;
            // Queue the exact-change audit row.
            character.quests.QueueAssociationReputationAudit(before, resolvedDelta, after, reason, context, correlationId);
            return true;
        }

        /// <summary>
        /// Promote exactly one rank above the stored rank when the reputation threshold
        /// and the required same-rank completions are both met.
        /// </summary>
        public static bool TryPromoteOneRank(Player character)
        {
            if (character == null || character.quests == null)
                return false;
            if (Application.isPlaying && !NetworkServer.active)
                return false;

            int[] ladder;
            int ladderMax;
            if (!TryGetPromotionLadder(ActiveThresholds, out ladder, out ladderMax))
                return false;

            int storedIndex = RankIndex(SanitizeRank((int)character.associationRank));
            if (storedIndex < 0)
                storedIndex = 0;

            // Only one step per call: an F character with enough reputation for C only reaches E.
            int candidateIndex = storedIndex + 1;
            if (candidateIndex > ladderMax || candidateIndex >= RankOrder.Length)
                return false;

            int[] sameRankCounts = ActiveThresholds.sameRankCompletionsRequired;
            // The completion counts are indexed by the rank being entered, and a count of zero or
            // less blocks that promotion rather than waiving it.
            if (sameRankCounts == null || candidateIndex >= sameRankCounts.Length)
                return false;
            int requiredSameRank = sameRankCounts[candidateIndex];
            if (requiredSameRank <= 0)
                return false;

            int threshold = ladder[candidateIndex];
            if (threshold <= 0)
                return false;
            if (ClampReputation(character.associationReputation) < threshold)
                return false;

            // Completions are counted for contracts at the rank being left; moving from D to C
            // counts D-rank contracts against sameRankCounts[3].
            AdventurerGuildRank leavingRank = RankOrder[storedIndex];
            if (CountSameRankCompletions(character, leavingRank) < requiredSameRank)
                return false;

            // Reputation is not spent; only the rank changes.
            character.NetworkassociationRank = RankOrder[candidateIndex];
            return true;
        }

        /// <summary>Count incremental completions by stable contract identity for contracts at the given rank.</summary>
        public static int CountSameRankCompletions(Player character, AdventurerGuildRank rank)
        {
            if (character == null || character.quests == null)
                return 0;

            int total = 0;
            for (int index = 0; index < character.quests.quests.Count; index++)
            {
                Quest quest = character.quests.quests[index];
                // Rows whose quest cannot be resolved from its name add nothing.
                ScriptableQuest data = WTAdventurerGuildContractBoard.ResolveQuest(quest.name);
                if (data == null)
                    continue;
                if (!data.IsAssociationContract)
                    continue;
                if (data.RequiredAssociationRank != rank)
                    continue;
                // Repeat completions of the same contract all count, so one contract finished
                // three times adds 3; zero and negative counts add nothing.
                if (quest.completionCount > 0)
                    total += quest.completionCount;
            }
            return total;
        }

        public static void EnsureAuditTable(SQLiteConnection connection)
        {
            if (connection == null)
                return;

            // Each index is created with unique set to false, so the character, account and
            // timestamp columns may repeat.
            connection.CreateTable<wt_association_reputation_audit>(CreateFlags.None);
            connection.CreateIndex("wt_association_reputation_audit", "character", false);
            connection.CreateIndex("wt_association_reputation_audit", "account", false);
            connection.CreateIndex("wt_association_reputation_audit", "timestampUnixMs", false);
        }

        public static void InsertReputationAudit(SQLiteConnection connection, string character, string account,
            int before, int delta, int after, WTAssociationReputationReason reason, string context, string correlationId)
        {
            if (connection == null)
                return;

            // Both ends are clamped before they are compared, so the stored delta is always the
            // clamped difference.
            int clampedBefore = ClampReputation(before);
            int clampedAfter = ClampReputation(after);
            int changed = clampedAfter - clampedBefore;
            // A change that clamps to nothing writes no row.
            if (changed == 0)
                return;

            // Exact-change invariant only.
            if (changed != delta)
            {
                // A mismatch is only logged; the row is still written, with the clamped difference
                // as its delta.
                Debug.LogError("WT association reputation audit invariant failed for " + character
                    + ". before=" + before + " after=" + after + " delta=" + delta + ".");
            }

            string safeCorrelation = correlationId ?? "";
            string safeReason = reason.ToString();
            // Duplicates are keyed on correlation id plus the reason's enum name; a pair already
            // present inserts nothing.
            int duplicates = connection.ExecuteScalar<int>(
                "SELECT COUNT(*) FROM wt_association_reputation_audit WHERE correlationId=? AND reason=?",
                safeCorrelation, safeReason);
            if (duplicates > 0)
                return;

            // The timestamp is UTC milliseconds, and null character, account and context values
            // are stored as empty strings.
            connection.Insert(new wt_association_reputation_audit
            {
                timestampUnixMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
                character = character ?? "",
                account = account ?? "",
                reputationBefore = clampedBefore,
                delta = changed,
                reputationAfter = clampedAfter,
                reason = safeReason,
                context = context ?? "",
                correlationId = safeCorrelation
            });
        }
    }
}
