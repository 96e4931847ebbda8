using Mirror;
using quaviNix;
using UnityEngine;
using Xunit;

namespace Game.Tests
{
    [Collection("Engine")]
    public class GameMenuTests
    {
        // The first Escape in the world closes the visual effects note (a cancel panel, as every
        // window); the next opens the game menu. Resume closes it; Logout and Quit wait out the
        // combat countdown, then Logout leaves the world for the login screen.
        [Fact]
        public void EscapeOpensTheGameMenuAndLogoutWaitsForTheCombatCountdown()
        {
            using (Frontend frontend = InWorld.Enter("dora"))
            {
                Assert.Contains("Visual Effects Note", frontend.Show());
                frontend.Do("key Escape");
                Assert.DoesNotContain("Visual Effects Note", frontend.Show());
                Assert.DoesNotContain("Game Menu", frontend.Show());

                frontend.Do("key Escape");
                Assert.Contains("Game Menu", frontend.Show());
                frontend.Do("click ui.resume");
                Assert.DoesNotContain("Game Menu", frontend.Show());

                Player hero = Player.localPlayer;
                hero.lastCombatTime = NetworkTime.time;
                frontend.Do("key Escape");
                frontend.Do("wait 0.1");
                Assert.Contains("[(5) Logout]", frontend.Show());
                frontend.Do("click ui.logout");
                frontend.Do("click ui.quit");
                Assert.NotNull(Player.localPlayer);
                Assert.False(EngineLoop.QuitRequested);

                frontend.Do("wait 5");
                Assert.Contains("[Logout]", frontend.Show());
                frontend.Do("click ui.logout");
                frontend.RunUntil(() => Player.localPlayer == null);
                Assert.Contains("Login Window", frontend.Show());
            }
        }
    }
}
