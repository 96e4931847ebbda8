/*
 * Runs one player's chat. OnSubmit on the client checks typed text for ignore-list commands first,
 * then the personal DPS command, then /wt verbs. Any other text goes to WTChatRouting.Plan, which
 * switches the channel, shows a local info line or sends. Send applies per-channel client checks
 * and calls a Cmd method; the server checks the text again and delivers by ClientRpc for local
 * chat or by TargetRpc on each recipient's PlayerChat. Receivers build a ChatMessage from the
 * channel's identifier and prefab for UIChat.singleton. The ignore list is loaded for the local
 * player and saved under its name.
 */
using System;
using System.Collections.Generic;
using ElriTec;
using Mirror;
using UnityEngine;

namespace quaviNix
{
    /// <summary>
    /// Chat of one player. Typed input is planned by WTChatRouting (local, party, clan, global,
    /// whisper, reply); /ignore lists, the personal DPS command and the game master /wt verbs are
    /// handled before that. The server delivers each message to its recipients, whose chat
    /// window shows it.
    /// </summary>
    [DisallowMultipleComponent]
    public class PlayerChat : NetworkBehaviour
    {
        [Header("Components")]
        public Player player;

        // Whisper identifiers carry "TO"/"FROM": WTChatIgnore tells outgoing whispers by "TO".
        [Header("Channels")]
        public ChannelInfo whisperChannel = new ChannelInfo("/w", " (TO)", " (FROM)", null);
        public ChannelInfo localChannel = new ChannelInfo("/l", "", "", null);
        public ChannelInfo partyChannel = new ChannelInfo("/p", " (Party)", " (Party)", null);
        public ChannelInfo guildChannel = new ChannelInfo("/g", " (Clan)", " (Clan)", null);
        public ChannelInfo globalChannel = new ChannelInfo("/gl", " (Global)", " (Global)", null);
        public ChannelInfo infoChannel = new ChannelInfo("", "(Info)", "(Info)", null);
        public ChannelInfo lootChannel = new ChannelInfo("", "(Loot)", "(Loot)", null);

        /// <summary>
        /// Compared with the lowercased first word, so /DPS also matches.
        /// </summary>
        public const string PersonalDpsCommand = "/dps";

        // Where plain typed text goes, as the input row shows it.
        [HideInInspector] public WTChatOutgoing channel = WTChatOutgoing.Local;
        /// <summary>
        /// Target of the current whisper channel, passed to WTChatRouting both for the label and
        /// for planning.
        /// </summary>
        [HideInInspector] public string whisperTarget = "";
        /// <summary>
        /// Sender of the latest incoming whisper from a player who is not ignored; Plan receives it
        /// for replies.
        /// </summary>
        [HideInInspector] public string lastIncomingWhisper = "";
        /// <summary>
        /// NetworkTime of the last accepted global send, -1 before any; TryConsumeGlobal takes it
        /// and writes the new value through its out parameter.
        /// </summary>
        double lastGlobalSent = -1;

        /// <summary>
        /// Kept private and exposed read-only, so changes go through ApplyIgnored, which also saves
        /// and raises the change event.
        /// </summary>
        readonly List<string> ignoredPlayers = new List<string>();
        public IReadOnlyList<string> IgnoredPlayers => ignoredPlayers;

        /// <summary>
        /// Static events: a listener hears every PlayerChat that raises them.
        /// </summary>
        public static event Action IgnoredPlayersChanged;
        public static event Action<WTPersonalDpsChatCommand> onPersonalDpsCommand;

        public string ChannelLabel => WTChatRouting.Label(channel, whisperTarget);

        void Awake()
        {
            if (player == null) player = GetComponent<Player>();
        }

        public override void OnStartLocalPlayer()
        {
            base.OnStartLocalPlayer();
            // Cleared before loading so that a restarted local player does not keep an earlier
            // list.
            ignoredPlayers.Clear();
            ignoredPlayers.AddRange(WTChatIgnore.Load(name));
            IgnoredPlayersChanged?.Invoke();
        }

