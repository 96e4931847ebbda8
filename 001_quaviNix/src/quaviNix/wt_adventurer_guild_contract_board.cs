/*
 * Keeps one guild-wide list of offered contract IDs, picked from an AdventurerGuildContractPool
 * and stored as a single SQLite row. Initialize resolves a playable pool. When the pool's refresh
 * interval is zero it lists the whole catalogue; otherwise it reuses the stored rotation, or
 * recomputes one when the row is missing, expired, from another pool or holds invalid IDs. The
 * selection is seeded from the pool's IDs and a generation number, so the same pool and generation
 * always yield the same contracts. All state lives in static fields, and registered boards are
 * told to republish after Initialize.
 */
using System;
using System.Collections.Generic;
using SQLite;
using UnityEngine;

namespace quaviNix
{
    // One row describes the whole Adventurer Guild contract board.
    public class wt_adventurer_guild_contract_board
    {
        /// <summary>
        /// Only the row whose key is RowId is ever read or written.
        /// </summary>
        [PrimaryKey] public int id { get; set; }
        public string poolId { get; set; }
        public long generation { get; set; }
        public long anchorUnixMs { get; set; }
        public long rotationStartUnixMs { get; set; }
        public long nextRefreshUnixMs { get; set; }
        /// <summary>
        /// Offered stable IDs joined with newline characters; ParseIds splits them back and drops
        /// empty entries.
        /// </summary>
        public string activeContractIds { get; set; }
    }

    // Deterministic guild-wide Adventurer Guild Contract offer state.
    public static class WTAdventurerGuildContractBoard
    {
        /// <summary>
        /// Primary key of the single board row used by LoadRow and Save.
        /// </summary>
        public const int RowId = 1;
        public const string UnavailableMessage = "That Adventurer Guild Contract is not available.";
        public const string StaleOfferMessage = "That Adventurer Guild Contract is no longer offered.";
        public const string RegisterFirstMessage = "Register with the Guild Receptionist before accepting a Contract.";
        public const string RegisteredMessage = "You are now registered with the Adventurers' Guild.";

        /// <summary>
        /// Cleared and refilled in place, so ActiveContractIds always exposes this same list
        /// instance.
        /// </summary>
        static readonly List<string> activeIds = new List<string>();
        /// <summary>
        /// Boards that Publish notifies; null entries are pruned while publishing.
        /// </summary>
        static readonly List<NpcAdventurerGuildBoard> presentations = new List<NpcAdventurerGuildBoard>();
        static SQLite.SQLiteConnection database;
        /// <summary>
        /// When set, ResolvePool returns it without scanning resources.
        /// </summary>
        static AdventurerGuildContractPool poolOverride;
        /// <summary>
        /// When set, Now returns it instead of the wall clock.
        /// </summary>
        static long? clockOverride;
        static bool discoverContentPools = true;
        /// <summary>
        /// Set by ApplySelection and cleared by Save and AssignCatalogue; FlushIfDirty writes only
        /// while it is set.
        /// </summary>
        static bool dirty;

        public static WTAdventurerGuildContractBoardStatus Status { get; private set; } =
            WTAdventurerGuildContractBoardStatus.Unconfigured;
        public static string PoolId { get; private set; } = "";
        public static long Generation { get; private set; }
        public static long AnchorUnixMs { get; private set; }
        public static long RotationStartUnixMs { get; private set; }
        public static long NextRefreshUnixMs { get; private set; }
        public static IReadOnlyList<string> ActiveContractIds => activeIds;
        public static bool IsConfigured => Status == WTAdventurerGuildContractBoardStatus.Configured;

        public static void SetPoolForTests(AdventurerGuildContractPool pool)
        {
            poolOverride = pool;
        }

        public static void SetClockForTests(long unixMs)
        {
            clockOverride = unixMs;
        }

        public static void SetContentPoolDiscoveryForTests(bool enabled)
        {
            discoverContentPools = enabled;
        }

