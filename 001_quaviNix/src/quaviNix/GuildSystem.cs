/*
 * Holds every loaded Clan in one static dictionary and carries out the Clan actions: founding,
 * joining, kicking, leaving, and mirroring a character delete. Each action first checks the
 * permission rules on the Guild struct (CanInvite, CanKick, CanLeave). Because Guild is a value
 * type, an action builds an updated copy with a new members array, stores that copy under the same
 * key, and pushes it to every online member through ApplyClanState. SetGuildOnline and
 * ApplyCharacterDeleted change memory and broadcast, but write nothing to the database.
 */
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace quaviNix
{
    /// <summary>
    /// Server-side Clan registry. Loaded Clans are kept by exact name; every membership change is
    /// saved through Database first and applied to memory and the online members only after the
    /// write succeeded.
    /// </summary>
    public static class GuildSystem
    {
        /// <summary>
        /// IsValidGuildName enforces this, so a valid name has 1 to 16 characters.
        /// </summary>
        public const int NameMaxLength = 16;
        /// <summary>
        /// Used for new Clans and as the fallback for broken stored capacities.
        /// </summary>
        public const int DefaultCapacity = 10;

        /// <summary>
        /// Keys are names with their stored casing. Only TryGetLoadedClan falls back to matching by
        /// canonical form; the other methods need the exact key.
        /// </summary>
        public static readonly Dictionary<string, Guild> guilds = new Dictionary<string, Guild>();

        // Same alphabet as character names, so "/wtclan <name>" can always address a Clan.
        static readonly Regex NamePattern = new Regex("^[a-zA-Z0-9_]+$");

        public static bool IsValidGuildName(string guildName)
        {
            // For example, "Wolf_Pack7" is valid, "Wolf Pack" fails on the space, and a
            // 17-character name fails on length.
            return !string.IsNullOrEmpty(guildName) &&
                   guildName.Length <= NameMaxLength &&
                   NamePattern.IsMatch(guildName);
        }

        // Unique key for a Clan name: "Wolves" and "WOLVES" are the same Clan.
        public static string CanonicalGuildName(string guildName)
        {
            // A null name becomes "", and "  wolves " becomes "WOLVES".
            return (guildName ?? "").Trim().ToUpperInvariant();
        }

        // Rows written before capacity existed, or with a broken value, get the default.
        public static int SanitizeCapacity(int capacity)
        {
            // For example, 0 and -3 both become 10, while 25 is kept.
            return capacity > 0 ? capacity : DefaultCapacity;
        }

        public static void RememberLoadedGuild(Guild guild)
        {
            // A nameless Guild means no Clan, so it is not stored. Loading the same name again
            // replaces the earlier entry.
            if (!string.IsNullOrEmpty(guild.name))
                guilds[guild.name] = guild;
        }

        // Exact name first, then any casing of it.
        public static bool TryGetLoadedClan(string guildName, out Guild guild)
        {
            // The exact-key hit is a single lookup; only a miss costs the linear scan over all
            // loaded Clans below.
            if (!string.IsNullOrEmpty(guildName) && guilds.TryGetValue(guildName, out guild))
                return true;
            string canonical = CanonicalGuildName(guildName);
            foreach (Guild loaded in guilds.Values)
            {
                if (CanonicalGuildName(loaded.name) == canonical)
                {
                    guild = loaded;
                    return true;
                }
            }
            // The out value must be set on every path, and Empty is the value meaning no Clan.
            guild = Guild.Empty;
            return false;
        }

        // Mirrors a committed character delete: the Master's delete disbands, anyone else leaves.
        public static void ApplyCharacterDeleted(string guildName, string characterName, bool masterDisband)
        {
            // This matches the exact key only, with no fallback by casing. A null name becomes "",
            // which is never a key, because RememberLoadedGuild skips nameless Clans.
            if (!guilds.TryGetValue(guildName ?? "", out Guild guild)) return;
            if (masterDisband)
            {
                // Disbanding only drops the cached entry. No member is sent Empty from here.
                guilds.Remove(guildName);
                return;
            }
            guilds[guildName] = WithoutMember(guild, characterName);
            BroadcastChanges(guilds[guildName]);
        }

        public static bool CreateGuild(Player creator, string guildName, long price, out string failure)
        {
            failure = "";
            Database database = Database.singleton;
            // The checks run in order and only the first failure sets the message; the name is
            // checked for being taken only when the database is reachable.
            if (!IsValidGuildName(guildName))
                failure = "Clan names are 1 to " + NameMaxLength + " letters, digits or underscores.";
            else if (creator.gold < price)
                failure = "You need " + CurrencyFormatter.Format(price) + " to found a Clan.";
            else if (database == null || database.connection == null)
                failure = "Clans are not available right now.";
            else if (database.ClanCanonicalExists(guildName))
                failure = "That Clan name is already taken.";
            if (failure.Length > 0) return false;

            // The founder is the only member, with Master rank, so CanLeave later lets them leave
            // and disband the Clan.
            Guild guild = new Guild
            {
                name = guildName,
                notice = "",
                capacity = DefaultCapacity,
                members = new[]
                {
                    new GuildMember { name = creator.name, level = creator.level.current, online = true, rank = GuildRank.Master }
                }
            };
            // Gold, Clan rows and the audit row commit together.
            if (!database.TryCommitNewClan(creator.name, creator.account, creator.gold, price, guild, out long goldAfter))
            {
                failure = "The Clan could not be founded.";
                return false;
            }
            // The committed balance is mirrored without a second audit row; the commit wrote it.
            ElriTec.WTEconomyAudit.BeginDirectGoldSuppression();
            // The finally block ends the suppression even if the gold setter throws.
            try { creator.gold = goldAfter; }
            finally { ElriTec.WTEconomyAudit.EndDirectGoldSuppression(); }

            // Cached under the name exactly as typed, which is the key later exact lookups must
            // use.
            guilds[guild.name] = guild;
            creator.guild.ApplyClanState(guild);
            return true;
        }

        public static ClanJoinResult AddToGuild(string guildName, string requester, string newMember, int level)
        {
            // CanInvite already refuses a requester below Vice, self-invites, existing members and
            // a full Clan.
            if (!guilds.TryGetValue(guildName ?? "", out Guild guild) || !guild.CanInvite(requester, newMember))
                return ClanJoinResult.Rejected;
            // A member of another Clan would be moved out of it by the write, so that is refused.
            if (Database.singleton != null && Database.singleton.CharacterInClan(newMember))
                return ClanJoinResult.Rejected;

            // The new array is built from a copy, so the cached Clan stays untouched if the save
            // fails.
            List<GuildMember> members = new List<GuildMember>(guild.members);
            members.Add(new GuildMember { name = newMember, level = level, online = true, rank = GuildRank.Member });
            Guild updated = guild;
            updated.members = members.ToArray();
            // A failed write is reported apart from a refusal, so the caller can tell a rule from
            // a storage error.
            if (!Save(updated)) return ClanJoinResult.PersistenceFailed;

            guilds[guildName] = updated;
            BroadcastChanges(updated);
            return ClanJoinResult.Joined;
        }

        public static bool KickFromGuild(string guildName, string requester, string member)
        {
            if (!guilds.TryGetValue(guildName ?? "", out Guild guild) || !guild.CanKick(requester, member))
                return false;
            Guild updated = WithoutMember(guild, member);
            if (!Save(updated)) return false;

            guilds[guildName] = updated;
            // The removed member gets Empty on its own, because BroadcastChanges only reaches the
            // members who remain.
            BroadcastTo(member, Guild.Empty);
            BroadcastChanges(updated);
            return true;
        }

        public static bool LeaveGuild(string guildName, string member)
        {
            if (!guilds.TryGetValue(guildName ?? "", out Guild guild) || !guild.CanLeave(member))
                return false;

            // The last member leaving disbands the Clan.
            if (guild.members.Length == 1)
            {
                // With no rows left, the Clan record is deleted rather than saved with an empty
                // member list.
                if (Database.singleton == null || !Database.singleton.RemoveGuild(guildName)) return false;
                guilds.Remove(guildName);
                BroadcastTo(member, Guild.Empty);
                return true;
            }

            Guild updated = WithoutMember(guild, member);
            if (!Save(updated)) return false;
            guilds[guildName] = updated;
            BroadcastTo(member, Guild.Empty);
            BroadcastChanges(updated);
            return true;
        }

        // Online state and level are display data only; they are not saved.
        public static void SetGuildOnline(string guildName, string member, bool online, int level)
        {
            if (!guilds.TryGetValue(guildName ?? "", out Guild guild)) return;
            int index = guild.GetMemberIndex(member);
            if (index == -1) return;
            // Every copy of the struct shares one members array; cloning keeps copies handed out
            // earlier unchanged.
            GuildMember[] members = (GuildMember[])guild.members.Clone();
            members[index].online = online;
            members[index].level = level;
            guild.members = members;
            guilds[guildName] = guild;
            BroadcastChanges(guild);
        }

        /// <summary>
        /// The parameter is a copy, so replacing its members leaves the caller's Guild untouched.
        /// Every row with that name is dropped.
        /// </summary>
        static Guild WithoutMember(Guild guild, string member)
        {
            List<GuildMember> members = new List<GuildMember>();
            if (guild.members != null)
                foreach (GuildMember row in guild.members)
                    if (row.name != member) members.Add(row);
            guild.members = members.ToArray();
            return guild;
        }

        static bool Save(Guild guild)
        {
            // A missing database or connection counts as a failed write, so callers leave memory
            // unchanged.
            return Database.singleton != null && Database.singleton.connection != null &&
                   Database.singleton.SaveGuild(guild);
        }

        static void BroadcastChanges(Guild guild)
        {
            if (guild.members == null) return;
            foreach (GuildMember member in guild.members)
                BroadcastTo(member.name, guild);
        }

        static void BroadcastTo(string member, Guild guild)
        {
            // Members who are offline, or have no guild component, are skipped quietly.
            if (Player.onlinePlayers.TryGetValue(member ?? "", out Player player) && player != null && player.guild != null)
                player.guild.ApplyClanState(guild);
        }
    }
}
