using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using UnityEngine.Events;
using Mirror;
using SQLite;

namespace quaviNix
{
    public partial class Database : MonoBehaviour
    {
        public static Database singleton;

        // The Linux dedicated-server launcher points the server at its persistent
        // storage through this variable.
        public const string LinuxDedicatedServerDatabasePathVariable = "WT_DATABASE_PATH";

        public string databaseFile = "Database.sqlite";

        public SQLiteConnection connection;

        [Header("Events")]
        public UnityEvent onConnected;
        public UnityEventPlayer onCharacterLoadBeforeInventory;
        public UnityEventPlayer onCharacterLoad;
        public UnityEventPlayer onCharacterSave;

        // Schema version checkpoints. Each step must be idempotent and every
        // read corrected by the bounds checks at the load site, because a step
        // can run after a crash inside its own transaction.
        private const int DurabilityScaleMigrationVersion = 1;
        /// <summary>
        /// Checkpoints must rise in the order their steps run. SchemaMigrationPending treats any
        /// user_version below this highest value as pending.
        /// </summary>
        private const int RetireDimensionalBodyProcessingMigrationVersion = 2;
        /// <summary>
        /// ScaleLegacyEquipmentDurability maps the legacy 0..1000 range onto 0..100, so these two
        /// values set the ratio of the rescale.
        /// </summary>
        private const int LegacyEquipmentMaxDurability = 1000;
        private const int NormalEquipmentMaxDurability = 100;

        // Additional tables are checked with the rest of the schema before
        // deciding whether a migration is pending.
        public static Func<SQLiteConnection, bool> AdditionalSchemaPending;

        private void Awake()
        {
            // Only the first instance claims the singleton. A later one keeps running but is never
            // reached through it.
            if (singleton == null) singleton = this;

            // create event listeners first to be sure that everything is setup
            // properly before the server starts
            if (onCharacterLoadBeforeInventory == null)
                onCharacterLoadBeforeInventory = new UnityEventPlayer();
        }

        // Existing SQLite databases do not receive new model columns from
        // CreateTable. These additions keep old characters loadable while
        // leaving new schemas unchanged.
        void EnsureItemInstanceColumns(string table)
        {
            // The table name is spliced into the SQL text, so only the two fixed item table names
            // are passed here. Column names are read once, and each ALTER runs only when its
            // column is absent, so repeated starts change nothing.
            HashSet<string> names = new HashSet<string>();
            foreach (table_info column in connection.Query<table_info>("PRAGMA table_info(" + table + ")", new object[0]))
                names.Add(column.name);

            // SQLite accepts ADD COLUMN with NOT NULL only when a non-null default is given;
            // existing rows receive that default.
            if (!names.Contains("upgradeLevel"))
                connection.Execute("ALTER TABLE " + table + " ADD COLUMN upgradeLevel INTEGER NOT NULL DEFAULT 0");
            if (!names.Contains("enchantmentHash"))
                connection.Execute("ALTER TABLE " + table + " ADD COLUMN enchantmentHash INTEGER NOT NULL DEFAULT 0");
            if (!names.Contains("statProfileHash"))
                connection.Execute("ALTER TABLE " + table + " ADD COLUMN statProfileHash INTEGER NOT NULL DEFAULT 0");
            if (!names.Contains("secondaryStat1"))
                connection.Execute("ALTER TABLE " + table + " ADD COLUMN secondaryStat1 INTEGER NOT NULL DEFAULT 0");
            if (!names.Contains("secondaryStat1RerollCount"))
                connection.Execute("ALTER TABLE " + table + " ADD COLUMN secondaryStat1RerollCount INTEGER NOT NULL DEFAULT 0");
            if (!names.Contains("secondaryStat2"))
                connection.Execute("ALTER TABLE " + table + " ADD COLUMN secondaryStat2 INTEGER NOT NULL DEFAULT 0");
            if (!names.Contains("secondaryStat2RerollCount"))
                connection.Execute("ALTER TABLE " + table + " ADD COLUMN secondaryStat2RerollCount INTEGER NOT NULL DEFAULT 0");
            if (!names.Contains("secondaryStat3"))
                connection.Execute("ALTER TABLE " + table + " ADD COLUMN secondaryStat3 INTEGER NOT NULL DEFAULT 0");
            if (!names.Contains("secondaryStat3RerollCount"))
                connection.Execute("ALTER TABLE " + table + " ADD COLUMN secondaryStat3RerollCount INTEGER NOT NULL DEFAULT 0");
            if (!names.Contains("secondaryRerollMode"))
                connection.Execute("ALTER TABLE " + table + " ADD COLUMN secondaryRerollMode INTEGER NOT NULL DEFAULT 0");
            if (!names.Contains("secondaryRerollActionsUsed"))
                connection.Execute("ALTER TABLE " + table + " ADD COLUMN secondaryRerollActionsUsed INTEGER NOT NULL DEFAULT 0");
            if (!names.Contains("secondaryFullReforgeCount"))
                connection.Execute("ALTER TABLE " + table + " ADD COLUMN secondaryFullReforgeCount INTEGER NOT NULL DEFAULT 0");
            if (!names.Contains("isBound"))
                connection.Execute("ALTER TABLE " + table + " ADD COLUMN isBound INTEGER NOT NULL DEFAULT 0");
            if (!names.Contains("starterGift"))
                connection.Execute("ALTER TABLE " + table + " ADD COLUMN starterGift INTEGER NOT NULL DEFAULT 0");
            // Existing rows receive the default text here. The identity is assigned through
            // WTItemIdentity.Backfill when each item is loaded.
            if (!names.Contains("itemInstanceId"))
                connection.Execute("ALTER TABLE " + table + " ADD COLUMN itemInstanceId TEXT NOT NULL DEFAULT ''");
        }

