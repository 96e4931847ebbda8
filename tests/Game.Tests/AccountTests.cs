/*
 * Drives the game through Frontend's text commands and checks login, registration, hosting, server
 * choice and session rules. Each test boots a Frontend in a using block and touches process-wide
 * state (NetworkClient, NetworkServer, EventSystem.current, Database.singleton, PlayerPrefs,
 * environment variables). For that reason the class sits in the Engine collection, whose tests
 * xUnit runs one at a time. Play supplies the usual path: a dedicated server, a seeded account, a
 * login, a new character and the world. RefusedLogIn and Register read a popup's message and close
 * it, so the next attempt starts with the popup hidden.
 */
using System;
using System.IO;
using System.Linq;
using Mirror;
using quaviNix;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Xunit;

namespace Game.Tests
{
    // The account and connection jobs: logging in and its refusals, hosting, the server choice,
    // cancelling, the pinned key, logging out, and the account's flags.
    [Collection("Engine")]
    public class AccountTests
    {
        [Fact]
        public void TabMovesBetweenTheLoginFields()
        {
            using (Frontend frontend = Frontend.Boot())
            {
                // Typing into Account first makes it the selected object, so the Tab that follows
                // has a field to move from; the checks go by the selected object's name.
                frontend.Do("type Account bob");
                frontend.Do("key Tab");
                Assert.Equal("Password", EventSystem.current.currentSelectedGameObject.name);
                // Shift is held only across the second Tab, so that one moves backwards to
                // Account.
                frontend.Do("hold LeftShift");
                frontend.Do("key Tab");
                frontend.Do("release LeftShift");
                Assert.Equal("Account", EventSystem.current.currentSelectedGameObject.name);
            }
        }

        [Fact]
        public void HostedAfterARestartTheCharacterIsThereAndLoggingOutEndsTheSession()
        {
            using (Frontend frontend = Frontend.Boot())
            {
                Play.LogIn(frontend, "bob");
                Play.CreateWarrior(frontend, "Hero");

                // After the restart the character can only come back from what was saved; Single()
                // also fails if more than one character is listed.
                frontend.Restart();
                frontend.Do("type Account bob");
                frontend.Do("type Password secret123");
                // Unlike Play.LogIn, which clicks Server Only, this logs in as a host, so the
                // logout below also stops NetworkServer.
                frontend.Do("click Server & Play");
                frontend.RunUntil(() => frontend.Manager.state == NetworkState.Lobby);
                Assert.Equal("Hero", frontend.Manager.charactersAvailableMsg.characters.Single().name);

                Play.EnterWorld(frontend);
                frontend.Do("wait 5");
                frontend.Do("click GameMenuButton");
                frontend.Do("click ui.logout");
                frontend.RunUntil(() => !NetworkServer.active);

                // The host's session ended with its player: back on the login screen, saved.
                Assert.Equal(NetworkState.Offline, frontend.Manager.state);
                Assert.NotNull(GameObject.Find("LoginPanel"));
                Assert.Null(Database.singleton.connection);
            }
        }

        [Fact]
        public void AConnectionNobodyAnswersCanBeCancelledOrEndsUnconfirmed()
        {
            using (Frontend frontend = Frontend.Boot())
            {
                // No server is started in this test, so the login's connection gets no answer and
                // stays in the connecting state until cancelled.
                UILogin login = UnityEngine.Object.FindObjectOfType<UILogin>();
                frontend.LogIn("bob", "secret123");
                Assert.Equal(WTLocalizationText("ui.connecting"), login.statusText.text);
                // Cancel must both stop the client and hide its own button.
                frontend.Do("click Cancel");
                Assert.False(NetworkClient.active);
                Assert.False(login.cancelButton.gameObject.activeSelf);

                // A registration whose server never answers is not left pending.
                frontend.Do("click Register");
                frontend.Do("type Username alice");
                frontend.Do("type Password secret123");
                frontend.Do("type \"Confirm Password\" secret123");
                // Register below waits until this button is interactable; here a fixed wait of 7.1
                // seconds comes before the click.
                frontend.Do("wait 7.1");
                frontend.Do("click Create Account (7)");
                // The 10-second wait lets the attempt run out; the button being interactable again
                // shows another attempt can be made.
                frontend.Do("wait 10");
                frontend.RunUntil(() => frontend.Popup.panel.activeSelf);
                Assert.Equal(WTLocalizationText("ui.register_unconfirmed"), frontend.Popup.messageText.text);
                Assert.True(GameObject.Find("Create Account (7)").GetComponent<Button>().interactable);
            }
        }