        /// <summary>
        /// Dropping the connection turns LoadRow into a null result and Save into a no-op until
        /// Initialize runs again.
        /// </summary>
        public static void ClearForTests()
        {
            poolOverride = null;
            clockOverride = null;
            discoverContentPools = true;
            database = null;
            dirty = false;
            presentations.Clear();
            ClearOffers();
        }

        public static void Register(NpcAdventurerGuildBoard board)
        {
            // Null and repeated boards are ignored, so each board is published at most once per
            // Publish.
            if (board == null || presentations.Contains(board)) return;
            presentations.Add(board);
        }

        public static void Unregister(NpcAdventurerGuildBoard board)
        {
            presentations.Remove(board);
        }

        public static void EnsureSchema(SQLite.SQLiteConnection connection)
        {
            if (connection == null) return;
            connection.CreateTable<wt_adventurer_guild_contract_board>();
        }

        /// <summary>
        /// The connection must be stored first, because LoadRow and Save inside RestoreOrCreate
        /// read the static field.
        /// </summary>
        public static void Initialize(SQLite.SQLiteConnection connection)
        {
            database = connection;
            EnsureSchema(connection);
            AdventurerGuildContractPool pool = ResolvePool();
            long intervalMs;
            // With no playable pool the offers are emptied, and boards are still published so they
            // show the empty state.
            if (!IsPoolPlayable(pool, out intervalMs))
            {
                ClearOffers();
                dirty = false;
                Publish();
                return;
            }
            // A zero interval means a fixed catalogue: it is assigned in memory and never saved.
            if (intervalMs == 0L) AssignCatalogue(pool);
            else RestoreOrCreate(pool, Now());
            Publish();
        }

        public static void Tick()
        {
            Tick(Now());
        }

        public static void Tick(long nowUnixMs)
        {
        }

        public static bool IsCurrentlyOffered(string contractId)
        {
            if (!IsConfigured || string.IsNullOrEmpty(contractId)) return false;
            return activeIds.Contains(contractId);
        }

        public static ScriptableQuest ResolveQuest(string stableId)
        {
            // Anything that is not a quest identity returns null before the dictionary is touched.
            if (!WTQuestFoundation.IsQuestIdentity(stableId)) return null;
            Dictionary<int, ScriptableQuest> quests = ScriptableQuest.All;
            if (quests == null) return null;
            // The dictionary is keyed by the stable hash of the ID, so the same hash function must
            // be used here.
            int hash = Extensions.GetStableHashCode(stableId);
            if (!quests.TryGetValue(hash, out ScriptableQuest quest)) return null;
            if (quest == null) return null;
            // The hash is only a lookup key.  Exact stable identity remains
            // authoritative if two different IDs ever share a Unity hash.
            if (!string.Equals(quest.StableId, stableId, StringComparison.Ordinal)) return null;
            return quest;
        }

        /// <summary>
        /// A pool offering fewer than its distinct contracts gets a deterministic selection for the
        /// generation; otherwise the result is every distinct contract ID. Either way the IDs are
        /// ordered by catalogue level and then ordinally.
        /// </summary>
        public static List<string> SelectContractIds(AdventurerGuildContractPool pool, long generation)
        {
            List<string> ids = UniqueContractIds(pool);
            if (pool != null && pool.activeOfferCount > 0 && pool.activeOfferCount < ids.Count)
                ids = Select(ids, pool.activeOfferCount, generation);
            // Select returns the IDs in ordinal order, and this re-sorts them by catalogue level.
            ids.Sort(CompareCatalogue);
            return ids;
        }

