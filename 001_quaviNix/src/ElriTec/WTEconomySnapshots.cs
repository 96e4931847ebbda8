/*
 * Defines plain data holders for a character's economy: gold, association reputation and rank, and
 * a list of item records. Each item record carries placement, durability, summoned-creature stats,
 * upgrade level and secondary-stat reroll counters. WTEconomyState holds this picture in memory,
 * and WTStoredSnapshot pairs it with a WTCharacterSnapshotInfo. WTEconomyDiffResult,
 * WTRollbackPreview and WTRollbackResult carry before/after comparisons and rollback outcomes. The
 * two last classes are sqlite-net table rows: a header row per snapshot plus item rows that carry
 * a snapshotId, with fields matching the in-memory classes. None of the types contain logic.
 */
using System.Collections.Generic;
using System.Security.Cryptography;
using SQLite;
using UnityEngine;

namespace ElriTec
{
    /// <summary>
    /// One captured item. Its fields match wt_character_snapshot_item by name and type, minus that
    /// class's id and snapshotId keys, so a new field added here has no stored column unless it is
    /// added there too.
    /// </summary>
    public sealed class WTEconomyItemState
    {
        /// <summary>
        /// String fields default to an empty string, so a freshly constructed item never holds null
        /// in them.
        /// </summary>
        public string itemInstanceId = "";
        public int templateHash;
        public string templateName = "";
        public int amount;
        public string container = "";
        public int slot;
        public int durability;
        public int summonedHealth;
        public int summonedLevel;
        public long summonedExperience;
        public int upgradeLevel;
        public int enchantmentHash;
        public int statProfileHash;
        public int secondaryStat1;
        public int secondaryStat1RerollCount;
        public int secondaryStat2;
        public int secondaryStat2RerollCount;
        public int secondaryStat3;
        public int secondaryStat3RerollCount;
        public int secondaryRerollMode;
        public int secondaryRerollActionsUsed;
        public int secondaryFullReforgeCount;
        public bool isBound;
        public bool starterGift;
    }

    public sealed class WTEconomyState
    {
        public string character = "";
        public string account = "";
        public long gold;
        public int associationReputation;
        public int associationRank;
        /// <summary>
        /// Created empty, so a state with no items still has a usable list rather than null.
        /// </summary>
        public List<WTEconomyItemState> items = new List<WTEconomyItemState>();
    }

    public sealed class WTStoredSnapshot
    {
        /// <summary>
        /// Neither field has an initializer, so both are null until assigned.
        /// </summary>
        public WTCharacterSnapshotInfo info;
        public WTEconomyState state;
    }

    public sealed class WTEconomyDiffResult
    {
        public long goldBefore;
        public long goldAfter;
        public long goldDelta;
        public int associationReputationBefore;
        public int associationReputationAfter;
        public int associationReputationDelta;
        public int associationRankBefore;
        public int associationRankAfter;
        public List<WTItemChange> items = new List<WTItemChange>();
    }

    public sealed class WTRollbackPreview
    {
        public bool canApply;
        public bool characterOnline;
        public long snapshotId;
        public string blockReason = "";
        /// <summary>
        /// Diff and conflicts are created up front, so a new preview has an empty comparison and an
        /// empty conflict list rather than nulls.
        /// </summary>
        public WTEconomyDiffResult diff = new WTEconomyDiffResult();
        public List<WTItemOwnershipConflict> conflicts = new List<WTItemOwnershipConflict>();
        public string report = "";
    }

    public sealed class WTRollbackResult
    {
        public bool applied;
        /// <summary>
        /// Unlike message, preview has no initializer and stays null until assigned.
        /// </summary>
        public WTRollbackPreview preview;
        public string message = "";
    }

    public class wt_character_snapshot
    {
        /// <summary>
        /// AutoIncrement lets sqlite-net assign the key when the row is inserted.
        /// </summary>
        [PrimaryKey][AutoIncrement] public long id { get; set; }
        /// <summary>
        /// Indexes on character and timestamp speed up queries that filter or order one character's
        /// snapshots by time.
        /// </summary>
        [Indexed] public string character { get; set; }
        [Indexed] public long timestampUnixMs { get; set; }
        public string account { get; set; }
        public long gold { get; set; }
        public int associationReputation { get; set; }
        public int associationRank { get; set; }
        public string economyHash { get; set; }
    }

    public class wt_character_snapshot_item
    {
        [PrimaryKey][AutoIncrement] public long id { get; set; }
        /// <summary>
        /// Indexed so that all item rows belonging to one snapshot can be fetched without a full
        /// table scan.
        /// </summary>
        [Indexed] public long snapshotId { get; set; }
        /// <summary>
        /// Indexed so that one item instance can be found across every snapshot that recorded it.
        /// </summary>
        [Indexed] public string itemInstanceId { get; set; }
        public string templateName { get; set; }
        public int templateHash { get; set; }
        public int amount { get; set; }
        public string container { get; set; }
        public int slot { get; set; }
        public int durability { get; set; }
        public int summonedHealth { get; set; }
        public int summonedLevel { get; set; }
        public long summonedExperience { get; set; }
        public int upgradeLevel { get; set; }
        public int enchantmentHash { get; set; }
        public int statProfileHash { get; set; }
        public int secondaryStat1 { get; set; }
        public int secondaryStat1RerollCount { get; set; }
        public int secondaryStat2 { get; set; }
        public int secondaryStat2RerollCount { get; set; }
        public int secondaryStat3 { get; set; }
        public int secondaryStat3RerollCount { get; set; }
        public int secondaryRerollMode { get; set; }
        public int secondaryRerollActionsUsed { get; set; }
        public int secondaryFullReforgeCount { get; set; }
        public bool isBound { get; set; }
        public bool starterGift { get; set; }
    }
}
