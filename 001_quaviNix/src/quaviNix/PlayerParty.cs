using System.Collections.Generic;
using Mirror;
using UnityEngine;

namespace quaviNix
{
    /// <summary>
    /// Party membership of one player: invitations, leaving and kicking, the master's share
    /// settings, the experience share of monster kills and the party map markers.
    /// </summary>
    [DisallowMultipleComponent]
    public class PlayerParty : NetworkBehaviour
    {
        [Header("Components")]
        public Player player;

        // Synced to everyone: other clients read it for name colours and invite buttons.
        [SyncVar, HideInInspector] public Party party;

        // Name of the player whose invitation waits for an answer, empty if none.
        [SyncVar, HideInInspector] public string inviteFrom = "";

        [Header("Invitations")]
        [Tooltip("Seconds before the same player can send the next invitation.")]
        public float inviteWaitSeconds = 3;

        [Header("Sharing")]
        [Tooltip("Members farther than this from a kill or a gold pickup get no share.")]
        public float shareRange = 50;

        // Client cache of the other members' positions for the minimap and world map.
        public readonly List<WTPartyMapMember> clientMapMembers = new List<WTPartyMapMember>();
        double nextMapRequestTime;

        void Awake()
        {
            if (player == null) player = GetComponent<Player>();
        }

        public bool InParty()
        {
            return party.members != null && party.members.Length > 0;
        }

        // invitations /////////////////////////////////////////////////////////
        [Command]
        public void CmdInvite(string otherName)
        {
            // The risky-action time doubles as the invitation cooldown.
            if (NetworkTime.time < player.nextRiskyActionTime) return;
            if (!Player.onlinePlayers.TryGetValue(otherName ?? "", out Player other) || other == null || other == player) return;
            // Only the master invites into an existing party, and only while there is room.
            if (InParty() && (party.master != name || party.IsFull())) return;
            if (other.party.InParty() || other.health.current <= 0) return;
            if (Utils.ClosestDistance(player, other) > player.interactionRange) return;

            other.party.inviteFrom = name;
            player.nextRiskyActionTime = NetworkTime.time + inviteWaitSeconds;
        }

        [Command]
        public void CmdAcceptInvite()
        {
            string inviter = inviteFrom;
            inviteFrom = "";
            if (InParty() || !Player.onlinePlayers.TryGetValue(inviter ?? "", out Player sender) || sender == null) return;
            if (!sender.party.InParty())
                PartySystem.FormParty(sender.name, name);
            // The inviter may have lost the master role since; then the invitation lapses.
            else if (sender.party.party.master == sender.name)
                PartySystem.AddToParty(sender.party.party.partyId, name);
        }

        [Command]
        public void CmdDeclineInvite()
        {
            inviteFrom = "";
        }

        // membership //////////////////////////////////////////////////////////
        [Command]
        public void CmdKick(string member)
        {
            if (InParty()) PartySystem.KickFromParty(party.partyId, name, member);
        }

        [Command]
        public void CmdLeave()
        {
            if (InParty()) PartySystem.LeaveParty(party.partyId, name);
        }

        [Command]
        public void CmdSetExperienceShare(bool value)
        {
            if (InParty()) PartySystem.SetPartyExperienceShare(party.partyId, name, value);
        }

        [Command]
        public void CmdSetGoldShare(bool value)
        {
            if (InParty()) PartySystem.SetPartyGoldShare(party.partyId, name, value);
        }

        public override void OnStartServer()
        {
            base.OnStartServer();
            player.combat.onKilledEnemy.AddListener(OnKilledEnemy);
        }

        // A member who logs out leaves the party, so nobody waits on an offline master.
        public override void OnStopServer()
        {
            player.combat.onKilledEnemy.RemoveListener(OnKilledEnemy);
            if (InParty()) PartySystem.LeaveParty(party.partyId, name);
            base.OnStopServer();
        }

        // sharing /////////////////////////////////////////////////////////////
        // Online, living members near this player, including the player himself.
        [Server]
        public List<Player> MembersInShareRange()
        {
            List<Player> result = new List<Player>();
            if (!InParty())
            {
                result.Add(player);
                return result;
            }
            foreach (string member in party.members)
            {
                if (Player.onlinePlayers.TryGetValue(member, out Player other) && other != null &&
                    other.health.current > 0 &&
                    Vector3.Distance(other.transform.position, transform.position) <= shareRange)
                    result.Add(other);
            }
            // The killer always counts, even if he died in the same blow.
            if (!result.Contains(player)) result.Add(player);
            return result;
        }

        // Experience and skill experience of a monster kill are split evenly among the members in
        // range, each share scaled to that member's own level. Without sharing, Experience and
        // PlayerSkills reward the killer alone.
        [Server]
        public void OnKilledEnemy(Entity victim)
        {
            if (!(victim is Monster monster) || !InParty() || !party.shareExperience) return;

            List<Player> sharers = MembersInShareRange();
            foreach (Player member in sharers)
            {
                long experience = WTMonsterRewardRules.CalculatePlayerExperience(
                    monster, member.level.current, member.experience.max);
                experience = ElriTec.RacialAbilityRules.AdjustMonsterExperience(member.race, experience);
                member.experience.current += experience / sharers.Count;

                long skillExperience = Experience.BalanceExperienceReward(
                    monster.rewardSkillExperience, member.level.current, monster.level.current);
                ((PlayerSkills)member.skills).skillExperience += skillExperience / sharers.Count;
            }
        }

        // party map ///////////////////////////////////////////////////////////
        [ClientCallback]
        void Update()
        {
            if (!isLocalPlayer) return;
            if (!InParty())
            {
                clientMapMembers.Clear();
                return;
            }
            if (NetworkTime.time < nextMapRequestTime) return;
            nextMapRequestTime = NetworkTime.time + WTPartyMapRules.IntervalSeconds;
            CmdRequestPartyMap();
        }

        [Command]
        void CmdRequestPartyMap()
        {
            int partyId = InParty() ? party.partyId : 0;
            TargetPartyMap(WTPartyMapRules.Build(partyId, name, party.members, MemberPose));
        }

        [TargetRpc]
        void TargetPartyMap(WTPartyMapSnapshot snapshot)
        {
            WTPartyMapRules.Apply(InParty() ? party.partyId : 0, party.members, snapshot, clientMapMembers);
        }

        static bool MemberPose(string memberName, out float x, out float z, out float yaw)
        {
            x = z = yaw = 0;
            if (!Player.onlinePlayers.TryGetValue(memberName, out Player member) || member == null) return false;
            Vector3 position = member.transform.position;
            x = position.x;
            z = position.z;
            yaw = member.transform.eulerAngles.y;
            return true;
        }
    }
}