        // input ///////////////////////////////////////////////////////////////
        [Client]
        public void OnSubmit(string text)
        {
            // Blank input is dropped before any command check.
            if (string.IsNullOrWhiteSpace(text)) return;
            string trimmed = text.Trim();

            // Ignore commands are checked first, against the online names, so a handled ignore
            // command never reaches the other verbs.
            WTIgnoreResult ignore = WTChatIgnore.Apply(trimmed, name, Player.onlinePlayers.Keys, ignoredPlayers);
            if (ignore.handled)
            {
                if (ignore.changed) ApplyIgnored(ignore.names);
                if (!string.IsNullOrEmpty(ignore.info)) AddMsgInfo(ignore.info);
                return;
            }

            int space = trimmed.IndexOf(' ');
            // The verb is the first word lowercased, and rest is the trimmed text after the first
            // space: '/DPS  reset' gives '/dps' and 'reset'.
            string verb = (space < 0 ? trimmed : trimmed.Substring(0, space)).ToLowerInvariant();
            string rest = space < 0 ? "" : trimmed.Substring(space + 1).Trim();
            if (verb == PersonalDpsCommand)
            {
                // Any argument other than reset, including none, toggles.
                onPersonalDpsCommand?.Invoke(rest.Equals("reset", StringComparison.OrdinalIgnoreCase)
                    ? WTPersonalDpsChatCommand.Reset
                    : WTPersonalDpsChatCommand.Toggle);
                return;
            }
            // Every /wt verb goes to the server, which alone decides who may use it.
            if (verb.StartsWith("/wt"))
            {
                // Substring(1) drops the leading slash, so '/wtfoo' is sent as 'wtfoo'.
                player.gameMasterTool.CmdRunDiagnostic(verb.Substring(1), rest);
                return;
            }

            // Switch changes the channel without sending; Send also makes the planned channel
            // current before sending.
            WTChatPlan plan = WTChatRouting.Plan(trimmed, channel, whisperTarget, lastIncomingWhisper);
            switch (plan.action)
            {
                case WTChatAction.Switch:
                    channel = plan.channel;
                    whisperTarget = plan.whisperTarget;
                    break;
                case WTChatAction.ClientInfo:
                    AddMsgInfo(plan.info);
                    break;
                case WTChatAction.Send:
                    channel = plan.channel;
                    whisperTarget = plan.whisperTarget;
                    Send(plan);
                    break;
            }
        }

        [Client]
        void Send(WTChatPlan plan)
        {
            string info;
            switch (plan.channel)
            {
                case WTChatOutgoing.Party:
                    // Party and clan refusals show the returned info text locally and send
                    // nothing.
                    if (!WTChatRouting.AllowPartySend(player.party.InParty(), out info)) { AddMsgInfo(info); return; }
                    CmdMsgParty(plan.message);
                    break;
                case WTChatOutgoing.Clan:
                    if (!WTChatRouting.AllowClanSend(player.guild.InGuild(), OnlineClanMembers(), out info)) { AddMsgInfo(info); return; }
                    CmdMsgGuild(plan.message);
                    break;
                case WTChatOutgoing.Global:
                    // On refusal the message is dropped, not queued, and only the info line
                    // appears.
                    if (!WTChatRouting.TryConsumeGlobal(NetworkTime.time, lastGlobalSent, out lastGlobalSent))
                    {
                        AddMsgInfo("You can send one global message per second.");
                        return;
                    }
                    CmdMsgGlobal(plan.message);
                    break;
                case WTChatOutgoing.Whisper:
                    // Whispers have no client check; the server resolves the name and reports an
                    // offline target.
                    CmdMsgWhisper(plan.whisperTarget, plan.message);
                    break;
                // Any other channel, Local included, is sent as local chat.
                default:
                    CmdMsgLocal(plan.message);
                    break;
            }
        }

        // Online members other than this player, as the synced Clan shows them.
        int OnlineClanMembers()
        {
            // Counts members other than this player, so a clan with no one else online gives 0.
            int count = 0;
            if (player.guild.guild.members != null)
                foreach (GuildMember member in player.guild.guild.members)
                    if (member.online && member.name != name) ++count;
            return count;
        }

        // ignore list /////////////////////////////////////////////////////////
        [Client]
        public void ToggleIgnored(string playerName)
        {
            // A listed name is removed and any other is added; the info text is shown even when
            // nothing changed.
            WTIgnoreResult result = WTChatIgnore.Contains(ignoredPlayers, playerName)
                ? WTChatIgnore.Remove(name, playerName, ignoredPlayers)
                : WTChatIgnore.Add(name, playerName, ignoredPlayers);
            if (result.changed) ApplyIgnored(result.names);
            if (!string.IsNullOrEmpty(result.info)) AddMsgInfo(result.info);
        }

        void ApplyIgnored(List<string> names)
        {
            ignoredPlayers.Clear();
            ignoredPlayers.AddRange(names);
            // Saved after every change, so the stored list matches the one in memory.
            WTChatIgnore.Save(name, ignoredPlayers);
            IgnoredPlayersChanged?.Invoke();
        }

        // sending (server) ////////////////////////////////////////////////////
        static bool Valid(string message)
        {
            // Each Cmd checks the text here on the server, whatever the client did.
            return WTChatRouting.MessageOk(message, WTChatRouting.MaxLength);
        }

        [Command]
        void CmdMsgLocal(string message)
        {
            // A ClientRpc on this player's object reaches every client, and each one shows the
            // line.
            if (Valid(message)) RpcMsgLocal(name, message);
        }

