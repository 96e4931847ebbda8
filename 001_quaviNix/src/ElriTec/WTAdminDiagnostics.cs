/*
 * Answers game-master diagnostic chat commands with plain-text reports on characters, gold and
 * item audit trails, snapshots and rollback previews, anomaly scans, database backups, server
 * health, the contract board and clans. Execute is the entry point: it refuses callers without
 * game-master rights and verbs it does not know, then hands the argument string to one handler per
 * verb. Handlers validate arguments through the Try* helpers and read the live SQLite connection
 * from Database.singleton along with the audit, snapshot and scanner helpers. Each handler builds
 * its report in a StringBuilder, and each built report passes through Bound so it stays near
 * MaxOutputCharacters. The class holds no mutable state, so every call reads current game and
 * database state again.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using Mirror;
using SQLite;
using UnityEngine;
using quaviNix;

namespace ElriTec
{
    public static class WTAdminDiagnostics
    {
        /// <summary>
        /// Number of rows listed when no count is given; ClampCount also returns it for requests
        /// below 1.
        /// </summary>
        public const int DefaultCount = 10;
        /// <summary>
        /// Ceiling for user-supplied counts on history and snapshot listings; larger requests are
        /// reduced to it, not rejected.
        /// </summary>
        public const int MaxCount = 100;
        /// <summary>
        /// Separate, lower ceiling used only for /wtbackups counts.
        /// </summary>
        public const int BackupMaxCount = 20;
        /// <summary>
        /// Most findings printed by per-character and per-item scans, and the most contract ids and
        /// clan members listed.
        /// </summary>
        public const int ScanPrintCap = 10;
        /// <summary>
        /// /wteconscanall prints at most this many Critical findings and then at most
        /// ScanAllHighCap High findings; Warning and Info findings are only counted.
        /// </summary>
        public const int ScanAllCriticalCap = 20;
        public const int ScanAllHighCap = 15;
        /// <summary>
        /// Longer reports are cut to this length by Bound, which then appends a 14-character
        /// truncation line, so a cut report is 1614 characters.
        /// </summary>
        public const int MaxOutputCharacters = 1600;
        /// <summary>
        /// Returned both for non-game-masters and for verbs not handled here, so the caller cannot
        /// tell the two cases apart.
        /// </summary>
        public const string PermissionDenied = "You do not have permission to use this command.";
        /// <summary>
        /// Anchored pattern: 1 to 16 ASCII letters, digits or underscores, so a name with any other
        /// character is rejected whole rather than partly matched.
        /// </summary>
        private static readonly Regex CharacterNamePattern = new Regex("^[a-zA-Z0-9_]{1,16}$");
        /// <summary>
        /// Item instance ids: 1 to 64 ASCII letters, digits, underscores or hyphens.
        /// </summary>
        private static readonly Regex ItemIdPattern = new Regex("^[a-zA-Z0-9_-]{1,64}$");

        /// <summary>
        /// Row type for SQLite-net's Query mapping in AppendPlaces; its property names must match
        /// the selected columns character, slot and amount.
        /// </summary>
        private class character_item_place
        {
            public string character { get; set; }
            public int slot { get; set; }
            public int amount { get; set; }
        }

        /// <summary>
        /// Result row of FindItemPlaces, adding the container label for the table a row came from.
        /// </summary>
        private struct ItemPlace
        {
            public string character;
            public string container;
            public int slot;
            public int amount;
        }

        /// <summary>
        /// Must list exactly the verbs Execute's switch handles: a verb missing here is refused at
        /// the verb check, and a verb listed here without a case falls through to PermissionDenied.
        /// </summary>
        public static bool IsDiagnosticVerb(string verb)
        {
            switch (verb)
            {
                case "wtecon":
                case "wtgold":
                case "wtitem":
                case "wtsnapshots":
                case "wtrollbackpreview":
                case "wteconscan":
                case "wteconscanall":
                case "wtitemscan":
                case "wtbackups":
                case "wtserverhealth":
                case "wtcontracts":
                case "wtclan":
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>
        /// The permission check runs before the verb check, so non-game-masters learn nothing about
        /// which verbs exist.
        /// </summary>
        public static string Execute(bool isGameMaster, string verb, string args)
        {
            if (!isGameMaster)
                return PermissionDenied;
            if (!IsDiagnosticVerb(verb))
                return PermissionDenied;
            // Null becomes empty so the length checks below and the handlers' parsing never see
            // null.
            args = args ?? "";
            switch (verb)
            {
                case "wtecon":
                    return CharacterSummary(args);
                case "wtgold":
                    return GoldHistory(args);
                case "wtitem":
                    return ItemHistory(args);
                case "wtsnapshots":
                    return SnapshotList(args);
                case "wtrollbackpreview":
                    return RollbackPreview(args);
                case "wteconscan":
                    return CharacterScan(args);
                case "wteconscanall":
                    // This tests the raw length, not the tokens, so even a single space yields the
                    // usage text.
                    if (args.Length != 0)
                        return "Usage: /wteconscanall";
                    return DatabaseScan();
                case "wtitemscan":
                    return ItemScan(args);
                case "wtbackups":
                    return BackupList(args);
                case "wtserverhealth":
                    if (args.Length != 0)
                        return "Usage: /wtserverhealth";
                    return ServerHealth();
                case "wtcontracts":
                    if (args.Length != 0)
                        return "Usage: /wtcontracts";
                    return FormatContractBoard();
                case "wtclan":
                    return FormatClan(args);
            }
            // Reached only when a verb passes IsDiagnosticVerb but has no case above.
            return PermissionDenied;
        }

        /// <summary>
        /// Normalizes a requested count: 0 or negative gives DefaultCount, above MaxCount gives
        /// MaxCount; for example 0 -&gt; 10, 7 -&gt; 7, 250 -&gt; 100.
        /// </summary>
        public static int ClampCount(int requested)
        {
            if (requested < 1)
                return DefaultCount;
            return requested > MaxCount ? MaxCount : requested;
        }

        /// <summary>
        /// A null report gives an all-zero header. Critical findings are printed first and High
        /// findings second, each in list order up to its cap, then a line counts every finding left
        /// unprinted. Example: critical=25 high=3 warning=40 info=2 prints 20 + 3 findings and
        /// reports 70 - 23 = 47 more.
        /// </summary>
        public static string FormatDatabaseScan(WTEconomyScanReport report)
        {
            if (report == null)
                report = new WTEconomyScanReport();
            StringBuilder text = new StringBuilder();
            text.Append("scan characters=").Append(report.charactersScanned)
                .Append(" items=").Append(report.itemsScanned)
                .Append(" info=").Append(report.infoCount)
                .Append(" warning=").Append(report.warningCount)
                .Append(" high=").Append(report.highCount)
                .Append(" critical=").Append(report.criticalCount);
            // Two passes over the same list group the output by severity whatever order
            // report.anomalies is in.
            int critical = AppendSeverity(text, report, WTEconomyAnomalySeverity.Critical, ScanAllCriticalCap);
            int high = AppendSeverity(text, report, WTEconomyAnomalySeverity.High, ScanAllHighCap);
            // The hidden total comes from the report's four severity counters, not from
            // anomalies.Count, so it relies on those counters matching the list.
            int hidden = report.criticalCount + report.highCount + report.warningCount + report.infoCount - critical - high;
            if (hidden > 0)
                text.Append("\n... ").Append(hidden).Append(" more results");
            return Bound(text.ToString());
        }

        /// <summary>
        /// Reads the board's static properties; an unconfigured board yields one line. Times are
        /// shown in UTC through FormatTime, and at most ScanPrintCap active ids are listed.
        /// </summary>
        public static string FormatContractBoard()
        {
            if (!WTAdventurerGuildContractBoard.IsConfigured)
                return "Adventurer Guild Contracts: unconfigured";
            StringBuilder text = new StringBuilder();
            text.Append("Adventurer Guild Contracts: configured");
            text.Append("\npool=").Append(WTAdventurerGuildContractBoard.PoolId);
            // Invariant culture keeps the number's format the same whatever the server's locale.
            text.Append("\ngeneration=").Append(WTAdventurerGuildContractBoard.Generation.ToString(CultureInfo.InvariantCulture));
            text.Append("\nrotationStart=").Append(FormatTime(WTAdventurerGuildContractBoard.RotationStartUnixMs));
            text.Append("\nnextRefresh=").Append(FormatTime(WTAdventurerGuildContractBoard.NextRefreshUnixMs));
            IReadOnlyList<string> ids = WTAdventurerGuildContractBoard.ActiveContractIds;
            int printed = 0;
            // printed advances with i, so it ends at min(Count, ScanPrintCap); for example 13 ids
            // list 10 and report 3 more.
            for (int i = 0; i < ids.Count && printed < ScanPrintCap; ++i, ++printed)
                text.Append("\n- ").Append(ids[i]);
            int hidden = ids.Count - printed;
            if (hidden > 0)
                text.Append("\n... ").Append(hidden).Append(" more results");
            return Bound(text.ToString());
        }

        /// <summary>
        /// Accepts "&lt;name&gt;" or "&lt;name&gt; members", with the keyword matched
        /// case-insensitively; anything else returns usage.
        /// </summary>
        public static string FormatClan(string args)
        {
            string[] parts = (args ?? "").Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length == 0 || parts.Length > 2 ||
                (parts.Length == 2 && !string.Equals(parts[1], "members", StringComparison.OrdinalIgnoreCase)))
                return "Usage: /wtclan <name> [members]";
            string name = parts[0];
            // Invalid names are answered as not found, echoing at most NameMaxLength characters of
            // the input.
            if (!GuildSystem.IsValidGuildName(name))
                return "Clan not found: " + Trim(name, GuildSystem.NameMaxLength);
            Guild guild;
            // The in-memory clan is tried first; the database connection matters only when that
            // lookup misses.
            bool found = GuildSystem.TryGetLoadedClan(name, out guild);
            if (!found)
            {
                if (Database.singleton == null || Database.singleton.connection == null)
                    return "Database is not connected.";
                found = Database.singleton.TryReadClan(name, out guild);
            }
            // A clan that is found but has an empty name is also reported as missing.
            if (!found || string.IsNullOrEmpty(guild.name))
                return "Clan not found: " + name;
            int members = guild.members != null ? guild.members.Length : 0;
            int vice = 0, member = 0;
            string master = "";
            if (guild.members != null)
            {
                for (int i = 0; i < guild.members.Length; ++i)
                {
                    GuildMember candidate = guild.members[i];
                    // master keeps the first Master's name; vice and member count Vice and Member
                    // ranks; members counts every entry, including ranks in neither count.
                    if (candidate.rank == GuildRank.Master && master.Length == 0)
                        master = candidate.name ?? "";
                    else if (candidate.rank == GuildRank.Vice)
                        ++vice;
                    else if (candidate.rank == GuildRank.Member)
                        ++member;
                }
            }
            StringBuilder text = new StringBuilder();
            // atCapacity is yes once the member count reaches capacity, for example 20 of 20 ->
            // yes.
            int capacity = guild.EffectiveCapacity();
            text.Append("Clan: ").Append(guild.name);
            text.Append("\nmembers: ").Append(members).Append("/").Append(capacity);
            text.Append("\natCapacity: ").Append(members >= capacity ? "yes" : "no");
            text.Append("\nmaster: ").Append(master.Length == 0 ? "none" : master);
            text.Append("\nvice: ").Append(vice);
            text.Append("\nmember: ").Append(member);
            text.Append("\nnotice: ").Append(guild.notice ?? "");
            // The member list prints only with the members keyword, in array order, capped at
            // ScanPrintCap with an overflow line.
            if (parts.Length == 2 && guild.members != null)
            {
                int printed = 0;
                for (int i = 0; i < guild.members.Length && printed < ScanPrintCap; ++i, ++printed)
                {
                    GuildMember candidate = guild.members[i];
                    text.Append("\n- ").Append(candidate.name).Append(" ").Append(candidate.rank);
                }
                int hidden = guild.members.Length - printed;
                if (hidden > 0)
                    text.Append("\n... ").Append(hidden).Append(" more results");
            }
            return Bound(text.ToString());
        }

        /// <summary>
        /// Builds a one-screen summary: gold, account, online state, occupied inventory and
        /// equipment slots, association rank and reputation, latest reputation audit, newest
        /// snapshot, last gold audit and anomaly counts. Each characters column is read with its
        /// own scalar query once CharacterExists confirms the row.
        /// </summary>
        private static string CharacterSummary(string args)
        {
            string character;
            string error;
            if (!TryCharacter(args, out character, out error))
                return error ?? "Usage: /wtecon <character>";
            SQLiteConnection db = OpenDb();
            if (db == null)
                return "Database is not connected.";
            if (!CharacterExists(db, character))
                return "Character not found: " + character;
            long gold = db.ExecuteScalar<long>("SELECT gold FROM characters WHERE name=?", character);
            // ?? "" lets a null account be skipped by the length check below.
            string account = db.ExecuteScalar<string>("SELECT account FROM characters WHERE name=?", character) ?? "";
            long online = db.ExecuteScalar<long>("SELECT online FROM characters WHERE name=?", character);
            // Online is reported yes when either the in-memory player table has the name or the
            // stored online column is nonzero.
            bool onlineRuntime = Player.onlinePlayers != null && Player.onlinePlayers.ContainsKey(character);
            int inventory = Occupied(db, "character_inventory", character);
            int equipment = Occupied(db, "character_equipment", character);
            string snapshot = "none";
            List<WTCharacterSnapshotInfo> snapshots = WTCharacterSnapshot.GetCharacterSnapshots(db, character);
            // Index 0 is treated as the newest snapshot, while the gold history's last element is
            // treated as its newest; the handlers below read the two lists in the same opposite
            // orders.
            if (snapshots.Count > 0)
                snapshot = snapshots[0].id + " " + FormatTime(snapshots[0].timestampUnixMs);
            string audit = "none";
            List<WTGoldAuditEvent> history = WTEconomyAudit.GetGoldHistory(character);
            if (history.Count > 0)
                audit = FormatTime(history[history.Count - 1].timestampUnixMs);
            WTEconomyScanReport scan = WTEconomyAnomalyScanner.ScanCharacter(character);
            StringBuilder text = new StringBuilder();
            text.Append(character);
            if (account.Length > 0)
                text.Append(" account=").Append(account);
            // IFNULL turns a null reputation or rank column into 0 before the rank is mapped to a
            // label.
            long reputation = db.ExecuteScalar<long>("SELECT IFNULL(associationReputation, 0) FROM characters WHERE name=?", character);
            long rank = db.ExecuteScalar<long>("SELECT IFNULL(associationRank, 0) FROM characters WHERE name=?", character);
            string reputationAudit = "none";
            // The COUNT runs first so the timestamp query only runs when a row exists; the row
            // with the highest id is taken as the latest.
            if (db.ExecuteScalar<int>("SELECT COUNT(*) FROM wt_association_reputation_audit WHERE character=?", character) > 0)
                reputationAudit = FormatTime(db.ExecuteScalar<long>("SELECT timestampUnixMs FROM wt_association_reputation_audit WHERE character=? ORDER BY id DESC LIMIT 1", character));
            text.Append(" gold=").Append(gold)
                .Append(" online=").Append(onlineRuntime || online != 0 ? "yes" : "no")
                .Append("\ninventory=").Append(inventory)
                .Append(" equipment=").Append(equipment)
                .Append("\nassociationRank=").Append(WTAssociationProgression.RankLabel((int)rank))
                .Append(" associationReputation=").Append(reputation)
                .Append("\nreputationAudit=").Append(reputationAudit)
                .Append("\nsnapshot=").Append(snapshot)
                .Append("\ngoldAudit=").Append(audit)
                .Append("\nanomalies info=").Append(scan.infoCount)
                .Append(" warning=").Append(scan.warningCount)
                .Append(" high=").Append(scan.highCount)
                .Append(" critical=").Append(scan.criticalCount);
            return Bound(text.ToString());
        }

        /// <summary>
        /// Shows the newest gold audit events first. Example: 25 events and count 10 print events
        /// 24 down to 15, then "... 15 more results".
        /// </summary>
        private static string GoldHistory(string args)
        {
            string character;
            int count;
            string error;
            if (!TryCharacterAndCount(args, out character, out count, out error))
                return error ?? "Usage: /wtgold <character> [count]";
            SQLiteConnection db = OpenDb();
            if (db == null)
                return "Database is not connected.";
            if (!CharacterExists(db, character))
                return "Character not found: " + character;
            List<WTGoldAuditEvent> events = WTEconomyAudit.GetGoldHistory(character);
            int shown = Math.Min(count, events.Count);
            StringBuilder text = new StringBuilder();
            text.Append("gold ").Append(character)
                .Append(" showing ").Append(shown)
                .Append(" of ").Append(events.Count);
            for (int i = 0; i < shown; ++i)
            {
                // Reads from the end of the list, so the first printed line is the last element of
                // events.
                WTGoldAuditEvent evt = events[events.Count - 1 - i];
                // Zero and positive deltas get an explicit "+"; negative values already carry "-".
                text.Append('\n')
                    .Append(FormatTime(evt.timestampUnixMs)).Append(" ")
                    .Append(evt.delta >= 0 ? "+" : "").Append(evt.delta).Append(" ")
                    .Append(evt.goldBefore).Append("->").Append(evt.goldAfter).Append(" ")
                    .Append(evt.reason);
                // Context is cut to 40 characters and the correlation id to 12 to keep each line
                // short under the output cap.
                if (!string.IsNullOrEmpty(evt.context))
                    text.Append(" ").Append(Trim(evt.context, 40));
                if (!string.IsNullOrEmpty(evt.correlationId))
                    text.Append(" ").Append(Trim(evt.correlationId, 12));
            }
            AppendMore(text, events.Count - shown);
            return Bound(text.ToString());
        }

        /// <summary>
        /// Combines where the item sits now (inventory and equipment rows) with its lifecycle and
        /// enhancement audit trails. It reports not found only when all three are empty, so an item
        /// with audit history but no current row is still shown.
        /// </summary>
        private static string ItemHistory(string args)
        {
            string itemId;
            int count;
            string error;
            if (!TryItemAndCount(args, out itemId, out count, out error))
                return error ?? "Usage: /wtitem <ItemInstanceId> [count]";
            SQLiteConnection db = OpenDb();
            if (db == null)
                return "Database is not connected.";
            List<ItemPlace> places = FindItemPlaces(db, itemId);
            List<WTItemAuditEvent> lifecycle = WTEconomyAudit.GetItemHistory(itemId);
            List<WTEnhancementAuditEvent> enhancements = WTEconomyAudit.GetEnhancementHistory(itemId);
            if (places.Count == 0 && lifecycle.Count == 0 && enhancements.Count == 0)
                return "Item not found: " + itemId;
            StringBuilder text = new StringBuilder();
            text.Append(itemId);
            // The template name is taken from the last lifecycle event.
            if (lifecycle.Count > 0)
                text.Append(" ").Append(lifecycle[lifecycle.Count - 1].templateName);
            // epic is yes if any event in either history has the flag set.
            bool epic = false;
            for (int i = 0; i < lifecycle.Count; ++i)
                epic |= lifecycle[i].epic;
            for (int i = 0; i < enhancements.Count; ++i)
                epic |= enhancements[i].epic;
            if (epic)
                text.Append(" epic=yes");
            // This line is added when the id appears in more than one row across the two tables.
            if (places.Count > 1)
                text.Append("\nsuspicious locations=").Append(places.Count);
            for (int i = 0; i < places.Count; ++i)
            {
                text.Append("\n").Append(places[i].character).Append(" ")
                    .Append(places[i].container).Append(" slot ")
                    .Append(places[i].slot).Append(" x")
                    .Append(places[i].amount);
            }
            // Both histories use the same count, newest first, and each gets its own overflow
            // line.
            int shownLifecycle = Math.Min(count, lifecycle.Count);
            text.Append("\nlifecycle showing ").Append(shownLifecycle).Append(" of ").Append(lifecycle.Count);
            for (int i = 0; i < shownLifecycle; ++i)
            {
                WTItemAuditEvent evt = lifecycle[lifecycle.Count - 1 - i];
                text.Append('\n').Append(FormatTime(evt.timestampUnixMs))
                    .Append(" ").Append(evt.reason).Append(" ")
                    .Append(evt.ownerBefore).Append("->").Append(evt.ownerAfter)
                    .Append(" x").Append(evt.quantityBefore).Append("->").Append(evt.quantityAfter);
            }
            AppendMore(text, lifecycle.Count - shownLifecycle);
            int shownEnhancement = Math.Min(count, enhancements.Count);
            text.Append("\nenhancement showing ").Append(shownEnhancement).Append(" of ").Append(enhancements.Count);
            for (int i = 0; i < shownEnhancement; ++i)
            {
                WTEnhancementAuditEvent evt = enhancements[enhancements.Count - 1 - i];
                text.Append('\n').Append(FormatTime(evt.timestampUnixMs))
                    .Append(" +").Append(evt.enhancementBefore).Append("->+")
                    .Append(evt.enhancementAfter).Append(" ")
                    .Append(evt.outcome);
            }
            AppendMore(text, enhancements.Count - shownEnhancement);
            return Bound(text.ToString());
        }

        /// <summary>
        /// Lists snapshots from index 0 in the order returned, up to count.
        /// </summary>
        private static string SnapshotList(string args)
        {
            string character;
            int count;
            string error;
            if (!TryCharacterAndCount(args, out character, out count, out error))
                return error ?? "Usage: /wtsnapshots <character> [count]";
            SQLiteConnection db = OpenDb();
            if (db == null)
                return "Database is not connected.";
            if (!CharacterExists(db, character))
                return "Character not found: " + character;
            List<WTCharacterSnapshotInfo> snapshots = WTCharacterSnapshot.GetCharacterSnapshots(db, character);
            int shown = Math.Min(count, snapshots.Count);
            StringBuilder text = new StringBuilder();
            text.Append("snapshots ").Append(character)
                .Append(" showing ").Append(shown)
                .Append(" of ").Append(snapshots.Count);
            for (int i = 0; i < shown; ++i)
            {
                WTCharacterSnapshotInfo snapshot = snapshots[i];
                text.Append('\n').Append(snapshot.id)
                    .Append(" ").Append(FormatTime(snapshot.timestampUnixMs))
                    .Append(" gold=").Append(snapshot.gold)
                    .Append(" items=").Append(snapshot.itemCount);
            }
            AppendMore(text, snapshots.Count - shown);
            return Bound(text.ToString());
        }

        /// <summary>
        /// Summarizes a rollback preview without applying it. Diff items are bucketed by summary
        /// text: a summary starting with "added" counts as restored, exactly "removed" counts as
        /// removed, and anything else, including null read as empty, counts as a state change.
        /// </summary>
        private static string RollbackPreview(string args)
        {
            string character;
            long snapshotId;
            string error;
            if (!TryCharacterAndSnapshot(args, out character, out snapshotId, out error))
                return error ?? "Usage: /wtrollbackpreview <character> <snapshotId>";
            SQLiteConnection db = OpenDb();
            if (db == null)
                return "Database is not connected.";
            if (!CharacterExists(db, character))
                return "Character not found: " + character;
            WTRollbackPreview preview = WTCharacterSnapshot.PreviewRollback(db, character, snapshotId);
            int restored = 0, removed = 0, stateChanges = 0;
            // A null diff leaves all three counters and goldDelta at 0.
            if (preview.diff != null)
            {
                for (int i = 0; i < preview.diff.items.Count; ++i)
                {
                    string kind = preview.diff.items[i].summary ?? "";
                    if (kind.StartsWith("added", StringComparison.Ordinal))
                        ++restored;
                    else if (kind == "removed")
                        ++removed;
                    else
                        ++stateChanges;
                }
            }
            StringBuilder text = new StringBuilder();
            text.Append("preview ").Append(character)
                .Append(" snapshot=").Append(snapshotId)
                .Append("\napplyAllowed=").Append(preview.canApply ? "yes" : "no")
                .Append(" online=").Append(preview.characterOnline ? "yes" : "no");
            if (!string.IsNullOrEmpty(preview.blockReason))
                text.Append("\nblock=").Append(preview.blockReason);
            long goldDelta = preview.diff != null ? preview.diff.goldDelta : 0;
            text.Append("\ngoldDelta=").Append(goldDelta)
                .Append(" restored=").Append(restored)
                .Append(" removed=").Append(removed)
                .Append(" stateChanges=").Append(stateChanges)
                .Append(" conflicts=").Append(preview.conflicts != null ? preview.conflicts.Count : 0);
            // Fixed cap of five conflict lines, separate from ScanPrintCap.
            int conflicts = Math.Min(5, preview.conflicts != null ? preview.conflicts.Count : 0);
            for (int i = 0; i < conflicts; ++i)
            {
                WTItemOwnershipConflict conflict = preview.conflicts[i];
                text.Append("\nconflict ").Append(conflict.itemInstanceId)
                    .Append(" owner=").Append(conflict.currentOwner)
                    .Append(" ").Append(conflict.currentContainer);
            }
            // Reports how many conflicts lie beyond the five printed.
            if (preview.conflicts != null && preview.conflicts.Count > conflicts)
                text.Append("\n... ").Append(preview.conflicts.Count - conflicts).Append(" more results");
            return Bound(text.ToString());
        }

        /// <summary>
        /// The character must exist in the characters table before ScanCharacter runs.
        /// </summary>
        private static string CharacterScan(string args)
        {
            string character;
            string error;
            if (!TryCharacter(args, out character, out error))
                return error ?? "Usage: /wteconscan <character>";
            SQLiteConnection db = OpenDb();
            if (db == null)
                return "Database is not connected.";
            if (!CharacterExists(db, character))
                return "Character not found: " + character;
            return FormatCharacterScan(WTEconomyAnomalyScanner.ScanCharacter(character));
        }

        /// <summary>
        /// Items have no existence check of their own: the id is reported not found only when the
        /// scan has no anomalies and both audit histories are empty.
        /// </summary>
        private static string ItemScan(string args)
        {
            string itemId;
            string error;
            if (!TryItem(args, out itemId, out error))
                return error ?? "Usage: /wtitemscan <ItemInstanceId>";
            // The connection is only checked here; the scanner and audit calls below take no
            // connection argument.
            if (OpenDb() == null)
                return "Database is not connected.";
            WTEconomyScanReport report = WTEconomyAnomalyScanner.ScanItem(itemId);
            if (report.anomalies.Count == 0 && WTEconomyAudit.GetItemHistory(itemId).Count == 0 &&
                WTEconomyAudit.GetEnhancementHistory(itemId).Count == 0)
                return "Item not found: " + itemId;
            return FormatCharacterScan(report);
        }

        private static string DatabaseScan()
        {
            if (OpenDb() == null)
                return "Database is not connected.";
            return FormatDatabaseScan(WTEconomyAnomalyScanner.ScanDatabase());
        }

        /// <summary>
        /// The count is optional and capped at BackupMaxCount. With no database or no backup
        /// directory, the list is empty and the report reads "showing 0 of 0".
        /// </summary>
        private static string BackupList(string args)
        {
            int requested = DefaultCount, count;
            string error;
            // The whole raw string goes to TryCountToken, so "5 6" or a lone space fails as an
            // invalid count.
            if (args.Length > 0 && !TryCountToken(args, out requested, BackupMaxCount, out error))
                return error ?? "Usage: /wtbackups [count]";
            string directory = BackupDirectory();
            IReadOnlyList<string> backups = string.IsNullOrEmpty(directory)
                ? new string[0]
                : WTDatabaseBackup.ListBackups(directory);
            // Example: requesting 20 with 7 backups shows 7 and adds no overflow line.
            count = Math.Min(requested, backups.Count);
            StringBuilder text = new StringBuilder();
            text.Append("backups showing ").Append(count).Append(" of ").Append(backups.Count);
            string liveDb = LiveDatabaseFileName();
            if (liveDb.Length > 0)
                text.Append("\nlive=").Append(liveDb);
            for (int i = 0; i < count; ++i)
            {
                string path = backups[i];
                string reason = WTDatabaseBackup.DescribeBackupName(path);
                long size = 0;
                // Exceptions for one file show as 0 bytes or valid=no instead of ending the
                // listing.
                try { size = new FileInfo(path).Length; }
                catch (Exception) { size = 0; }
                bool valid = false;
                try { valid = WTDatabaseBackup.ValidateBackup(path); }
                catch (Exception) { valid = false; }
                text.Append('\n').Append(Path.GetFileName(path))
                    .Append(" ").Append(reason.Length > 0 ? reason : "unknown")
                    .Append(" bytes=").Append(size)
                    .Append(" valid=").Append(valid ? "yes" : "no");
            }
            AppendMore(text, backups.Count - count);
            return Bound(text.ToString());
        }

        /// <summary>
        /// Builds a health summary from the database singleton, the backup directory, the network
        /// manager and the audit attachment. Each part falls back to "", "none", "unknown" or false
        /// when its source is missing or throws, so the command still answers while parts are
        /// unavailable.
        /// </summary>
        public static string ServerHealth()
        {
            Database database = Database.singleton;
            bool connected = database != null && database.connection != null;
            string dbFile = "";
            string backupDirectory = "";
            bool backupWritable = false;
            int ordinaryBackups = 0, premigrationBackups = 0;
            string newestBackup = "none", newestReason = "none";
            if (database != null)
            {
                try
                {
                    // Any exception here leaves both dbFile and backupDirectory empty, so the
                    // backup section below is skipped.
                    dbFile = Path.GetFileName(database.GetDatabaseFilePath());
                    backupDirectory = WTDatabaseBackup.GetBackupDirectory(database.connection != null
                        ? database.connection.DatabasePath
                        : database.GetDatabaseFilePath());
                }
                catch (Exception) { dbFile = ""; }
            }
            if (!string.IsNullOrEmpty(backupDirectory))
            {
                // Writability is tested by creating and deleting a real probe file.
                backupWritable = ProbeWritable(backupDirectory);
                IReadOnlyList<string> backups = Directory.Exists(backupDirectory)
                    ? WTDatabaseBackup.ListBackups(backupDirectory)
                    : new string[0];
                for (int i = 0; i < backups.Count; ++i)
                {
                    string reason = WTDatabaseBackup.DescribeBackupName(backups[i]);
                    // Premigration backups and ordinary backups are counted apart; "legacy" and
                    // names with no recognized reason count in neither.
                    if (reason == "premigration") ++premigrationBackups;
                    else if (reason.Length > 0 && reason != "legacy") ++ordinaryBackups;
                    // The first entry in the listing is reported as the newest.
                    if (i == 0)
                    {
                        newestBackup = Path.GetFileName(backups[i]);
                        newestReason = reason.Length > 0 ? reason : "unknown";
                    }
                }
            }
            string startup = "unknown", saveInterval = "unknown";
            // The backup interval is a fixed literal formatted with the invariant culture, not
            // read from the manager.
            string backupInterval = 21600f.ToString(CultureInfo.InvariantCulture);
            // The as-cast gives null when the singleton is not a NetworkManagerMMO, leaving
            // startup and save interval "unknown".
            NetworkManagerMMO manager = NetworkManager.singleton as NetworkManagerMMO;
            if (manager != null)
            {
                startup = manager.ServerStartupState.ToString();
                saveInterval = manager.saveInterval.ToString(CultureInfo.InvariantCulture);
            }
            // Both flags report no when the database or the attached audit database is absent.
            bool shutdownSaved = database != null && database.ShutdownCharactersSaved;
            bool auditAttached = WTEconomyAudit.AttachedDatabase != null;
            StringBuilder text = new StringBuilder();
            text.Append("database=").Append(connected ? "connected" : "disconnected");
            if (dbFile.Length > 0) text.Append(" file=").Append(dbFile);
            text.Append("\nstartup=").Append(startup)
                .Append(" shutdownSaved=").Append(shutdownSaved ? "yes" : "no")
                .Append("\nbackupNewest=").Append(newestBackup)
                .Append(" reason=").Append(newestReason)
                .Append("\nordinaryBackups=").Append(ordinaryBackups)
                .Append(" preMigrationBackups=").Append(premigrationBackups)
                .Append(" backupWritable=").Append(backupWritable ? "yes" : "no")
                .Append("\nauditAttached=").Append(auditAttached ? "yes" : "no")
                .Append(" saveInterval=").Append(saveInterval)
                .Append(" backupInterval=").Append(backupInterval);
            return Bound(text.ToString());
        }

        /// <summary>
        /// Shared overflow line; zero or negative hidden counts add nothing.
        /// </summary>
        private static void AppendMore(StringBuilder text, int hidden)
        {
            if (hidden > 0)
                text.Append("\n... ").Append(hidden).Append(" more results");
        }

        /// <summary>
        /// Prints the first ScanPrintCap findings in list order regardless of severity, unlike
        /// FormatDatabaseScan, and computes hidden from the list length.
        /// </summary>
        private static string FormatCharacterScan(WTEconomyScanReport report)
        {
            StringBuilder text = new StringBuilder();
            text.Append("info=").Append(report.infoCount)
                .Append(" warning=").Append(report.warningCount)
                .Append(" high=").Append(report.highCount)
                .Append(" critical=").Append(report.criticalCount);
            int printed = 0;
            for (int i = 0; i < report.anomalies.Count && printed < ScanPrintCap; ++i, ++printed)
                AppendFinding(text, report.anomalies[i]);
            int hidden = report.anomalies.Count - printed;
            if (hidden > 0)
                text.Append("\n... ").Append(hidden).Append(" more results");
            return Bound(text.ToString());
        }

        /// <summary>
        /// Appends findings of one severity in list order until cap are printed and returns that
        /// number, which the caller subtracts from the total to get the hidden count.
        /// </summary>
        private static int AppendSeverity(StringBuilder text, WTEconomyScanReport report, WTEconomyAnomalySeverity severity, int cap)
        {
            int printed = 0;
            for (int i = 0; i < report.anomalies.Count && printed < cap; ++i)
            {
                if (report.anomalies[i].severity != severity)
                    continue;
                AppendFinding(text, report.anomalies[i]);
                ++printed;
            }
            return printed;
        }

        /// <summary>
        /// One line per finding; the snapshot is omitted when 0, correlation ids are cut to 24
        /// characters and evidence to 80.
        /// </summary>
        private static void AppendFinding(StringBuilder text, WTEconomyAnomaly finding)
        {
            text.Append('\n').Append(finding.severity).Append(" ")
                .Append(finding.kind).Append(" ").Append(finding.type);
            if (!string.IsNullOrEmpty(finding.itemInstanceId))
                text.Append(" item=").Append(finding.itemInstanceId);
            if (finding.snapshotId != 0)
                text.Append(" snapshot=").Append(finding.snapshotId);
            if (!string.IsNullOrEmpty(finding.correlationIds))
                text.Append(" ").Append(Trim(finding.correlationIds, 24));
            if (!string.IsNullOrEmpty(finding.evidence))
                text.Append(" ").Append(Trim(finding.evidence, 80));
        }

        /// <summary>
        /// Exactly one token matching CharacterNamePattern succeeds; no token, extra tokens or an
        /// invalid name set "Invalid character.".
        /// </summary>
        private static bool TryCharacter(string args, out string character, out string error)
        {
            character = "";
            error = null;
            string[] parts = Split(args);
            if (parts.Length != 1 || !CharacterNamePattern.IsMatch(parts[0]))
            {
                error = "Invalid character.";
                return false;
            }
            character = parts[0];
            return true;
        }

        /// <summary>
        /// The optional second token goes through TryCountToken: "/wtgold Bob 500" gives count 100,
        /// and "/wtgold Bob x" gives "Invalid count.".
        /// </summary>
        private static bool TryCharacterAndCount(string args, out string character, out int count, out string error)
        {
            character = "";
            count = DefaultCount;
            error = null;
            string[] parts = Split(args);
            if (parts.Length < 1 || parts.Length > 2 || !CharacterNamePattern.IsMatch(parts[0]))
            {
                error = "Invalid character.";
                return false;
            }
            character = parts[0];
            if (parts.Length == 2 && !TryCountToken(parts[1], out count, MaxCount, out error))
                return false;
            return true;
        }

        private static bool TryItem(string args, out string itemId, out string error)
        {
            itemId = "";
            error = null;
            string[] parts = Split(args);
            if (parts.Length != 1 || !ItemIdPattern.IsMatch(parts[0]))
            {
                error = "Invalid ItemInstanceId.";
                return false;
            }
            itemId = parts[0];
            return true;
        }

        /// <summary>
        /// Item counterpart of TryCharacterAndCount. A second token not starting with a digit gets
        /// the id error text; a digit-led token that still fails to parse, such as "5a", gets
        /// "Invalid count.".
        /// </summary>
        private static bool TryItemAndCount(string args, out string itemId, out int count, out string error)
        {
            itemId = "";
            count = DefaultCount;
            error = null;
            string[] parts = Split(args);
            if (parts.Length < 1 || parts.Length > 2 || !ItemIdPattern.IsMatch(parts[0]))
            {
                error = "Invalid ItemInstanceId.";
                return false;
            }
            itemId = parts[0];
            if (parts.Length == 2)
            {
                if (parts[1].Length == 0 || parts[1][0] < '0' || parts[1][0] > '9')
                {
                    error = "Invalid ItemInstanceId.";
                    return false;
                }
                if (!TryCountToken(parts[1], out count, MaxCount, out error))
                    return false;
            }
            return true;
        }

        /// <summary>
        /// Exactly two tokens. NumberStyles.None accepts plain digits only, so signs and separators
        /// fail; "0" fails the &gt;= 1 check. character is assigned only after both checks pass.
        /// </summary>
        private static bool TryCharacterAndSnapshot(string args, out string character, out long snapshotId, out string error)
        {
            character = "";
            snapshotId = 0;
            error = null;
            string[] parts = Split(args);
            if (parts.Length != 2 || !CharacterNamePattern.IsMatch(parts[0]))
            {
                error = "Usage: /wtrollbackpreview <character> <snapshotId>";
                return false;
            }
            if (!long.TryParse(parts[1], NumberStyles.None, CultureInfo.InvariantCulture, out snapshotId) || snapshotId < 1)
            {
                error = "Invalid snapshot ID.";
                return false;
            }
            character = parts[0];
            return true;
        }

        /// <summary>
        /// Zero, unparsable and overflowing tokens fail and leave count at DefaultCount; values
        /// above max are clamped, so with max 20 "35" gives 20.
        /// </summary>
        private static bool TryCountToken(string token, out int count, int max, out string error)
        {
            count = DefaultCount;
            error = null;
            int parsed;
            if (!int.TryParse(token, NumberStyles.None, CultureInfo.InvariantCulture, out parsed) || parsed < 1)
            {
                error = "Invalid count.";
                return false;
            }
            count = parsed > max ? max : parsed;
            return true;
        }

        /// <summary>
        /// Splits on spaces only and drops empty entries, so repeated spaces are ignored but tabs
        /// stay inside tokens, where the pattern checks reject them.
        /// </summary>
        private static string[] Split(string args)
        {
            if (string.IsNullOrWhiteSpace(args))
                return new string[0];
            return args.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
        }

        /// <summary>
        /// Null when there is no Database or it has no connection; handlers answer "Database is not
        /// connected." on null.
        /// </summary>
        private static SQLiteConnection OpenDb()
        {
            return Database.singleton != null ? Database.singleton.connection : null;
        }

        /// <summary>
        /// The name is passed as a bound parameter, not placed in the SQL text.
        /// </summary>
        private static bool CharacterExists(SQLiteConnection db, string character)
        {
            return db.ExecuteScalar<int>("SELECT COUNT(*) FROM characters WHERE name=?", character) > 0;
        }

        /// <summary>
        /// Counts the character's slots whose item name is neither NULL nor empty. table is placed
        /// into the SQL text, so it must be a fixed table name, as in CharacterSummary.
        /// </summary>
        private static int Occupied(SQLiteConnection db, string table, string character)
        {
            return db.ExecuteScalar<int>("SELECT COUNT(*) FROM " + table + " WHERE character=? AND name IS NOT NULL AND name != ''", character);
        }

        /// <summary>
        /// Inventory rows come before equipment rows in the result.
        /// </summary>
        private static List<ItemPlace> FindItemPlaces(SQLiteConnection db, string itemId)
        {
            List<ItemPlace> places = new List<ItemPlace>();
            AppendPlaces(db, places, "character_inventory", "inventory", itemId);
            AppendPlaces(db, places, "character_equipment", "equipment", itemId);
            return places;
        }

        /// <summary>
        /// Maps each row holding this instance id to an ItemPlace tagged with the given container
        /// label; a null character becomes empty.
        /// </summary>
        private static void AppendPlaces(SQLiteConnection db, List<ItemPlace> places, string table, string container, string itemId)
        {
            List<character_item_place> rows = db.Query<character_item_place>(
                "SELECT character, slot, amount FROM " + table + " WHERE itemInstanceId=?", itemId);
            for (int i = 0; i < rows.Count; ++i)
            {
                places.Add(new ItemPlace
                {
                    character = rows[i].character ?? "",
                    container = container,
                    slot = rows[i].slot,
                    amount = rows[i].amount
                });
            }
        }

        /// <summary>
        /// Uses the open connection's path if there is one, else the configured file path; any
        /// exception yields "", which BackupList treats as having no backups.
        /// </summary>
        private static string BackupDirectory()
        {
            Database database = Database.singleton;
            if (database == null)
                return "";
            try
            {
                return WTDatabaseBackup.GetBackupDirectory(database.connection != null
                    ? database.connection.DatabasePath
                    : database.GetDatabaseFilePath());
            }
            catch (Exception)
            {
                return "";
            }
        }

        /// <summary>
        /// Same path choice as BackupDirectory, but returns only the file name; "" on no database
        /// or on an exception, and BackupList then omits the live line.
        /// </summary>
        private static string LiveDatabaseFileName()
        {
            Database database = Database.singleton;
            if (database == null)
                return "";
            try
            {
                return Path.GetFileName(database.connection != null
                    ? database.connection.DatabasePath
                    : database.GetDatabaseFilePath());
            }
            catch (Exception)
            {
                return "";
            }
        }

        /// <summary>
        /// A missing directory or any exception gives false; a delete that fails after a successful
        /// write also returns false.
        /// </summary>
        private static bool ProbeWritable(string directory)
        {
            try
            {
                if (!Directory.Exists(directory)) return false;
                string probe = Path.Combine(directory, ".wt_write_probe");
                File.WriteAllText(probe, "ok");
                File.Delete(probe);
                return true;
            }
            catch (Exception) { return false; }
        }

        /// <summary>
        /// Non-positive timestamps print as "0"; others print as UTC to the second, for example
        /// 1000 -&gt; 1970-01-01 00:00:01Z.
        /// </summary>
        private static string FormatTime(long unixMs)
        {
            if (unixMs <= 0)
                return "0";
            return DateTimeOffset.FromUnixTimeMilliseconds(unixMs).UtcDateTime.ToString("yyyy-MM-dd HH:mm:ss'Z'", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Null becomes ""; longer strings are cut to max characters with no marker, so max 12 on a
        /// 20-character id keeps its first 12.
        /// </summary>
        private static string Trim(string value, int max)
        {
            if (string.IsNullOrEmpty(value) || value.Length <= max)
                return value ?? "";
            return value.Substring(0, max);
        }

        /// <summary>
        /// The cut is by character count and can fall mid-line or mid-word.
        /// </summary>
        private static string Bound(string text)
        {
            if (text == null)
                return "";
            if (text.Length <= MaxOutputCharacters)
                return text;
            return text.Substring(0, MaxOutputCharacters) + "\n... truncated";
        }
    }
}
