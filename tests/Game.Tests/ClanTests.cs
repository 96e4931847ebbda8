/*
 * Exercises founding, inviting, chatting in and leaving a clan, both by clicking windows in the
 * frontend and by calling the guild component's commands directly. Founding charges the creation
 * price and registers the name in its canonical form. The master invites whoever is currently
 * targeted, and the invitee accepts through its own command. The second test shows that a refused
 * founding leaves gold untouched, and that the master can leave only once alone, which disbands
 * the clan.
 */
using quaviNix;
using UnityEngine;
using Xunit;

namespace Game.Tests
{
    [Collection("Engine")]
    public class ClanTests
    {
        [Fact]
        public void FoundAClanForItsPriceInviteFromTheTargetFrameTalkInClanChatAndShowItOverhead()
        {
            using (Frontend frontend = Company.Enter("bob", "Ally"))
            {
                Player hero = Player.localPlayer;
                frontend.Do("join Ally");
                Player ally = Player.onlinePlayers["Ally"];
                long price = hero.guild.creationPrice;
                // Giving exactly 500 over the price lets the check below confirm that founding
                // took the full price and nothing more.
                hero.gold = price + 500;

                frontend.Do("click GuildButton");
                frontend.Do("type ClanName Wolves");
                frontend.Do("click CreateClan");
                Assert.Equal("Wolves", hero.guild.guild.name);
                Assert.Equal(500, hero.gold);
                // The registry is queried by the upper-case canonical form of the typed name.
                Assert.True(Database.singleton.ClanCanonicalExists("WOLVES"));

                // The master closes the window, selects the ally and presses Clan on its target frame.
                frontend.Do("click GuildButton");
                frontend.Do("click Ally");
                // The invite is sent from the target frame's Clan button, so selecting the ally
                // first is required.
                frontend.Do("click Social/Clan");
                Assert.Equal("Hero", ally.guild.inviteFrom);
                frontend.Do("as Ally CmdInviteAccept");
                frontend.Do("wait 0.2");
                Assert.Equal(2, hero.guild.guild.members.Length);
                Assert.Equal("Wolves", ally.guild.guild.name);

                frontend.Do("type MessageInput /g well met");
                frontend.Do("wait 0.1");
                Assert.Contains("<b>Hero (Clan):</b> well met", frontend.Show());
                // Others read the clan from the public name, which the name plate shows.
                Assert.Equal("Wolves", ally.guild.PublicClanName());
                // The name plate wraps the public clan name in angle brackets.
                Assert.Equal("<Wolves>", ally.transform.Find("NameOverlayPosition/WT_GuildLine").GetComponent<TMPro.TextMeshPro>().text);
            }
        }

        [Fact]
        public void PriceNameAndUniquenessAreCheckedAndOnlyTheLastMemberMayLeaveAsMaster()
        {
            using (Frontend frontend = Company.Enter("bob", "Ally"))
            {
                Player hero = Player.localPlayer;
                frontend.Do("join Ally");
                Player ally = Player.onlinePlayers["Ally"];
                long price = hero.guild.creationPrice;

                // One bronze short, then a name with spaces: nothing is founded, nothing paid.
                hero.gold = price - 1;
                hero.guild.CmdCreate("Wolves");
                hero.gold = price;
                // The gold now matches the price exactly, so this refusal comes from the space in
                // the name and not from the cost.
                hero.guild.CmdCreate("Grey Wolves");
                Assert.False(hero.guild.InGuild());
                // Neither refused attempt charged anything.
                Assert.Equal(price, hero.gold);
                hero.guild.CmdCreate("Wolves");
                Assert.True(hero.guild.InGuild());

                // The name is taken in any casing.
                ally.gold = price;
                // An upper-case spelling of a taken name is refused, and the price is not charged.
                ally.guild.CmdCreate("WOLVES");
                Assert.False(ally.guild.InGuild());
                Assert.Equal(price, ally.gold);
                frontend.Do("wait 0.1");
                string screen = frontend.Show();
                // The shortfall message quotes the price in the formatter's denomination format.
                Assert.Contains("You need " + CurrencyFormatter.Format(price) + " to found a Clan.", screen);
                Assert.Contains("That Clan name is already taken.", screen);

                // A member joins; the master may not leave while he remains, but may kick him.
                hero.CmdSetTarget(ally.netIdentity);
                hero.guild.CmdInviteTarget();
                ally.guild.CmdInviteAccept();
                // This leave is refused because the ally is still a member; the member count below
                // confirms it.
                hero.guild.CmdLeave();
                Assert.Equal(2, hero.guild.guild.members.Length);
                hero.guild.CmdKick("Ally");
                Assert.False(ally.guild.InGuild());
                Assert.Single(hero.guild.guild.members);

                // The master leaving last disbands the clan.
                hero.guild.CmdLeave();
                Assert.False(hero.guild.InGuild());
                Assert.False(Database.singleton.ClanCanonicalExists("Wolves"));
            }
        }
    }
}