        /// <summary>
        /// The pool is assumed already checked by IsPoolPlayable; generation and timestamps stay
        /// zero because there is no rotation.
        /// </summary>
        static void AssignCatalogue(AdventurerGuildContractPool pool)
        {
            PoolId = pool.poolId;
            Generation = 0L;
            AnchorUnixMs = 0L;
            RotationStartUnixMs = 0L;
            NextRefreshUnixMs = 0L;
            activeIds.Clear();
            activeIds.AddRange(SelectContractIds(pool, 0L));
            Status = WTAdventurerGuildContractBoardStatus.Configured;
            dirty = false;
        }

        static int CompareCatalogue(string leftId, string rightId)
        {
            // Levels come from the pool ResolvePool returns, not from a pool passed in; an ID that
            // is not found sorts as level 0.
            ScriptableQuest left = FindInPool(leftId);
            ScriptableQuest right = FindInPool(rightId);
            int leftLevel = left != null ? left.GuildCatalogueLevel : 0;
            int rightLevel = right != null ? right.GuildCatalogueLevel : 0;
            int level = leftLevel.CompareTo(rightLevel);
            if (level != 0) return level;
            return string.CompareOrdinal(leftId, rightId);
        }

        static ScriptableQuest FindInPool(string stableId)
        {
            AdventurerGuildContractPool pool = ResolvePool();
            if (pool == null || pool.contracts == null) return null;
            for (int i = 0; i < pool.contracts.Length; i++)
            {
                ScriptableQuest quest = pool.contracts[i];
                if (quest != null && string.Equals(quest.StableId, stableId, StringComparison.Ordinal))
                    return quest;
            }
            return null;
        }

        public static void FlushIfDirty()
        {
            // Save throws before clearing dirty, so after a logged failure the next call tries
            // again.
            if (!dirty || database == null) return;
            try { Save(); }
            catch (Exception exception)
            {
                Debug.LogError("Adventurer Guild Contract board save failed. " + exception.Message);
            }
        }

        /// <summary>
        /// Returns false for any pool that cannot drive the board; intervalMs is nonzero only for a
        /// rotating pool.
        /// </summary>
        public static bool IsPoolPlayable(AdventurerGuildContractPool pool, out long intervalMs)
        {
            intervalMs = 0L;
            if (pool == null || string.IsNullOrWhiteSpace(pool.poolId)) return false;
            // Exactly 0.0 selects the fixed catalogue; any other value must convert to a whole
            // positive millisecond count.
            bool staticCatalogue = pool.refreshIntervalSeconds == 0.0;
            if (!staticCatalogue && !TryIntervalMilliseconds(pool.refreshIntervalSeconds, out intervalMs))
                return false;
            // Both ranks must be defined enum values, and the minimum must not exceed the maximum.
            if (!Enum.IsDefined(typeof(AdventurerGuildRank), pool.minimumRank)
                || !Enum.IsDefined(typeof(AdventurerGuildRank), pool.maximumRank)
                || pool.minimumRank > pool.maximumRank) return false;
            List<string> ids = UniqueContractIds(pool);
            if (pool.contracts == null || ids.Count == 0) return false;
            // Unlike UniqueContractIds, which skips bad entries, a single null or non-association
            // entry rejects the whole pool.
            for (int i = 0; i < pool.contracts.Length; i++)
            {
                ScriptableQuest quest = pool.contracts[i];
                if (quest == null || !quest.IsAssociationContract) return false;
            }
            // A repeated StableId rejects the pool, so for a playable pool the distinct ID count
            // equals the contracts array length.
            var uniqueInAssignedOrder = new HashSet<string>();
            for (int i = 0; i < pool.contracts.Length; i++)
            {
                if (!uniqueInAssignedOrder.Add(pool.contracts[i].StableId)) return false;
            }
            // A fixed catalogue must offer exactly every contract; a rotating pool offers between
            // 1 and all of them.
            return staticCatalogue
                ? pool.activeOfferCount == ids.Count
                : pool.activeOfferCount > 0 && pool.activeOfferCount <= ids.Count;
        }

