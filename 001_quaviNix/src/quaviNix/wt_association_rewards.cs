/*
 * Stores Adventurer Token balances per account and one-time rewards per character and monster
 * asset, the first time a contract's kill target is maxed, together with audit rows.
 * PreviewFirstMaximum works out a reward without writing anything. TryCommitFirstMaximum then
 * checks for an audit with the same correlation ID and for an existing claim, inserts the claim,
 * updates or creates the wallet and appends an audit row. A unique index on the claim table backs
 * the one-claim-per-pair rule. Each Player holds a local list of claimed asset IDs:
 * ApplyLoadedState fills it from the database, and HasClaim checks it before querying.
 */
using System;
using System.Collections.Generic;
using SQLite;

namespace quaviNix
{
    public class wt_adventurer_token_wallet
    {
        /// <summary>
        /// One wallet row per account name; a missing row reads as a balance of 0.
        /// </summary>
        [PrimaryKey] public string account { get; set; }
        public long balance { get; set; }
    }

    public class wt_adventurer_guild_first_maximum
    {
        [PrimaryKey, AutoIncrement] public long id { get; set; }
        [Indexed] public string character { get; set; }
        /// <summary>
        /// Stored as a long holding the uint asset ID; it is cast back to uint when loaded.
        /// </summary>
        public long monsterAssetId { get; set; }
        public int contractRank { get; set; }
        /// <summary>
        /// Ties the claim to the audit row written in the same commit.
        /// </summary>
        public string correlationId { get; set; }
        public long timestampUnixMs { get; set; }
    }

    public class wt_adventurer_token_audit
    {
        [PrimaryKey, AutoIncrement] public long id { get; set; }
        [Indexed] public long timestampUnixMs { get; set; }
        [Indexed] public string account { get; set; }
        [Indexed] public string character { get; set; }
        public long monsterAssetId { get; set; }
        public string contractStableId { get; set; }
        public int contractRank { get; set; }
        /// <summary>
        /// delta is the tokens added and balanceAfter the wallet balance right after them.
        /// </summary>
        public long delta { get; set; }
        public long balanceAfter { get; set; }
        public string correlationId { get; set; }
        public string reason { get; set; }
    }

    public class wt_association_reputation_audit
    {
        [PrimaryKey, AutoIncrement] public long id { get; set; }
        [Indexed] public long timestampUnixMs { get; set; }
        [Indexed] public string character { get; set; }
        [Indexed] public string account { get; set; }
        public int reputationBefore { get; set; }
        public int delta { get; set; }
        public int reputationAfter { get; set; }
        public string reason { get; set; }
        public string context { get; set; }
        public string correlationId { get; set; }
    }

    public static class WTAdventurerTokens
    {
        public const string CurrencyLabel = "Adventurer Tokens";
        /// <summary>
        /// Name shared by EnsureSchema, which creates the index, and HasPendingSchema, which checks
        /// for it.
        /// </summary>
        public const string UniqueClaimIndex = "ux_wt_first_maximum_character_monster";
        /// <summary>
        /// Each flag is read and reset by the next TryCommitFirstMaximum call that passes its
        /// argument checks.
        /// </summary>
        public static bool SimulateNextClaimInsertFailure;
        public static bool SimulateNextWalletUpdateFailure;

        public static int FirstMaximumAmount(AdventurerGuildRank rank)
        {
            switch (rank)
            {
                // Amounts rise by one per rank, from F = 2 to S = 8.
                case AdventurerGuildRank.F: return 2;
                case AdventurerGuildRank.E: return 3;
                case AdventurerGuildRank.D: return 4;
                case AdventurerGuildRank.C: return 5;
                case AdventurerGuildRank.B: return 6;
                case AdventurerGuildRank.A: return 7;
                case AdventurerGuildRank.S: return 8;
                // Any other rank gives 0, so PreviewFirstMaximum returns 0 and
                // TryCommitFirstMaximum refuses the amount.
                default: return 0;
            }
        }

        public static string FormatBalance(long balance)
        {
            return ElriTec.WTLocalization.Get("contract.tokens", balance);
        }

        public static bool TryMonsterAssetId(KillQuest kill, out uint assetId)
        {
            assetId = 0u;
            if (kill == null || kill.killTarget == null) return false;
            string ignored;
            // The out string is discarded; an asset ID of 0 means the kill target has no usable
            // identity.
            WTQuestKillIdentity.Read(kill.killTarget, out assetId, out ignored);
            return assetId != 0u;
        }

