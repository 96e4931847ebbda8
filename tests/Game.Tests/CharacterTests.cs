using Mirror;
using quaviNix;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace Game.Tests
{
    [Collection("Engine")]
    public class CharacterTests
    {
        static Frontend LoggedIn()
        {
            Frontend frontend = Frontend.Boot();
            frontend.Do("click Server Only");
            frontend.SeedAccount("bob", "secret123");
            frontend.LogIn("bob", "secret123");
            frontend.RunUntil(() => frontend.Manager.state == NetworkState.Lobby);
            return frontend;
        }

        static void CreateWarrior(Frontend frontend, string name)
        {
            frontend.Do("click Create");
            frontend.Do("type Name " + name);
            frontend.Do("click Spec Card A");
            frontend.Do("click Create Character");
        }

        [Fact]
        public void CreateACharacterAndSeeItListed()
        {
            using (Frontend frontend = LoggedIn())
            {
                CreateWarrior(frontend, "Hero");
                frontend.RunUntil(() => frontend.Manager.charactersAvailableMsg.characters.Length == 1);

                CharactersAvailableMsg.CharacterPreview hero = frontend.Manager.charactersAvailableMsg.characters[0];
                Assert.Equal("Hero", hero.name);
                Assert.Equal("Warrior", hero.className);
                Assert.Equal(0, frontend.Manager.selection);
                Assert.Contains("Hero", frontend.Show());
                Assert.True(Database.singleton.CharacterExists("Hero"));
            }
        }

        [Fact]
        public void ACharacterWithoutANameIsRefused()
        {
            using (Frontend frontend = LoggedIn())
            {
                CreateWarrior(frontend, "");
                frontend.Do("wait 1");

                // The creation screen stays open with its reason, and nothing was created.
                Button create = GameObject.Find("Create Character").GetComponent<Button>();
                Assert.False(create.interactable);
                Assert.Contains("Enter a name.", frontend.Show());
                Assert.Empty(frontend.Manager.charactersAvailableMsg.characters);
                Assert.Empty(Database.singleton.CharactersForAccount("bob"));
            }
        }

        [Fact]
        public void SelectACharacterAndEnterTheWorld()
        {
            using (Frontend frontend = LoggedIn())
            {
                CreateWarrior(frontend, "Hero");
                frontend.RunUntil(() => frontend.Manager.charactersAvailableMsg.characters.Length == 1);

                frontend.Do("click Enter World");
                frontend.RunUntil(() => Player.localPlayer != null);

                Player hero = Player.localPlayer;
                Assert.Equal("Hero", hero.name);
                Assert.Equal("bob", hero.account);
                Assert.Equal(NetworkState.World, frontend.Manager.state);
                Assert.Equal(GameplayWorldTransition.GameplayScenePath, hero.gameObject.scene.path);
                Assert.Empty(frontend.Manager.lobby);
                Assert.True(Camera.main != null && Camera.main.name == "Main Camera");
                // the world it entered is live: its monster and merchant are spawned
                Assert.NotEqual(0u, GameObject.Find("Wolf").GetComponent<NetworkIdentity>().netId);
                Assert.NotEqual(0u, GameObject.Find("Merchant").GetComponent<NetworkIdentity>().netId);
            }
        }
    }
}
