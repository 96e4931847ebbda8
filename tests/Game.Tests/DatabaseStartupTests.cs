/*
 * These tests boot the frontend and start a server-only session so the database opens. They then
 * inspect the backup folder beside the database, whose path comes from an environment variable.
 * Each test follows the same order: prepare or alter the file, start the server, restarting first
 * where needed, then assert. Backups are found by prefix and reason in their file names, and are
 * read through read-only SQLite connections. The failure theory resets the backup module in a
 * finally block, so a simulated failure cannot carry over into later tests.
 */
using System;
using System.IO;
using System.Linq;
using ElriTec;
using Mirror;
using quaviNix;
using SQLite;
using Xunit;

namespace Game.Tests
{
    // The server's database at startup and shutdown: backups and their retention, migrating an
    // older file, and refusing a file or path it cannot trust.
    [Collection("Engine")]
    public class DatabaseStartupTests
    {
        static string DatabasePath => Environment.GetEnvironmentVariable(Database.LinuxDedicatedServerDatabasePathVariable);
        static string BackupFolder => WTDatabaseBackup.GetBackupDirectory(DatabasePath);

        static string[] Backups(string reason)
        {
            // The pattern requires an underscore after the reason, so one reason's name cannot
            // match another's files; ordering by name makes the result repeatable.
            return Directory.GetFiles(BackupFolder, WTDatabaseBackup.FilePrefix + reason + "_*").OrderBy(f => f).ToArray();
        }

        static int UserVersion(string path)
        {
            // Opened read-only so that checking a backup's schema version leaves the file
            // untouched.
            using (SQLiteConnection file = new SQLiteConnection(path, SQLiteOpenFlags.ReadOnly, true))
                return file.ExecuteScalar<int>("PRAGMA user_version");
        }

        [Fact]
        public void StartupAndShutdownBackupsAreVerifiedAndTheNewestTwentyKept()
        {
            using (Frontend frontend = Frontend.Boot())
            {
                frontend.Do("click Server Only");
                frontend.SeedAccount("bob", "secret123");
                // Older backups from earlier years: twenty-five ordinary ones and six before migrations.
                Directory.CreateDirectory(BackupFolder);
                // Twenty-five periodic and six pre-migration backups already exist before the
                // restart, so retention has something to prune.
                for (int i = 0; i < 25; ++i)
                    File.WriteAllText(Path.Combine(BackupFolder, WTDatabaseBackup.FileNameFor(WTDatabaseBackupReason.Periodic, new DateTime(2020, 1, 1 + i, 0, 0, 0, DateTimeKind.Utc), 0)), "old");
                for (int i = 0; i < 6; ++i)
                    File.WriteAllText(Path.Combine(BackupFolder, WTDatabaseBackup.FileNameFor(WTDatabaseBackupReason.PreMigration, new DateTime(2020, 2, 1 + i, 0, 0, 0, DateTimeKind.Utc), 0)), "old");

                // Stopping the first session should leave a shutdown backup, and the next start
                // should leave a startup backup.
                frontend.Restart();
                frontend.Do("click Server Only");

                string shutdown = Backups("shutdown").Single();
                string startup = Backups("startup").Single();
                // Eighteen periodic backups plus one shutdown and one startup make the twenty
                // kept. All six pre-migration backups remain, so the test expects them outside
                // that count.
                Assert.Equal(18, Backups("periodic").Length);
                Assert.Equal(6, Backups("premigration").Length);
                Assert.True(WTDatabaseBackup.ValidateBackup(startup));
                // The shutdown copy must hold the account seeded in the first session, showing the
                // backup carries live data.
                using (SQLiteConnection copy = new SQLiteConnection(shutdown, SQLiteOpenFlags.ReadOnly, true))
                    Assert.Equal(1, copy.ExecuteScalar<int>("SELECT COUNT(*) FROM accounts WHERE name=?", "bob"));
            }
        }

        [Fact]
        public void AnOlderDatabaseIsBackedUpBeforeItIsMigrated()
        {
            using (Frontend frontend = Frontend.Boot())
            {
                frontend.Do("click Server Only");
                frontend.SeedAccount("bob", "secret123");
                // The version is rewritten between sessions, so the next start sees an old file
                // that needs migrating.
                frontend.Restart();
                // As a file from before the last two migrations.
                using (SQLiteConnection file = new SQLiteConnection(DatabasePath, true))
                    file.Execute("PRAGMA user_version=0");

                frontend.Do("click Server Only");
                string backup = Backups("premigration").Single();
                // Version 0 in the backup shows it was taken before any migration ran; the live
                // file then reaches version 2.
                Assert.Equal(0, UserVersion(backup));
                Assert.Equal(2, Database.singleton.connection.ExecuteScalar<int>("PRAGMA user_version"));
                frontend.LogIn("bob", "secret123");
                frontend.RunUntil(() => frontend.Manager.state == NetworkState.Lobby);
            }
        }

        public enum BadDatabase { NotADatabase, MissingFolder, DanglingLink, BackupBeforeMigrationFails }

        [Theory]
        [InlineData(BadDatabase.NotADatabase)]
        [InlineData(BadDatabase.MissingFolder)]
        [InlineData(BadDatabase.DanglingLink)]
        [InlineData(BadDatabase.BackupBeforeMigrationFails)]
        public void TheServerDoesNotStartOnADatabaseItCannotTrust(BadDatabase bad)
        {
            using (Frontend frontend = Frontend.Boot())
            {
                string path = DatabasePath;
                // What the refusal must leave as it is: the file's bytes, or nothing created.
                string notCreated = null;
                // This case needs a real database first: one session creates it, the version reset
                // forces a migration, and the flag makes the pre-migration backup fail its check.
                if (bad == BadDatabase.BackupBeforeMigrationFails)
                {
                    frontend.Do("click Server Only");
                    frontend.Restart();
                    using (SQLiteConnection file = new SQLiteConnection(path, true))
                        file.Execute("PRAGMA user_version=0");
                    WTDatabaseBackup.SimulateVerificationFailure = true;
                }
                else if (bad == BadDatabase.NotADatabase)
                    File.WriteAllText(path, "these are not the characters you are looking for");
                else if (bad == BadDatabase.MissingFolder)
                {
                    notCreated = Path.Combine(Path.GetDirectoryName(path), "missing");
                    Environment.SetEnvironmentVariable(Database.LinuxDedicatedServerDatabasePathVariable, Path.Combine(notCreated, "Database.sqlite"));
                }
                else
                {
                    notCreated = Path.Combine(Path.GetDirectoryName(path), "gone.sqlite");
                    // The link points at a target that does not exist, so the path names a
                    // dangling link.
                    File.CreateSymbolicLink(path, notCreated);
                }
                // Bytes are captured only when a readable file sits at the path. In the
                // missing-folder and dangling-link cases, the check is instead that nothing
                // appears at the missing target.
                byte[] before = notCreated == null ? File.ReadAllBytes(path) : null;

                try
                {
                    frontend.Do("click Server Only");
                    frontend.Do("wait 0.1");
                }
                finally
                {
                    // Runs even if a step throws, because the simulated failure would otherwise
                    // affect other tests in the Engine collection.
                    WTDatabaseBackup.ResetForTests();
                }

                // A refusal leaves the server inactive and no open connection.
                Assert.False(NetworkServer.active);
                Assert.Null(Database.singleton.connection);
                if (before != null) Assert.Equal(before, File.ReadAllBytes(path));
                else Assert.False(File.Exists(notCreated) || Directory.Exists(notCreated));
            }
        }
    }
}
