/*
 * Keeps a history of each character's economy (gold, association reputation and rank, inventory
 * and equipment items) in SQLite and can restore a character's saved tables from one of those
 * records. Capture builds a WTEconomyState from a live player, hashes it with SHA-256 and writes
 * nothing when the character's newest snapshot has the same hash. Otherwise it writes a header row
 * and item rows inside a savepoint and prunes the character to the newest
 * MaxSnapshotsPerCharacter. Rollback is a preview then an apply: PreviewRollback diffs the
 * snapshot against the persisted tables and runs blocking checks, and ApplyRollback reruns that
 * preview. Only when the preview allows it does ApplyRollback replace gold, association values and
 * both item tables in one transaction, writing gold, reputation and item audit rows before the
 * commit.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using SQLite;
using UnityEngine;

namespace ElriTec
{
    public static class WTCharacterSnapshot
    {
        /// <summary>
        /// Prune keeps this many rows per character, newest by id; with 45 rows, positions 40 to 44
        /// in descending id order (the five oldest) are deleted along with their items.
        /// </summary>
        public const int MaxSnapshotsPerCharacter = 40;
        /// <summary>
        /// When true, ApplyRollback throws after every update, insert and audit row but before
        /// Commit, so its catch rolls the whole transaction back and reports applied=false; it is
        /// static, so it stays set for every caller until cleared.
        /// </summary>
        public static bool SimulateApplyFailure;

        /// <summary>
        /// Creates the snapshot header and item tables through sqlite-net mapping, the association
        /// audit table, and non-unique indexes for lookups by character, by time, by snapshot id
        /// and by item instance id. A null connection does nothing. TryCapture calls this on every
        /// capture, so it runs repeatedly.
        /// </summary>
        public static void EnsureSchema(SQLiteConnection connection)
        {
            if (connection == null) return;
            connection.CreateTable<wt_character_snapshot>();
            connection.CreateTable<wt_character_snapshot_item>();
            quaviNix.WTAssociationProgression.EnsureAuditTable(connection);
            connection.CreateIndex("wt_character_snapshot", "character", false);
            connection.CreateIndex("wt_character_snapshot", "timestampUnixMs", false);
            connection.CreateIndex("wt_character_snapshot_item", "snapshotId", false);
            connection.CreateIndex("wt_character_snapshot_item", "itemInstanceId", false);
        }

        /// <summary>
        /// Creates the characters table and the two item tables when they are absent. The inventory
        /// and equipment tables share one column layout, which AppendPersistedItems reads and
        /// InsertPersistedItem writes with a single column list for both.
        /// </summary>
        public static void EnsurePersistedEconomyTables(SQLiteConnection connection)
        {
            // The created table already has the reputation and rank columns; the call below still
            // runs so that an older characters table without them, and any table without
            // associationMember, gets the missing columns.
            connection.Execute("CREATE TABLE IF NOT EXISTS characters (name TEXT PRIMARY KEY, account TEXT, gold INTEGER, online INTEGER, associationReputation INTEGER NOT NULL DEFAULT 0, associationRank INTEGER NOT NULL DEFAULT 0)");
            EnsureAssociationCharacterColumns(connection);
            connection.Execute(@"CREATE TABLE IF NOT EXISTS character_inventory (
                character TEXT, slot INTEGER, name TEXT, amount INTEGER, durability INTEGER,
                summonedHealth INTEGER, summonedLevel INTEGER, summonedExperience INTEGER,
                upgradeLevel INTEGER, enchantmentHash INTEGER, statProfileHash INTEGER,
                secondaryStat1 INTEGER, secondaryStat1RerollCount INTEGER,
                secondaryStat2 INTEGER, secondaryStat2RerollCount INTEGER,
                secondaryStat3 INTEGER, secondaryStat3RerollCount INTEGER,
                secondaryRerollMode INTEGER, secondaryRerollActionsUsed INTEGER,
                secondaryFullReforgeCount INTEGER, isBound INTEGER, starterGift INTEGER,
                itemInstanceId TEXT)");
            // Same columns as character_inventory; a column added to one table must be added to
            // the other, because the read and insert helpers use one shared list for both.
            connection.Execute(@"CREATE TABLE IF NOT EXISTS character_equipment (
                character TEXT, slot INTEGER, name TEXT, amount INTEGER, durability INTEGER,
                summonedHealth INTEGER, summonedLevel INTEGER, summonedExperience INTEGER,
                upgradeLevel INTEGER, enchantmentHash INTEGER, statProfileHash INTEGER,
                secondaryStat1 INTEGER, secondaryStat1RerollCount INTEGER,
                secondaryStat2 INTEGER, secondaryStat2RerollCount INTEGER,
                secondaryStat3 INTEGER, secondaryStat3RerollCount INTEGER,
                secondaryRerollMode INTEGER, secondaryRerollActionsUsed INTEGER,
                secondaryFullReforgeCount INTEGER, isBound INTEGER, starterGift INTEGER,
                itemInstanceId TEXT)");
        }

        /// <summary>
        /// Adds missing association columns to an existing characters table, each NOT NULL with a
        /// default so existing rows get a value: 0 for reputation and rank, 1 for
        /// associationMember. When the table is absent or the connection is null it returns without
        /// change. LoadPersistedEconomy and ApplyRollback call it before reading or writing these
        /// columns.
        /// </summary>
        public static void EnsureAssociationCharacterColumns(SQLiteConnection connection)
        {
            if (connection == null || !HasColumnTable(connection, "characters")) return;

            if (!HasColumn(connection, "characters", "associationReputation"))
                connection.Execute("ALTER TABLE characters ADD COLUMN associationReputation INTEGER NOT NULL DEFAULT 0");
            if (!HasColumn(connection, "characters", "associationRank"))
                connection.Execute("ALTER TABLE characters ADD COLUMN associationRank INTEGER NOT NULL DEFAULT 0");
            if (!HasColumn(connection, "characters", "associationMember"))
                connection.Execute("ALTER TABLE characters ADD COLUMN associationMember INTEGER NOT NULL DEFAULT 1");
        }

        /// <summary>
        /// ExecuteScalar&lt;string&gt; yields null when sqlite_master has no matching row, so a
        /// non-null name means the table exists.
        /// </summary>
        private static bool HasColumnTable(SQLiteConnection connection, string table)
        {
            return connection.ExecuteScalar<string>("SELECT name FROM sqlite_master WHERE type='table' AND name=?", table) != null;
        }

        private static bool HasColumn(SQLiteConnection connection, string table, string column)
        {
            List<ColumnName> rows = connection.Query<ColumnName>("PRAGMA table_info(" + table + ")");
            foreach (ColumnName row in rows)
                if (row.name == column) return true;
            return false;
        }

        /// <summary>
        /// sqlite-net fills these query row classes by matching result column names to property
        /// names, so each property must keep the exact name or alias used in its SELECT.
        /// </summary>
        private class IdRow { public long id { get; set; } }
        /// <summary>
        /// Receives the five columns selected in LoadPersistedEconomy; gold is read as long.
        /// </summary>
        private class CharacterGoldRow
        {
            public string name { get; set; }
            public string account { get; set; }
            public long gold { get; set; }
            public int associationReputation { get; set; }
            public int associationRank { get; set; }
        }
        private class ColumnName { public string name { get; set; } }
        /// <summary>
        /// One row of another character that holds an instance id: who holds it and in which slot.
        /// </summary>
        private class OwnerRow
        {
            public string character { get; set; }
            public int slot { get; set; }
        }

        /// <summary>
        /// Snapshot hook for a live player. Any exception, whether from building the state or from
        /// writing it, is logged with the player's name and not rethrown, so a failed snapshot
        /// never reaches the caller.
        /// </summary>
        public static void TryCapturePlayer(SQLiteConnection connection, quaviNix.Player player)
        {
            if (connection == null || player == null) return;
            try
            {
                TryCapture(connection, FromPlayer(player));
            }
            catch (Exception exception)
            {
                Debug.LogError("WT character snapshot failed for " + player.name + ". The character save was kept. " + exception.Message);
            }
        }

        /// <summary>
        /// Returns the new snapshot id, or 0 when nothing is written: null connection or state,
        /// empty character, or a hash equal to the newest snapshot's. Only the newest snapshot is
        /// compared, so states A, B, A give three snapshots while A, A gives one. Write errors are
        /// rethrown after the savepoint is undone.
        /// </summary>
        public static long TryCapture(SQLiteConnection connection, WTEconomyState state)
        {
            if (connection == null || state == null || string.IsNullOrEmpty(state.character)) return 0;
            EnsureSchema(connection);

            // The hash covers gold, reputation, rank and items only, so a change in account alone
            // does not create a new snapshot.
            string hash = EconomyHash(state);
            wt_character_snapshot latest = connection.FindWithQuery<wt_character_snapshot>(
                "SELECT * FROM wt_character_snapshot WHERE character=? ORDER BY id DESC LIMIT 1", state.character);
            if (latest != null && latest.economyHash == hash) return 0;

            // A savepoint works both inside a transaction the caller already holds and on its own;
            // with no outer transaction, RELEASE commits the work.
            connection.Execute("SAVEPOINT wt_snapshot");
            try
            {
                wt_character_snapshot snapshot = new wt_character_snapshot
                {
                    timestampUnixMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
                    character = state.character,
                    account = state.account ?? "",
                    gold = state.gold,
                    associationReputation = state.associationReputation,
                    associationRank = state.associationRank,
                    economyHash = hash
                };
                // snapshot.id is read right after Insert as the foreign key for the item rows, so
                // this relies on Insert filling in the generated key.
                connection.Insert(snapshot);
                foreach (WTEconomyItemState item in state.items)
                    connection.Insert(ToRow(snapshot.id, item));
                // Pruning runs inside the savepoint, so the new row counts toward the limit and
                // any deletions are undone along with the insert if a later step fails.
                Prune(connection, state.character);
                connection.Execute("RELEASE wt_snapshot");
                return snapshot.id;
            }
            catch
            {
                // ROLLBACK TO undoes the inserts and deletes but leaves the savepoint open; the
                // RELEASE after it closes it before the exception is rethrown to the caller.
                connection.Execute("ROLLBACK TO wt_snapshot");
                connection.Execute("RELEASE wt_snapshot");
                throw;
            }
        }

        /// <summary>
        /// Lists a character's snapshots newest first, running one COUNT query per snapshot for its
        /// item count. A null character is searched as "", and a null connection gives an empty
        /// list.
        /// </summary>
        public static List<WTCharacterSnapshotInfo> GetCharacterSnapshots(SQLiteConnection connection, string character)
        {
            List<WTCharacterSnapshotInfo> result = new List<WTCharacterSnapshotInfo>();
            if (connection == null) return result;
            List<wt_character_snapshot> rows = connection.Query<wt_character_snapshot>(
                "SELECT * FROM wt_character_snapshot WHERE character=? ORDER BY id DESC", character ?? "");
            foreach (wt_character_snapshot row in rows)
            {
                int count = connection.ExecuteScalar<int>("SELECT COUNT(*) FROM wt_character_snapshot_item WHERE snapshotId=?", row.id);
                result.Add(ToInfo(row, count));
            }
            return result;
        }

        /// <summary>
        /// Rebuilds a stored snapshot as info plus a WTEconomyState, with items ordered by
        /// container, then slot, then row id. It returns null for a null connection or an unknown
        /// id. ToInfo receives 0 here, and itemCount is set once the items are loaded.
        /// </summary>
        public static WTStoredSnapshot GetSnapshot(SQLiteConnection connection, long snapshotId)
        {
            if (connection == null) return null;
            wt_character_snapshot row = connection.Find<wt_character_snapshot>(snapshotId);
            if (row == null) return null;
            WTStoredSnapshot result = new WTStoredSnapshot
            {
                info = ToInfo(row, 0),
                state = new WTEconomyState { character = row.character, account = row.account, gold = row.gold, associationReputation = row.associationReputation, associationRank = row.associationRank }
            };
            List<wt_character_snapshot_item> rows = connection.Query<wt_character_snapshot_item>(
                "SELECT * FROM wt_character_snapshot_item WHERE snapshotId=? ORDER BY container, slot, id", snapshotId);
            foreach (wt_character_snapshot_item item in rows)
                result.state.items.Add(FromRow(item));
            result.info.itemCount = result.state.items.Count;
            return result;
        }

        /// <summary>
        /// Reads the character's current saved economy from the characters table and both item
        /// tables. A state with the character name is always returned: a null connection or empty
        /// name gives no account, zero gold and no items, and a missing characters row leaves those
        /// defaults while item rows are still read.
        /// </summary>
        public static WTEconomyState LoadPersistedEconomy(SQLiteConnection connection, string character)
        {
            WTEconomyState state = new WTEconomyState { character = character ?? "" };
            if (connection == null || string.IsNullOrEmpty(character)) return state;

            // The SELECT below names the association columns, so they are added first on older
            // tables where they would otherwise be missing and make the query fail.
            EnsureAssociationCharacterColumns(connection);
            CharacterGoldRow characterRow = connection.FindWithQuery<CharacterGoldRow>(
                "SELECT name, account, gold, associationReputation, associationRank FROM characters WHERE name=?", character);
            if (characterRow != null)
            {
                state.account = characterRow.account ?? "";
                state.gold = characterRow.gold;
                state.associationReputation = characterRow.associationReputation;
                state.associationRank = characterRow.associationRank;
            }

            // Inventory then equipment, each ordered by slot, which is the same container order
            // FromPlayer uses.
            AppendPersistedItems(connection, state, "character_inventory", "Inventory");
            AppendPersistedItems(connection, state, "character_equipment", "Equipment");
            return state;
        }

        /// <summary>
        /// Builds the check result that ApplyRollback depends on; it changes no gold or item rows.
        /// Blocking checks run in a fixed order and only the first reason found is reported. For
        /// example, an online character whose snapshot also repeats an id reports only the online
        /// reason.
        /// </summary>
        public static WTRollbackPreview PreviewRollback(SQLiteConnection connection, string character, long snapshotId)
        {
            WTRollbackPreview preview = new WTRollbackPreview { snapshotId = snapshotId };
            WTStoredSnapshot snapshot = GetSnapshot(connection, snapshotId);
            // An unknown id and a snapshot of another character give the same message, and the
            // method returns before diff and conflicts are computed and without setting canApply.
            if (snapshot == null || snapshot.state.character != character)
            {
                preview.blockReason = "Snapshot was not found for this character.";
                preview.report = preview.blockReason;
                return preview;
            }

            // Online status comes from the in-memory onlinePlayers dictionary, not from the online
            // column of the characters table.
            preview.characterOnline = IsCharacterOnline(character);
            WTEconomyState current = LoadPersistedEconomy(connection, character);
            preview.diff = WTEconomyDiff.Compare(current, snapshot.state);
            // Diff and conflicts are filled even when a later check blocks, so the report still
            // shows what would change.
            preview.conflicts = FindOwnershipConflicts(connection, character, snapshot.state);

            if (preview.characterOnline)
                preview.blockReason = "Character is online. Rollback apply is refused until they are offline.";
            else if (HasDuplicateSnapshotIds(snapshot.state))
                preview.blockReason = "Snapshot contains a repeated ItemInstanceId.";
            else if (HasMissingSnapshotIds(snapshot.state))
                preview.blockReason = "Snapshot contains an item without an ItemInstanceId.";
            else if (preview.conflicts.Count > 0)
                preview.blockReason = "ItemInstanceId is owned by another character.";
            else if (connection.ExecuteScalar<int>("SELECT COUNT(*) FROM characters WHERE name=?", character) == 0)
                preview.blockReason = "Character row was not found.";
            else
                preview.canApply = true;

            // The report starts with the block reason, if any, followed by the diff text and one
            // line per conflict.
            preview.report = FormatPreview(preview);
            return preview;
        }

        /// <summary>
        /// Reruns the preview so the checks reflect the database at the moment of applying rather
        /// than an earlier preview. A blocked preview returns with applied false and its block
        /// reason as the message; a null connection is already blocked there, because GetSnapshot
        /// returns null.
        /// </summary>
        public static WTRollbackResult ApplyRollback(SQLiteConnection connection, string character, long snapshotId, string adminContext)
        {
            WTRollbackPreview preview = PreviewRollback(connection, character, snapshotId);
            WTRollbackResult result = new WTRollbackResult { preview = preview, message = preview.blockReason };
            if (!preview.canApply || connection == null) return result;

            // The snapshot is loaded again because the preview keeps only the id, diff, conflicts
            // and flags, not the snapshot's state.
            WTStoredSnapshot snapshot = GetSnapshot(connection, snapshotId);
            // The before-state is read outside the transaction and is used only for the audit rows
            // that compare old against restored values.
            WTEconomyState before = LoadPersistedEconomy(connection, character);
            string correlation = WTEconomyAudit.NewCorrelation();
            EnsureAssociationCharacterColumns(connection);
            quaviNix.WTAssociationProgression.EnsureAuditTable(connection);
            // Stored reputation and rank go through the same clamp and sanitize as FromPlayer, and
            // these cleaned values are the ones written and audited.
            int restoredAssociationReputation = quaviNix.WTAssociationProgression.ClampReputation(snapshot.state.associationReputation);
            int restoredAssociationRank = (int)quaviNix.WTAssociationProgression.SanitizeRank(snapshot.state.associationRank);
            // One transaction covers the character update, both deletes, all inserts and the audit
            // rows, so an exception from any of them reverts everything.
            connection.BeginTransaction();
            try
            {
                connection.Execute("UPDATE characters SET gold=?, associationReputation=?, associationRank=? WHERE name=?",
                    snapshot.state.gold, restoredAssociationReputation, restoredAssociationRank, character);
                // Deleting both tables before inserting leaves exactly the snapshot's items in
                // exactly their stored slots, with no leftovers from the current state.
                connection.Execute("DELETE FROM character_inventory WHERE character=?", character);
                connection.Execute("DELETE FROM character_equipment WHERE character=?", character);
                foreach (WTEconomyItemState item in snapshot.state.items)
                    InsertPersistedItem(connection, character, item);
                // The loaded state is updated to the written values so the audit's target matches
                // what was stored; only this in-memory copy changes, not the snapshot rows.
                snapshot.state.associationReputation = restoredAssociationReputation;
                snapshot.state.associationRank = restoredAssociationRank;
                WriteRollbackAudit(connection, before, snapshot.state, snapshotId, correlation, adminContext);
                // Thrown after the audit rows, so a simulated failure also shows that the audit
                // rows are rolled back.
                if (SimulateApplyFailure) throw new InvalidOperationException("Simulated rollback failure.");
                connection.Commit();
                result.applied = true;
                result.message = "Rollback applied for snapshot " + snapshotId + ".";
                return result;
            }
            catch (Exception exception)
            {
                // Undoes every write in the transaction; the caller sees the exception text in the
                // message rather than an exception.
                connection.Rollback();
                result.applied = false;
                result.message = "Rollback aborted. Previous economy state was kept. " + exception.Message;
                Debug.LogError("WT rollback failed for " + character + ". " + exception.Message);
                return result;
            }
        }

        /// <summary>
        /// True only for a non-empty name that is a key in onlinePlayers; a null dictionary counts
        /// as nobody online.
        /// </summary>
        public static bool IsCharacterOnline(string character)
        {
            return !string.IsNullOrEmpty(character) && quaviNix.Player.onlinePlayers != null && quaviNix.Player.onlinePlayers.ContainsKey(character);
        }

        /// <summary>
        /// Converts a live player into the state that capture hashes and stores. Reputation and
        /// rank are cleaned the same way ApplyRollback cleans restored values, so a state captured
        /// right after a rollback hashes the same as one built from the same values.
        /// </summary>
        public static WTEconomyState FromPlayer(quaviNix.Player player)
        {
            WTEconomyState state = new WTEconomyState { character = player.name };
            state.account = player.account ?? "";
            state.gold = player.gold;
            state.associationReputation = quaviNix.WTAssociationProgression.ClampReputation(player.associationReputation);
            state.associationRank = (int)quaviNix.WTAssociationProgression.SanitizeRank((int)player.associationRank);
            AppendContainer(state, player.inventory, "Inventory");
            AppendContainer(state, player.equipment, "Equipment");
            return state;
        }

        /// <summary>
        /// Records only slots with amount above zero, and each item's slot is its index in
        /// container.slots, so empty slots leave gaps: items in slots 0 and 2 are stored with slots
        /// 0 and 2. A null container adds nothing.
        /// </summary>
        private static void AppendContainer(WTEconomyState state, quaviNix.ItemContainer container, string containerName)
        {
            if (container == null) return;
            for (int i = 0; i < container.slots.Count; ++i)
            {
                quaviNix.ItemSlot slot = container.slots[i];
                if (slot.amount <= 0) continue;
                quaviNix.Item item = slot.item;
                state.items.Add(new WTEconomyItemState
                {
                    itemInstanceId = item.itemInstanceId ?? "",
                    templateName = WTItemLifecycle.TemplateName(item), templateHash = item.hash,
                    amount = slot.amount, container = containerName,
                    slot = i, durability = item.durability,
                    summonedHealth = item.summonedHealth, summonedLevel = item.summonedLevel,
                    summonedExperience = item.summonedExperience,
                    upgradeLevel = item.UpgradeLevel,
                    enchantmentHash = item.enchantmentHash,
                    statProfileHash = item.statProfileHash,
                    secondaryStat1 = (int)item.secondaryStat1,
                    secondaryStat1RerollCount = item.secondaryStat1RerollCount,
                    secondaryStat2 = (int)item.secondaryStat2,
                    secondaryStat2RerollCount = item.secondaryStat2RerollCount,
                    secondaryStat3 = (int)item.secondaryStat3,
                    secondaryStat3RerollCount = item.secondaryStat3RerollCount,
                    secondaryRerollMode = (int)item.secondaryRerollMode,
                    secondaryRerollActionsUsed = item.secondaryRerollActionsUsed,
                    secondaryFullReforgeCount = item.secondaryFullReforgeCount,
                    isBound = item.IsBound, starterGift = item.IsStarterGift
                });
            }
        }

        /// <summary>
        /// Reads ids newest first and deletes every id from position MaxSnapshotsPerCharacter
        /// onward, removing item rows before their header row.
        /// </summary>
        private static void Prune(SQLiteConnection connection, string character)
        {
            List<IdRow> rows = connection.Query<IdRow>("SELECT id FROM wt_character_snapshot WHERE character=? ORDER BY id DESC", character);
            for (int i = MaxSnapshotsPerCharacter; i < rows.Count; ++i)
            {
                connection.Execute("DELETE FROM wt_character_snapshot_item WHERE snapshotId=?", rows[i].id);
                connection.Execute("DELETE FROM wt_character_snapshot WHERE id=?", rows[i].id);
            }
        }

        /// <summary>
        /// The query aliases name to templateName so rows map onto the snapshot item class. Columns
        /// it does not select, such as container and templateHash, keep their defaults, so
        /// container is set from the argument and the hash is derived below.
        /// </summary>
        private static void AppendPersistedItems(SQLiteConnection connection, WTEconomyState state, string table, string container)
        {
            List<wt_character_snapshot_item> rows = connection.Query<wt_character_snapshot_item>(
                "SELECT slot, name AS templateName, amount, durability, summonedHealth, summonedLevel, summonedExperience, upgradeLevel, enchantmentHash, statProfileHash, secondaryStat1, secondaryStat1RerollCount, secondaryStat2, secondaryStat2RerollCount, secondaryStat3, secondaryStat3RerollCount, secondaryRerollMode, secondaryRerollActionsUsed, secondaryFullReforgeCount, isBound, starterGift, itemInstanceId FROM " + table + " WHERE character=? ORDER BY slot",
                state.character);
            foreach (wt_character_snapshot_item row in rows)
            {
                WTEconomyItemState item = FromRow(row);
                item.container = container;
                // The saved tables store only the template name, so the hash is derived from it
                // when it is zero and a name is present.
                if (item.templateHash == 0 && !string.IsNullOrEmpty(item.templateName)) item.templateHash = quaviNix.Extensions.GetStableHashCode(item.templateName);
                state.items.Add(item);
            }
        }

        /// <summary>
        /// Items without an id are skipped here because HasMissingSnapshotIds blocks them
        /// separately. One snapshot item can produce several conflicts: one for each row of another
        /// character in either table that holds the same id.
        /// </summary>
        private static List<WTItemOwnershipConflict> FindOwnershipConflicts(SQLiteConnection connection, string character, WTEconomyState snapshot)
        {
            List<WTItemOwnershipConflict> conflicts = new List<WTItemOwnershipConflict>();
            foreach (WTEconomyItemState item in snapshot.items)
            {
                if (string.IsNullOrEmpty(item.itemInstanceId)) continue;
                AddConflicts(connection, conflicts, item, character, "character_inventory", "Inventory");
                AddConflicts(connection, conflicts, item, character, "character_equipment", "Equipment");
            }
            return conflicts;
        }

        /// <summary>
        /// The character!=? filter excludes the target's own rows, because those are the rows the
        /// apply deletes and replaces.
        /// </summary>
        private static void AddConflicts(SQLiteConnection connection, List<WTItemOwnershipConflict> conflicts, WTEconomyItemState item,
            string character, string table, string container)
        {
            List<OwnerRow> rows = connection.Query<OwnerRow>(
                "SELECT character, slot FROM " + table + " WHERE itemInstanceId=? AND character!=?",
                item.itemInstanceId, character);
            foreach (OwnerRow owner in rows)
                conflicts.Add(new WTItemOwnershipConflict { itemInstanceId = item.itemInstanceId, templateName = item.templateName,
                    currentOwner = owner.character, currentContainer = container, currentSlot = owner.slot });
        }

        /// <summary>
        /// Empty ids are ignored here and handled by HasMissingSnapshotIds; HashSet.Add returns
        /// false on the second occurrence of an id, which ends the scan.
        /// </summary>
        private static bool HasDuplicateSnapshotIds(WTEconomyState state)
        {
            HashSet<string> ids = new HashSet<string>();
            foreach (WTEconomyItemState item in state.items)
                if (!string.IsNullOrEmpty(item.itemInstanceId) && !ids.Add(item.itemInstanceId)) return true;
            return false;
        }

        private static bool HasMissingSnapshotIds(WTEconomyState state)
        {
            foreach (WTEconomyItemState item in state.items)
                if (string.IsNullOrEmpty(item.itemInstanceId)) return true;
            return false;
        }

        /// <summary>
        /// A container of "Equipment" goes to character_equipment and any other value, "" included,
        /// goes to character_inventory. Booleans are written as 1 or 0, and a null template name as
        /// "".
        /// </summary>
        private static void InsertPersistedItem(SQLiteConnection connection, string character, WTEconomyItemState item)
        {
            string table = item.container == "Equipment" ? "character_equipment" : "character_inventory";
            connection.Execute("INSERT INTO " + table + " (character, slot, name, amount, durability, summonedHealth, summonedLevel, summonedExperience, upgradeLevel, enchantmentHash, statProfileHash, secondaryStat1, secondaryStat1RerollCount, secondaryStat2, secondaryStat2RerollCount, secondaryStat3, secondaryStat3RerollCount, secondaryRerollMode, secondaryRerollActionsUsed, secondaryFullReforgeCount, isBound, starterGift, itemInstanceId) VALUES (?,?,?,?,?,?,?,?,?,?,?,?,?,?,?,?,?,?,?,?,?,?,?)",
                character, item.slot, item.templateName ?? "", item.amount, item.durability, item.summonedHealth, item.summonedLevel,
                item.summonedExperience, item.upgradeLevel, item.enchantmentHash, item.statProfileHash, item.secondaryStat1, item.secondaryStat1RerollCount,
                item.secondaryStat2, item.secondaryStat2RerollCount, item.secondaryStat3, item.secondaryStat3RerollCount,
                item.secondaryRerollMode, item.secondaryRerollActionsUsed, item.secondaryFullReforgeCount,
                item.isBound ? 1 : 0, item.starterGift ? 1 : 0, item.itemInstanceId);
        }

        /// <summary>
        /// Writes the rollback's audit trail inside the caller's transaction. A gold row is written
        /// only on a non-zero change: current 500 and target 350 give delta -150 with before 500
        /// and after 350. A reputation row follows the same rule. Items are then compared by
        /// instance id. Every row shares one context string and one correlation id.
        /// </summary>
        private static void WriteRollbackAudit(SQLiteConnection connection, WTEconomyState current, WTEconomyState target,
            long snapshotId, string correlation, string adminContext)
        {
            long goldDelta = target.gold - current.gold;
            // The context always holds the snapshot id, with the admin text appended when given,
            // for example "snapshot=12 admin=ops".
            string context = "snapshot=" + snapshotId.ToString(CultureInfo.InvariantCulture);
            if (!string.IsNullOrEmpty(adminContext)) context += " admin=" + adminContext;
            if (goldDelta != 0)
            {
                connection.Insert(new wt_gold_audit { timestampUnixMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(), character = current.character, account = current.account ?? "", delta = goldDelta, goldBefore = current.gold, goldAfter = target.gold, reason = WTGoldReason.Rollback.ToString(), context = context, correlationId = correlation });
            }
            int associationDelta = target.associationReputation - current.associationReputation;
            if (associationDelta != 0)
                quaviNix.WTAssociationProgression.InsertReputationAudit(connection, current.character, current.account,
                    current.associationReputation, associationDelta, target.associationReputation,
                    quaviNix.WTAssociationReputationReason.Rollback, context, correlation);

            // Items without an instance id fall out of both indexes, so they get no item audit
            // row.
            Dictionary<string, WTEconomyItemState> before = Index(current);
            Dictionary<string, WTEconomyItemState> after = Index(target);
            // An id only in the target is logged as restored from owner "" with quantity 0 and
            // source "None"; an id in both but with any compared field changed is logged as a
            // state restore for the same owner.
            foreach (KeyValuePair<string, WTEconomyItemState> pair in after)
            {
                WTEconomyItemState oldItem;
                if (!before.TryGetValue(pair.Key, out oldItem))
                    InsertItemAudit(connection, pair.Value, WTItemAuditReason.RollbackRestored, "", current.character, 0, pair.Value.amount, "None", pair.Value.container, context, correlation);
                else if (!SameEconomyItem(oldItem, pair.Value))
                    InsertItemAudit(connection, pair.Value, WTItemAuditReason.RollbackStateRestored, current.character, current.character, oldItem.amount, pair.Value.amount, oldItem.container, pair.Value.container, context, correlation);
            }
            // An id only in the current state is logged as removed, with quantity going to 0 and
            // destination "Rollback".
            foreach (KeyValuePair<string, WTEconomyItemState> pair in before)
            {
                if (!after.ContainsKey(pair.Key))
                    InsertItemAudit(connection, pair.Value, WTItemAuditReason.RollbackRemoved, current.character, "", pair.Value.amount, 0, pair.Value.container, "Rollback", context, correlation);
            }
        }

        /// <summary>
        /// Null strings become "", and the epic flag comes from WTItemLifecycle.IsEpicTemplate
        /// using the item's hash and name.
        /// </summary>
        private static void InsertItemAudit(SQLiteConnection connection, WTEconomyItemState item, WTItemAuditReason reason,
            string ownerBefore, string ownerAfter, int quantityBefore, int quantityAfter, string source, string destination,
            string context, string correlation)
        {
            connection.Insert(new wt_item_audit { timestampUnixMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(), itemInstanceId = item.itemInstanceId, templateHash = item.templateHash, templateName = item.templateName ?? "", ownerBefore = ownerBefore ?? "", ownerAfter = ownerAfter ?? "", quantityBefore = quantityBefore, quantityAfter = quantityAfter, source = source ?? "", destination = destination ?? "", reason = reason.ToString(), context = context ?? "", correlationId = correlation ?? "", epic = WTItemLifecycle.IsEpicTemplate(item.templateHash, item.templateName) });
        }

        /// <summary>
        /// When ids repeat, the later item replaces the earlier one; the preview blocks repeats in
        /// a snapshot, but the current tables may still contain them.
        /// </summary>
        private static Dictionary<string, WTEconomyItemState> Index(WTEconomyState state)
        {
            Dictionary<string, WTEconomyItemState> result = new Dictionary<string, WTEconomyItemState>();
            foreach (WTEconomyItemState item in state.items)
                if (!string.IsNullOrEmpty(item.itemInstanceId)) result[item.itemInstanceId] = item;
            return result;
        }

        /// <summary>
        /// Compares every stored item field except the instance id, which is the dictionary key,
        /// and the template hash, which persisted rows only derive from the name.
        /// </summary>
        private static bool SameEconomyItem(WTEconomyItemState left, WTEconomyItemState right)
        {
            return left.amount == right.amount && left.container == right.container && left.slot == right.slot &&
                left.durability == right.durability && left.summonedHealth == right.summonedHealth && left.summonedLevel == right.summonedLevel &&
                left.summonedExperience == right.summonedExperience && left.upgradeLevel == right.upgradeLevel &&
                left.enchantmentHash == right.enchantmentHash && left.statProfileHash == right.statProfileHash &&
                left.secondaryStat1 == right.secondaryStat1 && left.secondaryStat1RerollCount == right.secondaryStat1RerollCount &&
                left.secondaryStat2 == right.secondaryStat2 && left.secondaryStat2RerollCount == right.secondaryStat2RerollCount &&
                left.secondaryStat3 == right.secondaryStat3 && left.secondaryStat3RerollCount == right.secondaryStat3RerollCount &&
                left.secondaryRerollMode == right.secondaryRerollMode && left.secondaryRerollActionsUsed == right.secondaryRerollActionsUsed &&
                left.secondaryFullReforgeCount == right.secondaryFullReforgeCount &&
                left.isBound == right.isBound && left.starterGift == right.starterGift && left.templateName == right.templateName;
        }

        /// <summary>
        /// Writes the block reason line first, then the diff text, then one line per conflict;
        /// TrimEnd drops the trailing line break.
        /// </summary>
        private static string FormatPreview(WTRollbackPreview preview)
        {
            StringBuilder sb = new StringBuilder();
            if (!string.IsNullOrEmpty(preview.blockReason)) sb.AppendLine(preview.blockReason);
            sb.Append(WTEconomyDiff.Format(preview.diff));
            foreach (WTItemOwnershipConflict conflict in preview.conflicts)
                sb.Append("Conflict ").Append(ShortId(conflict.itemInstanceId)).Append(' ').Append(conflict.templateName)
                  .Append(" is owned by ").Append(conflict.currentOwner).Append(' ').Append(conflict.currentContainer)
                  .Append(" slot ").Append(conflict.currentSlot).AppendLine();
            return sb.ToString().TrimEnd();
        }

        /// <summary>
        /// Ids longer than four characters are cut to four plus "...", so "abcdef" becomes
        /// "abcd..."; shorter ids are shown whole, and an empty one as "(no id)".
        /// </summary>
        private static string ShortId(string itemInstanceId)
        {
            if (string.IsNullOrEmpty(itemInstanceId)) return "(no id)";
            return itemInstanceId.Length <= 4 ? itemInstanceId : itemInstanceId.Substring(0, 4) + "...";
        }

        /// <summary>
        /// Copies the header fields into the info object; the association values are not part of
        /// the info.
        /// </summary>
        private static WTCharacterSnapshotInfo ToInfo(wt_character_snapshot row, int itemCount)
        {
            return new WTCharacterSnapshotInfo { id = row.id, timestampUnixMs = row.timestampUnixMs, character = row.character, account = row.account, gold = row.gold, itemCount = itemCount, economyHash = row.economyHash };
        }

        /// <summary>
        /// Links the item to its header through snapshotId and turns null strings into "".
        /// </summary>
        private static wt_character_snapshot_item ToRow(long snapshotId, WTEconomyItemState item)
        {
            return new wt_character_snapshot_item { snapshotId = snapshotId, itemInstanceId = item.itemInstanceId ?? "", templateName = item.templateName ?? "", templateHash = item.templateHash, amount = item.amount, container = item.container ?? "", slot = item.slot, durability = item.durability, summonedHealth = item.summonedHealth, summonedLevel = item.summonedLevel, summonedExperience = item.summonedExperience, upgradeLevel = item.upgradeLevel, enchantmentHash = item.enchantmentHash, statProfileHash = item.statProfileHash, secondaryStat1 = item.secondaryStat1, secondaryStat1RerollCount = item.secondaryStat1RerollCount, secondaryStat2 = item.secondaryStat2, secondaryStat2RerollCount = item.secondaryStat2RerollCount, secondaryStat3 = item.secondaryStat3, secondaryStat3RerollCount = item.secondaryStat3RerollCount, secondaryRerollMode = item.secondaryRerollMode, secondaryRerollActionsUsed = item.secondaryRerollActionsUsed, secondaryFullReforgeCount = item.secondaryFullReforgeCount, isBound = item.isBound, starterGift = item.starterGift };
        }

        /// <summary>
        /// Reverse of ToRow; also used for rows read from the persisted item tables, where
        /// unselected columns arrive as defaults.
        /// </summary>
        private static WTEconomyItemState FromRow(wt_character_snapshot_item row)
        {
            return new WTEconomyItemState { itemInstanceId = row.itemInstanceId ?? "", templateName = row.templateName ?? "", templateHash = row.templateHash, amount = row.amount, container = row.container ?? "", slot = row.slot, durability = row.durability, summonedHealth = row.summonedHealth, summonedLevel = row.summonedLevel, summonedExperience = row.summonedExperience, upgradeLevel = row.upgradeLevel, enchantmentHash = row.enchantmentHash, statProfileHash = row.statProfileHash, secondaryStat1 = row.secondaryStat1, secondaryStat1RerollCount = row.secondaryStat1RerollCount, secondaryStat2 = row.secondaryStat2, secondaryStat2RerollCount = row.secondaryStat2RerollCount, secondaryStat3 = row.secondaryStat3, secondaryStat3RerollCount = row.secondaryStat3RerollCount, secondaryRerollMode = row.secondaryRerollMode, secondaryRerollActionsUsed = row.secondaryRerollActionsUsed, secondaryFullReforgeCount = row.secondaryFullReforgeCount, isBound = row.isBound, starterGift = row.starterGift };
        }

        /// <summary>
        /// Returns 64 lowercase hex characters of SHA-256 over gold, reputation, rank and one line
        /// per item. Items are sorted by container, then slot, then instance id with ordinal
        /// comparison, so input order does not matter and "Equipment" sorts before "Inventory".
        /// Character and account are left out, so two characters with identical economies hash the
        /// same.
        /// </summary>
        public static string EconomyHash(WTEconomyState state)
        {
            StringBuilder sb = new StringBuilder();
            sb.Append(state.gold.ToString(CultureInfo.InvariantCulture)).Append('\n');
            sb.Append(state.associationReputation.ToString(CultureInfo.InvariantCulture)).Append('\n');
            sb.Append(state.associationRank.ToString(CultureInfo.InvariantCulture)).Append('\n');
            List<WTEconomyItemState> items = new List<WTEconomyItemState>(state.items);
            // A copy is sorted so the caller's item list keeps its order.
            items.Sort((left, right) =>
            {
                int result = string.CompareOrdinal(left.container, right.container);
                if (result != 0) return result;
                result = left.slot.CompareTo(right.slot);
                return result != 0 ? result : string.CompareOrdinal(left.itemInstanceId, right.itemInstanceId);
            });
            // Fields are separated by '|' and items by newlines; any added item field must also be
            // appended here, or a change to it would not produce a new snapshot.
            foreach (WTEconomyItemState item in items)
                sb.Append(item.itemInstanceId).Append('|').Append(item.templateName).Append('|').Append(item.templateHash).Append('|').Append(item.amount).Append('|')
                  .Append(item.container).Append('|').Append(item.slot).Append('|').Append(item.durability).Append('|')
                  .Append(item.summonedHealth).Append('|').Append(item.summonedLevel).Append('|')
                  .Append(item.summonedExperience).Append('|')
                  .Append(item.upgradeLevel).Append('|').Append(item.enchantmentHash).Append('|').Append(item.statProfileHash).Append('|')
                  .Append(item.secondaryStat1).Append('|').Append(item.secondaryStat1RerollCount).Append('|')
                  .Append(item.secondaryStat2).Append('|').Append(item.secondaryStat2RerollCount).Append('|')
                  .Append(item.secondaryStat3).Append('|').Append(item.secondaryStat3RerollCount).Append('|')
                  .Append(item.secondaryRerollMode).Append('|').Append(item.secondaryRerollActionsUsed).Append('|').Append(item.secondaryFullReforgeCount).Append('|')
                  .Append(item.isBound ? 1 : 0).Append('|').Append(item.starterGift ? 1 : 0).Append('\n');
            // SHA-256 gives 32 bytes, and "x2" turns each byte into two lowercase hex digits,
            // making 64 characters.
            using (SHA256 sha = SHA256.Create())
            {
                byte[] bytes = sha.ComputeHash(Encoding.UTF8.GetBytes(sb.ToString()));
                StringBuilder hex = new StringBuilder(bytes.Length * 2);
                foreach (byte value in bytes) hex.Append(value.ToString("x2", CultureInfo.InvariantCulture));
                return hex.ToString();
            }
        }
    }
}
