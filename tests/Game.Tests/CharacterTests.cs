/*
 * Covers character creation, refusal of an empty name, looks carrying over into the world and
 * across a restart, English coverage of every shown text, and entering the world. Each test boots
 * its own Frontend. LoggedIn first seeds the account, then logs in through "Server Only" and waits
 * for the lobby. CreateWarrior only clicks through the creation screen and does not wait, so each
 * caller waits for the character list itself. Looks turns the player's appearance indices back
 * into display names using palettes loaded from Resources, so they can be compared with the names
 * the creator's rows showed.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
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
        /// <summary>
        /// The caller owns the returned Frontend and disposes it with using.
        /// </summary>
        static Frontend LoggedIn()
        {
            Frontend frontend = Frontend.Boot();
            frontend.Do("click Server Only");
            // The account has to exist before LogIn, because the login is not preceded by any
            // registration.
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
            // The specialization card is clicked before the final button, so the request carries a
            // specialization.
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
                // The new character becomes the selection, at index 0.
                Assert.Equal(0, frontend.Manager.selection);
                Assert.Contains("Hero", frontend.Show());
                // Confirms that the server stored the character, not just that the client listed
                // it.
                Assert.True(Database.singleton.CharacterExists("Hero"));
            }
        }

        [Fact]
        public void ACharacterWithoutANameIsRefused()
        {
            using (Frontend frontend = LoggedIn())
            {
                CreateWarrior(frontend, "");
                // The one second of waiting gives any reply from the server time to arrive before
                // the checks run.
                frontend.Do("wait 1");

                // The creation screen stays open with its reason, and nothing was created.
                Button create = GameObject.Find("Create Character").GetComponent<Button>();
                Assert.False(create.interactable);
                Assert.Contains("Enter a name.", frontend.Show());
                Assert.Empty(frontend.Manager.charactersAvailableMsg.characters);
                // Checks both the lobby's list and the database, so a row created on only one side
                // would still be caught.
                Assert.Empty(Database.singleton.CharactersForAccount("bob"));
            }
        }

        // For every race each looks row names its choice and its arrow steps to another; the looks
        // a character is created with are its looks in the world, and again after a restart.
        [Fact]
        public void ChosenLooksShowInTheWorldAndAfterARestart()
        {
            using (Frontend frontend = LoggedIn())
            {
                frontend.Do("click Create");
                // Five passes, each stepping the race once. The Human check further down shows
                // that five steps bring the race back to where it started.
                for (int race = 0; race < 5; ++race)
                {
                    frontend.Do("click Character Tab");
                    frontend.Do("click Race Row/Right");
                    Steps(frontend, "Skin Row");
                    frontend.Do("click Head Tab");
                    // GameObject.Find returns null for a row that is absent or inactive, so any
                    // row this race lacks is skipped.
                    foreach (string row in new[] { "Hair Style Row", "Hair Colour Row", "Facial Hair Row", "Eye Colour Row", "Horn Style Row", "Horn Layout Row" })
                        if (GameObject.Find(row) != null) Steps(frontend, row);
                }
                // The head rows are read now, while the Head tab is shown, because Find does not
                // reach them once another tab is active. Slot 0, the skin, is filled in after
                // switching to the Character tab.
                string[] looks = { null, Value("Hair Style Row"), Value("Hair Colour Row"), Value("Facial Hair Row"), Value("Eye Colour Row") };
                frontend.Do("click Character Tab");
                // back at the human
                Assert.Equal("Human", Value("Race Row"));
                looks[0] = Value("Skin Row");
                frontend.Do("type Name Hero");
                frontend.Do("click Spec Card A");
                frontend.Do("click Create Character");
                frontend.RunUntil(() => frontend.Manager.charactersAvailableMsg.characters.Length == 1);

                frontend.Do("click Enter World");
                frontend.RunUntil(() => Player.localPlayer != null);
                // The order is skin, hair style, hair colour, facial hair and eye colour, the same
                // order Looks returns.
                Assert.Equal(looks, Looks(Player.localPlayer));
                frontend.Restart();
                Play.LogIn(frontend, "bob", false);
                Play.EnterWorld(frontend);
                Assert.Equal(looks, Looks(Player.localPlayer));
            }
        }

        /// <summary>
        /// Text of the row's "Value" child, which is the choice currently shown.
        /// </summary>
        static string Value(string row) => GameObject.Find(row).transform.Find("Value").GetComponent<Text>().text;

        /// <summary>
        /// Fails if the row reads "Unavailable" or if its right arrow leaves the shown value
        /// unchanged.
        /// </summary>
        static void Steps(Frontend frontend, string row)
        {
            string shown = Value(row);
            Assert.NotEqual("Unavailable", shown);
            frontend.Do("click " + row + "/Right");
            Assert.NotEqual(shown, Value(row));
        }

        // The names of the looks the player's appearance wears, as the creator's rows name them.
        static string[] Looks(Player player)
        {
            PlayerAppearance looks = player.GetComponent<PlayerAppearance>();
            CanonicalEyePalette eyes = Resources.Load<CanonicalEyePalette>("Characters/CanonicalEyePalette");
            CanonicalFacialHairPalette beards = Resources.Load<CanonicalFacialHairPalette>("Characters/CanonicalFacialHairPalette");
            CanonicalSkinPalette skins = Resources.Load<CanonicalSkinPalette>("Characters/CanonicalSkinPalette");
            CanonicalHairPalette hair = Resources.Load<CanonicalHairPalette>("Characters/CanonicalHairPalette");
            // These three checks confirm that the colours and texture actually applied are the
            // palette entries for the stored indices, so the names returned below describe what is
            // rendered.
            Assert.Equal(skins.tones[looks.SkinToneIndex].skinColor, looks.CurrentSkinColor);
            Assert.Equal(hair.colours[looks.HairColorIndex].color, looks.CurrentHairColor);
            Assert.Equal(eyes.colours[looks.EyeColorIndex].displayName, looks.CurrentEyeTexture.name);
            // The hair style names come from the palette the appearance holds, not from one loaded
            // from Resources.
            return new[]
            {
                skins.tones[looks.SkinToneIndex].displayName, looks.HairStylePalette.styles[looks.HairStyleIndex].displayName,
                hair.colours[looks.HairColorIndex].displayName, beards.styles[looks.FacialHairIndex].displayName, eyes.colours[looks.EyeColorIndex].displayName
            };
        }

        // The README's session, then the character and skills windows: the game asks for no text
        // without an English entry, and no screen or tooltip shows a text key.
        [Fact]
        public void TheReadmeSessionShowsEveryTextInEnglish()
        {
            List<string> missing = new List<string>();
            // Collects every log message that reports a missing English entry while the session
            // runs.
            Application.LogCallback note = (message, stack, type) => { if (message.Contains("no English entry")) missing.Add(message); };
            Application.logMessageReceived += note;
            try
            {
                using (Frontend frontend = Frontend.Boot())
                {
                    foreach (string line in new[]
                    {
                        "click Server Only", "click Register", "type Username alice", "type Password secret123",
                        "type \"Confirm Password\" secret123", "wait 7", "click Create Account (7)", "wait 1", "click Close",
                        "type Account alice", "type Password secret123", "click LoginPanel/Login", "wait 2", "click Create",
                        "type Name Hero", "click Spec Card A", "click Create Character", "wait 1", "click Enter World", "wait 3"
                    })
                        frontend.Do(line);
                    Assert.Contains("turn them off under Options > Display", frontend.Show());
                    frontend.Do("click CharacterButton");
                    frontend.Do("click SkillsButton");

                    // Matches a lowercase word followed by one or more dotted segments, such as
                    // "ui.continue". A name like "Hero" or a sentence does not match.
                    Regex key = new Regex(@"^[a-z]+(\.[a-z0-9_]+)+$");
                    IEnumerable<string> texts = Object.FindObjectsOfType<Text>().Select(t => t.text)
                        .Concat(Object.FindObjectsOfType<TMPro.TMP_Text>().Select(t => t.text))
                        .Concat(Object.FindObjectsOfType<UIShowToolTip>(true).Select(t => t.text));
                    // Each text is split into lines and each line trimmed before matching, so a
                    // key inside multi-line text is still found. A null text counts as empty.
                    Assert.Empty(texts.SelectMany(t => (t ?? "").Split('\n')).Where(line => key.IsMatch(line.Trim())));
                }
            }
            finally
            {
                // Removing the handler in finally keeps it from collecting messages during later
                // tests, even when this one fails.
                Application.logMessageReceived -= note;
            }
            // Checked only after the handler is removed and the frontend disposed, so messages
            // logged during teardown are included.
            Assert.Empty(missing);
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
                // The lobby list is empty once the character is in the world.
                Assert.Empty(frontend.Manager.lobby);
                Assert.True(Camera.main != null && Camera.main.name == "Main Camera");
                // the world it entered is live: its monster and merchant are spawned
                Assert.NotEqual(0u, GameObject.Find("Wolf").GetComponent<NetworkIdentity>().netId);
                Assert.NotEqual(0u, GameObject.Find("Merchant").GetComponent<NetworkIdentity>().netId);
            }
        }
    }
}