        // Stored state is authoritative for the whole interval.
        static void RestoreOrCreate(AdventurerGuildContractPool pool, long nowUnixMs)
        {
            long intervalMs;
            // Playability is checked again here so the method stands on its own without
            // Initialize.
            if (!IsPoolPlayable(pool, out intervalMs))
            {
                ClearOffers();
                return;
            }
            wt_adventurer_guild_contract_board row = LoadRow();
            // Stored state is reused only when it is for the same pool, has a real anchor, has not
            // reached its refresh time, and its IDs still match the catalogue.
            if (row != null && string.Equals(row.poolId, pool.poolId, StringComparison.Ordinal)
                && row.anchorUnixMs > 0L && nowUnixMs < row.nextRefreshUnixMs
                && StoredIdsStillValid(pool, row.activeContractIds))
            {
                PoolId = pool.poolId;
                Generation = row.generation;
                AnchorUnixMs = row.anchorUnixMs;
                RotationStartUnixMs = row.rotationStartUnixMs;
                NextRefreshUnixMs = row.nextRefreshUnixMs;
                activeIds.Clear();
                activeIds.AddRange(ParseIds(row.activeContractIds));
                Status = WTAdventurerGuildContractBoardStatus.Configured;
                dirty = false;
                return;
            }
            // Keeping the stored anchor for the same pool keeps the slot count continuous across
            // restarts; otherwise the rotation starts now.
            long anchor = row != null && string.Equals(row.poolId, pool.poolId, StringComparison.Ordinal)
                && row.anchorUnixMs > 0L ? row.anchorUnixMs : nowUnixMs;
            // Example: anchor 1,000,000, interval 3,600,000 and now 8,500,000 give 2 slots, so the
            // rotation starts at 8,200,000 and the next refresh is at 11,800,000.
            long current = SlotsAt(anchor, intervalMs, nowUnixMs);
            ApplySelection(pool, anchor, current, intervalMs);
            // The new selection is written at once, and Save clears dirty.
            Save();
        }

        static void ApplySelection(AdventurerGuildContractPool pool, long anchorUnixMs,
            long slots, long intervalMs)
        {
            // A negative slot count is clamped to 0, and a missing anchor falls back to the
            // current time.
            if (slots < 0L) slots = 0L;
            if (anchorUnixMs <= 0L) anchorUnixMs = Now();
            PoolId = pool.poolId;
            Generation = slots;
            AnchorUnixMs = anchorUnixMs;
            // The rotation start is the anchor plus a whole number of intervals, so every boundary
            // stays aligned to the anchor.
            RotationStartUnixMs = anchorUnixMs + slots * intervalMs;
            NextRefreshUnixMs = RotationStartUnixMs + intervalMs;
            activeIds.Clear();
            activeIds.AddRange(SelectContractIds(pool, slots));
            Status = WTAdventurerGuildContractBoardStatus.Configured;
            dirty = true;
        }

        static long SlotsAt(long anchorUnixMs, long intervalMs, long nowUnixMs)
        {
            // Returns 0 when the interval is not positive or the time is at or before the anchor;
            // otherwise integer division floors to completed intervals.
            if (intervalMs <= 0L || nowUnixMs <= anchorUnixMs) return 0L;
            return (nowUnixMs - anchorUnixMs) / intervalMs;
        }

        static bool StoredIdsStillValid(AdventurerGuildContractPool pool, string stored)
        {
            List<string> ids = ParseIds(stored);
            // The stored list must have exactly activeOfferCount entries, with no repeats, all of
            // them in the current catalogue.
            if (ids.Count != pool.activeOfferCount) return false;
            List<string> catalogue = UniqueContractIds(pool);
            var unique = new HashSet<string>();
            for (int i = 0; i < ids.Count; i++)
            {
                if (!unique.Add(ids[i]) || !catalogue.Contains(ids[i])) return false;
            }
            return true;
        }