        /// <summary>
        /// Resolves a localization key the same way for the expected value, so asserts on localized
        /// texts hold in any loaded language.
        /// </summary>
        static string WTLocalizationText(string key) => ElriTec.WTLocalization.Get(key);

        // The only server is saved by its name; another one chosen in the list is offered again.
        [Fact]
        public void TheChosenServerIsRememberedAfterQuitting()
        {
            using (Frontend frontend = Frontend.Boot())
            {
                frontend.Do("click Quit");
                // PlayerPrefs outlive Restart, so the next assert reads what the first Quit saved.
                frontend.Restart(() => ListSecondServer(frontend, UnityEngine.Object.FindObjectOfType<UILogin>()));
                Assert.Equal("Local", PlayerPrefs.GetString("LastServer", ""));
                frontend.Do("choose Server Backup");
                frontend.Do("click Quit");
                Assert.True(EngineLoop.QuitRequested);

                frontend.Restart(() => ListSecondServer(frontend, UnityEngine.Object.FindObjectOfType<UILogin>()));
                UILogin login = UnityEngine.Object.FindObjectOfType<UILogin>();
                // Index 1 is Backup because ListSecondServer appends it after the first entry.
                Assert.Equal(1, login.serverDropdown.value);
                Assert.Equal("Backup", login.serverDropdown.captionText.text);
            }
        }

        // A scene whose manager lists a second server (on this machine) and whose dropdown shows it.
        static void ListSecondServer(Frontend frontend, UILogin login)
        {
            frontend.Manager.serverList.Add(new NetworkManagerMMO.ServerInfo { name = "Backup", ip = "localhost" });
            // Rebuilds every option from the server list; the options setter refreshes the caption
            // at once.
            login.serverDropdown.options = frontend.Manager.serverList.Select(s => new Dropdown.OptionData(s.name)).ToList();
        }

        [Fact]
        public void APublicClientOnlyReachesItsConfiguredServer()
        {
            // Environment variables are process-wide, so the finally clears both even when an
            // assert fails, keeping them out of later tests.
            Environment.SetEnvironmentVariable(WTPublicServer.AddressVariable, "localhost");
            try
            {
                using (Frontend frontend = Frontend.Boot())
                {
                    UILogin login = UnityEngine.Object.FindObjectOfType<UILogin>();
                    Assert.False(login.hostButton.gameObject.activeSelf);
                    Assert.False(login.dedicatedButton.gameObject.activeSelf);
                    Assert.False(login.serverDropdown.gameObject.activeSelf);

                    frontend.LogIn("bob", "secret123");
                    frontend.Do("wait 10");
                    frontend.RunUntil(() => frontend.Popup.panel.activeSelf);
                    // Compared as literal text, not through the localization lookup.
                    Assert.Equal("The official server is unavailable. Check your connection and try again.", frontend.Popup.messageText.text);
                    Assert.Equal("localhost", frontend.Manager.networkAddress);
                    frontend.Do("click Close");

                    // An unusable port setting: the client does not start at all.
                    Environment.SetEnvironmentVariable(WTPublicServer.PortVariable, "70000");
                    frontend.Do("click Login");
                    // The popup shows at once and no client starts, with no wait in between.
                    Assert.True(frontend.Popup.panel.activeSelf);
                    Assert.False(NetworkClient.active);
                }
            }
            finally
            {
                Environment.SetEnvironmentVariable(WTPublicServer.AddressVariable, null);
                Environment.SetEnvironmentVariable(WTPublicServer.PortVariable, null);
            }
        }

        [Fact]
        public void AServerKeyOtherThanThePinnedOneDropsTheConnection()
        {
            string pinned = Environment.GetEnvironmentVariable("WT_SERVER_KEY_PATH");
            // A fresh temporary path per run (a GUID as 32 hex digits without hyphens), so no
            // earlier key file is reused.
            string otherKey = Path.Combine(Path.GetTempPath(), "wt-other-key-" + Guid.NewGuid().ToString("N") + ".json");
            Frontend frontend;
            // The server makes itself a new key pair there; the client still pins the shipped one.
            Environment.SetEnvironmentVariable("WT_SERVER_KEY_PATH", otherKey);
            // The variable is put back as soon as Boot returns or throws, so only the boot reads
            // the temporary path.
            try { frontend = Frontend.Boot(); }
            finally { Environment.SetEnvironmentVariable("WT_SERVER_KEY_PATH", pinned); }
            using (frontend)
            {
                frontend.Do("click Server Only");
                frontend.SeedAccount("bob", "secret123");
                frontend.LogIn("bob", "secret123");
                frontend.Do("wait 1");

                // Both ends are closed: no client, no lobby entry and no server connection are
                // left after the one-second wait.
                Assert.False(NetworkClient.active);
                Assert.Equal(NetworkState.Offline, frontend.Manager.state);
                Assert.Empty(frontend.Manager.lobby);
                Assert.Empty(NetworkServer.connections);
            }
            // Removes the key the server wrote; File.Delete does nothing if the file is absent.
            File.Delete(otherKey);
        }

