/*
 * Cross-checks the attached economy database against its gold, item and enhancement audit
 * histories and returns a report of anomalies with per-severity counts. Each of the three scan
 * entry points (one character, one item instance, or everything) builds a report, runs character
 * checks and item checks in turn, and passes the report through Finish once to tally severities.
 * Character checks cover ledger arithmetic and continuity, configurable gold heuristics,
 * snapshot-to-snapshot gold and item changes, and the latest snapshot against persisted gold. Item
 * checks cover duplicate instance ids, template identity, the ownership chain, the enhancement
 * chain and epic provenance. An audit epoch computed per scan limits which snapshot intervals are
 * judged, and FormatReport turns a report into readable text.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using SQLite;
using quaviNix;

namespace ElriTec
{
    // Read-only economy inspection. This scanner never writes player state or writes its
    // findings to the audit database.
    public static class WTEconomyAnomalyScanner
    {
        /// <summary>
        /// Shared mutable settings read by InspectGoldHeuristics on every pass, so a change affects
        /// all later scans. If this is set to null, that method falls back to a fresh default
        /// instance.
        /// </summary>
        public static WTEconomyAnomalyThresholds Thresholds = new WTEconomyAnomalyThresholds();

        /// <summary>
        /// Replaces any customised thresholds with a new default instance.
        /// </summary>
        public static void ResetThresholds()
        {
            Thresholds = new WTEconomyAnomalyThresholds();
        }

        /// <summary>
        /// Runs every character check for one name, plus item checks for each instance that name
        /// currently holds. A name with no characters row still counts as one character scanned:
        /// FindCharacter returns a record with hasRow false, and only the ledger and snapshot
        /// checks can report on it.
        /// </summary>
        public static WTEconomyScanReport ScanCharacter(string character)
        {
            var report = new WTEconomyScanReport();
            var connection = WTEconomyAudit.AttachedDatabase;
            // With no attached database or no name, the caller gets an empty report that has
            // already been finished, not null.
            if (connection == null || string.IsNullOrEmpty(character)) return Finish(report);

            // One detection time is taken per scan and stamped on every anomaly it adds.
            var now = Now();
            // The epoch is long.MaxValue when no audit table holds a nonzero timestamp.
            var epoch = AuditEpoch(connection);
            report.charactersScanned = 1;

            var record = FindCharacter(connection, character);
            InspectCharacter(connection, record, epoch, now, report, true);
            return Finish(report);
        }

        /// <summary>
        /// Checks one item instance wherever it is persisted. itemsScanned becomes 1 only if the id
        /// has a persisted location or any item or enhancement audit row. The checks run either
        /// way, but an id with none of these produces no findings, because each check returns early
        /// on empty history and no current location.
        /// </summary>
        public static WTEconomyScanReport ScanItem(string itemInstanceId)
        {
            var report = new WTEconomyScanReport();
            var connection = WTEconomyAudit.AttachedDatabase;
            if (connection == null || string.IsNullOrEmpty(itemInstanceId)) return Finish(report);

            var now = Now();
            var locations = LoadItemsForInstance(connection, itemInstanceId);
            if (locations.Count > 0 || WTEconomyAudit.GetItemHistory(itemInstanceId).Count > 0 ||
                WTEconomyAudit.GetEnhancementHistory(itemInstanceId).Count > 0)
                report.itemsScanned = 1;

            // Only this instance's own locations are grouped, so at most one duplicate finding can
            // come from this call.
            AddDuplicateFindings(locations, now, report);
            InspectItem(connection, itemInstanceId, locations, now, report);
            return Finish(report);
        }

        /// <summary>
        /// Full scan. The persisted item rows are loaded once and reused both for duplicate
        /// grouping and for per-instance checks. Characters are inspected with includeItems false
        /// so their items are not checked a second time.
        /// </summary>
        public static WTEconomyScanReport ScanDatabase()
        {
            var report = new WTEconomyScanReport();
            var connection = WTEconomyAudit.AttachedDatabase;
            if (connection == null) return Finish(report);

            var now = Now();
            var epoch = AuditEpoch(connection);
            var items = LoadAllItems(connection);
            var characters = LoadCharacters(connection);
            report.charactersScanned = characters.Count;
            // Counts distinct non-empty instance ids, not rows, so a duplicated item counts once.
            report.itemsScanned = CountDistinctItems(items);

            AddDuplicateFindings(items, now, report);
            foreach (var record in characters)
                InspectCharacter(connection, record, epoch, now, report, false);

            // Each instance is inspected once, on its first row. ItemsWithId then collects all of
            // its rows from the preloaded list, so an item held in several places is judged with
            // every location.
            var inspectedInstances = new HashSet<string>();
            foreach (var item in items)
            {
                if (!inspectedInstances.Add(item.itemInstanceId)) continue;
                InspectItem(connection, item.itemInstanceId, ItemsWithId(items, item.itemInstanceId), now, report);
            }
            return Finish(report);
        }

        /// <summary>
        /// A null report yields an empty string. Otherwise the anomaly blocks come first, followed
        /// by a summary line such as "Scanned 3 characters, 10 items. Critical 1, High 0, Warning
        /// 2, Info 0." The counts are whatever Finish recorded on the report.
        /// </summary>
        public static string FormatReport(WTEconomyScanReport report)
        {
            if (report == null) return "";

            var text = FormatAnomalies(report.anomalies);
            // The anomaly text does not end with a newline, so this puts the summary on its own
            // line. With no anomalies, the summary is the only line.
            if (text.Length > 0) text.AppendLine();
            text.Append("Scanned ")
                .Append(report.charactersScanned).Append(" characters, ")
                .Append(report.itemsScanned).Append(" items. Critical ")
                .Append(report.criticalCount).Append(", High ")
                .Append(report.highCount).Append(", Warning ")
                .Append(report.warningCount).Append(", Info ")
                .Append(report.infoCount).Append('.');
            return text.ToString();
        }

        /// <summary>
        /// Overload for a bare list of anomalies with no summary line. A null list gives an empty
        /// string, and trailing whitespace is trimmed.
        /// </summary>
        public static string FormatReport(IReadOnlyList<WTEconomyAnomaly> results)
        {
            return FormatAnomalies(results).ToString().TrimEnd();
        }

        /// <summary>
        /// The gold history is fetched once and shared by the three gold checks. When includeItems
        /// is true, the character's persisted items are loaded first. Then every location of those
        /// instances is loaded across all characters, so a copy held by another character shows up
        /// as a cross-character duplicate.
        /// </summary>
        static void InspectCharacter(SQLiteConnection connection, CharacterRecord record, long epoch, long detected,
            WTEconomyScanReport report, bool includeItems)
        {
            var gold = WTEconomyAudit.GetGoldHistory(record.name);
            InspectGoldRows(record, gold, detected, report);
            InspectGoldHeuristics(record, gold, detected, report);
            InspectSnapshotGold(connection, record, gold, epoch, detected, report);
            InspectSnapshotItems(connection, record, epoch, detected, report);
            if (!includeItems) return;

            var characterLocations = LoadItemsForCharacter(connection, record.name);
            // The count is assigned, not added to. This is correct only because ScanCharacter
            // starts from a fresh report.
            report.itemsScanned = CountDistinctItems(characterLocations);
            var instanceLocations = new List<PersistedItem>();
            var inspected = new HashSet<string>();
            foreach (var item in characterLocations)
            {
                // The set stops an instance that fills several of this character's slots from
                // loading its locations twice. Loading twice would double-count its rows in the
                // duplicate check.
                if (!inspected.Add(item.itemInstanceId)) continue;
                instanceLocations.AddRange(LoadItemsForInstance(connection, item.itemInstanceId));
            }
            AddDuplicateFindings(instanceLocations, detected, report);
            foreach (var id in inspected)
                InspectItem(connection, id, ItemsWithId(instanceLocations, id), detected, report);
        }

        /// <summary>
        /// Applies two ledger invariants to each gold row in the order the history returns them.
        /// First, goldBefore + delta must equal goldAfter: for before 100, delta 50 and after 140,
        /// a Critical finding records expected "150" and observed "140". Second, each row's
        /// goldBefore must equal the previous row's goldAfter: a previous after of 200 and a
        /// current before of 180 gives a High finding. The first row has no predecessor and skips
        /// the second check.
        /// </summary>
        static void InspectGoldRows(CharacterRecord record, List<WTGoldAuditEvent> gold, long detected, WTEconomyScanReport report)
        {
            for (int i = 0; i < gold.Count; i++)
            {
                var row = gold[i];
                if (row.goldBefore + row.delta != row.goldAfter)
                    Add(report, detected, WTEconomyAnomalyType.LedgerArithmeticFailure, WTEconomyAnomalySeverity.Critical,
                        WTEconomyAnomalyKind.Invariant, record.name, record.account, "",
                        (row.goldBefore + row.delta).ToString(CultureInfo.InvariantCulture),
                        row.goldAfter.ToString(CultureInfo.InvariantCulture),
                        "goldAudit=" + row.id + " before=" + row.goldBefore + " delta=" + row.delta,
                        0, 0, row.correlationId);
                if (i > 0 && row.goldBefore != gold[i - 1].goldAfter)
                    Add(report, detected, WTEconomyAnomalyType.UnexplainedGoldChange, WTEconomyAnomalySeverity.High,
                        WTEconomyAnomalyKind.Invariant, record.name, record.account, "",
                        gold[i - 1].goldAfter.ToString(CultureInfo.InvariantCulture),
                        row.goldBefore.ToString(CultureInfo.InvariantCulture),
                        "goldAudit=" + gold[i - 1].id + " -> " + row.id + " reason=" + row.reason,
                        0, 0, row.correlationId);
            }
        }

        /// <summary>
        /// Heuristic gold checks, each controlled by a threshold. A threshold of zero or less turns
        /// that check off. One row can raise several findings: for example, a large unscoped gain
        /// can be reported both as unscoped and as velocity.
        /// </summary>
        static void InspectGoldHeuristics(CharacterRecord record, List<WTGoldAuditEvent> gold, long detected, WTEconomyScanReport report)
        {
            var thresholds = Thresholds ?? new WTEconomyAnomalyThresholds();
            int unscopedCount = 0;
            foreach (var row in gold)
            {
                // An Admin row whose context is blank or whitespace is reported at Info level,
                // with the delta as the observed value.
                if (thresholds.ReportAdminGoldWithoutContext && row.reason == WTGoldReason.Admin &&
                    string.IsNullOrWhiteSpace(row.context))
                    Add(report, detected, WTEconomyAnomalyType.AdminGoldWithoutContext, WTEconomyAnomalySeverity.Info,
                        WTEconomyAnomalyKind.Heuristic, record.name, record.account, "", "", row.delta.ToString(CultureInfo.InvariantCulture),
                        "goldAudit=" + row.id + " admin delta has no context", 0, 0, row.correlationId);

                // A row is "unscoped" only when its reason is Other and its context is exactly
                // "unscoped" under ordinal comparison. Other contexts or different casing do not
                // count.
                bool unscoped = row.reason == WTGoldReason.Other &&
                    string.Equals(row.context, "unscoped", StringComparison.Ordinal);
                if (unscoped) unscopedCount++;
                if (unscoped && thresholds.LargeUnscopedPositiveDelta > 0 && row.delta >= thresholds.LargeUnscopedPositiveDelta)
                    Add(report, detected, WTEconomyAnomalyType.UnscopedGoldChange, WTEconomyAnomalySeverity.Warning,
                        WTEconomyAnomalyKind.Heuristic, record.name, record.account, "", "",
                        row.delta.ToString(CultureInfo.InvariantCulture), "goldAudit=" + row.id + " positive Other/unscoped delta",
                        0, 0, row.correlationId);

                // Gains from Admin and Rollback rows are excluded from velocity checks. Only a
                // positive delta at or above LargeSingleGoldGain is reported here.
                if (thresholds.EnableGoldVelocity && row.delta > 0 && !IsAdministrativeGold(row) &&
                    thresholds.LargeSingleGoldGain > 0 && row.delta >= thresholds.LargeSingleGoldGain)
                    Add(report, detected, WTEconomyAnomalyType.SuspiciousGoldVelocity, WTEconomyAnomalySeverity.Warning,
                        WTEconomyAnomalyKind.Heuristic, record.name, record.account, "",
                        thresholds.LargeSingleGoldGain.ToString(CultureInfo.InvariantCulture),
                        row.delta.ToString(CultureInfo.InvariantCulture), "goldAudit=" + row.id + " reason=" + row.reason,
                        0, 0, row.correlationId);
            }

            // A single finding per character, with no correlation ids. For example, a threshold of
            // 3 and four unscoped rows records expected "3" and observed "4".
            if (thresholds.RepeatedUnscopedCount > 0 && unscopedCount >= thresholds.RepeatedUnscopedCount)
                Add(report, detected, WTEconomyAnomalyType.UnscopedGoldChange, WTEconomyAnomalySeverity.Warning,
                    WTEconomyAnomalyKind.Heuristic, record.name, record.account, "",
                    thresholds.RepeatedUnscopedCount.ToString(CultureInfo.InvariantCulture),
                    unscopedCount.ToString(CultureInfo.InvariantCulture), "repeated Other/unscoped gold rows", 0, 0, "");

            // Sliding-window check. Each row in turn ends a window reaching GoldVelocityWindowMs
            // back from its timestamp. The window sums positive non-administrative deltas from
            // rows up to and including that row in list order, so rows later in the list are never
            // counted. Only the first window that reaches the threshold is reported. The cost
            // grows with the square of the row count.
            if (!thresholds.EnableGoldVelocity || thresholds.LargeWindowGoldGain <= 0) return;
            for (int endIndex = 0; endIndex < gold.Count; endIndex++)
            {
                // Example: with a 60000 ms window, a 1000 threshold and gains of +400 at t=0 and
                // +700 at t=30000, the window for the second row starts at -30000. It sums to
                // 1100, which triggers one finding.
                long windowStart = gold[endIndex].timestampUnixMs - thresholds.GoldVelocityWindowMs;
                long aggregateGain = 0;
                var correlations = new List<string>();
                for (int i = 0; i <= endIndex; i++)
                {
                    var row = gold[i];
                    if (row.timestampUnixMs < windowStart || row.delta <= 0 || IsAdministrativeGold(row)) continue;
                    aggregateGain += row.delta;
                    correlations.Add(row.correlationId);
                }
                if (aggregateGain < thresholds.LargeWindowGoldGain) continue;
                Add(report, detected, WTEconomyAnomalyType.SuspiciousGoldVelocity, WTEconomyAnomalySeverity.Warning,
                    WTEconomyAnomalyKind.Heuristic, record.name, record.account, "",
                    thresholds.LargeWindowGoldGain.ToString(CultureInfo.InvariantCulture),
                    aggregateGain.ToString(CultureInfo.InvariantCulture),
                    "positive gold inside " + thresholds.GoldVelocityWindowMs + "ms ending at goldAudit=" + gold[endIndex].id,
                    0, 0, JoinCorrelations(correlations));
                break;
            }
        }

        /// <summary>
        /// Admin and Rollback rows count as administrative, so velocity checks ignore them.
        /// </summary>
        static bool IsAdministrativeGold(WTGoldAuditEvent row)
        {
            return row.reason == WTGoldReason.Admin || row.reason == WTGoldReason.Rollback;
        }

        /// <summary>
        /// Walks snapshots in id order and checks that each later snapshot's gold equals the
        /// earlier snapshot's gold plus the ledger deltas in the interval (earlier time, later
        /// time]. It then compares the newest snapshot plus any later ledger rows with the
        /// persisted characters row.
        /// </summary>
        static void InspectSnapshotGold(SQLiteConnection connection, CharacterRecord record, List<WTGoldAuditEvent> gold,
            long epoch, long detected, WTEconomyScanReport report)
        {
            var snapshots = connection.Query<wt_character_snapshot>(
                "SELECT * FROM wt_character_snapshot WHERE character=? ORDER BY id", record.name);
            for (int i = 1; i < snapshots.Count; i++)
            {
                var earlier = snapshots[i - 1];
                var later = snapshots[i];
                // A pair whose later timestamp is earlier than the first is skipped, because the
                // half-open interval would be empty or reversed.
                if (later.timestampUnixMs < earlier.timestampUnixMs) continue;
                var correlations = new List<string>();
                long ledgerDelta = SumGold(gold, earlier.timestampUnixMs, later.timestampUnixMs, correlations);
                bool hasIntervalGold = correlations.Count > 0 || IntervalHasGold(gold, earlier.timestampUnixMs, later.timestampUnixMs);
                // A pair that starts before the audit epoch is judged only when ledger rows fall
                // inside it. When the epoch is long.MaxValue, that means every pair needs rows in
                // its interval.
                if (earlier.timestampUnixMs < epoch && !hasIntervalGold) continue;
                // Example: earlier gold 500 and interval rows of +200 and -50 give an expected
                // 650. A later snapshot holding 700 raises a High finding, and the evidence names
                // both snapshot ids.
                long expected = earlier.gold + ledgerDelta;
                if (expected != later.gold)
                    Add(report, detected, WTEconomyAnomalyType.UnexplainedGoldChange, WTEconomyAnomalySeverity.High,
                        WTEconomyAnomalyKind.Invariant, record.name, FirstAccount(record.account, earlier.account), "",
                        expected.ToString(CultureInfo.InvariantCulture), later.gold.ToString(CultureInfo.InvariantCulture),
                        "ledgerDelta=" + ledgerDelta.ToString(CultureInfo.InvariantCulture) +
                        " earlierGold=" + earlier.gold.ToString(CultureInfo.InvariantCulture) +
                        " window=(snapshot " + earlier.id + " time, snapshot " + later.id + " time]",
                        earlier.id, later.id, JoinCorrelations(correlations));
            }

            if (snapshots.Count == 0) return;
            var latestSnapshot = snapshots[snapshots.Count - 1];
            // For an online character, the persisted comparison is replaced by an Info evidence
            // entry tied to the newest snapshot.
            if (WTCharacterSnapshot.IsCharacterOnline(record.name))
            {
                Add(report, detected, WTEconomyAnomalyType.IndeterminateOnlineState, WTEconomyAnomalySeverity.Info,
                    WTEconomyAnomalyKind.Evidence, record.name, record.account, "", "", "",
                    "Persisted gold was not compared because the character is online.", latestSnapshot.id, 0, "");
                return;
            }
            // A character known only from the gold audit has no persisted gold to compare.
            if (!record.hasRow) return;

            // Sums every row strictly after the newest snapshot's time. Example: snapshot gold
            // 1000 plus later rows of +300 expects 1300 in the characters row.
            long afterSnapshot = SumGold(gold, latestSnapshot.timestampUnixMs, long.MaxValue, null);
            long expectedPersisted = latestSnapshot.gold + afterSnapshot;
            if (expectedPersisted != record.gold)
                Add(report, detected, WTEconomyAnomalyType.PersistedGoldMismatch, WTEconomyAnomalySeverity.High,
                    WTEconomyAnomalyKind.Invariant, record.name, record.account, "",
                    expectedPersisted.ToString(CultureInfo.InvariantCulture), record.gold.ToString(CultureInfo.InvariantCulture),
                    "latest snapshot " + latestSnapshot.id + " gold=" + latestSnapshot.gold +
                    " subsequentLedger=" + afterSnapshot, latestSnapshot.id, 0, "");
        }

        /// <summary>
        /// Sums signed deltas for rows with timestamps in (afterExclusive, untilInclusive], so
        /// losses subtract. When the list is non-null, each counted row's correlation id is
        /// appended, empty ids included.
        /// </summary>
        static long SumGold(List<WTGoldAuditEvent> gold, long afterExclusive, long untilInclusive, List<string> correlations)
        {
            long result = 0;
            foreach (var row in gold)
            {
                if (row.timestampUnixMs <= afterExclusive || row.timestampUnixMs > untilInclusive) continue;
                result += row.delta;
                if (correlations != null) correlations.Add(row.correlationId);
            }
            return result;
        }

        /// <summary>
        /// Uses the same half-open interval test as SumGold but only reports whether any row falls
        /// inside it.
        /// </summary>
        static bool IntervalHasGold(List<WTGoldAuditEvent> gold, long afterExclusive, long untilInclusive)
        {
            foreach (var row in gold)
                if (row.timestampUnixMs > afterExclusive && row.timestampUnixMs <= untilInclusive) return true;
            return false;
        }

        /// <summary>
        /// Item comparison between consecutive snapshots. It is skipped entirely when no audit
        /// table has timestamps. Each snapshot is decoded by id and compared with the one before
        /// it. A snapshot that fails to decode becomes null, and CompareSnapshotItems then skips
        /// both pairs that include it.
        /// </summary>
        static void InspectSnapshotItems(SQLiteConnection connection, CharacterRecord record, long epoch, long detected,
            WTEconomyScanReport report)
        {
            if (epoch == long.MaxValue) return;
            var snapshots = connection.Query<wt_character_snapshot>(
                "SELECT * FROM wt_character_snapshot WHERE character=? ORDER BY id", record.name);
            WTStoredSnapshot previous = null;
            foreach (var header in snapshots)
            {
                var decoded = WTCharacterSnapshot.GetSnapshot(connection, header.id);
                if (previous != null) CompareSnapshotItems(connection, record, previous, decoded, epoch, detected, report);
                previous = decoded;
            }
        }

        /// <summary>
        /// Items are keyed by instance id on both sides. An item present only in the later snapshot
        /// needs an acquisition in the interval. An item present on both sides with a different
        /// upgrade level needs enhancement or rollback provenance. An item present only in the
        /// earlier snapshot needs a removal, a trade away, or a stack merge.
        /// </summary>
        static void CompareSnapshotItems(SQLiteConnection connection, CharacterRecord record, WTStoredSnapshot earlier,
            WTStoredSnapshot later, long epoch, long detected, WTEconomyScanReport report)
        {
            // Intervals that start before the audit epoch are not judged, and neither are
            // intervals where time runs backwards.
            if (earlier == null || later == null || earlier.info.timestampUnixMs < epoch) return;
            if (later.info.timestampUnixMs < earlier.info.timestampUnixMs) return;
            var before = IndexItems(earlier.state);
            var after = IndexItems(later.state);

            foreach (var pair in after)
            {
                var history = WTEconomyAudit.GetItemHistory(pair.Key);
                if (!before.TryGetValue(pair.Key, out var earlierItem))
                {
                    // Item appearance findings put the template name in the evidence slot and
                    // carry both snapshot ids.
                    if (!ExplainsAppearance(history, record.name, earlier.info.timestampUnixMs, later.info.timestampUnixMs))
                        Add(report, detected, WTEconomyAnomalyType.UnexplainedItemAppearance, WTEconomyAnomalySeverity.High,
                            WTEconomyAnomalyKind.Invariant, record.name, record.account, pair.Key, "absent",
                            pair.Value.container + " x" + pair.Value.amount, pair.Value.templateName,
                            earlier.info.id, later.info.id);
                    continue;
                }
                if (earlierItem.upgradeLevel != pair.Value.upgradeLevel &&
                    !ExplainsEnhancement(connection, pair.Key, history, earlier.info.timestampUnixMs, later.info.timestampUnixMs, pair.Value.upgradeLevel))
                    Add(report, detected, WTEconomyAnomalyType.UnexplainedEnhancementBetweenSnapshots, WTEconomyAnomalySeverity.High,
                        WTEconomyAnomalyKind.Invariant, record.name, record.account, pair.Key,
                        "+" + earlierItem.upgradeLevel, "+" + pair.Value.upgradeLevel, pair.Value.templateName,
                        earlier.info.id, later.info.id);
            }

            foreach (var pair in before)
            {
                if (after.ContainsKey(pair.Key)) continue;
                var history = WTEconomyAudit.GetItemHistory(pair.Key);
                if (!ExplainsDisappearance(connection, history, pair.Key, record.name, earlier.info.timestampUnixMs,
                        later.info.timestampUnixMs))
                    Add(report, detected, WTEconomyAnomalyType.UnexplainedItemDisappearance, WTEconomyAnomalySeverity.High,
                        WTEconomyAnomalyKind.Invariant, record.name, record.account, pair.Key, pair.Value.container, "absent",
                        pair.Value.templateName, earlier.info.id, later.info.id);
            }
        }

        /// <summary>
        /// Looks only at rows in (afterExclusive, untilInclusive]. A trade counts only when its new
        /// owner is exactly this character. Acquisition and backfill rows also count when the new
        /// owner is empty, because OwnerMatches accepts an empty owner.
        /// </summary>
        static bool ExplainsAppearance(List<WTItemAuditEvent> history, string character, long afterExclusive, long untilInclusive)
        {
            foreach (var row in history)
            {
                if (row.timestampUnixMs <= afterExclusive || row.timestampUnixMs > untilInclusive) continue;
                if (row.reason == WTItemAuditReason.Trade && row.ownerAfter == character) return true;
                if (IsAcquisition(row.reason) && OwnerMatches(row.ownerAfter, character)) return true;
                if (row.reason == WTItemAuditReason.LegacyBackfill && OwnerMatches(row.ownerAfter, character)) return true;
            }
            return false;
        }

        /// <summary>
        /// Any removal reason inside the window explains a disappearance, whoever the owner is. A
        /// trade counts only when it moves the item from this character to someone else.
        /// </summary>
        static bool ExplainsDisappearance(SQLiteConnection connection, List<WTItemAuditEvent> history, string itemInstanceId,
            string character, long afterExclusive, long untilInclusive)
        {
            foreach (var row in history)
            {
                if (row.timestampUnixMs <= afterExclusive || row.timestampUnixMs > untilInclusive) continue;
                if (IsRemoval(row.reason)) return true;
                if (row.reason == WTItemAuditReason.Trade && row.ownerBefore == character && row.ownerAfter != character) return true;
            }
            // Merges are found by a direct query over the whole item audit table for StackMerged
            // rows whose context equals this instance id, not through this item's own history. The
            // reason is matched by its enum name text.
            int mergeRows = connection.ExecuteScalar<int>(
                "SELECT COUNT(*) FROM wt_item_audit WHERE reason=? AND context=? AND timestampUnixMs>? AND timestampUnixMs<=?",
                WTItemAuditReason.StackMerged.ToString(), itemInstanceId, afterExclusive, untilInclusive);
            return mergeRows > 0;
        }

        static bool ExplainsEnhancement(SQLiteConnection connection, string itemInstanceId,
            List<WTItemAuditEvent> history, long afterExclusive, long untilInclusive, int upgradeLevel)
        {
            // The last enhancement row inside the window sets the expected level. A rollback row
            // whose context names a snapshot holding the item overrides it only when stamped at or
            // after that enhancement row, so the later event decides which one wins.
            int? afterValue = null;
            // afterAt stays at long.MinValue when no enhancement row falls in the window, so any
            // in-window rollback that resolves a level can then supply it. Example: rows +5 at
            // t=10 and +6 at t=20, plus a rollback at t=25 pointing to a snapshot that holds the
            // item at +5, expect +5.
            long afterAt = long.MinValue;
            foreach (var row in WTEconomyAudit.GetEnhancementHistory(itemInstanceId))
                if (row.timestampUnixMs > afterExclusive && row.timestampUnixMs <= untilInclusive)
                {
                    afterValue = row.enhancementAfter;
                    afterAt = row.timestampUnixMs;
                }

            foreach (var row in history)
            {
                if (row.timestampUnixMs <= afterExclusive || row.timestampUnixMs > untilInclusive) continue;
                if (!IsRollbackItemReason(row.reason) || row.timestampUnixMs < afterAt ||
                    !TrySnapshotUpgrade(connection, row.context, itemInstanceId, out int restored)) continue;
                afterValue = restored;
            }
            // With neither an enhancement row nor a resolvable rollback in the window, this
            // returns false, so any level change is flagged.
            return afterValue.HasValue && afterValue.Value == upgradeLevel;
        }

        /// <summary>
        /// The item and enhancement histories are fetched once and shared by all four checks. The
        /// first location, with inventory rows loaded before equipment rows, serves as the current
        /// persisted copy.
        /// </summary>
        static void InspectItem(SQLiteConnection connection, string itemInstanceId,
            List<PersistedItem> locations, long detected, WTEconomyScanReport report)
        {
            var history = WTEconomyAudit.GetItemHistory(itemInstanceId);
            var enhancements = WTEconomyAudit.GetEnhancementHistory(itemInstanceId);
            PersistedItem current = locations.Count > 0 ? locations[0] : null;
            InspectTemplate(history, current, detected, report);
            InspectOwnership(history, locations, detected, report);
            InspectEnhancement(connection, itemInstanceId, history, enhancements, current, detected, report);
            InspectEpic(itemInstanceId, history, enhancements, current, detected, report);
        }

        /// <summary>
        /// Follows the template identity through the item history, taking it from the latest row
        /// that carries a hash or a name. The first non-rollback row that disagrees is reported,
        /// and the walk stops. Rollback rows are never compared but still update the identity. If
        /// the history is consistent, the persisted copy is compared with the final identity.
        /// </summary>
        static void InspectTemplate(List<WTItemAuditEvent> history, PersistedItem current, long detected, WTEconomyScanReport report)
        {
            string identityName = "";
            int identityHash = 0;
            bool haveIdentity = false;
            bool changed = false;
            foreach (var row in history)
            {
                if (haveIdentity && !IsRollbackItemReason(row.reason) && TemplateDiffers(identityName, identityHash, row))
                {
                    changed = true;
                    Add(report, detected, WTEconomyAnomalyType.TemplateIdentityChanged, WTEconomyAnomalySeverity.High,
                        WTEconomyAnomalyKind.Invariant, FirstNonEmpty(row.ownerAfter, row.ownerBefore), "",
                        row.itemInstanceId, DescribeTemplate(identityName, identityHash),
                        DescribeTemplate(row.templateName, row.templateHash), "itemAudit=" + row.id + " reason=" + row.reason,
                        0, 0, row.correlationId);
                    break;
                }
                // Rows with hash 0 and an empty name leave the identity unchanged. They also never
                // count as different, because TemplateDiffers finds nothing to compare.
                if (row.templateHash != 0 || !string.IsNullOrEmpty(row.templateName))
                {
                    identityName = row.templateName ?? "";
                    identityHash = row.templateHash;
                    haveIdentity = true;
                }
            }
            if (changed || current == null || !haveIdentity) return;
            if (!TemplateDiffers(identityName, identityHash, current.templateName, current.templateHash)) return;
            Add(report, detected, WTEconomyAnomalyType.TemplateIdentityChanged, WTEconomyAnomalySeverity.High,
                WTEconomyAnomalyKind.Invariant, current.character, "", current.itemInstanceId,
                DescribeTemplate(identityName, identityHash), DescribeTemplate(current.templateName, current.templateHash),
                "persisted template does not match the latest item audit", 0, 0, "");
        }

        /// <summary>
        /// Tracks the expected owner through the item history. It reports the first row whose
        /// ownerBefore disagrees with that owner, unless the row is a rollback or same-owner
        /// bookkeeping. It then checks the persisted location against the final state. Items with
        /// no audit history are not checked here.
        /// </summary>
        static void InspectOwnership(List<WTItemAuditEvent> history, List<PersistedItem> locations, long detected, WTEconomyScanReport report)
        {
            if (history.Count == 0) return;
            string owner = "";
            bool destroyedOpen = false;
            bool transferFound = false;
            WTItemAuditEvent latest = history[history.Count - 1];
            foreach (var row in history)
            {
                if (!transferFound && !string.IsNullOrEmpty(owner) && !string.IsNullOrEmpty(row.ownerBefore) &&
                    row.ownerBefore != owner && !IsRollbackItemReason(row.reason) && !IsSameOwnerBookkeeping(row.reason))
                {
                    transferFound = true;
                    Add(report, detected, WTEconomyAnomalyType.MissingOwnershipTransfer, WTEconomyAnomalySeverity.Warning,
                        WTEconomyAnomalyKind.Invariant, row.ownerAfter, "", row.itemInstanceId, owner, row.ownerBefore,
                        "itemAudit=" + row.id + " reason=" + row.reason, 0, 0, row.correlationId);
                }
                // A removal that leaves nothing of the stack clears the owner and opens a destroyed
                // state that only an acquisition, backfill or rollback row closes again; a partial
                // use or sale leaves the rest of the stack where it was.
                if (IsRemoval(row.reason) && row.quantityAfter <= 0) { destroyedOpen = true; owner = ""; continue; }
                // Rows that close a destroyed state take their new owner only when it is
                // non-empty, so a missing owner keeps the previous one.
                if (IsAcquisition(row.reason) || row.reason == WTItemAuditReason.LegacyBackfill ||
                    IsRollbackItemReason(row.reason))
                {
                    destroyedOpen = false;
                    if (!string.IsNullOrEmpty(row.ownerAfter)) owner = row.ownerAfter;
                    continue;
                }
                // Bookkeeping rows such as Equipped or StackMerged still move the tracked owner
                // when they name one.
                if (!string.IsNullOrEmpty(row.ownerAfter)) owner = row.ownerAfter;
            }

            // Without a persisted location, nothing more can be checked.
            if (locations.Count == 0) return;
            if (destroyedOpen)
            {
                Add(report, detected, WTEconomyAnomalyType.DestroyedItemStillExists, WTEconomyAnomalySeverity.Critical,
                    WTEconomyAnomalyKind.Invariant, locations[0].character, "", latest.itemInstanceId,
                    "removed", DescribeLocations(locations), "itemAudit=" + latest.id + " reason=" + latest.reason,
                    0, 0, latest.correlationId);
                return;
            }
            // Only a single persisted location is compared. Several locations are left to the
            // duplicate check, and no further warning is added once a gap has already been
            // reported.
            if (transferFound || string.IsNullOrEmpty(owner) || locations.Count != 1) return;
            if (locations[0].character == owner) return;
            Add(report, detected, WTEconomyAnomalyType.MissingOwnershipTransfer, WTEconomyAnomalySeverity.Warning,
                WTEconomyAnomalyKind.Invariant, locations[0].character, "", latest.itemInstanceId, owner,
                locations[0].character, "current owner has no later acquisition after " + owner, 0, 0, "");
        }

        /// <summary>
        /// Checks the enhancement audit chain, the template it refers to, and the persisted upgrade
        /// level. The reported character is taken from the persisted copy if there is one,
        /// otherwise from the first enhancement row, and the account comes from the first
        /// enhancement row.
        /// </summary>
        static void InspectEnhancement(SQLiteConnection connection, string itemInstanceId,
            List<WTItemAuditEvent> history, List<WTEnhancementAuditEvent> enhancements,
            PersistedItem current, long detected, WTEconomyScanReport report)
        {
            string character = current != null ? current.character : enhancements.Count > 0 ? enhancements[0].character : "";
            string account = enhancements.Count > 0 ? enhancements[0].account : "";
            // Consecutive rows must chain: a row's enhancementBefore must equal the prior row's
            // enhancementAfter, unless a rollback item row lies between their timestamps, both
            // ends included. Example: a chain +3→+4 followed by a row starting at +6 records
            // expected "+4" and observed "+6".
            for (int index = 1; index < enhancements.Count; index++)
                if (enhancements[index].enhancementBefore != enhancements[index - 1].enhancementAfter &&
                    !HasRollbackBetween(history, enhancements[index - 1].timestampUnixMs, enhancements[index].timestampUnixMs))
                    Add(report, detected, WTEconomyAnomalyType.UnexplainedEnhancementJump, WTEconomyAnomalySeverity.High,
                        WTEconomyAnomalyKind.Invariant, character, account, itemInstanceId,
                        "+" + enhancements[index - 1].enhancementAfter, "+" + enhancements[index].enhancementBefore,
                        "enhancementAudit=" + enhancements[index - 1].id + " -> " + enhancements[index].id,
                        0, 0, enhancements[index].correlationId);

            if (current != null && enhancements.Count > 0 && EnhancementTemplateDiffers(enhancements, current))
                Add(report, detected, WTEconomyAnomalyType.EnhancementIdentityMismatch, WTEconomyAnomalySeverity.High,
                    WTEconomyAnomalyKind.Invariant, character, account, itemInstanceId, enhancements[enhancements.Count - 1].templateName,
                    current.templateName, "enhancement template does not match the persisted item", 0, 0,
                    enhancements[enhancements.Count - 1].correlationId);

            // With no enhancement rows, only persisted items at +6 or higher are flagged, and only
            // when they have history beyond backfill, that history is not solely backfill and
            // rollback rows, and no rollback snapshot accounts for the level. Below +6, nothing is
            // reported.
            if (enhancements.Count == 0)
            {
                if (current != null && current.upgradeLevel >= 6 && HasProvenanceBeyondLegacy(history) &&
                    !OnlyLegacyOrRollback(history) && !RollbackExplainsUpgrade(connection, history, itemInstanceId, current.upgradeLevel))
                    Add(report, detected, WTEconomyAnomalyType.UnexplainedEnhancementJump, WTEconomyAnomalySeverity.High,
                        WTEconomyAnomalyKind.Invariant, character, account, itemInstanceId, "no enhancement audit",
                        "+" + current.upgradeLevel, "high-value enhancement has item history and no enhancement provenance");
                return;
            }

            // The expected level starts from the last enhancement row. Each rollback row at or
            // after that row's time that resolves a snapshot level replaces it, so the last such
            // row in history order wins.
            int reconstructed = enhancements[enhancements.Count - 1].enhancementAfter;
            long reconstructedAt = enhancements[enhancements.Count - 1].timestampUnixMs;
            foreach (var row in history)
            {
                if (row.timestampUnixMs >= reconstructedAt && IsRollbackItemReason(row.reason) &&
                    TrySnapshotUpgrade(connection, row.context, itemInstanceId, out int restored)) reconstructed = restored;
            }
            if (current == null || current.upgradeLevel == reconstructed) return;
            // If either level is +6 or higher, the flag selects the UnexplainedEnhancementJump
            // type; otherwise EnhancementStateMismatch is used. Example: expected +4 with
            // persisted +7 gives the jump type, and expected +3 with persisted +2 gives the
            // mismatch type. Both are High.
            bool exceednsSafe = current.upgradeLevel >= 6 || reconstructed >= 6;
            Add(report, detected, exceednsSafe ? WTEconomyAnomalyType.UnexplainedEnhancementJump : WTEconomyAnomalyType.EnhancementStateMismatch,
                WTEconomyAnomalySeverity.High, WTEconomyAnomalyKind.Invariant, character, account, itemInstanceId,
                "+" + reconstructed, "+" + current.upgradeLevel,
                exceednsSafe ? "high-value enhancement is not explained by audit or rollback" : "persisted enhancement does not match audit");
        }

        /// <summary>
        /// Carries the template hash and name forward through the enhancement rows. A hash conflict
        /// counts when both hashes are nonzero, and a name conflict counts only while no hash has
        /// been seen yet. The persisted copy is then checked by hash. If that passes, it is also
        /// checked by name, so matching hashes with different non-empty names still count as
        /// different.
        /// </summary>
        static bool EnhancementTemplateDiffers(List<WTEnhancementAuditEvent> enhancements, PersistedItem current)
        {
            int expectedHash = 0;
            string expectedName = "";
            foreach (var row in enhancements)
            {
                if (expectedHash != 0 && row.templateHash != 0 && row.templateHash != expectedHash) return true;
                if (!string.IsNullOrEmpty(expectedName) && !string.IsNullOrEmpty(row.templateName) &&
                    expectedHash == 0 && row.templateName != expectedName) return true;
                if (row.templateHash != 0) expectedHash = row.templateHash;
                if (!string.IsNullOrEmpty(row.templateName)) expectedName = row.templateName;
            }
            if (expectedHash != 0 && current.templateHash != 0 && expectedHash != current.templateHash) return true;
            return !string.IsNullOrEmpty(expectedName) && !string.IsNullOrEmpty(current.templateName) &&
                expectedName != current.templateName;
        }

        /// <summary>
        /// Both ends of the interval are inclusive, so a rollback stamped at the same millisecond
        /// as either enhancement row excuses the jump.
        /// </summary>
        static bool HasRollbackBetween(List<WTItemAuditEvent> history, long fromInclusive, long toInclusive)
        {
            foreach (var row in history)
                if (row.timestampUnixMs >= fromInclusive && row.timestampUnixMs <= toInclusive && IsRollbackItemReason(row.reason)) return true;
            return false;
        }

        /// <summary>
        /// Resolves a rollback row's context to the upgrade level this item had in the named
        /// snapshot. Example: the context "restore snapshot=42" reads snapshot 42. It returns false
        /// when no id parses, the snapshot does not decode, or the item is not in it. Otherwise the
        /// first matching entry's level is used.
        /// </summary>
        static bool TrySnapshotUpgrade(SQLiteConnection connection, string context, string itemInstanceId, out int upgradeLevel)
        {
            upgradeLevel = 0;
            long snapshotId = ParseSnapshotId(context);
            if (snapshotId <= 0) return false;
            var decoded = WTCharacterSnapshot.GetSnapshot(connection, snapshotId);
            if (decoded == null) return false;
            foreach (var item in decoded.state.items)
            {
                if (item.itemInstanceId != itemInstanceId) continue;
                upgradeLevel = item.upgradeLevel;
                return true;
            }
            return false;
        }

        /// <summary>
        /// An item counts as epic if the persisted template is epic or any item or enhancement
        /// audit row carries the epic flag. For every such item, one Info evidence entry is added
        /// that records its first audit row, its current location, its enhancement steps such as
        /// "+0-&gt;+1, +1-&gt;+2" and its trade count.
        /// </summary>
        static void InspectEpic(string itemInstanceId, List<WTItemAuditEvent> history,
            List<WTEnhancementAuditEvent> enhancements, PersistedItem current, long detected, WTEconomyScanReport report)
        {
            bool epic = current != null && WTItemLifecycle.IsEpicTemplate(current.templateHash, current.templateName);
            if (!epic)
                foreach (var row in history) epic |= row.epic;
            if (!epic)
                foreach (var row in enhancements) epic |= row.epic;
            if (!epic) return;

            string first = history.Count > 0
                ? history[0].reason + " owner=" + history[0].ownerAfter + " template=" + history[0].templateName
                : "no item audit";
            // When the history starts with a backfill row, the evidence is prefixed so the reader
            // knows nothing earlier was recorded.
            if (history.Count > 0 && history[0].reason == WTItemAuditReason.LegacyBackfill)
                first = "LegacyBackfill trusted boundary. " + first;
            string location = current != null
                ? current.character + " " + current.container + " slot " + current.slot
                : "not currently persisted";
            var builder = new StringBuilder();
            foreach (var row in enhancements)
            {
                if (builder.Length > 0) builder.Append(", ");
                builder.Append('+').Append(row.enhancementBefore).Append("->+").Append(row.enhancementAfter);
            }
            if (builder.Length == 0) builder.Append("no enhancement audit");
            int tradeCount = 0;
            foreach (var row in history) if (row.reason == WTItemAuditReason.Trade) tradeCount++;
            Add(report, detected, WTEconomyAnomalyType.EpicProvenance, WTEconomyAnomalySeverity.Info,
                WTEconomyAnomalyKind.Evidence, current != null ? current.character : history.Count > 0 ? history[history.Count - 1].ownerAfter : "",
                enhancements.Count > 0 ? enhancements[0].account : "", itemInstanceId, "", location,
                "first=" + first + "; enhancement=" + builder + "; trades=" + tradeCount,
                0, 0, history.Count > 0 ? history[0].correlationId : "");
        }

        /// <summary>
        /// Groups the given rows by instance id, skipping empty ids, and reports each id found in
        /// two or more rows. The distinct holders are sorted with ordinal ordering and joined.
        /// Example: one id in two characters' inventories gives a Critical cross-character finding
        /// naming both. Two slots held by the same character give a High finding.
        /// </summary>
        static void AddDuplicateFindings(List<PersistedItem> locations, long detected, WTEconomyScanReport report)
        {
            var byInstance = new Dictionary<string, List<PersistedItem>>();
            foreach (var item in locations)
            {
                if (string.IsNullOrEmpty(item.itemInstanceId)) continue;
                if (!byInstance.TryGetValue(item.itemInstanceId, out var found))
                {
                    found = new List<PersistedItem>();
                    byInstance.Add(item.itemInstanceId, found);
                }
                found.Add(item);
            }
            foreach (var pair in byInstance)
            {
                if (pair.Value.Count < 2) continue;
                var characters = new List<string>();
                foreach (var item in pair.Value)
                    if (!characters.Contains(item.character)) characters.Add(item.character);
                characters.Sort(StringComparer.Ordinal);
                bool cross = characters.Count > 1;
                Add(report, detected, cross ? WTEconomyAnomalyType.DuplicateItemInstanceCrossCharacter : WTEconomyAnomalyType.DuplicateItemInstanceSameCharacter,
                    cross ? WTEconomyAnomalySeverity.Critical : WTEconomyAnomalySeverity.High, WTEconomyAnomalyKind.Invariant,
                    string.Join(", ", characters), "", pair.Key, "1 location", pair.Value.Count + " locations",
                    DescribeLocations(pair.Value));
            }
        }

        /// <summary>
        /// Reasons that bring an item into a character's hands. RollbackRestored and StackSplit are
        /// included, which also lets them close a destroyed state in InspectOwnership.
        /// </summary>
        static bool IsAcquisition(WTItemAuditReason reason)
        {
            return reason == WTItemAuditReason.Created || reason == WTItemAuditReason.LootGenerated ||
                reason == WTItemAuditReason.AdminGrant || reason == WTItemAuditReason.QuestReward ||
                reason == WTItemAuditReason.VendorPurchased || reason == WTItemAuditReason.StackSplit ||
                reason == WTItemAuditReason.RollbackRestored;
        }

        /// <summary>
        /// Reasons that take an item away. A removal closes the item in InspectOwnership only when
        /// quantityAfter reaches zero, but ExplainsDisappearance accepts any removal.
        /// </summary>
        static bool IsRemoval(WTItemAuditReason reason)
        {
            return reason == WTItemAuditReason.Consumed || reason == WTItemAuditReason.Destroyed ||
                reason == WTItemAuditReason.VendorSold || reason == WTItemAuditReason.RollbackRemoved;
        }

        static bool IsRollbackItemReason(WTItemAuditReason reason)
        {
            return reason == WTItemAuditReason.RollbackRestored || reason == WTItemAuditReason.RollbackRemoved ||
                reason == WTItemAuditReason.RollbackStateRestored;
        }

        /// <summary>
        /// Reasons that do not change who holds the item, so an owner mismatch on these rows is not
        /// reported as a missing transfer.
        /// </summary>
        static bool IsSameOwnerBookkeeping(WTItemAuditReason reason)
        {
            return reason == WTItemAuditReason.Equipped || reason == WTItemAuditReason.Unequipped ||
                reason == WTItemAuditReason.EnhancementAttempt || reason == WTItemAuditReason.StackMerged;
        }

        /// <summary>
        /// True as soon as any row has a reason other than LegacyBackfill. An empty history gives
        /// false.
        /// </summary>
        static bool HasProvenanceBeyondLegacy(List<WTItemAuditEvent> history)
        {
            foreach (var row in history)
                if (row.reason != WTItemAuditReason.LegacyBackfill) return true;
            return false;
        }

        /// <summary>
        /// An empty history gives false, so it is never treated as backfill or rollback only.
        /// </summary>
        static bool OnlyLegacyOrRollback(List<WTItemAuditEvent> history)
        {
            if (history.Count == 0) return false;
            foreach (var row in history)
                if (row.reason != WTItemAuditReason.LegacyBackfill && !IsRollbackItemReason(row.reason)) return false;
            return true;
        }

        /// <summary>
        /// Every rollback row that resolves a snapshot level overwrites the result, so only the
        /// last one in history order decides. An earlier match does not survive a later mismatch.
        /// </summary>
        static bool RollbackExplainsUpgrade(SQLiteConnection connection, List<WTItemAuditEvent> history, string itemInstanceId, int upgradeLevel)
        {
            bool found = false;
            foreach (var row in history)
                if (IsRollbackItemReason(row.reason) && TrySnapshotUpgrade(connection, row.context, itemInstanceId, out int restored))
                    found = restored == upgradeLevel;
            return found;
        }

        /// <summary>
        /// An empty new owner is accepted as a match for any character.
        /// </summary>
        static bool OwnerMatches(string ownerAfter, string character)
        {
            return string.IsNullOrEmpty(ownerAfter) || ownerAfter == character;
        }

        static bool TemplateDiffers(string templateName, int templateHash, WTItemAuditEvent row)
        {
            return TemplateDiffers(templateName, templateHash, row.templateName, row.templateHash);
        }

        /// <summary>
        /// Hashes decide when both are nonzero. Otherwise names decide when both are non-empty, and
        /// in any other case the templates are not considered different. Example: hash 0 with names
        /// "Sword" and "Axe" differs, while hashes 12 and 0 with empty names do not.
        /// </summary>
        static bool TemplateDiffers(string leftName, int leftHash, string rightName, int rightHash)
        {
            if (leftHash != 0 && rightHash != 0) return leftHash != rightHash;
            return !string.IsNullOrEmpty(leftName) && !string.IsNullOrEmpty(rightName) && leftName != rightName;
        }

        /// <summary>
        /// A template with no name is shown as "hash " followed by its hash value.
        /// </summary>
        static string DescribeTemplate(string templateName, int templateHash)
        {
            if (string.IsNullOrEmpty(templateName)) return "hash " + templateHash.ToString(CultureInfo.InvariantCulture);
            return templateName;
        }

        static string DescribeLocations(List<PersistedItem> locations)
        {
            var builder = new StringBuilder();
            foreach (var item in locations)
            {
                if (builder.Length > 0) builder.Append("; ");
                builder.Append(item.character).Append(' ').Append(item.container).Append(" slot ").Append(item.slot)
                    .Append(' ').Append(item.templateName);
            }
            return builder.ToString();
        }

        /// <summary>
        /// Reads the run of digits that follows the first "snapshot=" in the context. Missing text,
        /// a missing marker or no digits return 0, which callers treat as no snapshot.
        /// </summary>
        static long ParseSnapshotId(string context)
        {
            if (string.IsNullOrEmpty(context)) return 0;
            int begin = context.IndexOf("snapshot=", StringComparison.Ordinal);
            if (begin < 0) return 0;
            begin += "snapshot=".Length;
            int end = begin;
            while (end < context.Length && char.IsDigit(context[end])) end++;
            if (end == begin) return 0;
            return long.Parse(context.Substring(begin, end - begin), CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// The earliest nonzero timestamp across the three audit tables. It stays at long.MaxValue
        /// when all three are empty or hold only zero timestamps.
        /// </summary>
        static long AuditEpoch(SQLiteConnection connection)
        {
            long epoch = long.MaxValue;
            ConsiderEpoch(connection, "wt_gold_audit", ref epoch);
            ConsiderEpoch(connection, "wt_item_audit", ref epoch);
            ConsiderEpoch(connection, "wt_enhancement_audit", ref epoch);
            return epoch;
        }

        static void ConsiderEpoch(SQLiteConnection connection, string table, ref long epoch)
        {
            // IFNULL turns an empty table into 0, which the check below ignores. The table name
            // comes only from the fixed names passed by AuditEpoch.
            long first = connection.ExecuteScalar<long>("SELECT IFNULL(MIN(timestampUnixMs), 0) FROM " + table);
            if (first > 0 && first < epoch) epoch = first;
        }

        /// <summary>
        /// hasRow is true only when the name came from the characters table. Names found only in
        /// the gold audit have no persisted gold to compare.
        /// </summary>
        sealed class CharacterRecord
        {
            public string name = "";
            public string account = "";
            public long gold;
            public bool hasRow;
        }

        /// <summary>
        /// One persisted inventory or equipment row. The container is the label of the table it
        /// came from, and the template hash is derived from the stored name.
        /// </summary>
        sealed class PersistedItem
        {
            public string character = "";
            public string container = "";
            public int slot;
            public string templateName = "";
            public int templateHash;
            public int amount;
            public int upgradeLevel;
            public string itemInstanceId = "";
        }

        /// <summary>
        /// Property names match the selected column names so the query can map rows onto these
        /// classes.
        /// </summary>
        class CharacterGoldRow { public string name { get; set; } public string account { get; set; } public long gold { get; set; } }
        class NameRow { public string character { get; set; } }
        class ItemRow {
            public string character { get; set; } public int slot { get; set; } public string name { get; set; }
            public int amount { get; set; } public int upgradeLevel { get; set; } public string itemInstanceId { get; set; }
        }

        /// <summary>
        /// Builds a record even when no row exists, in which case gold stays 0 and hasRow false.
        /// With several rows for one name, LIMIT 1 takes only one.
        /// </summary>
        static CharacterRecord FindCharacter(SQLiteConnection connection, string character)
        {
            var record = new CharacterRecord { name = character };
            var rows = connection.Query<CharacterGoldRow>("SELECT name, account, gold FROM characters WHERE name=? LIMIT 1", character);
            if (rows.Count > 0)
            {
                record.account = rows[0].account ?? "";
                record.gold = rows[0].gold;
                record.hasRow = true;
            }
            return record;
        }

        /// <summary>
        /// Characters table rows are added first, then names that appear only in the gold audit.
        /// The first entry for a name wins, and empty names are skipped.
        /// </summary>
        static List<CharacterRecord> LoadCharacters(SQLiteConnection connection)
        {
            var records = new Dictionary<string, CharacterRecord>();
            foreach (var row in connection.Query<CharacterGoldRow>("SELECT name, account, gold FROM characters"))
            {
                if (string.IsNullOrEmpty(row.name) || records.ContainsKey(row.name)) continue;
                records.Add(row.name, new CharacterRecord { name = row.name, account = row.account ?? "", gold = row.gold, hasRow = true });
            }
            foreach (var row in connection.Query<NameRow>("SELECT DISTINCT character FROM wt_gold_audit"))
            {
                if (string.IsNullOrEmpty(row.character) || records.ContainsKey(row.character)) continue;
                records.Add(row.character, new CharacterRecord { name = row.character });
            }
            return new List<CharacterRecord>(records.Values);
        }

        static List<PersistedItem> LoadAllItems(SQLiteConnection connection)
        {
            var result = new List<PersistedItem>();
            LoadItemTable(connection, result, "character_inventory", "Inventory", null, null);
            LoadItemTable(connection, result, "character_equipment", "Equipment", null, null);
            return result;
        }

        static List<PersistedItem> LoadItemsForCharacter(SQLiteConnection connection, string character)
        {
            var result = new List<PersistedItem>();
            LoadItemTable(connection, result, "character_inventory", "Inventory", "character=?", character);
            LoadItemTable(connection, result, "character_equipment", "Equipment", "character=?", character);
            return result;
        }

        static List<PersistedItem> LoadItemsForInstance(SQLiteConnection connection, string itemInstanceId)
        {
            var result = new List<PersistedItem>();
            LoadItemTable(connection, result, "character_inventory", "Inventory", "itemInstanceId=?", itemInstanceId);
            LoadItemTable(connection, result, "character_equipment", "Equipment", "itemInstanceId=?", itemInstanceId);
            return result;
        }

        /// <summary>
        /// The base query already drops rows with a null or empty instance id. An optional filter
        /// with one parameter is joined with AND. A null name gives an empty template name and hash
        /// 0.
        /// </summary>
        static void LoadItemTable(SQLiteConnection connection, List<PersistedItem> items, string table,
            string container, string filter, string argument)
        {
            string sql = "SELECT character, slot, name, amount, upgradeLevel, itemInstanceId FROM " + table +
                " WHERE itemInstanceId IS NOT NULL AND itemInstanceId != ''";
            var rows = string.IsNullOrEmpty(filter)
                ? connection.Query<ItemRow>(sql)
                : connection.Query<ItemRow>(sql + " AND " + filter, argument);
            foreach (var row in rows)
                items.Add(new PersistedItem
                {
                    character = row.character ?? "", container = container, slot = row.slot,
                    templateName = row.name ?? "", templateHash = string.IsNullOrEmpty(row.name) ? 0 : row.name.GetStableHashCode(),
                    amount = row.amount, upgradeLevel = row.upgradeLevel, itemInstanceId = row.itemInstanceId ?? ""
                });
        }

        /// <summary>
        /// A linear filter over the list, called once per distinct id, so the total cost grows with
        /// rows times distinct ids.
        /// </summary>
        static List<PersistedItem> ItemsWithId(List<PersistedItem> items, string itemInstanceId)
        {
            var result = new List<PersistedItem>();
            foreach (var item in items) if (item.itemInstanceId == itemInstanceId) result.Add(item);
            return result;
        }

        static int CountDistinctItems(List<PersistedItem> items)
        {
            var ids = new HashSet<string>();
            foreach (var item in items) if (!string.IsNullOrEmpty(item.itemInstanceId)) ids.Add(item.itemInstanceId);
            return ids.Count;
        }

        /// <summary>
        /// A null state gives an empty map. When one id appears more than once in a snapshot, the
        /// last entry replaces earlier ones, so only one copy is compared.
        /// </summary>
        static Dictionary<string, WTEconomyItemState> IndexItems(WTEconomyState state)
        {
            var result = new Dictionary<string, WTEconomyItemState>();
            if (state == null) return result;
            foreach (var item in state.items)
                if (!string.IsNullOrEmpty(item.itemInstanceId)) result[item.itemInstanceId] = item;
            return result;
        }

        /// <summary>
        /// Null text fields are stored as empty strings. Snapshot ids default to 0, which
        /// FormatAnomalies treats as no snapshot.
        /// </summary>
        static void Add(WTEconomyScanReport report, long detected, WTEconomyAnomalyType type, WTEconomyAnomalySeverity severity,
            WTEconomyAnomalyKind kind, string character, string account, string itemInstanceId, string expected,
            string observed, string evidence, long snapshotId = 0, long snapshotIdTo = 0, string correlationIds = "")
        {
            report.anomalies.Add(new WTEconomyAnomaly
            {
                type = type, severity = severity, kind = kind, detectedUnixMs = detected, character = character ?? "",
                account = account ?? "", itemInstanceId = itemInstanceId ?? "", expected = expected ?? "",
                observed = observed ?? "", evidence = evidence ?? "", snapshotId = snapshotId,
                snapshotIdTo = snapshotIdTo, correlationIds = correlationIds ?? ""
            });
        }

        /// <summary>
        /// Adds each anomaly's severity to the report's counters. Calling it twice on the same
        /// report would count every anomaly twice, so each entry point calls it once on return.
        /// </summary>
        static WTEconomyScanReport Finish(WTEconomyScanReport report)
        {
            foreach (var result in report.anomalies)
            {
                switch (result.severity)
                {
                    case WTEconomyAnomalySeverity.Info: report.infoCount++; break;
                    case WTEconomyAnomalySeverity.Warning: report.warningCount++; break;
                    case WTEconomyAnomalySeverity.High: report.highCount++; break;
                    case WTEconomyAnomalySeverity.Critical: report.criticalCount++; break;
                }
            }
            return report;
        }

        /// <summary>
        /// Produces one block per anomaly, with blocks separated by a newline and no trailing
        /// newline. Each block opens with a header such as "HIGH Invariant UnexplainedGoldChange".
        /// Character, account, item and snapshot lines appear only when those fields are set.
        /// </summary>
        static StringBuilder FormatAnomalies(IReadOnlyList<WTEconomyAnomaly> results)
        {
            var builder = new StringBuilder();
            if (results == null) return builder;
            foreach (var result in results)
            {
                if (builder.Length > 0) builder.AppendLine();
                builder.Append(result.severity.ToString().ToUpperInvariant()).Append(' ').Append(result.kind)
                    .Append(' ').Append(result.type);
                if (!string.IsNullOrEmpty(result.character)) builder.AppendLine().Append("Character: ").Append(result.character);
                if (!string.IsNullOrEmpty(result.account)) builder.AppendLine().Append("Account: ").Append(result.account);
                if (!string.IsNullOrEmpty(result.itemInstanceId)) builder.AppendLine().Append("Item: ").Append(result.itemInstanceId);
                if (result.snapshotId > 0 && result.snapshotIdTo > 0)
                    builder.AppendLine().Append("Snapshot ").Append(result.snapshotId).Append(" -> ").Append(result.snapshotIdTo);
                else if (result.snapshotId > 0) builder.AppendLine().Append("Snapshot ").Append(result.snapshotId);
                if (!string.IsNullOrEmpty(result.expected) || !string.IsNullOrEmpty(result.observed))
                {
                    builder.AppendLine().Append("Expected: ").Append(FormatGoldish(result.expected)).AppendLine()
                        .Append("Observed: ").Append(FormatGoldish(result.observed));
                    // A Difference line appears only when both values parse as integers. The
                    // integer style accepts a leading sign, so "+3" and "+7" give "+4". Expected
                    // 650 with observed 700 gives "+50", negative results keep their minus sign,
                    // and text such as "absent" skips the line.
                    if (long.TryParse(result.expected, NumberStyles.Integer, CultureInfo.InvariantCulture, out long expected) &&
                        long.TryParse(result.observed, NumberStyles.Integer, CultureInfo.InvariantCulture, out long observed))
                    {
                        long difference = observed - expected;
                        builder.AppendLine().Append("Difference: ")
                            .Append(difference > 0 ? "+" : "")
                            .Append(difference.ToString("N0", CultureInfo.InvariantCulture));
                    }
                }
                if (!string.IsNullOrEmpty(result.evidence)) builder.AppendLine().Append(result.evidence);
                if (!string.IsNullOrEmpty(result.correlationIds)) builder.AppendLine().Append("Correlations: ").Append(result.correlationIds);
            }
            return builder;
        }

        /// <summary>
        /// Integers are shown with invariant thousands separators, for example 1234567 becomes
        /// "1,234,567" and "+5" becomes "5". Other text is returned unchanged, and null becomes
        /// empty.
        /// </summary>
        static string FormatGoldish(string value)
        {
            return long.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out long number) ?
                number.ToString("N0", CultureInfo.InvariantCulture) : value ?? "";
        }

        /// <summary>
        /// Keeps the first eight distinct non-empty ids in their original order, joined with ", ".
        /// </summary>
        static string JoinCorrelations(List<string> correlationIds)
        {
            if (correlationIds == null) return "";
            var result = new List<string>();
            foreach (var id in correlationIds)
            {
                if (string.IsNullOrEmpty(id) || result.Contains(id)) continue;
                result.Add(id);
                if (result.Count == 8) break;
            }
            return string.Join(", ", result);
        }

        /// <summary>
        /// Returns the preferred account when it is non-empty, otherwise the fallback, with null
        /// turned into an empty string.
        /// </summary>
        static string FirstAccount(string preferred, string fallback)
        {
            return !string.IsNullOrEmpty(preferred) ? preferred : fallback ?? "";
        }

        static string FirstNonEmpty(string preferred, string fallback)
        {
            return !string.IsNullOrEmpty(preferred) ? preferred : fallback ?? "";
        }

        /// <summary>
        /// Current UTC time in Unix milliseconds, used as the detection stamp.
        /// </summary>
        static long Now()
        {
            return DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        }
    }
}