        static List<string> UniqueContractIds(AdventurerGuildContractPool pool)
        {
            // Null and non-association entries are skipped and repeats are kept once; the result
            // is sorted ordinally so the seed and shuffle do not depend on the order of the array.
            var ids = new List<string>();
            if (pool == null || pool.contracts == null) return ids;
            var seen = new HashSet<string>();
            for (int i = 0; i < pool.contracts.Length; i++)
            {
                ScriptableQuest quest = pool.contracts[i];
                if (quest == null || !quest.IsAssociationContract || !seen.Add(quest.StableId)) continue;
                ids.Add(quest.StableId);
            }
            ids.Sort(StringComparer.Ordinal);
            return ids;
        }

        static List<string> Select(List<string> ids, int count, long generation)
        {
            List<string> selected = Sample(ids, count, generation, 0);
            // Generation 0 has no predecessor, and a pool that offers everything cannot pick a
            // different set.
            if (generation <= 0L || ids.Count <= count) return selected;
            // The previous generation is recomputed at attempt 0, and up to 32 rerolls vary only
            // the attempt number.
            List<string> previous = Sample(ids, count, generation - 1L, 0);
            // A small reroll avoids repeating the previous generation's
            // selection exactly.
            for (int attempt = 1; attempt <= 32 && SameSet(selected, previous); attempt++)
                selected = Sample(ids, count, generation, attempt);
            // If all 32 rerolls match the previous set, the last sample is kept as it is.
            return selected;
        }

        static List<string> Sample(List<string> ids, int count, long generation, int attempt)
        {
            // The shuffle works on a copy, so the caller's list is left unchanged.
            var deck = new List<string>(ids);
            uint state = Seed(PoolSeed(ids), generation, attempt);
            // Fisher–Yates shuffle driven by the xorshift generator, so one seed always gives one
            // permutation.
            for (int i = deck.Count - 1; i > 0; i--)
            {
                int other = (int)(Next(ref state) % (uint)(i + 1));
                string tmp = deck[i]; deck[i] = deck[other]; deck[other] = tmp;
            }
            // The first count cards of the shuffled deck are the selection.
            if (count < deck.Count) deck.RemoveRange(count, deck.Count - count);
            // Ordinal order lets SameSet compare two selections position by position.
            deck.Sort(StringComparer.Ordinal);
            return deck;
        }

        static uint PoolSeed(List<string> ids)
        {
            // FNV-1a over every character, using the standard 32-bit offset basis and prime.
            uint hash = 2166136261u;
            for (int i = 0; i < ids.Count; i++)
            {
                string value = ids[i] ?? "";
                for (int j = 0; j < value.Length; j++)
                {
                    hash ^= value[j];
                    hash *= 16777619u;
                }
                // An extra byte after each ID means the boundaries between IDs also affect the
                // hash.
                hash ^= 47u; hash *= 16777619u;
            }
            // Zero is mapped to 1, because an xorshift state of zero would never change.
            return hash == 0u ? 1u : hash;
        }

        static uint Seed(uint poolSeed, long generation, int attempt)
        {
            uint hash = poolSeed == 0u ? 1u : poolSeed;
            // The low and high 32 bits of the generation are both mixed in, so generations that
            // differ only above bit 31 still seed differently.
            hash ^= unchecked((uint)generation); hash *= 16777619u;
            hash ^= unchecked((uint)((ulong)generation >> 32)); hash *= 16777619u;
            hash ^= unchecked((uint)attempt); hash *= 16777619u;
            return hash == 0u ? 1u : hash;
        }

        static uint Next(ref uint state)
        {
            // The xorshift32 step with shifts 13, 17 and 5.
            state ^= state << 13; state ^= state >> 17; state ^= state << 5;
            // A zero state is replaced by a fixed nonzero constant, so the sequence can continue.
            if (state == 0u) state = 0xA5A5A5A5u;
            return state;
        }

