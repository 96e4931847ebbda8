using ElriTec;
using quaviNix;
using UnityEngine;
using Xunit;

namespace Game.Tests
{
    [Collection("Engine")]
    public class MacroRulesTests
    {
        // The macro verbs as the action bar runs them: /target by name or selector, /focus and
        // /clearfocus, /assist, /targetparty, /cast taking the first clause whose conditions hold,
        // and /castsequence stepping on each cast and starting over when the target changes.
        [Fact]
        public void TargetFocusCastAndCastSequenceMacros()
        {
            using (Frontend frontend = InWorld.Enter("fern"))
            try
            {
                frontend.Do("click ui.continue");
                Player hero = Player.localPlayer;
                Monster dummy = ClassSkillTests.SpawnTrainingDummy(hero.transform.position + hero.transform.forward * 1.2f);
                frontend.RunUntil(() => dummy.isClient);

                Run(frontend, "/target Target Dummy");
                Assert.Equal("Target Dummy", hero.DisplayedTarget.name);
                Run(frontend, "/focus");
                Run(frontend, "/target Wolf");
                Assert.Contains("WT Focus Frame", frontend.Show());
                Assert.Equal("Wolf", hero.DisplayedTarget.name);
                Run(frontend, "/target [@focus]");
                Assert.Equal("Target Dummy", hero.DisplayedTarget.name);
                Run(frontend, "/clearfocus");
                Assert.DoesNotContain("WT Focus Frame", frontend.Show());

                // Neither a party member nor a target's target to take: the target stays.
                Run(frontend, "/targetparty 1");
                Run(frontend, "/assist");
                Assert.Equal("Target Dummy", hero.DisplayedTarget.name);

                // The dummy is no help target, so the harm clause attacks it.
                var cast = new System.Collections.Generic.List<string>();
                hero.skills.onSkillCastFinished.AddListener(skill => cast.Add(skill.name));
                Run(frontend, "/cast [help] Rally; [harm] Normal Attack (Warrior)");
                frontend.RunUntil(() => dummy.health.current < dummy.health.max);

                WTMacroDefinition sequence = Run(frontend, "/castsequence reset=target Iron Guard, Rally");
                Assert.Equal(1, Step(sequence, hero));
                frontend.RunUntil(() => cast.Contains("Iron Guard"));
                Assert.DoesNotContain("Rally", cast);
                Run(frontend, "/target Wolf");
                Assert.Equal(0, Step(sequence, hero));
            }
            finally
            {
                // The store is the process's own: the macros go, as a player would delete them.
                while (WTMacroStore.Macros.Count > 0) WTMacroStore.Delete(WTMacroStore.Macros[0].id);
            }
        }

        // A macro written as the editor saves it, run as its action slot runs it.
        static WTMacroDefinition Run(Frontend frontend, string body)
        {
            WTMacroDefinition macro = WTMacroStore.CreateNew();
            Assert.True(WTMacroStore.TryUpdate(macro.id, "Test", body, out string error), error);
            WTMacroExecutor.Execute(macro.id);
            frontend.Do("wait 0.1");
            return macro;
        }

        static int Step(WTMacroDefinition macro, Player player)
        {
            WTMacroParser.TryParse(macro.body, out WTMacroCommand command, out _);
            return WTMacroSequenceRuntime.CurrentStep(macro.id, macro.body, command, player);
        }
    }
}
