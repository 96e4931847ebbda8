namespace ElriTec
{
    /// <summary>One click may select one entity; 0 means there is no winner and every entity may select.</summary>
    public static class WTGiantClickGate
    {
        public static int WinnerId;
        public static bool Consumed;
        public static int SelectCount;
        public static void Reset(int winnerId) { WinnerId = winnerId; Consumed = false; SelectCount = 0; }
        /// <summary>
        /// If there is a winner, the first caller consumes the click. A loser is counted in
        /// SelectCount and refused.
        /// </summary>
        public static bool Allow(int selfId)
        {
            if (Consumed) return false;
            if (WinnerId == 0) return true;
            Consumed = true;
            if (selfId == WinnerId) return true;
            SelectCount++;
            return false;
        }
        /// <summary>
        /// This runs only when no entity consumed the click. It counts as one selection.
        /// </summary>
        public static bool Fallback()
        {
            if (Consumed || WinnerId == 0) return false;
            Consumed = true;
            SelectCount++;
            return true;
        }
    }
}
