/*
 * Writes a macro in the Options > Macros editor, picks its icon and drags it onto the first action
 * slot. It then presses that slot's key and checks that a potion was used. The checks read the
 * macro store, the skillbar and the per-character PlayerPrefs entries. The parser tests call
 * WTMacroParser directly, with no frontend.
 */
using ElriTec;
using quaviNix;
using UnityEngine;
using Xunit;

namespace Game.Tests
{
    [Collection("Engine")]
    public class MacroTests
    {
        [Fact]
        public void WriteAMacroInTheEditorAndRunItFromTheActionBar()
        {
            using (Frontend frontend = InWorld.Enter("carol"))
            {
                Player hero = Player.localPlayer;
                int potion = InWorld.SlotOf(hero, "Minor Health Potion");
                int potions = hero.inventory.slots[potion].amount;
                // Health starts at 100 so the potion's heal can be seen; the final check asks for
                // at least 180.
                hero.health.current = 100;

                // The first visit's note takes the first Escape; the next opens the game menu.
                frontend.Do("click ui.continue");
                frontend.Do("key Escape");
                frontend.Do("click ui.options");
                frontend.Do("click ui.macros");
                frontend.Do("click New");
                frontend.Do("type \"Macro Name\" Heal");
                frontend.Do("type \"Macro Body\" /use Minor Health Potion");
                frontend.Do("click Save");
                Assert.Contains("Saved.", frontend.Show());
                // The icon picker lists the game's icons; the one chosen is kept with the macro.
                frontend.Do("click Choose Icon");
                // The picker's grid holds 8 cells, one per listed icon.
                Assert.Equal(8, GameObject.Find("Macro Icon Picker").transform.Find("Viewport/Grid").childCount);
                // Clicking Icon takes the first cell with that name; the checks below expect it to
                // be the sword.
                frontend.Do("click Icon");
                frontend.Do("click X");
                Assert.Equal("Sword", WTMacroExecutor.ResolveIcon(WTMacroStore.Macros[0]).name);
                // The icon id is kept under the key from PersistenceKey(hero.name), so each
                // character has its own macros.
                Assert.Contains("\"iconId\":\"sword\"", PlayerPrefs.GetString(WTMacroStore.PersistenceKey(hero.name)));

                // The macro's row dragged onto the first action slot.
                frontend.Do("drag \"Macro 1\" Skillbar/Panel/0");
                // A slot refers to a macro as "macro:" plus its id, and the same string is written
                // to the character's saved skillbar.
                Assert.Equal("macro:" + WTMacroStore.Macros[0].id, hero.skillbar.slots[0].reference);
                Assert.Contains("macro:" + WTMacroStore.Macros[0].id, PlayerPrefs.GetString(hero.name + "_WT_Skillbar_v1"));

                // Alpha1 fires the first action slot, which runs the macro's /use line.
                frontend.Do("key Alpha1");
                frontend.Do("wait 0.5");
                // One potion fewer and health up from 100 to at least 180 show the macro ran once.
                Assert.Equal(potions - 1, hero.inventory.slots[potion].amount);
                Assert.True(hero.health.current >= 180);
            }
        }
    }

    // The parser alone needs no running game, only the item assets its names resolve against.
    public class MacroParserTests
    {
        [Fact]
        public void AConditionalMacroKeepsEachClauseWithItsConditions()
        {
            Assert.True(WTMacroParser.TryParse("/use [mod:shift] Minor Mana Potion; Minor Health Potion",
                out WTMacroCommand command, out string error), error);
            Assert.Equal(WTMacroCommandKind.Use, command.kind);
            Assert.Equal(2, command.clauses.Length);
            Assert.Equal("Minor Mana Potion", command.clauses[0].name);
            Assert.True(command.clauses[0].conditions.requireShift);
            Assert.Equal("Minor Health Potion", command.clauses[1].name);
            // A clause with no bracket block gets null conditions, not an empty set.
            Assert.Null(command.clauses[1].conditions);
        }

        [Fact]
        public void AnUnclosedConditionBlockIsRefused()
        {
            Assert.False(WTMacroParser.TryParse("/use [mod:shift Minor Health Potion", out WTMacroCommand command, out string error));
            Assert.Null(command);
            // An unclosed bracket fails as an unknown command, and the out command is null on
            // failure.
            Assert.Equal("Unknown command.", error);
        }
    }
}
