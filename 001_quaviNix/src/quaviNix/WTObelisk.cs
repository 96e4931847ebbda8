/*
 * Holds the static obelisk travel rules that sit beside the route table. WTObeliskFare parses tile
 * ids of the form R<row>:C<column> and takes the grid distance between two tiles. It prices the
 * trip in silver and then bronze, with a formatter for display. WTObeliskAttunement tracks which
 * obelisks a player has unlocked and always counts the starting one. It round-trips that set
 * through a pipe-separated string and drops ids missing from WTObeliskRoutes. WTObeliskRegistry is
 * a process-wide dictionary of records keyed by id.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace quaviNix
{
    public static class WTObeliskFare
    {
        public const int FirstTileSilver = 12;
        public const int StepSilver = 2;

        /// <summary>
        /// Example: "R2:C10" splits at index 2, giving row 2 and column 10; both parts must be
        /// positive.
        /// </summary>
        public static bool TryParseTile(string tileId, out int row, out int column)
        {
            row = 0;
            column = 0;
            if (string.IsNullOrEmpty(tileId) || tileId[0] != 'R') return false;
            int split = tileId.IndexOf(":C", StringComparison.Ordinal);
            // split <= 1 rejects "R:C3", which has no row digits; the length test rejects "R2:C",
            // which has no column digits.
            if (split <= 1 || split + 2 >= tileId.Length) return false;
            return int.TryParse(tileId.Substring(1, split - 1), out row)
                && int.TryParse(tileId.Substring(split + 2), out column)
                && row > 0 && column > 0;
        }

        public static bool TryTileDistance(string sourceTile, string destinationTile, out int distance)
        {
            distance = 0;
            int sourceRow, sourceColumn, destinationRow, destinationColumn;
            if (!TryParseTile(sourceTile, out sourceRow, out sourceColumn)
             || !TryParseTile(destinationTile, out destinationRow, out destinationColumn)) return false;
            // Grid distance is the sum of the row and column differences: R1:C1 to R2:C2 is 2.
            distance = Math.Abs(sourceRow - destinationRow) + Math.Abs(sourceColumn - destinationColumn);
            // Identical tiles give distance 0 and return false, so a trip to the same tile has no
            // fare.
            return distance > 0;
        }

        public static long SilverForTiles(int distance)
        {
            if (distance <= 0) return 0;
            // Each further tile costs 2 silver more than the one before it: 3 tiles cost 12 + 14 +
            // 16 = 42 silver. Long arithmetic keeps large distances from overflowing int.
            return (long)FirstTileSilver * distance + (long)StepSilver * distance * (distance - 1) / 2;
        }

        public static long BronzeForTiles(int distance)
        {
            // There are 100 bronze to a silver, so 3 tiles cost 4200 bronze.
            return SilverForTiles(distance) * 100;
        }

        public static bool TryBronze(string sourceTile, string destinationTile, out long bronze, out int distance)
        {
            bronze = 0;
            if (!TryTileDistance(sourceTile, destinationTile, out distance)) return false;
            bronze = BronzeForTiles(distance);
            return bronze > 0;
        }

        public static bool TryPay(long carriedBronze, long fareBronze, out long remainingBronze)
        {
            remainingBronze = carriedBronze;
            // On refusal, remainingBronze keeps the carried amount; a non-positive fare is always
            // refused.
            if (fareBronze <= 0 || carriedBronze < fareBronze) return false;
            remainingBronze = carriedBronze - fareBronze;
            return true;
        }

        public static string Format(long bronze)
        {
            if (bronze <= 0) return "0 bronze";
            // There are 10000 bronze to a gold: 12345 formats as "1 gold 23 silver 45 bronze", and
            // 4200 formats as "42 silver".
            long gold = bronze / 10000;
            long silver = bronze % 10000 / 100;
            long copper = bronze % 100;
            string text = "";
            if (gold > 0) text = gold == 1 ? "1 gold" : gold + " gold";
            if (silver > 0) text = Append(text, silver == 1 ? "1 silver" : silver + " silver");
            if (copper > 0) text = Append(text, copper == 1 ? "1 bronze" : copper + " bronze");
            return text;
        }

        private static string Append(string text, string part)
        {
            return string.IsNullOrEmpty(text) ? part : text + " " + part;
        }
    }

    // The starting obelisk is always open; every other one must be attuned.
    public static class WTObeliskAttunement
    {
        public static bool IsAlwaysOpen(string id)
        {
            return id == WTObeliskRoutes.CityA;
        }

        public static bool IsUnlocked(ICollection<string> owned, string id)
        {
            // With a null set, only the starting obelisk is unlocked.
            return IsAlwaysOpen(id) || (owned != null && owned.Contains(id));
        }

        /// <summary>
        /// Returns false for the starting obelisk, for ids not in the route table, and for ids
        /// already present.
        /// </summary>
        public static bool TryAdd(HashSet<string> owned, string id)
        {
            WTObeliskRoutes.Site site;
            if (owned == null || IsAlwaysOpen(id) || !WTObeliskRoutes.TryGet(id, out site))
                return false;
            return owned.Add(id);
        }

        public static string Join(ICollection<string> owned)
        {
            // Store the always-open row automatically.
            List<string> ids = new List<string> { WTObeliskRoutes.CityA };
            if (owned != null)
                foreach (string id in owned)
                    if (!string.IsNullOrEmpty(id) && id != WTObeliskRoutes.CityA
                        && WTObeliskRoutes.TryGet(id, out _)) ids.Add(id);
            // Example: an owned set {"r2-c2"} joins to "city-a|r2-c2". Blank ids, unknown ids and
            // extra copies of the starting id are skipped.
            return string.Join("|", ids);
        }

        public static void Parse(string payload, HashSet<string> into)
        {
            if (into == null) return;
            // The set is emptied first, so afterwards it holds only the starting obelisk plus the
            // known ids found in the payload.
            into.Clear();
            // The permanent starting obelisk always counts as attuned.
            into.Add(WTObeliskRoutes.CityA);
            if (string.IsNullOrEmpty(payload)) return;
            string[] ids = payload.Split('|');
            for (int i = 0; i < ids.Length; ++i)
                if (WTObeliskRoutes.TryGet(ids[i], out _)) into.Add(ids[i]);
        }
    }

    public static class WTObeliskRegistry
    {
        private static readonly Dictionary<string, WTObeliskRecord> records = new Dictionary<string, WTObeliskRecord>();

        public static void Clear()
        {
            records.Clear();
        }

        public static void Register(WTObeliskRecord record)
        {
            if (string.IsNullOrEmpty(record.id)) return;
            // A later record with the same id replaces the earlier one.
            records[record.id] = record;
        }

        public static void Unregister(string id)
        {
            if (!string.IsNullOrEmpty(id)) records.Remove(id);
        }

        public static bool TryGet(string id, out WTObeliskRecord record)
        {
            if (string.IsNullOrEmpty(id))
            {
                record = default;
                return false;
            }
            return records.TryGetValue(id, out record);
        }
    }
}
