/*
 * Drives the chat window through the test frontend: lines typed into the message input are sent,
 * and the rendered screen and the players' chat components are checked for the result. Say types
 * one line, then waits a tenth of a second so the reply reaches the window before the next line or
 * assertion. Both tests share the Engine collection, so xUnit runs them one after another.
 */
using quaviNix;
using UnityEngine;
using Xunit;

namespace Game.Tests
{
    // One client in this process: every line the server delivers, to either player, lands in
    // the one chat window, which filters it for the local player.
    [Collection("Engine")]
    public class ChatTests
    {
        static void Say(Frontend frontend, string line)
        {
            frontend.Do("type MessageInput " + line);
            frontend.Do("wait 0.1");
        }

        [Fact]
        public void LocalGlobalWhisperAndReplyReachTheirChannelsAndGlobalWaitsASecond()
        {
            using (Frontend frontend = Company.Enter("bob", "Ally"))
            {
                frontend.Do("join Ally");
                Player ally = Player.onlinePlayers["Ally"];
                // Plain lines go to the local channel; the input row takes 70 characters.
                Say(frontend, "hello there");
                Say(frontend, new string('x', 80));
                Say(frontend, "/p anyone?");
                // The target is typed in lower case, yet the whisper shows as sent to Ally, so the
                // name lookup ignores case.
                Say(frontend, "/w ally psst");
                Say(frontend, "/gl first");
                Say(frontend, "/gl second");
                string screen = frontend.Show();
                Assert.Contains("<b>Hero:</b> hello there", screen);
                // The closing quote right after seventy x's shows the line stops there; the last
                // ten of the eighty characters were cut off.
                Assert.Contains("<b>Hero:</b> " + new string('x', 70) + "\"", screen);
                Assert.Contains("You are not in a party.", screen);
                Assert.Contains("<b>Ally (TO):</b> psst", screen);
                // This stored sender name is what the ally's /r replies to below.
                Assert.Equal("Hero", ally.chat.lastIncomingWhisper);
                Assert.Contains("<b>Hero (Global):</b> first", screen);
                // The second global line comes a tenth of a second after the first, so it is
                // dropped and the refusal below is shown instead.
                Assert.DoesNotContain("(Global):</b> second", screen);
                Assert.Contains("You can send one global message per second.", screen);

                // The ally answers with /r; a second later global takes the next line.
                ally.chat.OnSubmit("/r got it");
                // Waiting a full second clears the one-per-second global limit set by the first
                // global line.
                frontend.Do("wait 1");
                Say(frontend, "second");
                screen = frontend.Show();
                Assert.Contains("<b>Ally (FROM):</b> got it", screen);
                Assert.Contains("<b>Hero (Global):</b> second", screen);
            }
        }

        [Fact]
        public void AnIgnoredPlayerIsNotHeardUntilUnignored()
        {
            using (Frontend frontend = Company.Enter("bob", "Ally"))
            {
                frontend.Do("join Ally");
                Player ally = Player.onlinePlayers["Ally"];
                Say(frontend, "/ignore Ally");
                // The local-chat command is run as Ally, so the line arrives as a real message
                // from another player and only the ignore list keeps it off the screen.
                frontend.Do("as Ally CmdMsgLocal buy my stuff");
                frontend.Do("wait 0.1");
                Assert.DoesNotContain("buy my stuff", frontend.Show());
                Assert.Contains("Ally", Player.localPlayer.chat.IgnoredPlayers);

                Say(frontend, "/unignore Ally");
                frontend.Do("as Ally CmdMsgLocal sorry");
                frontend.Do("wait 0.1");
                Assert.Contains("<b>Ally:</b> sorry", frontend.Show());
            }
        }
    }
}
