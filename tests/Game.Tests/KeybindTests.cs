/*
 * Drives the Options > Keybindings window through console clicks and key presses. It checks the
 * window's text and the saved PlayerPrefs entry, then uses the new binding in the world to set a
 * focus target.
 */
using ElriTec;
using quaviNix;
using UnityEngine;
using Xunit;

namespace Game.Tests
{
    [Collection("Engine")]
    public class KeybindTests
    {
        // A command bound in Options > Keybindings answers to its key; a key taken by a second
        // command leaves the first unbound; Defaults restores the stock keys. Each change is saved.
        [Fact]
        public void BindFocusKeysInTheKeybindingsWindow()
        {
            using (Frontend frontend = InWorld.Enter("gwen"))
            {
                try
                {
                    frontend.Do("click ui.continue");
                    // The dummy gives Tab something to target, so F has a target to make the
                    // focus.
                    Monster dummy = ClassSkillTests.SpawnTrainingDummy(new Vector3(2, 0, 2));
                    frontend.RunUntil(() => dummy.isClient);
                    frontend.Do("key Escape");
                    frontend.Do("click ui.options");
                    frontend.Do("click ui.keybindings");
                    // F goes first to Clear Focus, then to Set Focus; the second binding takes F
                    // away from Clear Focus, which the screen then lists as Unbound.
                    frontend.Do("click target.focus.clear/Unbound");
                    frontend.Do("key F");
                    frontend.Do("click target.focus.set/Unbound");
                    frontend.Do("key F");
                    string screen = frontend.Show();
                    Assert.Contains("target.focus.set\n                \"Set Focus\"\n                button F: [F]", screen);
                    Assert.Contains("target.focus.clear\n                \"Clear Focus\"\n                button Unbound: [Unbound]", screen);
                    // The saved JSON stores the key as its KeyCode number; 102 is KeyCode.F.
                    Assert.Contains("\"id\":\"target.focus.set\",\"key\":102", PlayerPrefs.GetString("WT_Keybinds_v1", ""));
                    frontend.Do("click Bottom Close");

                    frontend.Do("key Tab");
                    frontend.Do("wait 0.1");
                    Assert.Equal("Target Dummy", Player.localPlayer.DisplayedTarget.name);
                    frontend.Do("key F");
                    Assert.Contains("WT Focus Frame", frontend.Show());

                    frontend.Do("key Escape");
                    frontend.Do("key Escape");
                    frontend.Do("click ui.options");
                    frontend.Do("click ui.keybindings");
                    frontend.Do("click Keybindings/Header/Defaults");
                    // After Defaults, Set Focus has no key at all, so the stock binding is None
                    // rather than F.
                    Assert.Equal(KeyCode.None, WTKeybinds.Get("target.focus.set").key);
                }
                finally
                {
                    // WTKeybinds is static and its bindings are saved, so resetting here, even
                    // after a failed assertion, keeps later tests in the collection from finding F
                    // bound.
                    WTKeybinds.ResetDefaults();
                }
            }
        }
    }
}