        void EnsureAccountsPrivilegeColumns()
        {
            HashSet<string> names = new HashSet<string>();
            foreach (table_info column in connection.Query<table_info>("PRAGMA table_info(accounts)", new object[0]))
                names.Add(column.name);
            // Default 0 keeps every existing account unprivileged after the column appears.
            if (!names.Contains("isGameMaster"))
                connection.Execute("ALTER TABLE accounts ADD COLUMN isGameMaster INTEGER NOT NULL DEFAULT 0");
            // Nullable with no default, so existing accounts read NULL, which GetAccountEmail
            // returns as "".
            if (!names.Contains("email"))
                connection.Execute("ALTER TABLE accounts ADD COLUMN email TEXT");
            // SQLite cannot make this index while names differ only by case,
            // and startup must remain usable in that case.
            int caseInsensitiveDuplicates = connection.ExecuteScalar<int>(
                "SELECT COUNT(*) FROM (SELECT LOWER(name) AS lowered FROM accounts GROUP BY lowered HAVING COUNT(*) > 1)");
            // IF NOT EXISTS makes the create a no-op on later starts. While duplicates remain, the
            // warning repeats on every start, and TryRegisterAccount's pre-insert check is the
            // only case-insensitive guard.
            if (caseInsensitiveDuplicates == 0)
                connection.Execute("CREATE UNIQUE INDEX IF NOT EXISTS accounts_name_nocase ON accounts(name COLLATE NOCASE)");
            else
                Debug.LogWarning("WT accounts case-insensitive username index was not created because some existing names differ only by case.");
        }

        void EnsureCharactersIdentityColumns()
        {
            HashSet<string> names = new HashSet<string>();
            foreach (table_info column in connection.Query<table_info>("PRAGMA table_info(characters)", new object[0]))
                names.Add(column.name);
            if (!names.Contains("baseclass"))
                connection.Execute("ALTER TABLE characters ADD COLUMN baseclass INTEGER NOT NULL DEFAULT 0");
            if (!names.Contains("associationRank"))
                connection.Execute("ALTER TABLE characters ADD COLUMN associationRank INTEGER NOT NULL DEFAULT 0");
            if (!names.Contains("associationReputation"))
                connection.Execute("ALTER TABLE characters ADD COLUMN associationReputation INTEGER NOT NULL DEFAULT 0");
            // Unlike the other columns this defaults to 1, so every character that predates it
            // loads as an association member.
            if (!names.Contains("associationMember"))
                connection.Execute("ALTER TABLE characters ADD COLUMN associationMember INTEGER NOT NULL DEFAULT 1");
            if (!names.Contains("race"))
                connection.Execute("ALTER TABLE characters ADD COLUMN race INTEGER NOT NULL DEFAULT 0");
            if (!names.Contains("demonSkinIndex"))
                connection.Execute("ALTER TABLE characters ADD COLUMN demonSkinIndex INTEGER NOT NULL DEFAULT 0");
            if (!names.Contains("hornStyleIndex"))
                connection.Execute("ALTER TABLE characters ADD COLUMN hornStyleIndex INTEGER NOT NULL DEFAULT 0");
            if (!names.Contains("hornLayout"))
                connection.Execute("ALTER TABLE characters ADD COLUMN hornLayout INTEGER NOT NULL DEFAULT 0");
        }

        bool TableExists(string table)
        {
            // A table that was never created yields null, which reads as absent.
            return connection.ExecuteScalar<string>(
                "SELECT name FROM sqlite_master WHERE type='table' AND name=?",
                table) != null;
        }

        // Authored armor and shields remain normalized; some old scriptable
        // objects still contain the previous 0...1000 test value, so every
        // legacy row must be checked rather than inferred from one item alone.
        static bool UsesNormalizedEquipmentDurability(ScriptableItem itemData)
        {
            // Only items authored with the 0..100 maximum qualify, and of those only weapons and
            // structured armor or shields. Every other row keeps its stored value.
            if (itemData == null || itemData.maxDurability != NormalEquipmentMaxDurability)
                return false;
            if (itemData is WeaponItem)
                return true;
            EquipmentItem equipment = itemData as EquipmentItem;
            return equipment != null &&
                (EquipmentArmorRating.IsStructuredArmor(equipment) ||
                 EquipmentArmorRating.IsStructuredShield(equipment));
        }

        // Strength/price tiers now use the 0..100 structured durability scale.
        // A second clamp remains in each loader, deliberately independent of
        // this one-time SQL update, so partial data is still protected.
        class durability_migration_row
        {
            /// <summary>
            /// Projection of the four columns the rescale needs; the other item columns are left
            /// untouched.
            /// </summary>
            public string character { get; set; }
            public int slot { get; set; }
            public string name { get; set; }
            public int durability { get; set; }
        }

        /// <summary>
        /// Rounds half up with integer division, then clamps to 0..100. Examples: 1000 gives
        /// (100000 + 500) / 1000 = 100; 455 gives 46; 454 gives 45; 1200 gives 120, clamped to 100;
        /// -5 gives 0.
        /// </summary>
        static int ScaleLegacyEquipmentDurability(int oldDurability)
        {
            return Mathf.Clamp(
                (oldDurability * NormalEquipmentMaxDurability +
                    LegacyEquipmentMaxDurability / 2) / LegacyEquipmentMaxDurability,
                0,
                NormalEquipmentMaxDurability);
        }