        [Fact]
        public void ABannedAccountAndRepeatedFailuresAreRefused()
        {
            using (Frontend frontend = Frontend.Boot())
            {
                frontend.Do("click Server Only");
                frontend.SeedAccount("bob", "secret123");
                frontend.SeedAccount("eve", "secret123");
                // The ban is written straight into the accounts table, with eve bound to the ?
                // parameter.
                Database.singleton.connection.Execute("UPDATE accounts SET banned=1 WHERE name=?", "eve");

                // The banned account, then four wrong passwords: five failures from this address.
                Assert.Equal("invalid account", RefusedLogIn(frontend, "eve", "secret123"));
                for (int i = 0; i < 4; ++i)
                    Assert.Equal("invalid account", RefusedLogIn(frontend, "bob", "wrongpass1"));
                // The sixth attempt has the right password yet follows five failures (1 banned + 4
                // wrong), so it gets the wait message.
                Assert.Equal("Please wait before trying again.", RefusedLogIn(frontend, "bob", "secret123"));

                // After wait 60 the same account logs in normally from the same address.
                frontend.Do("wait 60");
                frontend.LogIn("bob", "secret123");
                frontend.RunUntil(() => frontend.Manager.state == NetworkState.Lobby);
            }
        }

        static string RefusedLogIn(Frontend frontend, string account, string password)
        {
            frontend.LogIn(account, password);
            // Waits for both the popup and the client's stop, so the message is read after the
            // refused connection has ended.
            frontend.RunUntil(() => frontend.Popup.panel.activeSelf && !NetworkClient.active);
            string message = frontend.Popup.messageText.text;
            // Closing the popup lets the next RunUntil wait for a new one instead of seeing this
            // one.
            frontend.Do("click Close");
            return message;
        }

        [Fact]
        public void ATakenNameAndAFourthRegistrationWithinTenMinutesAreRefused()
        {
            using (Frontend frontend = Frontend.Boot())
            {
                frontend.Do("click Server Only");
                frontend.SeedAccount("bob", "secret123");
                // BOB is refused while bob exists, so names are compared without regard to case.
                Assert.Equal("That username is not available.", Register(frontend, "BOB"));
                Assert.Equal("Account created. Log in to play.", Register(frontend, "carol"));
                Assert.Equal("Account created. Log in to play.", Register(frontend, "dave"));
                // Counting BOB's refused attempt, erin's is the fourth registration here.
                Assert.Equal("Please wait before creating another account.", Register(frontend, "erin"));
                // The refusal leaves no account row behind.
                Assert.False(Database.singleton.AccountExists("erin"));
            }
        }

        static string Register(Frontend frontend, string account)
        {
            // Opens the registration panel only when it is not already shown, so repeated calls
            // reuse it.
            if (GameObject.Find("WT Registration") == null) frontend.Do("click Register");
            frontend.Do("type Username " + account);
            frontend.Do("type Password secret123");
            frontend.Do("type \"Confirm Password\" secret123");
            // The create button is not clicked until it turns interactable.
            frontend.RunUntil(() => GameObject.Find("Create Account (7)").GetComponent<Button>().interactable);
            frontend.Do("click Create Account (7)");
            frontend.RunUntil(() => frontend.Popup.panel.activeSelf);
            string message = frontend.Popup.messageText.text;
            frontend.Do("click Close");
            return message;
        }

