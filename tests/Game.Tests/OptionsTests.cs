using ElriTec;
using quaviNix;
using UnityEngine;
using Xunit;

namespace Game.Tests
{
    [Collection("Engine")]
    public class OptionsTests
    {
        // Display: the overhead health bar cycles when targeted -> always -> never and the own
        // bar follows; visual effects switch off. General: technical messages bring up the
        // library's log console, hidden by default. Each choice is kept in the preferences.
        [Fact]
        public void DisplayAndGeneralChoicesApplyAndAreSaved()
        {
            using (Frontend frontend = OpenOptions("hana"))
            {
                GameObject bar = Player.localPlayer.transform.Find("NameOverlayPosition/WT_PlayerHealth").gameObject;
                Assert.False(bar.activeSelf);
                frontend.Do("click ui.options_display");
                frontend.Do("click Display/Row/Overhead");
                Assert.Contains("[Player Overhead Hp: Always]", frontend.Show());
                Assert.True(bar.activeSelf);
                frontend.Do("click Display/Row/Overhead");
                Assert.Contains("[Player Overhead Hp: Never]", frontend.Show());
                Assert.False(bar.activeSelf);
                Assert.Equal(WTPlayerOverhead.HpNever, PlayerPrefs.GetInt(WTPlayerOverhead.HpPrefsKey, -1));

                frontend.Do("click Display/Row/Checkbox");
                Assert.Contains("\"Visual Effects: Off\"", frontend.Show());
                Assert.Equal(0, PlayerPrefs.GetInt(WTVisualEffects.PrefsKey, 1));

                Assert.DoesNotContain("login successful: hana", frontend.Show());
                frontend.Do("click ui.options_general");
                frontend.Do("click General/Row/Checkbox");
                Assert.Contains("\"Technical Messages: On\"", frontend.Show());
                Assert.Contains("login successful: hana", frontend.Show());
            }
        }

        // Audio: the master slider sets the listener's volume, music and effects keep their share;
        // all three are saved. Language: German is kept and reported, and its missing texts fall
        // back to English; the interface window's language list follows.
        [Fact]
        public void AudioAndLanguageChoicesApplyAndAreSaved()
        {
            using (Frontend frontend = OpenOptions("ines"))
            {
                frontend.Do("click ui.options_sound");
                frontend.Do("set \"ui.master_volume Slider\" 0.4");
                frontend.Do("set \"ui.music_volume Slider\" 0.25");
                frontend.Do("wait 0.1");
                Assert.Equal(0.4f, AudioListener.volume);
                Assert.Contains("\"Master Volume\"\n              \"40%\"", frontend.Show());
                Assert.Equal(0.25f, PlayerPrefs.GetFloat(WTAlphaAudioMix.MusicKey, 1f));

                frontend.Do("click ui.options_text");
                try
                {
                    frontend.Do("choose Language Deutsch");
                    frontend.Do("wait 0.1");
                    Assert.Equal(WTLocalization.German, WTLocalization.Current);
                    Assert.Equal("de", PlayerPrefs.GetString(WTLocalization.PreferenceKey, ""));
                    Assert.Contains("dropdown Language: <Deutsch>", frontend.Show());
                    Assert.Contains("[Keybindings]", frontend.Show());
                }
                finally
                {
                    WTLocalization.SetLanguage(WTLocalization.English);
                }
            }
        }

        // Draw or sheathe: the key of the keybindings (Z) draws the weapon, again sheathes it.
        [Fact]
        public void TheDrawKeyDrawsAndSheathesTheWeapon()
        {
            using (Frontend frontend = InWorld.Enter("jade"))
            {
                frontend.Do("click ui.continue");
                WTWeaponHolsterPresentation holster = Player.localPlayer.GetComponent<WTWeaponHolsterPresentation>();
                Assert.Equal(WTWeaponVisualPhase.Sheathed, holster.Phase);
                frontend.Do("key Z");
                frontend.RunUntil(() => holster.Phase == WTWeaponVisualPhase.Drawn);
                frontend.Do("key Z");
                frontend.RunUntil(() => holster.Phase == WTWeaponVisualPhase.Sheathed);
            }
        }

        static Frontend OpenOptions(string account)
        {
            Frontend frontend = InWorld.Enter(account);
            frontend.Do("click ui.continue");
            frontend.Do("key Escape");
            frontend.Do("click ui.options");
            return frontend;
        }
    }
}