        void MigrateLegacyDurabilityTable(string table)
        {
            // On a database without this table there is nothing to rescale.
            if (!TableExists(table)) return;

            List<durability_migration_row> rows =
                connection.Query<durability_migration_row>(
                    "SELECT character, slot, name, durability FROM " + table);
            foreach (durability_migration_row row in rows)
            {
                ScriptableItem itemData;
                // Rows whose item name no longer resolves to a template are skipped and keep their
                // stored value.
                if (!ScriptableItem.All.TryGetValue(row.name.GetStableHashCode(), out itemData))
                    continue;
                if (!UsesNormalizedEquipmentDurability(itemData)) continue;

                // Matches by character and slot, the pair the save path writes once per item.
                connection.Execute(
                    "UPDATE " + table + " SET durability=? WHERE character=? AND slot=?",
                    ScaleLegacyEquipmentDurability(row.durability),
                    row.character,
                    row.slot);
            }
        }

        // PRAGMA user_version remembers the highest migration already applied.
        // The checkpoint and the DML are one transaction, so a crash never
        // leaves a step half-applied but marked complete.
        void MigrateLegacyEquipmentDurabilityOnce()
        {
            // The checkpoint is what makes this run once. A second pass would rescale an already
            // scaled 100 into (10000 + 500) / 1000 = 10.
            if (connection.ExecuteScalar<int>("PRAGMA user_version") >=
                DurabilityScaleMigrationVersion)
                return;

            connection.Execute("BEGIN");
            try
            {
                MigrateLegacyDurabilityTable("character_inventory");
                MigrateLegacyDurabilityTable("character_equipment");
                // The version is written as a literal in the statement text rather than bound as a
                // parameter.
                connection.Execute("PRAGMA user_version=" +
                    DurabilityScaleMigrationVersion);
                connection.Execute("COMMIT");
            }
            catch
            {
                // Rolls back both table updates and the version, so the next start retries the
                // whole step; the rethrow then aborts the connect.
                connection.Execute("ROLLBACK");
                throw;
            }
        }

        // Systemic Order economy and dimensional storage/bodies are retired,
        // not replaced with stubs. Every step is idempotent and bounded by
        // PRAGMA user_version, so an interrupted launch simply continues here.
        void RetireDimensionalBodyProcessingOnce()
        {
            // A value of 2 or more also skips the durability step above (which checks for 1 or
            // more), so these checkpoints must stay in ascending order.
            if (connection.ExecuteScalar<int>("PRAGMA user_version") >=
                RetireDimensionalBodyProcessingMigrationVersion)
                return;

            connection.Execute("BEGIN");
            try
            {
                // Removes that skill's saved rows for every character, not only those online.
                connection.Execute(
                    "DELETE FROM character_skills WHERE name=?",
                    "Dimensional Capture");

                string[] retiredTables = new string[]
                {
                    "character_dimensionalbag",
                    "character_bodyprocessing_order",
                    "character_bodyprocessing_result"
                };
                // Only rows are deleted. The retired tables themselves stay, and an absent table
                // is skipped rather than created.
                foreach (string table in retiredTables)
                    if (TableExists(table)) connection.Execute("DELETE FROM " + table);

                connection.Execute("PRAGMA user_version=" +
                    RetireDimensionalBodyProcessingMigrationVersion);
                connection.Execute("COMMIT");
            }
            catch
            {
                connection.Execute("ROLLBACK");
                throw;
            }
        }

        // Strength, level, or price changes should never preserve an impossible
        // durability value in a save slot.
        static int ClampLoadedDurability(int durability, int maxDurability)
        {
            // Max keeps the upper bound from dropping below the lower one. Examples: 150 with max
            // 100 gives 100; -3 gives 0; any value with max -5 gives 0.
            return Mathf.Clamp(durability, 0, Mathf.Max(maxDurability, 0));
        }

        public string GetDatabaseFilePath()
        {
            // Path.Combine returns databaseFile unchanged when it is already a rooted path, so an
            // absolute value bypasses the data folder.
            return Path.Combine(Application.dataPath, databaseFile);
        }

        // Resolve the database file for a standalone Linux dedicated server from
        // WT_DATABASE_PATH. Failing here, rather than falling back to
        // Application.dataPath, is the point: SQLite's create-by-default
        // behavior would silently open a brand-new database in the install
        // directory and lose every saved character.
        public static string ResolveLinuxDedicatedServerDatabasePath(string configuredPath)
        {
            // Whitespace-only counts as unset.
            if (string.IsNullOrWhiteSpace(configuredPath))
            {
                throw new WTDatabaseStartupRefusedException(
                    "WT database startup aborted. " + LinuxDedicatedServerDatabasePathVariable +
                    " is not set. The Linux dedicated server did not create a database in the install directory.",
                    "",
                    false,
                    false,
                    false,
                    false);
            }

            // Outer whitespace is trimmed first, then surrounding double quotes, so a quoted value
            // padded with spaces resolves to the bare path. Spaces inside the quotes are kept.
            string resolved = configuredPath.Trim().Trim('"');
            if (!Path.IsPathRooted(resolved))
            {
                throw new WTDatabaseStartupRefusedException(
                    "WT database startup aborted. " + LinuxDedicatedServerDatabasePathVariable +
                    " must be an absolute path. No database was created. value=" + resolved,
                    resolved,
                    false,
                    false,
                    false,
                    false);
            }

            // The directory must already exist; this method never creates it. The file itself may
            // be absent, in which case Connect creates it.
            string directory = Path.GetDirectoryName(resolved);
            if (string.IsNullOrEmpty(directory) || !Directory.Exists(directory))
            {
                throw new WTDatabaseStartupRefusedException(
                    "WT database startup aborted. The directory for " +
                    LinuxDedicatedServerDatabasePathVariable +
                    " does not exist. No database was created. directory=" + directory,
                    resolved,
                    false,
                    false,
                    false,
                    false);
            }

            // An existing directory at the file path could not be opened as a database.
            if (Directory.Exists(resolved))
            {
                throw new WTDatabaseStartupRefusedException(
                    "WT database startup aborted. " + LinuxDedicatedServerDatabasePathVariable +
                    " names a directory, not a database file. No database was created. path=" + resolved,
                    resolved,
                    false,
                    false,
                    false,
                    false);
            }

            return resolved;
        }