        [Command]
        void CmdMsgParty(string message)
        {
            if (!Valid(message) || !player.party.InParty()) return;
            // Each online member, the sender included if listed, gets a TargetRpc on their own
            // PlayerChat, so only their client shows it.
            foreach (string member in player.party.party.members)
                if (Player.onlinePlayers.TryGetValue(member, out Player recipient) && recipient != null)
                    recipient.chat.TargetMsgParty(name, message);
        }

        [Command]
        void CmdMsgGuild(string message)
        {
            if (!Valid(message) || !player.guild.InGuild() || player.guild.guild.members == null) return;
            // Offline members fail the onlinePlayers lookup and are skipped.
            foreach (GuildMember member in player.guild.guild.members)
                if (Player.onlinePlayers.TryGetValue(member.name, out Player recipient) && recipient != null)
                    recipient.chat.TargetMsgGuild(name, message);
        }

        [Command]
        void CmdMsgGlobal(string message)
        {
            if (!Valid(message)) return;
            // Each name from GlobalRecipients is looked up again, and one with no live player is
            // skipped.
            foreach (string recipientName in WTChatRouting.GlobalRecipients(Player.onlinePlayers.Keys))
                if (Player.onlinePlayers.TryGetValue(recipientName, out Player recipient) && recipient != null)
                    recipient.chat.TargetMsgGlobal(name, message);
        }

        [Command]
        void CmdMsgWhisper(string target, string message)
        {
            if (!Valid(message)) return;
            // The resolved name may differ from the typed one; the sender's echo uses the resolved
            // name.
            string resolved = WTChatRouting.ResolveOnlineName(target, Player.onlinePlayers.Keys, out string error);
            if (resolved == null || !Player.onlinePlayers.TryGetValue(resolved, out Player recipient) || recipient == null)
            {
                // Without an error text from resolution, the sender gets a default offline notice.
                TargetMsgInfo(string.IsNullOrEmpty(error) ? target + " is not online." : error);
                return;
            }
            // The recipient gets a FROM line naming the sender, and the sender gets a TO line
            // naming the resolved recipient.
            recipient.chat.TargetMsgWhisperFrom(name, message);
            TargetMsgWhisperTo(resolved, message);
        }

        // receiving (client) //////////////////////////////////////////////////
        [ClientRpc]
        void RpcMsgLocal(string sender, string message)
        {
            AddMessage(new ChatMessage(sender, localChannel.identifierIn, message, "", localChannel.textPrefab, WTChatCategory.Local));
        }

        [TargetRpc]
        void TargetMsgParty(string sender, string message)
        {
            AddMessage(new ChatMessage(sender, partyChannel.identifierIn, message, "", partyChannel.textPrefab, WTChatCategory.Party));
        }

        [TargetRpc]
        void TargetMsgGuild(string sender, string message)
        {
            AddMessage(new ChatMessage(sender, guildChannel.identifierIn, message, "", guildChannel.textPrefab, WTChatCategory.Clan));
        }

        [TargetRpc]
        void TargetMsgGlobal(string sender, string message)
        {
            AddMessage(new ChatMessage(sender, globalChannel.identifierIn, message, "", globalChannel.textPrefab, WTChatCategory.Global));
        }

        [TargetRpc]
        void TargetMsgWhisperFrom(string sender, string message)
        {
            // /r answers the last whisper, but never one from an ignored player.
            if (!WTChatIgnore.Contains(ignoredPlayers, sender)) lastIncomingWhisper = sender;
            AddMessage(new ChatMessage(sender, whisperChannel.identifierIn, message, "/w " + sender + " ", whisperChannel.textPrefab, WTChatCategory.Whisper));
        }

        [TargetRpc]
        void TargetMsgWhisperTo(string receiver, string message)
        {
            AddMessage(new ChatMessage(receiver, whisperChannel.identifierOut, message, "/w " + receiver + " ", whisperChannel.textPrefab, WTChatCategory.Whisper));
        }

        // Server texts are shown in the player's language where a translation exists.
        [TargetRpc]
        public void TargetMsgInfo(string message)
        {
            AddMsgInfo(WTLocalization.PresentSystem(message));
        }

        [TargetRpc]
        public void TargetMsgLoot(string line)
        {
            if (string.IsNullOrEmpty(line)) return;
            AddMessage(new ChatMessage("", lootChannel.identifierIn, line, "", lootChannel.textPrefab, WTChatCategory.Loot));
        }

        [Client]
        public void AddMsgInfo(string message)
        {
            // Empty text shows nothing, so callers may pass an absent info text without checking.
            if (string.IsNullOrEmpty(message)) return;
            AddMessage(new ChatMessage("", infoChannel.identifierIn, message, "", infoChannel.textPrefab, WTChatCategory.Info));
        }

        [Client]
        void AddMessage(ChatMessage message)
        {
            // Without a chat window the message is dropped.
            if (UIChat.singleton != null) UIChat.singleton.AddMessage(message);
        }
    }
}
