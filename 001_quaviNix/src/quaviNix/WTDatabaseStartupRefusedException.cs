/*
 * An InvalidOperationException that carries the caller's message plus a database path and four
 * independent flags, so a handler can inspect each condition without parsing the message text.
 */
using System;

namespace quaviNix
{
    public sealed class WTDatabaseStartupRefusedException : InvalidOperationException
    {
        public string DatabasePath { get; }
        public bool MigrationPending { get; }
        public bool RecoveryOccurred { get; }
        public bool BackupCreationFailed { get; }
        public bool VerificationFailed { get; }

        public WTDatabaseStartupRefusedException(
            string message,
            string databasePath,
            bool migrationPending,
            bool recoveryOccurred,
            bool backupCreationFailed,
            bool verificationFailed) : base(message)
        {
            // A null path is stored as an empty string, so DatabasePath is never null.
            DatabasePath = databasePath ?? "";
            MigrationPending = migrationPending;
            RecoveryOccurred = recoveryOccurred;
            BackupCreationFailed = backupCreationFailed;
            VerificationFailed = verificationFailed;
        }
    }
}
