/*
 * Keeps one player's Clan state on the server and passes its Clan commands to GuildSystem, which
 * does the founding, joining, leaving and kicking. The synced guild value is meant to be set
 * through ApplyClanState, which on the server also updates the public Clan name. Starting and
 * stopping on the server report the member online or offline together with his level. An
 * invitation runs in two steps: the inviter writes his name into the invitee's inviteFrom, and the
 * invitee's accept reads it, clears it and asks GuildSystem to add him to the inviter's Clan.
 */
using Mirror;
using UnityEngine;

namespace quaviNix
{
    /// <summary>
    /// Clan membership of one player: founding a Clan for gold, invitations, leaving and kicking.
    /// The full Clan goes to the member himself; other players only see the public Clan name that
    /// WTClanPublicIdentity carries.
    /// </summary>
    [DisallowMultipleComponent]
    public class PlayerGuild : NetworkBehaviour
    {
        [Header("Components")]
        public Player player;

        [SyncVar, HideInInspector] public Guild guild;

        // Name of the member whose invitation waits for an answer, empty if none.
        [SyncVar, HideInInspector] public string inviteFrom = "";

        [Header("Invitations")]
        [Tooltip("Seconds before the same player can send the next invitation.")]
        public float inviteWaitSeconds = 3;

        [Header("Founding")]
        [Tooltip("Gold (in bronze) it costs to found a Clan.")]
        public long creationPrice = 10 * CurrencyFormatter.BronzePerGold;

        void Awake()
        {
            if (player == null) player = GetComponent<Player>();
        }

        public bool InGuild()
        {
            // Membership rests on the Clan name alone, so a default Guild with a null or empty
            // name means no Clan.
            return !string.IsNullOrEmpty(guild.name);
        }

        // Every Clan change of this player goes through here, so the public name always follows.
        public void ApplyClanState(Guild value)
        {
            guild = value;
            // On a client the call only sets the local field and leaves the public name alone.
            if (NetworkServer.active)
            {
                ElriTec.WTClanPublicIdentity identity = GetComponent<ElriTec.WTClanPublicIdentity>();
                if (identity != null) identity.SetPublicClanName(value.name);
            }
        }

        // Observers read the public name; without that component the own Clan is all there is.
        public string PublicClanName()
        {
            ElriTec.WTClanPublicIdentity identity = GetComponent<ElriTec.WTClanPublicIdentity>();
            // Once the component exists, its value is used even when empty, so the own Clan name
            // is not a fallback then.
            if (identity != null) return identity.publicClanName ?? "";
            return guild.name ?? "";
        }

        public bool ShowsPublicClan()
        {
            return !string.IsNullOrEmpty(PublicClanName());
        }

        public override void OnStartServer()
        {
            base.OnStartServer();
            // The online report is sent only if the Clan was already set when the server object
            // starts.
            if (InGuild()) GuildSystem.SetGuildOnline(guild.name, name, true, player.level.current);
        }

        public override void OnStopServer()
        {
            // The offline report comes before the base call, while the guild value is still set.
            if (InGuild()) GuildSystem.SetGuildOnline(guild.name, name, false, player.level.current);
            base.OnStopServer();
        }

        // founding ////////////////////////////////////////////////////////////
        [Command]
        public void CmdCreate(string guildName)
        {
            // Dead players and players already in a Clan cannot found one, and a refused founding
            // sends GuildSystem's reason to the player's own chat.
            if (InGuild() || player.health.current <= 0) return;
            if (!GuildSystem.CreateGuild(player, guildName, creationPrice, out string failure))
                player.chat.TargetMsgInfo(failure);
        }

        // invitations /////////////////////////////////////////////////////////
        [Command]
        public void CmdInviteTarget()
        {
            // The risky-action time doubles as the invitation cooldown.
            if (!InGuild() || NetworkTime.time < player.nextRiskyActionTime) return;
            if (!(player.target is Player other) || other.guild.InGuild()) return;
            if (!guild.CanInvite(name, other.name)) return;
            if (Utils.ClosestDistance(player, other) > player.interactionRange) return;

            // Only one invitation can wait, so a newer one overwrites the older.
            other.guild.inviteFrom = name;
            player.nextRiskyActionTime = NetworkTime.time + inviteWaitSeconds;
        }

        [Command]
        public void CmdInviteAccept()
        {
            string inviter = inviteFrom;
            // The invitation is cleared before any check, so a failed accept still uses it up.
            inviteFrom = "";
            if (InGuild() || !Player.onlinePlayers.TryGetValue(inviter ?? "", out Player sender) ||
                sender == null || !sender.guild.InGuild()) return;

            // The player joins the Clan the inviter is in now, and a successful result sends no
            // message.
            ClanJoinResult result = GuildSystem.AddToGuild(sender.guild.guild.name, sender.name, name, player.level.current);
            if (result == ClanJoinResult.PersistenceFailed)
                player.chat.TargetMsgInfo("The Clan could not be joined right now.");
            else if (result == ClanJoinResult.Rejected)
                player.chat.TargetMsgInfo("The Clan invitation is no longer valid.");
        }

        [Command]
        public void CmdInviteDecline()
        {
            inviteFrom = "";
        }

        // membership //////////////////////////////////////////////////////////
        [Command]
        public void CmdLeave()
        {
            // CanLeave only picks the message after a failed leave: true means a storage problem,
            // false means a Clan Master who still has members.
            if (InGuild() && !GuildSystem.LeaveGuild(guild.name, name))
                player.chat.TargetMsgInfo(guild.CanLeave(name)
                    ? "The Clan could not be left right now."
                    : "A Clan Master cannot leave while other members remain.");
        }

        [Command]
        public void CmdKick(string memberName)
        {
            // The kicking player's own name goes along with the target, and nothing is sent back
            // to him from here.
            if (InGuild()) GuildSystem.KickFromGuild(guild.name, name, memberName);
        }
    }
}
