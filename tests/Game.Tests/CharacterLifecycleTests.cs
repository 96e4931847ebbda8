/*
 * Drives the real game through a Frontend booted afresh in each test and checks four things: the
 * lobby list and its preview, the refusals the server sends back when a character is created,
 * deleting characters that belong to a clan, and whether a character's state survives a logout,
 * the periodic save and a restart. Accounts and warriors come from the Play helpers. The local
 * helpers read the scene directly: Rows and PreviewShown inspect the lobby, and Refusal reads the
 * popup and then closes it. The "Engine" collection keeps xUnit from running these tests in
 * parallel with the other tests in that collection.
 */
using System.Linq;
using Mirror;
using quaviNix;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace Game.Tests
{
    // The lobby's list and previews, the server's refusals at creation, deleting, and saving.
    [Collection("Engine")]
    public class CharacterLifecycleTests
    {
        // The rows of the lobby's character list, top to bottom.
        static UICharacterSelectionEntry[] Rows()
        {
            // Any entry will do, hidden ones included, since it is only used to reach the shared
            // parent. Rows that are not active in the hierarchy are then dropped, and the rest
            // keep their sibling order.
            Transform content = Object.FindObjectOfType<UICharacterSelectionEntry>(true).transform.parent;
            return Enumerable.Range(0, content.childCount).Select(i => content.GetChild(i))
                .Where(row => row.gameObject.activeInHierarchy)
                .Select(row => row.GetComponent<UICharacterSelectionEntry>()).ToArray();
        }

        static string PreviewShown()
        {
            Transform location = GameObject.Find("Preview Location").transform;
            // Returns null when the anchor has no children or has more than one, so a second
            // preview left behind fails the comparison instead of passing.
            return location.childCount == 1 ? location.GetChild(0).name : null;
        }

        [Fact]
        public void TheLobbyListsTheCharactersAndPreviewsTheSelectedOne()
        {
            using (Frontend frontend = Frontend.Boot())
            {
                Play.LogIn(frontend, "bob");
                Play.CreateWarrior(frontend, "Hero");
                Play.CreateWarrior(frontend, "Aria");

                // The character just made is selected and shown.
                UICharacterSelectionEntry[] rows = Rows();
                // The first Text in a row holds the name and the second holds the level-and-class
                // line.
                Assert.Equal(new[] { "Hero", "Aria" }, rows.Select(row => row.GetComponentsInChildren<Text>()[0].text));
                Assert.Equal("Level 1 Warrior", rows[0].GetComponentsInChildren<Text>()[1].text);
                // The selection is an index into the list, so 1 here means Aria, the second row.
                Assert.Equal(1, frontend.Manager.selection);
                Assert.Equal("Aria", PreviewShown());

                // After the click, the selection index and the preview both switch to Hero within
                // the 0.1 seconds of waiting.
                frontend.Do("click Character Entry(Clone): [Hero]");
                frontend.Do("wait 0.1");
                Assert.Equal(0, frontend.Manager.selection);
                Assert.Equal("Hero", PreviewShown());
            }
        }

        // What the creation screen sends for a warrior, with the given name and specialization.
        static CharacterCreateMsg Warrior(string name, SpecializationId specialization = SpecializationId.Guardian)
        {
            // Building the message by hand lets the test send values the creation screen would
            // block, straight through NetworkClient.
            return new CharacterCreateMsg
            {
                name = name,
                baseClass = (int)PlayerBaseClass.Warrior,
                bodyScale = 1,
                specialization = (int)specialization
            };
        }

        static string Refusal(Frontend frontend)
        {
            // Waits until the popup is open. Closing it afterwards makes the next Refusal wait for
            // a fresh popup rather than reading this one again.
            frontend.RunUntil(() => frontend.Popup.panel.activeSelf);
            string message = frontend.Popup.messageText.text;
            frontend.Do("click Close");
            return message;
        }

        [Fact]
        public void TheServerRefusesNamesTakenOrNotAllowedOtherSpecializationsAndASeventhCharacter()
        {
            using (Frontend frontend = Frontend.Boot())
            {
                Play.LogIn(frontend, "bob");
                Play.CreateWarrior(frontend, "Hero");

                // Names are one regardless of case: the creation screen lets this through.
                frontend.Do("click Create");
                frontend.Do("type Name HERO");
                frontend.Do("click Spec Card A");
                frontend.Do("click Create Character");
                Assert.Equal("name already exists", Refusal(frontend));

                // What the creation screen never sends is refused all the same.
                NetworkClient.Send(Warrior("Bad Name"));
                // "Bad Name" contains a space.
                Assert.Equal("character name not allowed", Refusal(frontend));
                // This name is 17 characters long.
                NetworkClient.Send(Warrior("SeventeenLetters1"));
                Assert.Equal("character name not allowed", Refusal(frontend));
                // The only field that differs from the defaults is the specialization, which is
                // not Guardian here.
                NetworkClient.Send(Warrior("Magus", SpecializationId.Elementalist));
                Assert.Equal("That specialization is not available.", Refusal(frontend));

                // Creates Alt2 to Alt6, five characters, which together with Hero makes six.
                for (int i = 2; i <= 6; ++i)
                    NetworkClient.Send(Warrior("Alt" + i));
                frontend.RunUntil(() => frontend.Manager.charactersAvailableMsg.characters.Length == 6);
                // Once the account holds six characters, the lobby disables its Create button.
                Assert.False(GameObject.Find("Create").GetComponent<Button>().interactable);
                // A seventh request sent directly gets past the disabled button, so the cap is
                // enforced by the server.
                NetworkClient.Send(Warrior("Alt7"));
                Assert.Equal("character limit reached", Refusal(frontend));
                Assert.Equal(6, Database.singleton.CharactersForAccount("bob").Count);
            }
        }

        [Fact]
        public void DeletingKeepsTheRowAndAClanMasterWaitsForTheMembersToLeave()
        {
            using (Frontend frontend = Frontend.Boot())
            {
                Play.LogIn(frontend, "bob");
                Play.CreateWarrior(frontend, "Hero");
                Play.CreateWarrior(frontend, "Sidekick");
                // The guild is written straight into the database. Hero, row 0, is its master and
                // Sidekick, row 1, is a member.
                Database.singleton.SaveGuild(new Guild
                {
                    name = "Wolves",
                    capacity = 10,
                    members = new[]
                    {
                        new GuildMember { name = "Hero", level = 1, rank = GuildRank.Master },
                        new GuildMember { name = "Sidekick", level = 1, rank = GuildRank.Member }
                    }
                });

                Delete(frontend, 0);
                Assert.Equal(Database.ClanMasterDeleteRefused, Refusal(frontend));
                // The refused delete leaves both characters in the list.
                Assert.Equal(2, frontend.Manager.charactersAvailableMsg.characters.Length);

                // A member leaves the clan as it goes; its row stays, marked deleted, its name taken.
                Delete(frontend, 1);
                frontend.RunUntil(() => frontend.Manager.charactersAvailableMsg.characters.Length == 1);
                Assert.True(Database.singleton.CharacterExists("Sidekick"));
                // A value of 1 in the deleted column is what marks the kept row.
                Assert.Equal(1, Database.singleton.connection.ExecuteScalar<int>("SELECT deleted FROM characters WHERE name=?", "Sidekick"));

                // Alone now, the master may go, and the clan with it.
                Delete(frontend, 0);
                // The list reaches zero only once the master's delete has gone through.
                frontend.RunUntil(() => frontend.Manager.charactersAvailableMsg.characters.Length == 0);
                Assert.False(Database.singleton.GuildExists("Wolves"));
            }
        }

        // Select the row, Delete, and confirm.
        static void Delete(Frontend frontend, int row)
        {
            // The index in this path starts at one, hence row + 1.
            frontend.Do("click Character Entry(Clone)#" + (row + 1));
            frontend.Do("click Delete");
            frontend.Do("click Confirm");
        }

        static long SavedGold(string name)
        {
            // Reads what the database holds, not the live value, so each comparison checks memory
            // against what was actually saved.
            return Database.singleton.connection.ExecuteScalar<long>("SELECT gold FROM characters WHERE name=?", name);
        }

        [Fact]
        public void ACharacterIsSavedOnLogoutPeriodicallyAndAtShutdown()
        {
            using (Frontend frontend = Frontend.Boot())
            {
                Play.LogIn(frontend, "bob");
                Play.CreateWarrior(frontend, "Hero");
                Play.EnterWorld(frontend);
                Player hero = Player.localPlayer;
                Assert.Equal(hero.health.max, hero.health.current);
                Assert.Equal(hero.mana.max, hero.mana.current);

                // It walks, earns gold, levels and picks up potions; then logs out and in again.
                frontend.Do("hold W");
                frontend.Do("wait 1");
                frontend.Do("release W");
                ScriptableItem potion = Resources.Load<ScriptableItem>("Items/Consumables/Minor Health Potion");
                hero.gold += 250;
                hero.level.current = 3;
                Assert.True(hero.inventory.Add(new Item(potion), 3));
                Vector3 position = hero.transform.position;
                int potions = hero.inventory.Count(new Item(potion));
                // Holding W for one second moves the character past z = 1.
                Assert.True(position.z > 1);

                frontend.Do("wait 5");
                frontend.Do("click GameMenuButton");
                frontend.Do("click ui.logout");
                // Waits until the client is offline and the server lists no online players,
                // meaning the logout has completed, before logging in again.
                frontend.RunUntil(() => frontend.Manager.state == NetworkState.Offline && Player.onlinePlayers.Count == 0);
                frontend.LogIn("bob", "secret123");
                frontend.RunUntil(() => frontend.Manager.state == NetworkState.Lobby);
                Play.EnterWorld(frontend);
                hero = Player.localPlayer;
                // The gold after login has to match what was saved on logout.
                Assert.Equal(hero.gold, SavedGold("Hero"));
                Assert.Equal(3, hero.level.current);
                Assert.Equal(potions, hero.inventory.Count(new Item(potion)));
                // The position is restored to within 0.01 units.
                Assert.True(Vector3.Distance(position, hero.transform.position) < 0.01f);

                // Every minute the online characters are saved.
                hero.gold += 100;
                // Waits one full save interval, so the periodic save has had a chance to run.
                frontend.Do("wait " + frontend.Manager.saveInterval);
                Assert.Equal(hero.gold, SavedGold("Hero"));

                // The program quits with the character in the world.
                hero.gold += 50;
                // The value is kept in a local because Restart replaces the Player object.
                long gold = hero.gold;
                frontend.Restart();
                Play.LogIn(frontend, "bob", false);
                Play.EnterWorld(frontend);
                Assert.Equal(gold, Player.localPlayer.gold);
            }
        }
    }
}
