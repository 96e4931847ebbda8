using ElriTec;
using Mirror;
using quaviNix;
using UnityEngine;
using Xunit;

namespace Game.Tests
{
    [Collection("Engine")]
    public class UnitFrameTests
    {
        // The target frame shows the selected ally and, beside it, what the ally targets; its
        // menu sets the focus, which gets its own frame; the settings change how health reads.
        [Fact]
        public void TargetTargetOfTargetAndFocusFrames()
        {
            using (Frontend frontend = Company.Enter("pia", "Ally"))
            {
                frontend.Do("join Ally");
                Player ally = Player.onlinePlayers["Ally"];
                Monster wolf = GameObject.Find("Wolf").GetComponent<Monster>();
                frontend.Do("as Ally CmdSetTarget Wolf");
                frontend.Do("click Ally");
                frontend.Do("wait 0.2");
                string screen = frontend.Show();
                Assert.Contains("WT Target Frame\n    Inner\n      \"Ally\"", screen);
                Assert.Contains("button ToT: [Wolf | 100 / 100]", screen);

                frontend.Do("rightclick \"WT Target Frame\"");
                frontend.Do("click Set Focus");
                frontend.Do("wait 0.2");
                Assert.Contains("WT Focus Frame\n    Inner\n      \"Ally\"", frontend.Show());

                // The target-of-target button selects the ally's target.
                frontend.Do("click ToT");
                frontend.Do("wait 0.2");
                Assert.Equal(wolf, Player.localPlayer.DisplayedTarget);

                frontend.Do("key Escape");
                frontend.Do("click ui.options");
                frontend.Do("click ui.unit_frames");
                frontend.Do("click FOCUS HP Text");
                Assert.Contains("WT Focus Frame\n    Inner\n      \"Ally\"\n      \"100%\"", frontend.Show());
            }
        }

        // A party member gets a party frame that fades with distance. With mouseover casting on
        // (party frame settings), a skill pressed while the pointer rests on a frame goes to that
        // frame's unit instead of the target.
        [Fact]
        public void PartyFramesAndMouseoverCasting()
        {
            using (Frontend frontend = Company.Enter("quin", "Ally"))
            {
                Player hero = Player.localPlayer;
                frontend.Do("join Ally");
                Player ally = Player.onlinePlayers["Ally"];
                hero.party.CmdInvite("Ally");
                frontend.Do("as Ally CmdAcceptInvite");
                frontend.Do("wait 0.3");
                GameObject frame = GameObject.Find("WT Party 1");
                Assert.Equal(new[] { "1", "Ally", "550 / 550" }, System.Array.ConvertAll(frame.GetComponentsInChildren<UnityEngine.UI.Text>(), t => t.text));
                float near = frame.GetComponent<CanvasGroup>().alpha;
                ally.transform.position = new Vector3(80, 0, 0);
                frontend.Do("wait 0.3");
                Assert.True(frame.GetComponent<CanvasGroup>().alpha < near);

                // The dummy in reach as focus, the wolf far off as target.
                Monster dummy = ClassSkillTests.SpawnTrainingDummy(hero.transform.position + hero.transform.forward * 1.2f);
                frontend.RunUntil(() => dummy.isClient);
                frontend.Do("key Tab");
                frontend.Do("rightclick \"WT Target Frame\"");
                frontend.Do("click Set Focus");
                frontend.Do("click Wolf");
                hero.skillbar.slots[1].reference = "Shield Crush";
                frontend.Do("hover \"WT Focus Frame\"");
                frontend.Do("key Alpha2");
                frontend.Do("wait 1");
                Assert.Equal(dummy.health.max, dummy.health.current);

                frontend.Do("key Escape");
                frontend.Do("click ui.options");
                frontend.Do("click ui.unit_frames");
                frontend.Do("click Party Frames and Mouseover");
                frontend.Do("click Mouseover Casting");
                Assert.Contains("[Mouseover Casting: ON]", frontend.Show());
                frontend.Do("key Escape");
                frontend.Do("key Escape");
                frontend.Do("click Wolf");
                frontend.Do("hover \"WT Focus Frame\"");
                frontend.Do("key Alpha2");
                frontend.RunUntil(() => dummy.health.current < dummy.health.max);
                Assert.Equal("Wolf", hero.DisplayedTarget.name);
            }
        }
    }
}
