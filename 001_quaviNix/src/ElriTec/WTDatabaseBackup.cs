/*
 * Makes verified copies of the game's SQLite database in a DatabaseBackups folder beside the
 * database file, names them by reason and UTC time, and prunes old copies in separate pools. Each
 * backup is written through the connection's online backup into a uniquely named .partial file,
 * checked with quick_check and table presence, and renamed to a reasoned final name; only after
 * that are older files in the same pool pruned. Pre-migration copies form one pool kept at 5 by
 * default, while startup, periodic and shutdown copies share another kept at 20. Results come back
 * as WTDatabaseBackupResult and are logged as one key=value line. Static hooks let tests pin the
 * clock and force verification or recovery outcomes.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text.RegularExpressions;
using SQLite;
using UnityEngine;
using quaviNix;

namespace ElriTec
{
    /// <summary>
    /// Picks both the token in the backup file name and the retention pool: PreMigration goes to
    /// its own pool, every other value to the ordinary one.
    /// </summary>
    public enum WTDatabaseBackupReason
    {
        Startup,
        PreMigration,
        Periodic,
        Shutdown
    }

    /// <summary>
    /// Outcome of one backup attempt. On failure BackupPath is null, SizeBytes is 0 and
    /// VerificationOk is false; FailedDuringVerification is set only when the copy was written but
    /// failed its checks, which separates that case from failures before or after verifying.
    /// </summary>
    public sealed class WTDatabaseBackupResult
    {
        public bool Success;
        public string SourcePath;
        public string BackupPath;
        public long SizeBytes;
        public WTDatabaseBackupReason Reason;
        public bool VerificationOk;
        public bool FailedDuringVerification;
        public string Detail;
        public DateTime TimestampUtc;
    }

    public static class WTDatabaseBackup
    {
        /// <summary>
        /// Default number of newest startup, periodic and shutdown backups kept when the caller
        /// passes a negative keepCount.
        /// </summary>
        public const int OrdinaryRetentionCount = 20;
        /// <summary>
        /// Default kept count for the pre-migration pool, which is pruned separately from the
        /// ordinary pool.
        /// </summary>
        public const int PreMigrationRetentionCount = 5;
        public const int DefaultRetentionCount = 20;
        /// <summary>
        /// Six hours in seconds: 6 × 60 × 60 = 21600.
        /// </summary>
        public const float PeriodicIntervalSeconds = 6f * 60f * 60f;
        public const string BackupDirectoryName = "DatabaseBackups";
        /// <summary>
        /// Shared start of every backup, partial and legacy file name; both name patterns and
        /// IsPartialFileName anchor on it.
        /// </summary>
        public const string FilePrefix = "wanderingtales_";

        /// <summary>
        /// Tables a backup must contain when core tables are required, that is for every reason
        /// except PreMigration and for ValidateBackup.
        /// </summary>
        public static readonly string[] CoreTables =
        {
            "characters",
            "character_inventory",
            "character_equipment",
            "wt_gold_audit",
            "wt_item_audit",
            "wt_enhancement_audit",
            "wt_character_snapshot",
            "wt_character_snapshot_item"
        };

        /// <summary>
        /// Matches final names such as wanderingtales_periodic_&lt;yyyy-MM-dd_HHmmss_fff&gt;.sqlite
        /// with an optional _N collision suffix; group 1 is the reason token, group 2 the stamp,
        /// group 3 the suffix.
        /// </summary>
        static readonly Regex ReasonedBackupNamePattern = new Regex(
            "^" + FilePrefix + "(premigration|periodic|shutdown|startup)_(\\d{4}-\\d{2}-\\d{2}_\\d{6}_\\d{3})(?:_(\\d+))?\\.sqlite$",
            RegexOptions.CultureInvariant);

        /// <summary>
        /// Names with no reason token; these are listed and sorted, but they belong to neither
        /// prune pool, so pruning never deletes them.
        /// </summary>
        static readonly Regex LegacyBackupNamePattern = new Regex(
            "^" + FilePrefix + "(\\d{4}-\\d{2}-\\d{2}_\\d{6}_\\d{3})(?:_(\\d+))?\\.sqlite$",
            RegexOptions.CultureInvariant);

        // Test hooks.
        public static Func<DateTime> UtcNow = () => DateTime.UtcNow;
        /// <summary>
        /// When set, every backup skips real verification and fails with a simulated detail,
        /// deleting its partial copy.
        /// </summary>
        public static bool SimulateVerificationFailure;
        /// <summary>
        /// One-shot flag read and cleared by ConsumeReadOnlyRecoverySimulation.
        /// </summary>
        public static bool SimulateReadOnlyRecoveryRequired;

        /// <summary>
        /// Partial files last written at least this long ago are treated as abandoned and deleted
        /// before a new backup starts; younger ones may belong to a backup still in progress.
        /// </summary>
        static readonly TimeSpan StalePartialAge = TimeSpan.FromHours(1);

        /// <summary>
        /// Restores the real clock and clears both simulation flags, so one test's hooks do not
        /// carry into the next.
        /// </summary>
        public static void ResetForTests()
        {
            UtcNow = () => DateTime.UtcNow;
            SimulateVerificationFailure = false;
            SimulateReadOnlyRecoveryRequired = false;
        }

        /// <summary>
        /// A null or empty path, or a bare file name such as game.sqlite whose directory part is
        /// empty, resolves to ./DatabaseBackups relative to the working directory.
        /// </summary>
        public static string GetBackupDirectory(string databasePath)
        {
            string directory = string.IsNullOrEmpty(databasePath)
                ? "."
                : Path.GetDirectoryName(databasePath);
            if (string.IsNullOrEmpty(directory)) directory = ".";
            return Path.Combine(directory, BackupDirectoryName);
        }

        /// <summary>
        /// A collision suffix of 0 or 1 adds nothing and 2 or more is appended, so
        /// AllocateFinalPath's sequence yields &lt;stamp&gt;.sqlite, then &lt;stamp&gt;_2.sqlite,
        /// &lt;stamp&gt;_3.sqlite and so on.
        /// </summary>
        public static string FileNameFor(WTDatabaseBackupReason reason, DateTime timestampUtc, int collisionSuffix)
        {
            // Non-UTC input is converted with ToUniversalTime, which treats Unspecified as local
            // time, so the stamp is always UTC and parses back through TryReadStamp.
            DateTime utc = timestampUtc.Kind == DateTimeKind.Utc
                ? timestampUtc
                : DateTime.SpecifyKind(timestampUtc.ToUniversalTime(), DateTimeKind.Utc);
            string stamp = utc.ToString("yyyy-MM-dd_HHmmss_fff", CultureInfo.InvariantCulture);
            string name = FilePrefix + ReasonToken(reason) + "_" + stamp;
            if (collisionSuffix > 1)
                name += "_" + collisionSuffix.ToString(CultureInfo.InvariantCulture);
            return name + ".sqlite";
        }

        /// <summary>
        /// Startup and any value outside the named cases map to "startup", so every enum value
        /// yields a token that the reasoned name pattern accepts.
        /// </summary>
        public static string ReasonToken(WTDatabaseBackupReason reason)
        {
            switch (reason)
            {
                case WTDatabaseBackupReason.PreMigration:
                    return "premigration";
                case WTDatabaseBackupReason.Periodic:
                    return "periodic";
                case WTDatabaseBackupReason.Shutdown:
                    return "shutdown";
                default:
                    return "startup";
            }
        }

        /// <summary>
        /// Strips any directory part, then returns the reason token for a reasoned name, "legacy"
        /// for an old-style name, or an empty string for anything else, including partial files.
        /// </summary>
        public static string DescribeBackupName(string pathOrName)
        {
            string name = Path.GetFileName(pathOrName ?? "");
            string token;
            if (TryReadReasonToken(name, out token))
                return token;
            if (IsLegacyBackupFileName(name))
                return "legacy";
            return "";
        }

        /// <summary>
        /// Returns true once after SimulateReadOnlyRecoveryRequired is set and clears the flag, so
        /// a test triggers exactly one simulated recovery.
        /// </summary>
        public static bool ConsumeReadOnlyRecoverySimulation()
        {
            if (!SimulateReadOnlyRecoveryRequired) return false;
            SimulateReadOnlyRecoveryRequired = false;
            return true;
        }

        /// <summary>
        /// Only a SQLiteException can mean recovery; any other exception type returns false.
        /// </summary>
        public static bool IsRecoveryRequired(Exception exception, string databasePath)
        {
            SQLiteException sqlite = exception as SQLiteException;
            if (sqlite == null) return false;
            // Masks the extended result code down to its low byte, the primary SQLite code, so
            // every read-only variant matches ReadOnly.
            if (((int)sqlite.Result & 0xff) == (int)SQLite3.Result.ReadOnly)
                return true;
            string message = sqlite.Message ?? "";
            if (message.IndexOf("rollback", StringComparison.OrdinalIgnoreCase) >= 0
                || message.IndexOf("recovery", StringComparison.OrdinalIgnoreCase) >= 0)
                return true;
            // CannotOpen and Busy count only when a rollback journal sits beside the database; any
            // other remaining code returns false.
            if (sqlite.Result != SQLite3.Result.CannotOpen && sqlite.Result != SQLite3.Result.Busy)
                return false;
            return JournalFileExists(databasePath);
        }

        /// <summary>
        /// Looks for the rollback journal by appending -journal to the database path.
        /// </summary>
        static bool JournalFileExists(string databasePath)
        {
            return !string.IsNullOrEmpty(databasePath)
                && File.Exists(databasePath + "-journal");
        }

        // Call before any DDL on an existing database file.
        public static WTDatabaseBackupResult TryBackupBeforeMigration(string databasePath)
        {
            // A missing file is returned as a failed PreMigration result without being logged.
            if (string.IsNullOrEmpty(databasePath) || !File.Exists(databasePath))
            {
                return new WTDatabaseBackupResult
                {
                    Success = false,
                    SourcePath = databasePath ?? "",
                    Reason = WTDatabaseBackupReason.PreMigration,
                    Detail = "no database file",
                    TimestampUtc = ReadClock()
                };
            }

            SQLiteConnection readOnly = null;
            try
            {
                // Opens a separate read-only connection, which is closed in finally whether the
                // backup succeeds or throws.
                readOnly = new SQLiteConnection(databasePath, SQLiteOpenFlags.ReadOnly, true);
                // Null directory and -1 keep count select the default folder and the pre-migration
                // default of 5. Core tables are not required for this reason, so a database whose
                // schema lacks them can still be copied.
                return BackupOpenConnection(
                    readOnly,
                    WTDatabaseBackupReason.PreMigration,
                    null,
                    -1);
            }
            catch (Exception ex)
            {
                // Reached only when opening the connection throws, because BackupOpenConnection
                // catches its own errors.
                WTDatabaseBackupResult failed = Failure(databasePath, null, WTDatabaseBackupReason.PreMigration, ex.Message);
                Log(failed, asError: true);
                return failed;
            }
            finally
            {
                if (readOnly != null) readOnly.Close();
            }
        }

        /// <summary>
        /// Backs up through the caller's connection; a null backupDirectory picks the folder beside
        /// the database, and a negative keepCount picks the reason's default retention.
        /// </summary>
        public static WTDatabaseBackupResult TryBackupOpenConnection(
            SQLiteConnection connection,
            WTDatabaseBackupReason reason,
            string backupDirectory = null,
            int keepCount = -1)
        {
            return BackupOpenConnection(connection, reason, backupDirectory, keepCount);
        }

        /// <summary>
        /// Uses the open connection's path when there is one and the configured file path
        /// otherwise; returns an empty list when no Database singleton exists.
        /// </summary>
        public static IReadOnlyList<string> ListBackups()
        {
            if (Database.singleton == null) return new string[0];
            string databasePath = Database.singleton.connection != null
                ? Database.singleton.connection.DatabasePath
                : Database.singleton.GetDatabaseFilePath();
            return ListBackups(GetBackupDirectory(databasePath));
        }

        /// <summary>
        /// Returns full paths of reasoned and legacy backups, newest first; a missing or empty
        /// directory gives an empty array, and partial files are never included.
        /// </summary>
        public static IReadOnlyList<string> ListBackups(string backupDirectory)
        {
            List<FileInfo> matches = MatchingBackups(backupDirectory, null, IsListableBackupFileName);
            string[] paths = new string[matches.Count];
            for (int i = 0; i < matches.Count; i++)
                paths[i] = matches[i].FullName;
            return paths;
        }

        /// <summary>
        /// Checks a backup on its own: it must exist, be non-empty, pass quick_check and contain
        /// every core table. No comparison with a source is made.
        /// </summary>
        public static bool ValidateBackup(string backupPath)
        {
            string detail;
            return TryVerify(backupPath, null, true, out detail);
        }

        /// <summary>
        /// Deletes the oldest startup, periodic and shutdown backups beyond keepCount and returns
        /// how many went; pre-migration and legacy files are left alone.
        /// </summary>
        public static int PruneBackups(
            string backupDirectory,
            int keepCount = OrdinaryRetentionCount,
            string protectedDatabasePath = null)
        {
            return PrunePool(backupDirectory, keepCount, protectedDatabasePath, IsOrdinaryBackupFileName);
        }

        /// <summary>
        /// Same as PruneBackups, but over the pre-migration pool only.
        /// </summary>
        public static int PrunePreMigrationBackups(
            string backupDirectory,
            int keepCount = PreMigrationRetentionCount,
            string protectedDatabasePath = null)
        {
            return PrunePool(backupDirectory, keepCount, protectedDatabasePath, IsPreMigrationBackupFileName);
        }

        /// <summary>
        /// Files arrive newest first, so the first keepCount survive and the rest are deleted: with
        /// 23 ordinary backups and keepCount 20, the three oldest go and 3 is returned. A keepCount
        /// below 1 deletes nothing. A file that cannot be deleted is logged, skipped and not
        /// counted.
        /// </summary>
        static int PrunePool(
            string backupDirectory,
            int keepCount,
            string protectedDatabasePath,
            Func<string, bool> includeName)
        {
            if (keepCount < 1) return 0;
            List<FileInfo> matches = MatchingBackups(backupDirectory, protectedDatabasePath, includeName);
            int kept = 0;
            int removed = 0;
            for (int i = 0; i < matches.Count; i++)
            {
                // The live database file is never counted or deleted, even if its name fits the
                // pool.
                if (IsSameFile(matches[i].FullName, protectedDatabasePath)) continue;
                if (kept < keepCount)
                {
                    kept++;
                    continue;
                }
                try
                {
                    matches[i].Delete();
                    removed++;
                }
                catch (Exception ex)
                {
                    Debug.LogError("WT database backup prune skipped " + matches[i].FullName + ". " + ex.Message);
                }
            }
            return removed;
        }

        /// <summary>
        /// Never throws: every failure becomes a logged failed result. The timestamp is read once
        /// up front and is used for the partial name, the final name and every result.
        /// </summary>
        static WTDatabaseBackupResult BackupOpenConnection(
            SQLiteConnection connection,
            WTDatabaseBackupReason reason,
            string backupDirectory,
            int keepCount)
        {
            // Only pre-migration copies skip the core-table check.
            bool requireCoreTables = reason != WTDatabaseBackupReason.PreMigration;
            // A negative keepCount picks the pool default, 5 for PreMigration and 20 otherwise; 0
            // or more is used as given.
            int retentionInCallingPool = keepCount >= 0
                ? keepCount
                : (reason == WTDatabaseBackupReason.PreMigration
                    ? PreMigrationRetentionCount
                    : OrdinaryRetentionCount);
            DateTime reservedTimestamp = ReadClock();
            string sourcePath = connection != null ? connection.DatabasePath : "";
            string partialPath = null;
            bool partialReserved = false;
            try
            {
                if (connection == null) throw new InvalidOperationException("no open database connection");
                if (string.IsNullOrEmpty(sourcePath)) throw new InvalidOperationException("database path is empty");
                // Refuses to copy while the source connection has an open transaction.
                if (connection.IsInTransaction)
                    throw new InvalidOperationException("source connection is inside a transaction; backup skipped");

                string directory = string.IsNullOrEmpty(backupDirectory)
                    ? GetBackupDirectory(sourcePath)
                    : backupDirectory;
                Directory.CreateDirectory(directory);
                // Clears partials left by earlier attempts before adding a new one.
                DeleteStalePartialFiles(directory);

                string reservationStamp = reservedTimestamp.ToString("yyyy-MM-dd_HHmmss_fff", CultureInfo.InvariantCulture);
                // The GUID keeps the partial name unique even when two backups share a millisecond
                // stamp, and the .partial ending keeps it out of both name patterns, so listing
                // and pruning never see a half-written copy.
                partialPath = Path.Combine(
                    directory,
                    FilePrefix + reservationStamp + "_" + Guid.NewGuid().ToString("N") + ".sqlite.partial");
                // From here on, any exception deletes the partial file in the catch block.
                partialReserved = true;
                // Runs SQLite's online backup of the main schema into the partial file.
                connection.Backup(partialPath, "main");

                string verifyDetail = "";
                bool forceFail = SimulateVerificationFailure;
                // When the simulation flag is set, TryVerify is not called at all and the detail
                // is replaced.
                bool verified = !forceFail && TryVerify(partialPath, connection, requireCoreTables, out verifyDetail);
                if (forceFail)
                    verifyDetail = "simulated verification failure";
                // A failed check removes the copy, so only verified files ever receive a final
                // name.
                if (!verified)
                {
                    DeleteFileIfExists(partialPath);
                    partialReserved = false;
                    WTDatabaseBackupResult verifyFailed = Failure(
                        sourcePath, null, reason, verifyDetail);
                    // Failure stamps the current clock, so the reserved time is written back to
                    // keep one timestamp per attempt.
                    verifyFailed.TimestampUtc = reservedTimestamp;
                    verifyFailed.VerificationOk = false;
                    verifyFailed.FailedDuringVerification = true;
                    Log(verifyFailed, asError: true);
                    return verifyFailed;
                }

                // Takes the first unused name for this reason and stamp; the existence check that
                // follows refuses to move onto a file that appeared in between.
                string finalPath = AllocateFinalPath(directory, reason, reservedTimestamp);
                if (File.Exists(finalPath))
                    throw new IOException("backup name already exists: " + finalPath);
                File.Move(partialPath, finalPath);
                // Once renamed, the partial path no longer exists, so the catch block must not try
                // to delete it.
                partialReserved = false;

                if (!File.Exists(finalPath))
                    throw new IOException("backup rename did not create " + finalPath);

                long size = new FileInfo(finalPath).Length;
                // The journal mode only feeds the detail text; a failed read gives an empty string
                // instead of failing the backup.
                string journalMode = ReadJournalMode(connection);
                WTDatabaseBackupResult result = new WTDatabaseBackupResult
                {
                    Success = true,
                    SourcePath = sourcePath,
                    BackupPath = finalPath,
                    SizeBytes = size,
                    Reason = reason,
                    VerificationOk = true,
                    Detail = "quick_check=ok journal=" + journalMode,
                    TimestampUtc = reservedTimestamp
                };
                Log(result, asError: false);

                // Pruning runs only after the new backup is in place and logged, and a prune error
                // is logged without changing the success result.
                try
                {
                    if (reason == WTDatabaseBackupReason.PreMigration)
                        PrunePreMigrationBackups(directory, retentionInCallingPool, sourcePath);
                    else
                        PruneBackups(directory, retentionInCallingPool, sourcePath);
                }
                catch (Exception pruneEx)
                {
                    Debug.LogError("WT database backup prune failed. The new backup was kept. " + pruneEx.Message);
                }

                return result;
            }
            catch (Exception ex)
            {
                // Deletes the partial only while it is still reserved; once it is renamed or
                // already removed, there is nothing to clean up.
                if (partialReserved)
                    DeleteFileIfExists(partialPath);
                WTDatabaseBackupResult failed = Failure(sourcePath, null, reason, ex.Message);
                failed.TimestampUtc = reservedTimestamp;
                Log(failed, asError: true);
                return failed;
            }
        }

        /// <summary>
        /// Tries the unsuffixed name first, then suffixes 2 through 1000; 1 is skipped because
        /// FileNameFor would print it the same as no suffix. If all 1000 names are taken it throws,
        /// and the caller turns that into a failed result.
        /// </summary>
        static string AllocateFinalPath(string directory, WTDatabaseBackupReason reason, DateTime reservedUtc)
        {
            for (int suffix = 0; suffix < 1000; suffix++)
            {
                int collisionSuffix = suffix == 0 ? 0 : suffix + 1;
                string name = FileNameFor(reason, reservedUtc, collisionSuffix);
                string candidate = Path.Combine(directory, name);
                if (!File.Exists(candidate))
                    return candidate;
            }
            throw new IOException("could not allocate a backup name without overwriting");
        }

        /// <summary>
        /// Checks in order and stops at the first failure, writing the reason into detail: file
        /// present and non-empty, quick_check ok, core tables present if required, then every user
        /// table of source present if a source is given. Any exception gives false with its
        /// message.
        /// </summary>
        static bool TryVerify(
            string backupPath,
            SQLiteConnection source,
            bool requireCurrentCoreTables,
            out string detail)
        {
            detail = "";
            if (string.IsNullOrEmpty(backupPath) || !File.Exists(backupPath))
            {
                detail = "backup file is missing";
                return false;
            }
            if (new FileInfo(backupPath).Length <= 0L)
            {
                detail = "backup file is empty";
                return false;
            }

            SQLiteConnection backup = null;
            try
            {
                // The backup is opened read-only and closed in finally, so verification does not
                // change the file it checks.
                backup = new SQLiteConnection(backupPath, SQLiteOpenFlags.ReadOnly, true);
                string quick = backup.ExecuteScalar<string>("PRAGMA quick_check");
                // ExecuteScalar takes only the first returned row, so a failing check puts its
                // first reported problem into detail.
                if (!string.Equals(quick, "ok", StringComparison.OrdinalIgnoreCase))
                {
                    detail = "quick_check " + quick;
                    return false;
                }

                if (requireCurrentCoreTables)
                {
                    for (int i = 0; i < CoreTables.Length; i++)
                    {
                        if (!TableExists(backup, CoreTables[i]))
                        {
                            detail = "missing table " + CoreTables[i];
                            return false;
                        }
                    }
                }

                // Compares table names only, not row counts or contents.
                if (source != null)
                {
                    List<string> sourceTables = ListUserTables(source);
                    for (int i = 0; i < sourceTables.Count; i++)
                    {
                        if (!TableExists(backup, sourceTables[i]))
                        {
                            detail = "backup is missing source table " + sourceTables[i];
                            return false;
                        }
                    }
                }

                detail = "quick_check=ok";
                return true;
            }
            catch (Exception ex)
            {
                detail = ex.Message;
                return false;
            }
            finally
            {
                if (backup != null) backup.Close();
            }
        }

        /// <summary>
        /// Deletes prefix-named .sqlite.partial files last written at least an hour ago; a failed
        /// delete is logged and the remaining files are still tried.
        /// </summary>
        static void DeleteStalePartialFiles(string directory)
        {
            if (!Directory.Exists(directory)) return;
            DateTime cutoff = DateTime.UtcNow - StalePartialAge;
            string[] partials = Directory.GetFiles(directory);
            for (int i = 0; i < partials.Length; i++)
            {
                string name = Path.GetFileName(partials[i]);
                if (!IsPartialFileName(name)) continue;
                if (File.GetLastWriteTimeUtc(partials[i]) > cutoff) continue;
                try
                {
                    File.Delete(partials[i]);
                }
                catch (Exception ex)
                {
                    Debug.LogError("WT database backup left stale partial " + partials[i] + ". " + ex.Message);
                }
            }
        }

        static bool IsPartialFileName(string name)
        {
            return name.StartsWith(FilePrefix, StringComparison.Ordinal)
                && name.EndsWith(".sqlite.partial", StringComparison.Ordinal);
        }

        /// <summary>
        /// Ordinary pool: reasoned names whose token is startup, periodic or shutdown.
        /// </summary>
        static bool IsOrdinaryBackupFileName(string name)
        {
            string token;
            return TryReadReasonToken(name, out token) && token != "premigration";
        }

        static bool IsPreMigrationBackupFileName(string name)
        {
            string token;
            return TryReadReasonToken(name, out token) && token == "premigration";
        }

        static bool IsLegacyBackupFileName(string name)
        {
            return LegacyBackupNamePattern.IsMatch(name);
        }

        static bool IsListableBackupFileName(string name)
        {
            return IsOrdinaryBackupFileName(name)
                || IsPreMigrationBackupFileName(name)
                || IsLegacyBackupFileName(name);
        }

        /// <summary>
        /// Sets token to the reason group of a reasoned name, or leaves it empty and returns false;
        /// null is treated as an empty name.
        /// </summary>
        static bool TryReadReasonToken(string name, out string token)
        {
            token = "";
            Match match = ReasonedBackupNamePattern.Match(name ?? "");
            if (!match.Success) return false;
            token = match.Groups[1].Value;
            return true;
        }

        /// <summary>
        /// Keeps files whose names pass includeName, leaves out the protected database and sorts
        /// the rest newest first; a missing directory or a null filter gives an empty list.
        /// </summary>
        static List<FileInfo> MatchingBackups(
            string backupDirectory,
            string protectedDatabasePath,
            Func<string, bool> includeName)
        {
            List<FileInfo> matches = new List<FileInfo>();
            if (string.IsNullOrEmpty(backupDirectory) || !Directory.Exists(backupDirectory))
                return matches;

            string[] paths = Directory.GetFiles(backupDirectory);
            for (int i = 0; i < paths.Length; i++)
            {
                string name = Path.GetFileName(paths[i]);
                if (includeName == null || !includeName(name)) continue;
                if (IsSameFile(paths[i], protectedDatabasePath)) continue;
                matches.Add(new FileInfo(paths[i]));
            }

            matches.Sort(CompareNewestFirst);
            return matches;
        }

        /// <summary>
        /// Orders by stamp descending, then collision suffix descending, then name descending by
        /// ordinal comparison. Files sharing a stamp sort _3, then _2, then unsuffixed (suffix 0).
        /// A name that fails to parse keeps the default DateTime and so sorts after every parsed
        /// one.
        /// </summary>
        static int CompareNewestFirst(FileInfo left, FileInfo right)
        {
            DateTime leftStamp;
            int leftSuffix;
            TryParseBackupName(left.Name, out leftStamp, out leftSuffix);
            DateTime rightStamp;
            int rightSuffix;
            TryParseBackupName(right.Name, out rightStamp, out rightSuffix);

            int byTime = rightStamp.CompareTo(leftStamp);
            if (byTime != 0) return byTime;
            int bySuffix = rightSuffix.CompareTo(leftSuffix);
            if (bySuffix != 0) return bySuffix;
            return string.Compare(right.Name, left.Name, StringComparison.Ordinal);
        }

        /// <summary>
        /// Tries the reasoned pattern first, then falls back to the legacy one, whose stamp and
        /// suffix groups sit one position earlier.
        /// </summary>
        static bool TryParseBackupName(string fileName, out DateTime timestampUtc, out int suffix)
        {
            timestampUtc = default(DateTime);
            suffix = 0;
            Match match = ReasonedBackupNamePattern.Match(fileName ?? "");
            if (match.Success)
                return TryReadStamp(match.Groups[2].Value, match.Groups[3].Value, out timestampUtc, out suffix);

            match = LegacyBackupNamePattern.Match(fileName ?? "");
            if (!match.Success) return false;
            return TryReadStamp(match.Groups[1].Value, match.Groups[2].Value, out timestampUtc, out suffix);
        }

        /// <summary>
        /// An absent suffix stays 0. NumberStyles.None admits digits only, and a suffix too large
        /// for int fails the whole parse. The stamp is read as UTC and returned with Utc kind.
        /// </summary>
        static bool TryReadStamp(string stampText, string suffixText, out DateTime timestampUtc, out int suffix)
        {
            timestampUtc = default(DateTime);
            suffix = 0;
            if (!string.IsNullOrEmpty(suffixText)
                && !int.TryParse(suffixText, NumberStyles.None, CultureInfo.InvariantCulture, out suffix))
                return false;
            return DateTime.TryParseExact(
                stampText,
                "yyyy-MM-dd_HHmmss_fff",
                CultureInfo.InvariantCulture,
                DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal,
                out timestampUtc);
        }

        /// <summary>
        /// Row shape for the sqlite_master query; the property name matches the selected column so
        /// the library can map it.
        /// </summary>
        class NameRow
        {
            public string name { get; set; }
        }

        /// <summary>
        /// Returns every table name in the main schema except names LIKE 'sqlite_%'.
        /// </summary>
        static List<string> ListUserTables(SQLiteConnection connection)
        {
            List<NameRow> rows = connection.Query<NameRow>(
                "SELECT name FROM sqlite_master WHERE type='table' AND name NOT LIKE 'sqlite_%'");
            List<string> tables = new List<string>(rows.Count);
            for (int i = 0; i < rows.Count; i++)
                tables.Add(rows[i].name);
            return tables;
        }

        /// <summary>
        /// Parameterised lookup of one table name in sqlite_master.
        /// </summary>
        static bool TableExists(SQLiteConnection connection, string table)
        {
            return connection.ExecuteScalar<int>(
                "SELECT COUNT(*) FROM sqlite_master WHERE type='table' AND name=?",
                table) > 0;
        }

        static string ReadJournalMode(SQLiteConnection connection)
        {
            try
            {
                return connection.ExecuteScalar<string>("PRAGMA journal_mode");
            }
            catch
            {
                return "";
            }
        }

        /// <summary>
        /// Builds a failed result stamped with the current clock; callers that reserved a timestamp
        /// overwrite it.
        /// </summary>
        static WTDatabaseBackupResult Failure(string sourcePath, string backupPath,
            WTDatabaseBackupReason reason, string detail)
        {
            return new WTDatabaseBackupResult
            {
                Success = false,
                SourcePath = sourcePath ?? "",
                BackupPath = backupPath,
                SizeBytes = 0L,
                Reason = reason,
                VerificationOk = false,
                Detail = detail ?? "",
                TimestampUtc = ReadClock()
            };
        }

        /// <summary>
        /// Errors go through Debug.LogError and successes through Debug.Log; the timestamp uses the
        /// round-trip "o" format.
        /// </summary>
        static void Log(WTDatabaseBackupResult result, bool asError)
        {
            string line = "WT database backup timestamp=" + result.TimestampUtc.ToString("o", CultureInfo.InvariantCulture)
                + " source=" + result.SourcePath
                + " backup=" + result.BackupPath
                + " size=" + result.SizeBytes.ToString(CultureInfo.InvariantCulture)
                + " reason=" + result.Reason.ToString()
                + " verified=" + result.VerificationOk.ToString().ToLowerInvariant()
                + " detail=" + result.Detail;
            if (asError) Debug.LogError(line);
            else Debug.Log(line);
        }

        /// <summary>
        /// Falls back to the system clock when the UtcNow hook is null or throws, and converts any
        /// non-UTC value, so every result time is UTC.
        /// </summary>
        static DateTime ReadClock()
        {
            try
            {
                DateTime clock = UtcNow != null ? UtcNow() : DateTime.UtcNow;
                return clock.Kind == DateTimeKind.Utc ? clock : clock.ToUniversalTime();
            }
            catch
            {
                return DateTime.UtcNow;
            }
        }

        /// <summary>
        /// Compares full paths ignoring case; an empty side means no match, so a null protected
        /// path protects nothing.
        /// </summary>
        static bool IsSameFile(string left, string right)
        {
            if (string.IsNullOrEmpty(left) || string.IsNullOrEmpty(right)) return false;
            return string.Equals(
                Path.GetFullPath(left),
                Path.GetFullPath(right),
                StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// A failed delete is logged, not thrown, so cleanup inside error handling cannot raise a
        /// new error.
        /// </summary>
        static void DeleteFileIfExists(string path)
        {
            if (string.IsNullOrEmpty(path) || !File.Exists(path)) return;
            try
            {
                File.Delete(path);
            }
            catch (Exception ex)
            {
                Debug.LogError("WT database backup could not delete partial " + path + ". " + ex.Message);
            }
        }
    }
}