        public static bool HasPendingSchema(SQLite.SQLiteConnection db)
        {
            // A null connection counts as pending, so callers do not treat it as ready.
            if (db == null) return true;
            if (Database.TableMissingColumns(db, typeof(wt_adventurer_token_wallet))) return true;
            if (Database.TableMissingColumns(db, typeof(wt_adventurer_guild_first_maximum))) return true;
            if (Database.TableMissingColumns(db, typeof(wt_adventurer_token_audit))) return true;
            // The unique index is looked up by name in sqlite_master, because a column check would
            // not notice if it were missing.
            return db.ExecuteScalar<int>("SELECT COUNT(*) FROM sqlite_master WHERE type='index' AND name=?",
                UniqueClaimIndex) == 0;
        }

        public static void EnsureSchema(SQLite.SQLiteConnection connection)
        {
            if (connection == null) return;
            connection.CreateTable<wt_adventurer_token_wallet>();
            connection.CreateTable<wt_adventurer_guild_first_maximum>();
            connection.CreateTable<wt_adventurer_token_audit>();
            // This index makes (character, monsterAssetId) the reward identity.
            connection.Execute("CREATE UNIQUE INDEX IF NOT EXISTS "
                + UniqueClaimIndex
                + " ON wt_adventurer_guild_first_maximum (character, monsterAssetId)");
            // Non-unique indexes for finding audit rows by account, character or time.
            connection.CreateIndex("wt_adventurer_token_audit", "account", false);
            connection.CreateIndex("wt_adventurer_token_audit", "character", false);
            connection.CreateIndex("wt_adventurer_token_audit", "timestampUnixMs", false);
        }

        public static void ResetForTests()
        {
            SimulateNextClaimInsertFailure = false;
            SimulateNextWalletUpdateFailure = false;
        }

        public static long ReadBalance(SQLite.SQLiteConnection connection, string account)
        {
            if (connection == null || string.IsNullOrEmpty(account)) return 0L;
            // IFNULL turns a missing wallet row into 0 instead of a null result.
            return connection.ExecuteScalar<long>(
                "SELECT IFNULL((SELECT balance FROM wt_adventurer_token_wallet WHERE account=?), 0)",
                account);
        }

        public static bool HasClaim(Player player, uint monsterAssetId)
        {
            // The local cache answers first; the database is queried only when the cache has no
            // match.
            if (HasLocalClaim(player, monsterAssetId)) return true;
            if (player == null || string.IsNullOrEmpty(player.name)) return false;
            if (Database.singleton == null || Database.singleton.connection == null) return false;
            return Database.singleton.connection.ExecuteScalar<int>(
                "SELECT COUNT(*) FROM wt_adventurer_guild_first_maximum WHERE character=? AND monsterAssetId=?",
                player.name, (long)monsterAssetId) > 0;
        }

        public static bool HasLocalClaim(Player player, uint monsterAssetId)
        {
            if (player == null || monsterAssetId == 0u) return false;
            // A linear scan of the player's cached asset IDs; asset ID 0 never matches.
            for (int i = 0; i < player.adventurerFirstMaximumMonsters.Count; i++)
                if (player.adventurerFirstMaximumMonsters[i] == monsterAssetId) return true;
            return false;
        }

        public static void RememberLocalClaim(Player player, uint monsterAssetId)
        {
            // Skips IDs that are already cached, so the list never holds duplicates.
            if (player == null || monsterAssetId == 0u || HasLocalClaim(player, monsterAssetId)) return;
            player.adventurerFirstMaximumMonsters.Add(monsterAssetId);
        }

        public static void ForgetLocalClaim(Player player, uint monsterAssetId)
        {
            if (player == null || monsterAssetId == 0u) return;
            // Walks backwards so that every copy can be removed without skipping any.
            for (int i = player.adventurerFirstMaximumMonsters.Count - 1; i >= 0; i--)
                if (player.adventurerFirstMaximumMonsters[i] == monsterAssetId)
                    player.adventurerFirstMaximumMonsters.RemoveAt(i);
        }

