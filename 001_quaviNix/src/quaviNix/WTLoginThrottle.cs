using System;
using System.Collections.Generic;

namespace quaviNix
{
    /// <summary>
    /// Slows down password guessing per address: after MaxFailures failed steps within the window
    /// the address is refused for LockSeconds. Runs on the main thread only.
    /// </summary>
    public static class WTLoginThrottle
    {
        public const int MaxFailures = 5;
        public const float WindowSeconds = 60f;
        public const float LockSeconds = 60f;

        sealed class Entry
        {
            public readonly List<float> failures = new List<float>();
            public float lockedUntil = float.NegativeInfinity;
            public float lastSeen;
        }

        static readonly Dictionary<string, Entry> entries = new Dictionary<string, Entry>(StringComparer.Ordinal);

        static Entry Get(string address, float now)
        {
            string key = address ?? "";
            if (!entries.TryGetValue(key, out Entry entry))
                entries[key] = entry = new Entry { lastSeen = now };
            // A clock that went backwards belongs to a restarted server; earlier failures no
            // longer count.
            if (now < entry.lastSeen)
            {
                entry.failures.Clear();
                entry.lockedUntil = float.NegativeInfinity;
            }
            entry.lastSeen = now;
            entry.failures.RemoveAll(t => now - t >= WindowSeconds);
            return entry;
        }

        public static bool TryAdmit(string address, float now)
        {
            return now >= Get(address, now).lockedUntil;
        }

        public static void RecordFailure(string address, float now)
        {
            Entry entry = Get(address, now);
            entry.failures.Add(now);
            if (entry.failures.Count >= MaxFailures)
            {
                entry.lockedUntil = now + LockSeconds;
                entry.failures.Clear();
            }
        }
    }
}
