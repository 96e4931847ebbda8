using System.Collections.Generic;
using Mirror;
using quaviNix;
using UnityEngine;
using Xunit;

namespace Game.Tests
{
    [Collection("Engine")]
    public class PartyTests
    {
        [Fact]
        public void InviteFromTheTargetFrameThenAKillSharesItsExperienceAndTheMapShowsTheAlly()
        {
            using (Frontend frontend = Company.Enter("bob", "Ally"))
            {
                Player hero = Player.localPlayer;
                frontend.Do("join Ally");
                Player ally = Player.onlinePlayers["Ally"];

                // Select the ally, press Party on its target frame; the ally accepts.
                frontend.Do("click Ally");
                frontend.Do("click Social/Party");
                Assert.Equal("Hero", ally.party.inviteFrom);
                frontend.Do("as Ally CmdAcceptInvite");
                frontend.Do("wait 0.2");
                Assert.Equal(new[] { "Hero", "Ally" }, hero.party.party.members);
                Assert.Equal(hero.party.party.partyId, ally.party.party.partyId);

                // The hero kills the wolf; its experience is split between both.
                Monster wolf = GameObject.Find("Wolf").GetComponent<Monster>();
                long reward = WTMonsterRewardRules.CalculatePlayerExperience(wolf, hero.level.current, hero.experience.max);
                Assert.True(reward >= 2);
                hero.combat.DealDamageAt(wolf, wolf.health.max * 10);
                Assert.Equal(0, wolf.health.current);
                Assert.Equal(reward / 2, hero.experience.current);
                Assert.Equal(reward / 2, ally.experience.current);

                // Within a second the hero's map knows where the ally stands.
                frontend.Do("wait 1.1");
                WTPartyMapMember marker = Assert.Single(hero.party.clientMapMembers);
                Assert.Equal("Ally", marker.name);
                Assert.Equal(1.5f, marker.x, 2);

                // The hero leaves; the ally's invitation back is answered on the hero's prompt.
                frontend.Do("click LeaveParty");
                Assert.False(ally.party.InParty());
                frontend.Do("as Ally CmdInvite Hero");
                Assert.Contains("\"Ally\"\n      \"Has invited you to their Party.\"", frontend.Show());
                frontend.Do("click Invitation/Accept");
                Assert.Equal(new[] { "Ally", "Hero" }, hero.party.party.members);
            }
        }
    }

    [Collection("Engine")]
    public class PartyRulesTests
    {
        [Fact]
        public void OnlyTheMasterInvitesAndKicksAFullPartyTakesNoOneAndTheLastLeaverDissolvesIt()
        {
            string[] names = { "Anna", "Bert", "Cleo", "Dora", "Emil" };
            using (Frontend frontend = Company.Enter("bob", names))
            {
                Player hero = Player.localPlayer;
                var p = new Dictionary<string, Player>();
                foreach (string name in names)
                {
                    frontend.Do("join " + name);
                    p[name] = Player.onlinePlayers[name];
                }

                // Four accepted invitations fill the party (the inviter waits between them).
                foreach (string name in new[] { "Anna", "Bert", "Cleo", "Dora" })
                {
                    hero.party.CmdInvite(name);
                    p[name].party.CmdAcceptInvite();
                    frontend.Do("wait " + hero.party.inviteWaitSeconds);
                }
                Assert.Equal(Party.Capacity, hero.party.party.members.Length);
                Assert.True(hero.party.party.IsFull());

                // Full: no invitation goes out; a member who is not the master may not invite.
                hero.party.CmdInvite("Emil");
                p["Anna"].party.CmdInvite("Emil");
                Assert.Equal("", p["Emil"].party.inviteFrom);

                // Only the master kicks.
                p["Anna"].party.CmdKick("Bert");
                Assert.True(p["Bert"].party.InParty());
                hero.party.CmdKick("Dora");
                Assert.False(p["Dora"].party.InParty());
                Assert.Equal(new[] { "Hero", "Anna", "Bert", "Cleo" }, p["Cleo"].party.party.members);

                // The master leaves: the next member leads; the last two leaving dissolve it.
                hero.party.CmdLeave();
                Assert.Equal("Anna", p["Bert"].party.party.master);
                p["Bert"].party.CmdLeave();
                p["Cleo"].party.CmdLeave();
                Assert.False(p["Anna"].party.InParty());
                Assert.False(hero.party.InParty());
            }
        }
    }

    // Several characters of one account: the local player enters the world through the program;
    // the console's join brings the others in.
    static class Company
    {
        public static Frontend Enter(string account, params string[] others)
        {
            Frontend frontend = Frontend.Boot();
            frontend.Do("click Server Only");
            frontend.SeedAccount(account, "secret123");
            frontend.LogIn(account, "secret123");
            frontend.RunUntil(() => frontend.Manager.state == NetworkState.Lobby);
            List<string> names = new List<string>(others) { "Hero" };
            foreach (string name in names)
            {
                int before = frontend.Manager.charactersAvailableMsg.characters.Length;
                frontend.Do("click Create");
                frontend.Do("type Name " + name);
                frontend.Do("click Spec Card A");
                frontend.Do("click Create Character");
                frontend.RunUntil(() => frontend.Manager.charactersAvailableMsg.characters.Length == before + 1);
            }
            // the character made last is selected
            frontend.Do("click Enter World");
            frontend.RunUntil(() => Player.localPlayer != null);
            Assert.Equal("Hero", Player.localPlayer.name);
            frontend.Do("wait 1");
            // the first-visit note covers the middle of the screen
            frontend.Do("click ui.continue");
            return frontend;
        }
    }
}
