/*
 * Converts a single bronze total into denomination text, at 100 bronze per silver, 100 silver per
 * gold and 100 gold per platinum. Format gives a compact form that starts at the largest nonzero
 * unit and then shows every smaller unit, even a zero one. FormatPickup spells out only the
 * nonzero units in words through AppendDenomination. Both clamp negative totals to zero.
 */
using System;
using System.Text;

namespace quaviNix
{
    /// <summary>
    /// Numeric/text denomination conversion. It is deliberately not a UI or persistence component.
    /// </summary>
    public static class CurrencyFormatter
    {
        public const long BronzePerSilver = 100;
        public const long BronzePerGold = BronzePerSilver * 100;
        public const long BronzePerPlatinum = BronzePerGold * 100;

        /// <summary>
        /// Example: 1,020,305 bronze gives 1 platinum, 20,305 / 10,000 = 2 gold, 305 / 100 = 3
        /// silver and 5 bronze, printed as "1p 2g 3s 5b". A total of 0 prints "0b".
        /// </summary>
        public static string Format(long totalBronze)
        {
            totalBronze = Math.Max(0, totalBronze);
            long platinum = totalBronze / BronzePerPlatinum;
            long gold = (totalBronze % BronzePerPlatinum) / BronzePerGold;
            long silver = (totalBronze % BronzePerGold) / BronzePerSilver;
            long bronze = totalBronze % BronzePerSilver;
            // Smaller units are kept even when they are zero, so 10,000 bronze prints "1g 0s 0b".
            if (platinum > 0) return $"{platinum}p {gold}g {silver}s {bronze}b";
            if (gold > 0) return $"{gold}g {silver}s {bronze}b";
            if (silver > 0) return $"{silver}s {bronze}b";
            return $"{bronze}b";
        }

        /// <summary>
        /// Pickup text lists every nonzero denomination and appends " coins".
        /// It never omits denominations.
        /// </summary>
        public static string FormatPickup(long totalBronze)
        {
            totalBronze = Math.Max(0, totalBronze);
            // A zero or negative total returns an empty string rather than a bare " coins".
            if (totalBronze == 0) return "";

            long platinum = totalBronze / BronzePerPlatinum;
            long gold = (totalBronze % BronzePerPlatinum) / BronzePerGold;
            long silver = (totalBronze % BronzePerGold) / BronzePerSilver;
            long bronze = totalBronze % BronzePerSilver;
            // Example: 10,005 bronze gives 1 gold, 0 silver and 5 bronze, and the result is "1
            // gold 5 bronze coins" because the zero silver is skipped.
            StringBuilder words = new StringBuilder();
            AppendDenomination(words, platinum, "platinum");
            AppendDenomination(words, gold, "gold");
            AppendDenomination(words, silver, "silver");
            AppendDenomination(words, bronze, "bronze");
            words.Append(" coins");
            return words.ToString();
        }

        static void AppendDenomination(StringBuilder words, long amount, string name)
        {
            if (amount <= 0) return;
            // The space is added only between entries, so the first denomination has no leading
            // space.
            if (words.Length > 0) words.Append(' ');
            words.Append(amount);
            words.Append(' ');
            words.Append(name);
        }
    }
}
