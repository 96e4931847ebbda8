using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading.Tasks;
using UnityEngine;

namespace quaviNix
{
    /// <summary>
    /// Runs password hashing and verification off the main thread. Jobs are submitted and their
    /// results taken on the main thread, in submission order; a result is handed over from the
    /// frame after its submission (waiting for it then if the worker is not done yet), so every run
    /// sees a login finish at the same frame.
    /// </summary>
    public static class WTPasswordWork
    {
        public const int MaxQueued = 32;
        public const int MaxPerAccount = 1;

        sealed class Entry
        {
            public WTPasswordJob job;
            public int frame;
            public Task<WTPasswordResult> task;
        }

        static readonly List<Entry> entries = new List<Entry>();
        static readonly Dictionary<string, int> busyAccounts = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);

        // A verifier to check against when the account has none, so an unknown account costs as
        // much time as a wrong password.
        static readonly Lazy<string> absentAccountVerifier = new Lazy<string>(() => WTPasswordVerifier.Create(WTAccountRegistration.CreateNonce()));

        public static bool HasRoom(string account)
        {
            busyAccounts.TryGetValue(account ?? "", out int busy);
            return busy < MaxPerAccount && entries.Count < MaxQueued;
        }

        public static bool TrySubmit(WTPasswordJob job)
        {
            if (job == null || entries.Count >= MaxQueued) return false;
            string account = job.account ?? "";
            busyAccounts.TryGetValue(account, out int busy);
            busyAccounts[account] = busy + 1;
            entries.Add(new Entry { job = job, frame = Time.frameCount, task = Task.Run(() => Run(job)) });
            return true;
        }

        public static bool TryTake(out WTPasswordResult result)
        {
            result = default;
            if (entries.Count == 0 || entries[0].frame >= Time.frameCount) return false;
            Entry entry = entries[0];
            entries.RemoveAt(0);
            result = entry.task.GetAwaiter().GetResult();
            return true;
        }

        // Frees the account's slot once its result has been applied (or dropped).
        public static void Release(string account)
        {
            string key = account ?? "";
            if (!busyAccounts.TryGetValue(key, out int busy)) return;
            if (busy <= 1) busyAccounts.Remove(key);
            else busyAccounts[key] = busy - 1;
        }

        /// <summary>
        /// Drops every job not yet handed over, with its account slot. Work already running
        /// finishes on its own and its result is never taken.
        /// </summary>
        public static void CancelWaiting()
        {
            entries.Clear();
            busyAccounts.Clear();
        }

        static WTPasswordResult Run(WTPasswordJob job)
        {
            Stopwatch watch = Stopwatch.StartNew();
            WTPasswordResult result = new WTPasswordResult
            {
                connectionId = job.connectionId,
                connectionGeneration = job.connectionGeneration,
                epoch = job.epoch,
                account = job.account,
                address = job.address,
                email = job.email,
                registration = job.registration,
                threadId = Environment.CurrentManagedThreadId
            };

            if (job.registration)
            {
                // The password rules are checked here once more; the new verifier is the only
                // thing that leaves the worker.
                result.matched = WTAccountRegistration.IsAllowedNewPassword(job.password) &&
                                 WTAccountRegistration.ConfirmationMatches(job.password, job.confirm);
                if (result.matched)
                    result.replacement = WTPasswordVerifier.Create(job.password);
            }
            else if (string.IsNullOrEmpty(job.stored))
            {
                WTPasswordVerifier.Verify(job.password, absentAccountVerifier.Value, job.account, job.legacySalt, out _);
                result.matched = false;
            }
            else
            {
                result.matched = WTPasswordVerifier.Verify(job.password, job.stored, job.account, job.legacySalt, out bool legacy);
                result.legacy = legacy;
                result.previous = job.stored;
                // A legacy verifier that matched is upgraded to the current format.
                if (result.matched && legacy)
                    result.replacement = WTPasswordVerifier.Create(job.password);
            }

            // The plain password is not kept past its use.
            job.password = null;
            job.confirm = null;
            result.elapsedMilliseconds = (int)watch.ElapsedMilliseconds;
            return result;
        }
    }
}