        // A path that exists but cannot be opened because its target is gone,
        // such as a dangling link.
        public static bool IsUnresolvableDatabaseLink(string path)
        {
            // Only an existing path whose open fails with a not-found error counts. Other open
            // failures, such as missing permission, propagate to the caller.
            if (string.IsNullOrEmpty(path) || !File.Exists(path)) return false;
            try
            {
                // FileShare.ReadWrite lets the probe open while another handle holds the file.
                using (FileStream probe = new FileStream(
                    path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                {
                    // The probe is closed immediately; reaching this line means the target opens.
                    return false;
                }
            }
            catch (FileNotFoundException)
            {
                return true;
            }
            catch (DirectoryNotFoundException)
            {
                return true;
            }
        }

        public void Connect()
        {
            string path = GetDatabaseFilePath();

            // Checked before anything is created. Otherwise connecting here
            // would conjure a database out of the dangling path and the session
            // would carry on from progress zero.
            if (IsUnresolvableDatabaseLink(path))
            {
                throw new WTDatabaseStartupRefusedException(
                    "WT database startup aborted. The database path names a link whose target does not exist. " +
                    "A new database was not created. path=" + path,
                    path,
                    false,
                    false,
                    false,
                    false);
            }

            if (string.IsNullOrEmpty(path) || !File.Exists(path))
            {
                // Here SQLiteOpenFlags.Create is harmless because the file is
                // absent.
                connection = new SQLiteConnection(path, true);
                // A new file starts at user_version 0, so both versioned steps run on the empty
                // tables and stamp the newest checkpoint.
                ApplyConnectedSchema();
                return;
            }

            ConnectExisting(path);
        }

        // Inspect the existing file read-only first. A pending migration needs
        // a successful backup before the live schema changes; a file that needs
        // SQLite recovery is reopened read-write instead.
        void ConnectExisting(string path)
        {
            // Test hook that forces the recovery path without a damaged file.
            if (ElriTec.WTDatabaseBackup.ConsumeReadOnlyRecoverySimulation())
            {
                Debug.Log("WT database backup read-only open needs SQLite recovery; opening read-write before migration. simulated=true");
                ConnectRecovered(path);
                return;
            }

            SQLiteConnection readOnly = null;
            bool pending;
            ElriTec.WTDatabaseBackupResult backup;
            try
            {
                // Opened read-only so nothing can change the file before the backup below
                // succeeds.
                readOnly = new SQLiteConnection(path, SQLiteOpenFlags.ReadOnly, true);
                pending = SchemaMigrationPending(readOnly);
            }
            catch (Exception exception)
            {
                // readOnly may still be null here if the constructor itself threw.
                CloseQuietly(readOnly);
                readOnly = null;

                if (!ElriTec.WTDatabaseBackup.IsRecoveryRequired(exception, path))
                {
                    Debug.LogError(
                        "WT database startup aborted. The existing database could not be inspected before migration. " +
                        "The live database was not migrated. " + exception.Message);
                    throw;
                }

                Debug.Log(
                    "WT database backup read-only open needs SQLite recovery; opening read-write before migration. " +
                    exception.Message);
                ConnectRecovered(path);
                return;
            }

            if (pending)
            {
                // The backup is read through the read-only handle before it closes.
                // AbortRequiredPreMigrationBackup always throws, so the writable connection below
                // opens only after a successful backup.
                backup = ElriTec.WTDatabaseBackup.TryBackupOpenConnection(
                    readOnly,
                    ElriTec.WTDatabaseBackupReason.PreMigration);
                CloseQuietly(readOnly);
                if (!backup.Success)
                    AbortRequiredPreMigrationBackup(path, backup, false);

                // Every connection here passes storeDateTimeAsTicks = true. Mixing settings would
                // read the stored DateTime columns in a different format.
                connection = new SQLiteConnection(path, true);
                ApplyConnectedSchema();
                return;
            }

            // A startup backup is attempted even when the schema is current.
            backup = ElriTec.WTDatabaseBackup.TryBackupOpenConnection(
                readOnly,
                ElriTec.WTDatabaseBackupReason.Startup);
            CloseQuietly(readOnly);
            // Both branches open the same way; only the logging differs.
            if (backup.Success)
                connection = new SQLiteConnection(path, true);
            else
            {
                // The schema is current, so a failed startup backup does not
                // block startup.
                Debug.Log(
                    "WT database startup backup failed. Schema is current, so startup continues. " +
                    backup.Detail);
                connection = new SQLiteConnection(path, true);
            }
            ApplyConnectedSchema();
        }

        void ConnectRecovered(string path)
        {
            // Opened read-write before any backup, so the backup below captures the file as it is
            // after any recovery done on open.
            connection = new SQLiteConnection(path, true);
            bool pending;
            try { pending = SchemaMigrationPending(connection); }
            catch (Exception exception)
            {
                // The field is cleared so nothing later uses a connection whose schema was never
                // checked.
                CloseAndClearConnection();
                Debug.LogError(
                    "WT database startup aborted. The recovered database could not be inspected before migration. " +
                    "The live database was not migrated. " + exception.Message);
                throw;
            }

            if (pending)
            {
                ElriTec.WTDatabaseBackupResult backup = ElriTec.WTDatabaseBackup.TryBackupOpenConnection(
                    connection,
                    ElriTec.WTDatabaseBackupReason.PreMigration);
                if (!backup.Success)
                {
                    // Closed before the throw so a refused start does not keep the file open.
                    CloseAndClearConnection();
                    AbortRequiredPreMigrationBackup(path, backup, true);
                }
            }
            else
            {
                ElriTec.WTDatabaseBackupResult backup = ElriTec.WTDatabaseBackup.TryBackupOpenConnection(
                    connection, ElriTec.WTDatabaseBackupReason.Startup);
                if (!backup.Success)
                    Debug.Log(
                        "WT database startup backup failed. Schema is current, so startup continues. " +
                        backup.Detail);
            }
            ApplyConnectedSchema();
        }

        static void AbortRequiredPreMigrationBackup(
            string path,
            ElriTec.WTDatabaseBackupResult backup,
            bool recoveryOccurred)
        {
            // A null result is reported as a creation failure with a generic detail.
            string detail = backup != null && !string.IsNullOrEmpty(backup.Detail)
                ? backup.Detail
                : "pre-migration backup failed";
            bool verificationFailure = backup != null && backup.FailedDuringVerification;
            // Exactly one of the two flags is true in every refusal.
            bool creationFailure = !verificationFailure;
            string message =
                "WT database startup aborted. A schema migration is required but the pre-migration backup failed. " +
                "The live database was not migrated. source=" + path +
                " migrationPending=true" +
                " recoveryOccurred=" + (recoveryOccurred ? "true" : "false") +
                " backupCreationFailed=" + (creationFailure ? "true" : "false") +
                " verificationFailed=" + (verificationFailure ? "true" : "false") +
                " detail=" + detail;
            Debug.LogError(message);
            // Always throws. Both callers depend on this to stop before migrating.
            throw new WTDatabaseStartupRefusedException(
                message,
                path,
                true,
                recoveryOccurred,
                creationFailure,
                verificationFailure);
        }

        void CloseAndClearConnection()
        {
            // Cleared before closing so the field never holds a closed connection.
            SQLiteConnection open = connection;
            connection = null;
            CloseQuietly(open);
        }

        static void CloseQuietly(SQLiteConnection open)
        {
            if (open == null) return;
            // Close failures are logged and swallowed so they cannot replace the exception a
            // caller is already handling.
            try { open.Close(); }
            catch (Exception exception)
            {
                Debug.LogError("WT database backup could not close a connection. " + exception.Message);
            }
        }

        bool SchemaMigrationPending(SQLiteConnection db)
        {
            // Below the newest checkpoint, a versioned step is still due whatever the columns say.
            int userVersion = db.ExecuteScalar<int>("PRAGMA user_version");
            if (userVersion < RetireDimensionalBodyProcessingMigrationVersion)
                return true;
            if (TableMissingColumns(db, typeof(accounts))) return true;
            if (TableMissingColumns(db, typeof(characters))) return true;
            if (TableMissingColumns(db, typeof(character_lastplayed))) return true;
            if (TableMissingColumns(db, typeof(character_inventory))) return true;
            if (TableMissingColumns(db, typeof(character_equipment))) return true;
            if (TableMissingColumns(db, typeof(character_itemcooldowns))) return true;
            if (TableMissingColumns(db, typeof(character_skills))) return true;
            if (TableMissingColumns(db, typeof(character_buffs))) return true;
            if (TableMissingColumns(db, typeof(character_quests))) return true;
            if (TableMissingColumns(db, typeof(character_orders))) return true;
            if (TableMissingColumns(db, typeof(character_guild))) return true;
            if (TableMissingColumns(db, typeof(guild_info))) return true;
            // Evaluated only after guild_info's columns are complete; ClanCanonicalIndexMissing
            // returns false otherwise.
            if (ClanCanonicalIndexMissing(db)) return true;
            if (PlayerSpecializationPersistence.HasPendingSchema(db)) return true;
            if (TableMissingColumns(db, typeof(ElriTec.wt_gold_audit))) return true;
            if (TableMissingColumns(db, typeof(ElriTec.wt_item_audit))) return true;
            if (TableMissingColumns(db, typeof(ElriTec.wt_enhancement_audit))) return true;
            if (TableMissingColumns(db, typeof(ElriTec.wt_character_snapshot))) return true;
            // The character_snapshot parent row may already exist while a
            // partially rolled-back process left this child table absent.
            if (TableMissingColumns(db, typeof(ElriTec.wt_character_snapshot_item))) return true;
            if (TableMissingColumns(db, typeof(wt_association_reputation_audit))) return true;
            if (TableMissingColumns(
                db, typeof(wt_adventurer_guild_contract_board))) return true;
            if (WTAdventurerTokens.HasPendingSchema(db)) return true;
            // Invoking a combined Func returns only the last handler's result. With several
            // subscribers, the earlier ones cannot force a migration.
            if (AdditionalSchemaPending != null && AdditionalSchemaPending(db)) return true;
            return false;
        }

        // SQLiteOpenFlags.ReadOnly also declines CREATE TABLE on an existing
        // file. Every persisted model needs all of its current columns; a later
        // optional column miss may otherwise fall through to CreateTable and
        // SQLITE_READONLY instead of recognizing the required writable schema.
        internal static bool TableMissingColumns(SQLiteConnection db, Type type)
        {
            // Null input counts as pending, which routes startup through the backup and the
            // writable path.
            if (db == null || type == null) return true;
            TableMapping mapping = db.GetMapping(type);
            List<SQLiteConnection.ColumnInfo> existing =
                db.GetTableInfo(mapping.TableName);
            // No columns means the table does not exist yet, and creating it needs a writable
            // connection.
            if (existing == null || existing.Count == 0) return true;

            for (int i = 0; i < mapping.Columns.Length; i++)
            {
                string expected = mapping.Columns[i].Name;
                bool found = false;
                for (int j = 0; j < existing.Count; j++)
                {
                    // Compared case-insensitively, as SQLite treats column names.
                    if (string.Equals(
                        existing[j].Name,
                        expected,
                        StringComparison.OrdinalIgnoreCase))
                    {
                        found = true;
                        break;
                    }
                }
                if (!found) return true;
            }
            return false;
        }

        void ApplyConnectedSchema()
        {
            // create tables if they don't exist yet or were deleted
            connection.CreateTable<accounts>();
            EnsureAccountsPrivilegeColumns();
            connection.CreateTable<characters>();
            connection.CreateTable<character_lastplayed>();
            EnsureCharactersIdentityColumns();
            // These run on every start but touch only NULL rows, so repeats are no-ops.
            connection.Execute("UPDATE characters SET agility=0 WHERE agility IS NULL");
            connection.Execute("UPDATE characters SET vitality=0 WHERE vitality IS NULL");
            connection.Execute("UPDATE characters SET willpower=0 WHERE willpower IS NULL");
            connection.Execute("UPDATE characters SET gender=? WHERE gender IS NULL", (int)PlayerGender.Male);
            connection.Execute("UPDATE characters SET skinToneIndex=? WHERE skinToneIndex IS NULL", 3);
            connection.Execute("UPDATE characters SET hairStyleIndex=? WHERE hairStyleIndex IS NULL", 1);
            connection.Execute("UPDATE characters SET facialHairIndex=? WHERE facialHairIndex IS NULL", 0);
            connection.Execute("UPDATE characters SET hairColorIndex=? WHERE hairColorIndex IS NULL", 1);
            connection.Execute("UPDATE characters SET eyeColorIndex=? WHERE eyeColorIndex IS NULL", 0);
            connection.Execute("UPDATE characters SET bodyScale=? WHERE bodyScale IS NULL", 1f);
            connection.Execute("UPDATE characters SET race=? WHERE race IS NULL", (int)ElriTec.PlayerRace.Human);
            connection.Execute("UPDATE characters SET demonSkinIndex=0 WHERE demonSkinIndex IS NULL");
            connection.Execute("UPDATE characters SET hornStyleIndex=0 WHERE hornStyleIndex IS NULL");
            connection.Execute("UPDATE characters SET hornLayout=? WHERE hornLayout IS NULL", (int)ElriTec.HornLayout.Centered);
            connection.Execute("UPDATE characters SET associationRank=0 WHERE associationRank IS NULL");
            connection.Execute("UPDATE characters SET associationReputation=0 WHERE associationReputation IS NULL");
            connection.CreateTable<character_inventory>();
            EnsureItemInstanceColumns("character_inventory");
            // A non-unique index on (character, slot); duplicate rows are not rejected.
            connection.CreateIndex("character_inventory", new string[] { "character", "slot" });
            connection.CreateTable<character_equipment>();
            EnsureItemInstanceColumns("character_equipment");
            connection.CreateIndex("character_equipment", new string[] { "character", "slot" });
            connection.CreateTable<character_itemcooldowns>();
            connection.CreateTable<character_skills>();
            connection.CreateIndex("character_skills", new string[] { "character", "name" });
            connection.CreateTable<character_buffs>();
            connection.CreateIndex("character_buffs", new string[] { "character", "name" });
            connection.CreateTable<character_quests>();
            connection.CreateIndex("character_quests", new string[] { "character", "name" });
            // Old character_quests tables predate these columns, and SQLite's
            // CreateTable leaves existing tables untouched. Backfill every
            // column added for the completion lifecycle so reads never see NULL.
            connection.Execute("UPDATE character_quests SET completionCount=0 WHERE completionCount IS NULL");
            connection.Execute("UPDATE character_quests SET lastCompletionUnixMs=0 WHERE lastCompletionUnixMs IS NULL");
            connection.Execute("UPDATE character_quests SET rewardCorrelationId='' WHERE rewardCorrelationId IS NULL");
            connection.CreateTable<character_orders>();
            connection.CreateTable<character_guild>();
            connection.CreateTable<guild_info>();
            // Throws on a Clan case collision, which aborts the connect before onConnected and the
            // versioned steps run. Steps already applied above stay applied.
            EnsureClanNameSchema(connection);
            EnsureClanCapacityColumn(connection);
            PlayerSpecializationPersistence.CreateTable(this);
            // The server lifecycle owns this one connection and closes it on
            // shutdown/disconnect.
            ElriTec.WTEconomyAudit.AttachDatabase(connection);
            ElriTec.WTCharacterSnapshot.EnsureSchema(connection);
            WTAssociationProgression.EnsureAuditTable(connection);
            WTAdventurerGuildContractBoard.EnsureSchema(connection);
            WTAdventurerTokens.EnsureSchema(connection);
            // Listeners run before the two versioned steps below, so they see durability values
            // and retired rows as they were before this start.
            onConnected.Invoke();
            // Must stay before the next step. Stamping version 2 first would make this one see
            // user_version >= 1 and skip the rescale for good.
            MigrateLegacyEquipmentDurabilityOnce();
            RetireDimensionalBodyProcessingOnce();
        }

        /// <summary>
        /// Has the most recent successful graceful shutdown flush been
        /// committed?
        /// </summary>
        public bool ShutdownCharactersSaved { get; private set; }

        /// <summary>Begin a newly bound server session at the ordinary state.</summary>
        public void ClearShutdownCharacterSave()
        {
            ShutdownCharactersSaved = false;
        }

        // Flush every online character once before shutdown.
        public void SaveAllOnlineCharactersForShutdown()
        {
            // Repeat calls after a committed flush do nothing. After a failure the flag stays
            // false, and the next call retries.
            if (ShutdownCharactersSaved) return;
            // Without a connection the flag stays false, which also suppresses the shutdown backup
            // in CloseAfterShutdownSave.
            if (connection == null) return;

            // A copy of the live players with null entries dropped, so the count logged matches
            // what was saved.
            List<Player> onlinePlayers = new List<Player>(Player.onlinePlayers.Count);
            foreach (Player player in Player.onlinePlayers.Values)
                if (player != null) onlinePlayers.Add(player);

            // With nobody online there is nothing to commit, so the flush counts as done and the
            // shutdown backup still runs.
            if (onlinePlayers.Count == 0)
            {
                ShutdownCharactersSaved = true;
                return;
            }

            // Shutdown data commits as one transaction. Readiness must not
            // become true if the flush or commit fails.
            try
            {
                // online = false marks every row offline in the same commit.
                CharacterSaveMany(onlinePlayers, false);
                ShutdownCharactersSaved = true;
                Debug.Log("shutdown saved " + onlinePlayers.Count + " player(s)");
            }
            catch (Exception exception)
            {
                // CharacterSaveMany leaves its transaction open when a save throws, so it has to
                // be rolled back here before the connection is closed.
                if (connection != null && connection.IsInTransaction)
                {
                    try { connection.Rollback(); }
                    catch (Exception rollback)
                    {
                        Debug.LogError("shutdown character save rollback failed. " + rollback.Message);
                    }
                }
                Debug.LogError(
                    "shutdown character save failed for " + onlinePlayers.Count +
                    " player(s). The batch was rolled back and nothing from this flush was committed. " +
                    exception.Message);
            }
        }

        // Single shutdown/abort close path. This must not shut Mirror down
        // again. If Unity itself owns quit, the application-quit handler below
        // performs the same flush before close.
        public void CloseAfterShutdownSave()
        {
            // Order: flush characters, flush the contract board, back up, detach the audit, close.
            // The backup follows the flush so it holds the final state.
            SaveAllOnlineCharactersForShutdown();
            WTAdventurerGuildContractBoard.FlushIfDirty();
            // A failed backup still proceeds to close the connection.
            if (ShutdownCharactersSaved && connection != null)
                ElriTec.WTDatabaseBackup.TryBackupOpenConnection(connection, ElriTec.WTDatabaseBackupReason.Shutdown);
            // The audit is detached while the connection is still open.
            ElriTec.WTEconomyAudit.DetachDatabase();
            connection?.Close();
            connection = null;
        }

        public void HandleApplicationQuit()
        {
            if (NetworkServer.active && NetworkManager.singleton != null)
                return;

            CloseAfterShutdownSave();
        }

        // While the server is active and a NetworkManager exists, its own
        // shutdown path handles the flush instead.
        void OnApplicationQuit()
        {
            HandleApplicationQuit();
        }

        // accounts ////////////////////////////////////////////////////////////
        class accounts
        {
            [PrimaryKey]
            public string name { get; set; }
            /// <summary>
            /// Holds the stored verifier string. TryLogin matches it by SQL equality, and
            /// TryAcceptVerifiedPassword by FixedEquals.
            /// </summary>
            public string password { get; set; }
            /// <summary>
            /// Stored as ticks, because every connection opens with storeDateTimeAsTicks = true.
            /// </summary>
            public DateTime created { get; set; }
            public DateTime lastlogin { get; set; }
            /// <summary>
            /// Every login and verifier lookup filters on banned=0.
            /// </summary>
            public bool banned { get; set; }
            // WT privileged commands are account-scoped and are disabled unless
            // this is true for the authenticated account on the server.
            public bool isGameMaster { get; set; }
            // Optional, never required for normal play and never treated as an
            // identity.
            public string email { get; set; }
        }

        // characters //////////////////////////////////////////////////////////
        // characters cannot be named 'character' because that's an SQL keyword
        class characters
        {
            // PK is name. there can only ever be one character with that name,
            // because we use it to look up the player in database.
            // (upper/lowercase doesn't matter because of the NOCASE collation)
            [PrimaryKey, Collation("NOCASE")]
            public string name { get; set; }
            /// <summary>
            /// Serves the WHERE characters.account=? filter in CharactersForAccount.
            /// </summary>
            [Indexed]
            public string account { get; set; }
            public string classname { get; set; }
            public float x { get; set; }
            public float y { get; set; }
            public float z { get; set; }
            public int level { get; set; }
            public int health { get; set; }
            public int mana { get; set; }
            public int strength { get; set; }
            public int intelligence { get; set; }
            public int agility { get; set; }
            public int vitality { get; set; }
            public int willpower { get; set; }
            public long experience { get; set; }
            public long skillExperience { get; set; }
            public long gold { get; set; }
            public long coins { get; set; }
            /// <summary>
            /// CharacterLoad does not read this column; privilege comes from accounts.isGameMaster.
            /// </summary>
            public bool gamemaster { get; set; }
            public bool online { get; set; }
            public DateTime lastsaved { get; set; }
            /// <summary>
            /// Soft delete: the row stays, so CharacterExists still reports the name as taken.
            /// </summary>
            public bool deleted { get; set; }

            // visual appearance: Gender + SkinTone + HairStyle + FacialHair +
            // HairColor + EyeColor + BodyScale + Race.
            public int gender { get; set; }
            public int skinToneIndex { get; set; }
            public int hairStyleIndex { get; set; }
            public int facialHairIndex { get; set; }
            public int hairColorIndex { get; set; }
            public int eyeColorIndex { get; set; }
            public float bodyScale { get; set; }
            public int race { get; set; }
            // Demon/Dragonborn cosmetic variants and the centered/offset horn
            // layout.
            public int demonSkinIndex { get; set; }
            public int hornStyleIndex { get; set; }
            public int hornLayout { get; set; }

            public int baseclass { get; set; }
            public int associationRank { get; set; }
            public int associationReputation { get; set; }
            /// <summary>
            /// Stored as an integer; load treats any nonzero value as membership.
            /// </summary>
            public int associationMember { get; set; }
        }

        // last played column is separate because we want to update it more
        // often, but still load all other character data only rarely.
        class character_lastplayed
        {
            [PrimaryKey]
            public string character { get; set; }
            public DateTime lastplayed { get; set; }
        }

        // character inventory /////////////////////////////////////////////////
        // note: no foreign key to character's name so we can load them both
        class character_inventory
        {
            /// <summary>
            /// No primary key, so InsertOrReplace acts as a plain insert. One row per (character,
            /// slot) holds only because each save deletes the character's rows first.
            /// </summary>
            public string character { get; set; }
            public int slot { get; set; }
            public string name { get; set; }
            public int amount { get; set; }
            public int durability { get; set; }
            public int summonedHealth { get; set; }
            public int summonedLevel { get; set; }
            public long summonedExperience { get; set; }
            // ========= UPGRADE SYSTEM START =========
            public int upgradeLevel { get; set; }
            // ========= UPGRADE SYSTEM END ===========
            public int enchantmentHash { get; set; }
            // Authority for one configured variant and rarity.
            public int statProfileHash { get; set; }
            // Authority-only secondary statistic rolls and reroll pacing.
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
            // Stable WT identity for one concrete stack/nested instance.
            public string itemInstanceId { get; set; }
        }
        /// <summary>
        /// Same columns as inventory, under its own table name.
        /// </summary>
        class character_equipment : character_inventory {}

        // query resulsts for migration
        class table_info
        {
            public string name { get; set; }
        }

        // character item cooldowns /////////////////////////////////////////////
        // note: no foreign key to character's name so we can load them both
        class character_itemcooldowns
        {
            public string character { get; set; }
            public string category { get; set; } // can't store dict<string,float>
            /// <summary>
            /// Seconds remaining at save time. Load adds the current NetworkTime.time to make it an
            /// absolute time again.
            /// </summary>
            public float cooldownEnd { get; set; }
        }

        // character skills ////////////////////////////////////////////////////
        // note: no foreign key to character's name so we can load them both
        class character_skills
        {
            public string character { get; set; }
            public string name { get; set; }
            public int level { get; set; }
            /// <summary>
            /// Remaining seconds, not absolute times. LoadSkills passes them with NetworkTime.time
            /// to MergeSavedSkillRow.
            /// </summary>
            public float castTimeEnd { get; set; }
            public float cooldownEnd { get; set; }
        }

        // character buffs /////////////////////////////////////////////////////
        // note: no foreign key to character's name so we can load them both
        class character_buffs
        {
            public string character { get; set; }
            public string name { get; set; }
            public int level { get; set; } // saving/loading level is enough
            /// <summary>
            /// Remaining seconds; LoadBuffs adds NetworkTime.time.
            /// </summary>
            public float buffTimeEnd { get; set; }
        }

        // character quests ////////////////////////////////////////////////////
        // note: no foreign key to character's name so we can load them both
        class character_quests
        {
            // quests are saved by name, which also allows easier database
            // manipulation.
            public string character { get; set; }
            public string name { get; set; }
            public int progress { get; set; }
            public bool completed { get; set; }
            // Repeat completions and the per-character daily cooldown clock.
            public int completionCount { get; set; }
            /// <summary>
            /// Milliseconds since the Unix epoch.
            /// </summary>
            public long lastCompletionUnixMs { get; set; }
            // Empty for rows completed before repeat-reward idempotency existed.
            public string rewardCorrelationId { get; set; }
        }

        // character orders ////////////////////////////////////////////////////
        // note: no foreign key to character's name so we can load them both
        // note: there can be multiple orders per character.
        class character_orders
        {
            [PrimaryKey] public int orderid { get; set; } // ORDER!
            public string character { get; set; }
            public long coins { get; set; }
            /// <summary>
            /// Set to true by GrabCharacterOrders as each order is read.
            /// </summary>
            public bool processed { get; set; }
        }

        // guilds //////////////////////////////////////////////////////////////
        // characters may only be in one guild at a time
        class character_guild
        {
            /// <summary>
            /// The primary key on character limits every character to one Clan row.
            /// </summary>
            [PrimaryKey] public string character { get; set; }
            [Indexed] public string guild { get; set; } // game server never searches by rank, so no need for another index
            /// <summary>
            /// Read back through a byte cast in LoadGuild.
            /// </summary>
            public int rank { get; set; }
        }

        // guild notices are saved in the database so they are obtained
        // instantly when a player joins a guild.
        class guild_info
        {
            /// <summary>
            /// Exact display name with case preserved. Case-insensitive uniqueness comes from the
            /// separate index on canonicalName.
            /// </summary>
            [PrimaryKey] public string name { get; set; }
            public string notice { get; set; }

            // WT stores the exact player-selected display name beside its
            // normalized, uniquely indexed representative identity. Existing
            // rows are upgraded without merging case-colliding Clans.
            public string canonicalName { get; set; }

            // Old rows without a value are repaired to ten after connection.
            public int capacity { get; set; }
        }
    }
}