        /// <summary>
        /// Compares in order, so it is a set comparison only because both inputs come sorted from
        /// Sample.
        /// </summary>
        static bool SameSet(List<string> left, List<string> right)
        {
            if (left.Count != right.Count) return false;
            for (int i = 0; i < left.Count; i++)
                if (!string.Equals(left[i], right[i], StringComparison.Ordinal)) return false;
            return true;
        }

        static List<string> ParseIds(string stored)
        {
            var ids = new List<string>();
            if (string.IsNullOrEmpty(stored)) return ids;
            // Empty segments, such as one left by a trailing newline, are dropped below.
            string[] parts = stored.Split('\n');
            for (int i = 0; i < parts.Length; i++)
                if (!string.IsNullOrEmpty(parts[i])) ids.Add(parts[i]);
            return ids;
        }

        static wt_adventurer_guild_contract_board LoadRow()
        {
            return database == null ? null : database.Find<wt_adventurer_guild_contract_board>(RowId);
        }

        static void Save()
        {
            // Unconfigured state is never written, so a stored row is not replaced by an empty
            // board.
            if (database == null || !IsConfigured) return;
            database.InsertOrReplace(new wt_adventurer_guild_contract_board
            {
                id = RowId,
                poolId = PoolId ?? "",
                generation = Generation,
                anchorUnixMs = AnchorUnixMs,
                rotationStartUnixMs = RotationStartUnixMs,
                nextRefreshUnixMs = NextRefreshUnixMs,
                activeContractIds = string.Join("\n", activeIds)
            });
            dirty = false;
        }

        static void ClearOffers()
        {
            Status = WTAdventurerGuildContractBoardStatus.Unconfigured;
            PoolId = "";
            Generation = 0L;
            AnchorUnixMs = 0L;
            RotationStartUnixMs = 0L;
            NextRefreshUnixMs = 0L;
            activeIds.Clear();
        }

        static void Publish()
        {
            // The list is walked backwards so that RemoveAt does not skip the entry after the one
            // removed.
            for (int i = presentations.Count - 1; i >= 0; i--)
            {
                NpcAdventurerGuildBoard board = presentations[i];
                if (board == null) presentations.RemoveAt(i);
                else board.PublishServerOffers();
            }
        }

        static AdventurerGuildContractPool ResolvePool()
        {
            // The test override comes first; with discovery off and no override, there is no pool.
            if (poolOverride != null) return poolOverride;
            if (!discoverContentPools) return null;
            AdventurerGuildContractPool[] candidates =
                Resources.LoadAll<AdventurerGuildContractPool>("");
            AdventurerGuildContractPool first = null;
            for (int i = 0; i < candidates.Length; i++)
            {
                AdventurerGuildContractPool candidate = candidates[i];
                long intervalMs;
                // Among the playable pools, the one with the ordinally smallest poolId wins; on a
                // tie the first one found is kept.
                if (IsPoolPlayable(candidate, out intervalMs)
                    && (first == null || string.Compare(candidate.poolId, first.poolId, StringComparison.Ordinal) < 0))
                    first = candidate;
            }
            return first;
        }

        static long Now()
        {
            // The override is used whenever it has a value, including 0.
            return clockOverride ?? WTQuestFoundation.UnixTimeMilliseconds();
        }

        /// <summary>
        /// Example: 1.5 s gives 1500 ms; 0.0005 s gives 0.5 ms, which is under 1, so it is
        /// rejected; NaN, infinity and values of zero or below fail at once.
        /// </summary>
        public static bool TryIntervalMilliseconds(double seconds, out long intervalMs)
        {
            intervalMs = 0L;
            if (double.IsNaN(seconds) || double.IsInfinity(seconds) || seconds <= 0.0)
                return false;
            double rawMs = seconds * 1000.0;
            // The upper bound keeps the cast to long in range.
            if (rawMs < 1.0 || rawMs >= 9223372036854775808.0) return false;
            intervalMs = (long)Math.Round(rawMs);
            return intervalMs > 0L;
        }
    }
}
