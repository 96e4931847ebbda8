using Mirror;
using quaviNix;
using Start;
using UnityEngine;
using Xunit;

namespace Game.Tests
{
    [Collection("Engine")]
    public class GuildContractTests
    {
        const string Contract = "Wolf Contract";

        // A click on an Npc selects it, a second one talks to it.
        static void Talk(Frontend frontend, string npc)
        {
            frontend.Do("click " + npc);
            frontend.Do("click " + npc);
        }

        // Wolves from the wolf prefab, each killed by the hero.
        static void KillWolves(Frontend frontend, Player hero, int count)
        {
            for (int i = 0; i < count; ++i)
            {
                GameObject wolf = UnityEngine.Object.Instantiate(Resources.Load<GameObject>(SceneBuilder.WolfPath), new Vector3(2, 0, 2), Quaternion.identity);
                // no gold dropped beside the hero: the purse counts the contract's pay only
                wolf.GetComponent<WTMonsterRewardMetadata>().lootProfile = null;
                wolf.GetComponent<WTMonsterRewardMetadata>().goldChance = 0;
                NetworkServer.Spawn(wolf);
                frontend.Do("wait 0.1");
                hero.combat.DealDamageAt(wolf.GetComponent<Monster>(), 100000);
            }
            frontend.Do("wait 0.2");
        }

        [Fact]
        public void RegisterTakeTheWolfContractKillToItsMaximumAndTurnItInForTheMaximumReward()
        {
            using (Frontend frontend = Company.Enter("bob"))
            {
                Player hero = Player.localPlayer;
                // A character stored unregistered registers in the receptionist's dialogue.
                hero.associationMember = false;
                Talk(frontend, "Guild Receptionist");
                Assert.Contains("Register as Adventurer", frontend.Show());
                frontend.Do("click Offer(Clone)");
                Assert.True(hero.associationMember);

                // The board, started by the server, lists the contract; accept it.
                Talk(frontend, "Contract Board");
                frontend.Do("click Entry(Clone): [Lv 1 · " + Contract + "]");
                // its details show what each tier pays, and no reward it does not pay
                string details = frontend.Show();
                Assert.Contains("Goal (recommended): 60 XP, 600 bronze, 40 reputation", details);
                Assert.DoesNotContain("Rewards:", details);
                frontend.Do("click Contract Action");
                Assert.True(hero.quests.HasActive(Contract));

                // Fifteen wolves reach the Maximum, and the tracker under the minimap says so.
                KillWolves(frontend, hero, 15);
                Assert.Equal(15, hero.quests.quests[hero.quests.GetIndexByName(Contract)].progress);
                string screen = frontend.Show();
                Assert.Contains("\"15/15\"", screen);
                Assert.Contains("Ready to turn in", screen);

                // Report it at the reception; the Maximum tier pays, the first Maximum adds
                // tokens, and enough reputation with one completion at F makes the rank E.
                frontend.Do("click Close");
                hero.experience.current = 0;
                hero.associationReputation = 40;
                Talk(frontend, "Guild Receptionist");
                frontend.Do("click Report");
                frontend.Do("click Contract Action");
                Assert.Equal(90, hero.experience.current);
                Assert.Equal(900, hero.gold);
                Assert.Equal(100, hero.associationReputation);
                Assert.Equal(WTAdventurerTokens.FirstMaximumAmount(AdventurerGuildRank.F), hero.adventurerTokens);
                Assert.Equal(AdventurerGuildRank.E, hero.associationRank);
                Assert.False(hero.quests.HasActive(Contract));
            }
        }

        [Fact]
        public void MembersOnlyOneAtATimeAndOnlyFromTheMinimumAtTheReception()
        {
            using (Frontend frontend = Company.Enter("bob"))
            {
                Player hero = Player.localPlayer;
                hero.associationMember = false;
                Talk(frontend, "Contract Board");
                frontend.Do("click Entry(Clone): [Lv 1 · " + Contract + "]");
                Assert.Contains("Register first", frontend.Show());
                hero.quests.CmdAcceptByIdentity(Contract);
                Assert.Empty(hero.quests.quests);
                frontend.Do("wait 0.1");
                Assert.Contains(WTAdventurerGuildContractBoard.RegisterFirstMessage, frontend.Show());

                // A member takes it once; a second accept adds nothing.
                hero.associationMember = true;
                hero.quests.CmdAcceptByIdentity(Contract);
                hero.quests.CmdAcceptByIdentity(Contract);
                Assert.Single(hero.quests.quests);

                // Four kills are short of the Minimum; five reach it, but the board takes no
                // turn-in, only the reception does, and it pays the Minimum tier.
                KillWolves(frontend, hero, 4);
                frontend.Do("click Close");
                Talk(frontend, "Guild Receptionist");
                hero.quests.CmdCompleteByIdentity(Contract);
                Assert.True(hero.quests.HasActive(Contract));
                KillWolves(frontend, hero, 1);
                Talk(frontend, "Contract Board");
                hero.quests.CmdCompleteByIdentity(Contract);
                Assert.True(hero.quests.HasActive(Contract));
                frontend.Do("click Close");
                Talk(frontend, "Guild Receptionist");
                hero.quests.CmdCompleteByIdentity(Contract);
                Assert.False(hero.quests.HasActive(Contract));
                Assert.Equal(300, hero.gold);
                Assert.Equal(20, hero.associationReputation);
                Assert.Equal(0, hero.adventurerTokens);
            }
        }
    }
}