        public static void ApplyLoadedState(Player player)
        {
            if (player == null || Database.singleton == null || Database.singleton.connection == null) return;
            SQLite.SQLiteConnection db = Database.singleton.connection;
            // The balance is loaded by account even when the character name is empty.
            player.NetworkadventurerTokens = ReadBalance(db, player.account);
            // The cache is rebuilt from the database, so claims not in the database are dropped.
            player.adventurerFirstMaximumMonsters.Clear();
            if (string.IsNullOrEmpty(player.name)) return;
            List<wt_adventurer_guild_first_maximum> rows = db.Query<wt_adventurer_guild_first_maximum>(
                "SELECT * FROM wt_adventurer_guild_first_maximum WHERE character=?", player.name);
            for (int i = 0; i < rows.Count; i++)
                RememberLocalClaim(player, (uint)rows[i].monsterAssetId);
        }

        public static int PreviewFirstMaximum(Player player, KillQuest kill, out uint monsterAssetId)
        {
            monsterAssetId = 0u;
            if (player == null || string.IsNullOrEmpty(player.account) || string.IsNullOrEmpty(player.name)
                || !TryMonsterAssetId(kill, out monsterAssetId)) return 0;
            if (HasClaim(player, monsterAssetId)) return 0;
            // Only reads state; a later commit can still return 0 if a claim lands in between.
            return FirstMaximumAmount(kill.RequiredAssociationRank);
        }

        // Returns the granted token amount, or 0 when nothing was granted.
        // The unique index is the final guard against a second claim.
        public static int TryCommitFirstMaximum(SQLite.SQLiteConnection connection,
            string character, string account, uint monsterAssetId, string contractStableId,
            AdventurerGuildRank contractRank, int tokenAmount, string correlationId)
        {
            // Any missing identity or a non-positive amount returns 0 before the test flags are
            // touched.
            if (connection == null || tokenAmount <= 0 || monsterAssetId == 0u
                || string.IsNullOrEmpty(character) || string.IsNullOrEmpty(account)
                || string.IsNullOrEmpty(correlationId)) return 0;

            // Both flags are consumed here, so a simulated failure affects one call only.
            bool forceClaimFailure = SimulateNextClaimInsertFailure;
            SimulateNextClaimInsertFailure = false;
            bool forceWalletFailure = SimulateNextWalletUpdateFailure;
            SimulateNextWalletUpdateFailure = false;
            string reason = WTAdventurerTokenReason.ContractFirstMaximumReward.ToString();
            // An audit row with the same correlation ID and reason means this grant was already
            // made, so a repeated call grants nothing.
            int duplicateAudit = connection.ExecuteScalar<int>(
                "SELECT COUNT(*) FROM wt_adventurer_token_audit WHERE correlationId=? AND reason=?",
                correlationId, reason);
            if (duplicateAudit > 0) return 0;

            // An existing (character, monster) claim returns 0 here; the unique index still
            // rejects a duplicate insert that gets past this check.
            int existing = connection.ExecuteScalar<int>(
                "SELECT COUNT(*) FROM wt_adventurer_guild_first_maximum WHERE character=? AND monsterAssetId=?",
                character, (long)monsterAssetId);
            if (existing > 0) return 0;
            if (forceClaimFailure) throw new InvalidOperationException("Simulated first-Maximum claim failure.");

            // The claim is inserted before the wallet is touched, so the unique index rejects a
            // duplicate before any tokens move.
            connection.Insert(new wt_adventurer_guild_first_maximum
            {
                character = character,
                monsterAssetId = monsterAssetId,
                contractRank = (int)contractRank,
                correlationId = correlationId,
                timestampUnixMs = WTQuestFoundation.UnixTimeMilliseconds()
            });
            // This simulated failure throws after the claim insert and before any wallet or audit
            // write.
            if (forceWalletFailure) throw new InvalidOperationException("Simulated Adventurer Token wallet failure.");
            // Example: a stored balance of 10 and an amount of 4 give 14, which is written as an
            // absolute value.
            long after = ReadBalance(connection, account) + tokenAmount;
            int changed = connection.Execute(
                "UPDATE wt_adventurer_token_wallet SET balance=? WHERE account=?", after, account);
            // No row updated means the account had no wallet yet, so one is created holding the
            // new balance.
            if (changed == 0)
                connection.Insert(new wt_adventurer_token_wallet { account = account, balance = after });
            // The audit row carries the reason that the correlation check at the top looks for.
            connection.Insert(new wt_adventurer_token_audit
            {
                timestampUnixMs = WTQuestFoundation.UnixTimeMilliseconds(),
                account = account, character = character,
                monsterAssetId = monsterAssetId, contractStableId = contractStableId ?? "",
                contractRank = (int)contractRank,
                delta = tokenAmount,
                balanceAfter = after, correlationId = correlationId, reason = reason
            });
            return tokenAmount;
        }
    }
}
