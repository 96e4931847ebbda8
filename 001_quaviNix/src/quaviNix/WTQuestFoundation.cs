using System;

namespace quaviNix
{
    /// <summary>
    /// Shared basics of the quest system: the clock that quest completions and the contract board
    /// are stamped with, and what counts as a quest identity.
    /// </summary>
    public static class WTQuestFoundation
    {
        public const int IdentityMaxLength = 128;

        public static long UnixTimeMilliseconds()
        {
            return DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        }

        // An identity is stored and compared ordinally, so it must be non-empty, of bounded
        // length, free of control characters and without surrounding spaces.
        public static bool IsQuestIdentity(string stableId)
        {
            if (string.IsNullOrEmpty(stableId) || stableId.Length > IdentityMaxLength) return false;
            if (char.IsWhiteSpace(stableId[0]) || char.IsWhiteSpace(stableId[stableId.Length - 1])) return false;
            foreach (char c in stableId)
                if (char.IsControl(c)) return false;
            return true;
        }
    }
}