        [Fact]
        public void TheAccountsGameMasterFlagIsAppliedOnEveryLoad()
        {
            using (Frontend frontend = Frontend.Boot())
            {
                Play.LogIn(frontend, "bob");
                Play.CreateWarrior(frontend, "Hero");
                // The flag is set after character creation but before entering the world, so only
                // the load can bring it in.
                Database.singleton.connection.Execute("UPDATE accounts SET isGameMaster=1 WHERE name=?", "bob");
                Play.EnterWorld(frontend);
                Assert.True(Player.localPlayer.isGameMaster);

                frontend.Do("wait 5");
                frontend.Do("click GameMenuButton");
                frontend.Do("click ui.logout");
                // Waiting until no player is online means the character has left the world before
                // the flag is cleared.
                frontend.RunUntil(() => frontend.Manager.state == NetworkState.Offline && Player.onlinePlayers.Count == 0);
                Database.singleton.connection.Execute("UPDATE accounts SET isGameMaster=0 WHERE name=?", "bob");
                // frontend.LogIn is used directly, since Play.LogIn would click Server Only and
                // seed the existing account again.
                frontend.LogIn("bob", "secret123");
                frontend.RunUntil(() => frontend.Manager.state == NetworkState.Lobby);
                Play.EnterWorld(frontend);
                Assert.False(Player.localPlayer.isGameMaster);
            }
        }

        [Fact]
        public void ACharacterInCombatStaysInTheWorldForTheLogoutDelay()
        {
            using (Frontend frontend = Frontend.Boot())
            {
                Play.LogIn(frontend, "bob");
                Play.CreateWarrior(frontend, "Hero");
                Play.EnterWorld(frontend);
                // The wolf stands still in front of the hero, who attacks it.
                Player hero = Player.localPlayer;
                Monster wolf = GameObject.Find("Wolf").GetComponent<Monster>();
                // Reset and moveProbability 0 keep the wolf from wandering; Warp puts it 1.2 units
                // ahead of the hero.
                wolf.moveProbability = 0;
                wolf.movement.Reset();
                wolf.movement.Warp(hero.transform.position + hero.transform.forward * 1.2f);
                hero.CmdSetTarget(wolf.netIdentity);
                frontend.Do("key Alpha1");
                // Damage on the wolf shows the attack landed and combat began.
                frontend.RunUntil(() => wolf.health.current < wolf.health.max);

                // The menu does not log out while the countdown runs.
                frontend.Do("click GameMenuButton");
                frontend.Do("click ui.logout");
                Assert.NotNull(Player.localPlayer);
                // The button's label now starts with the remaining seconds, 5 at this point.
                Assert.StartsWith("(5) ", GameObject.Find("ui.logout").GetComponentInChildren<Text>().text);

                // The connection drops: the character stays, and so does its account's login.
                NetworkClient.Disconnect();
                frontend.RunUntil(() => frontend.Manager.state == NetworkState.Offline && GameObject.Find("Account") != null);
                Assert.True(Player.onlinePlayers.ContainsKey("Hero"));
                // While the character stays online, its account cannot log in again.
                Assert.Equal("already logged in", RefusedLogIn(frontend, "bob", "secret123"));

                // Five seconds later the character is gone and the account logs in.
                frontend.Do("wait 5");
                Assert.False(Player.onlinePlayers.ContainsKey("Hero"));
                frontend.LogIn("bob", "secret123");
                frontend.RunUntil(() => frontend.Manager.state == NetworkState.Lobby);
            }
        }
    }

    // The steps before a job: a dedicated server here, an account, the lobby, a character.
    static class Play
    {
        /// <summary>
        /// Starts a dedicated server in this process, seeds the account unless newAccount is false,
        /// logs in and waits for the lobby.
        /// </summary>
        public static void LogIn(Frontend frontend, string account, bool newAccount = true)
        {
            frontend.Do("click Server Only");
            if (newAccount) frontend.SeedAccount(account, "secret123");
            frontend.LogIn(account, "secret123");
            frontend.RunUntil(() => frontend.Manager.state == NetworkState.Lobby);
        }

        public static void CreateWarrior(Frontend frontend, string name)
        {
            // Counts the characters first, so the wait works whether or not the account already
            // has some.
            int before = frontend.Manager.charactersAvailableMsg.characters.Length;
            frontend.Do("click Create");
            frontend.Do("type Name " + name);
            frontend.Do("click Spec Card A");
            frontend.Do("click Create Character");
            frontend.RunUntil(() => frontend.Manager.charactersAvailableMsg.characters.Length == before + 1);
        }

        public static void EnterWorld(Frontend frontend)
        {
            frontend.Do("click Enter World");
            // Returns once the local player exists, so callers can use Player.localPlayer right
            // away.
            frontend.RunUntil(() => Player.localPlayer != null);
        }
    }
}
