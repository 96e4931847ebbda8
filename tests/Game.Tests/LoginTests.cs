using System;
using System.IO;
using Mirror;
using quaviNix;
using Start;
using UnityEngine;
using Xunit;

namespace Game.Tests
{
    // The engine stand-in is one per process: tests that boot it run one at a time.
    [CollectionDefinition("Engine", DisableParallelization = true)]
    public class EngineCollection
    {
    }

    [Collection("Engine")]
    public class LoginTests
    {
        [Fact]
        public void RegisterThenLogInRefusingAWrongPassword()
        {
            using (Frontend frontend = Frontend.Boot())
            {
                // the restyled login keeps the hosting buttons of the editor's play mode
                string login = frontend.Show();
                Assert.Contains("button Server & Play: [SERVER & PLAY]", login);
                Assert.Contains("button Server Only: [SERVER ONLY]", login);
                Assert.NotNull(GameObject.Find("WT Static Frontend Artwork"));
                frontend.Do("click Server Only");
                frontend.Do("click Register");
                frontend.Do("type Username alice");
                frontend.Do("type Password secret123");
                frontend.Do("type \"Confirm Password\" secret123");
                frontend.Do("wait 7.1");
                frontend.Do("click Create Account (7)");
                frontend.RunUntil(() => frontend.Popup.panel.activeSelf);
                Assert.Equal("Account created. Log in to play.", frontend.Popup.messageText.text);
                frontend.Do("click Close");

                frontend.LogIn("alice", "wrongpass1");
                frontend.RunUntil(() => frontend.Popup.panel.activeSelf);
                Assert.Equal("invalid account", frontend.Popup.messageText.text);
                Assert.Equal(NetworkState.Offline, frontend.Manager.state);
                frontend.Do("click Close");
                // The server runs here: a client still logs in to it, no second server starts.
                UILogin window = UnityEngine.Object.FindAnyObjectByType<UILogin>();
                Assert.True(window.loginButton.interactable);
                Assert.False(window.hostButton.interactable);
                Assert.False(window.dedicatedButton.interactable);

                frontend.LogIn("alice", "secret123");
                frontend.RunUntil(() => frontend.Manager.state == NetworkState.Lobby);
                Assert.Contains("alice", frontend.Manager.lobby.Values);
                Assert.Empty(frontend.Manager.charactersAvailableMsg.characters);
            }
        }
    }

    /// <summary>
    /// The program as it starts, in a scratch folder (its data folder, database and preferences),
    /// driven through the console device.
    /// </summary>
    sealed class Frontend : IDisposable
    {
        readonly string folder;
        public readonly StringWriter screen = new StringWriter();

        Frontend(string folder)
        {
            this.folder = folder;
        }

        public static Frontend Boot()
        {
            string folder = Path.Combine(Path.GetTempPath(), "wt-tests-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            Environment.SetEnvironmentVariable("WT_APP_ROOT", folder);
            Environment.SetEnvironmentVariable(Database.LinuxDedicatedServerDatabasePathVariable, Path.Combine(folder, "Database.sqlite"));
            ConsoleDevice.Output = new StringWriter();
            SceneBuilder.Boot();
            EngineLoop.Frame();
            return new Frontend(folder);
        }

        // The program quits and starts again on the same folder (its database and preferences);
        // beforeFirstFrame sees the new scene before it runs.
        public void Restart(Action beforeFirstFrame = null)
        {
            EngineLoop.Shutdown();
            EngineLoop.Reset();
            SceneBuilder.Boot();
            beforeFirstFrame?.Invoke();
            EngineLoop.Frame();
        }

        public NetworkManagerMMO Manager => (NetworkManagerMMO)NetworkManager.singleton;
        public UIPopup Popup => Manager.uiPopup;

        // One console line, then a frame, as the program runs them; the device answers nothing (no
        // object missing or refusing the command).
        public void Do(string line)
        {
            Assert.Equal("", Say(line));
        }

        public string Show() => Say("show");

        string Say(string line)
        {
            StringWriter output = new StringWriter();
            ConsoleDevice.Output = output;
            Assert.True(ConsoleDevice.Execute(line));
            EngineLoop.Frame();
            return output.ToString();
        }

        // Frames until the condition holds; ten seconds of game time at most.
        public void RunUntil(Func<bool> condition)
        {
            for (float waited = 0; !condition(); waited += EngineLoop.FrameStep)
            {
                Assert.True(waited < 10f, "timed out");
                EngineLoop.Frame();
            }
        }

        public void LogIn(string account, string password)
        {
            Do("type Account " + account);
            Do("type Password " + password);
            Do("click Login");
        }

        // An account stored as registration stores it, for tests whose job starts after the login.
        public void SeedAccount(string account, string password)
        {
            Assert.Equal(WTAccountRegisterResult.Created, Database.singleton.TryRegisterAccount(account, WTPasswordVerifier.Create(password), "", 16));
        }

        public void Dispose()
        {
            EngineLoop.Shutdown();
            EngineLoop.Reset();
            ConsoleDevice.Output = Console.Out;
            try { Directory.Delete(folder, true); }
            catch (IOException) { }
        }
    }
}
