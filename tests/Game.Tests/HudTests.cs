using ElriTec;
using quaviNix;
using UnityEngine;
using Xunit;

namespace Game.Tests
{
    [Collection("Engine")]
    public class HudTests
    {
        // "/dps" in the chat opens the personal combat meter; hits on a dummy fill it by ability;
        // "/dps reset" empties it and a second "/dps" closes it.
        [Fact]
        public void TheChatCommandTogglesThePersonalDpsMeter()
        {
            using (Frontend frontend = InWorld.Enter("kira"))
            {
                frontend.Do("click ui.continue");
                Player hero = Player.localPlayer;
                Monster dummy = ClassSkillTests.SpawnTrainingDummy(hero.transform.position + hero.transform.forward * 1.2f);
                frontend.RunUntil(() => dummy.isClient);
                frontend.Do("type MessageInput /dps");
                Assert.Contains("No damage recorded.", frontend.Show());

                frontend.Do("key Tab");
                frontend.Do("key Alpha1");
                frontend.RunUntil(() => dummy.health.current < dummy.health.max);
                frontend.Do("wait 0.2");
                string meter = frontend.Show();
                Assert.Contains("Damage        " + (dummy.health.max - dummy.health.current), meter);
                Assert.Contains("Normal Attack (Warrior) / " + (dummy.health.max - dummy.health.current) + "  (100.0%)", meter);

                frontend.Do("type MessageInput /dps reset");
                Assert.Contains("No damage recorded.", frontend.Show());
                frontend.Do("type MessageInput /dps");
                Assert.DoesNotContain("WT DPS Meter", frontend.Show());
            }
        }

        // F3 hides and shows the frame meter; F8 records a sample for 60 seconds, then reports it
        // on screen and writes it to a file.
        [Fact]
        public void TheFrameMeterHidesAndRecordsASample()
        {
            using (Frontend frontend = InWorld.Enter("lena"))
            {
                frontend.Do("click ui.continue");
                Assert.Contains("30 fps", frontend.Show());
                frontend.Do("key F3");
                Assert.DoesNotContain(" fps", frontend.Show());
                frontend.Do("key F3");
                frontend.Do("key F8");
                Assert.Contains("Recording 60s...", frontend.Show());
                frontend.Do("wait 60");
                Assert.Contains("avg 30.0 fps   median 33.33 ms", frontend.Show());
                string[] files = System.IO.Directory.GetFiles(Application.persistentDataPath, "WT_FPS_*.txt");
                Assert.Single(files);
                Assert.Contains("average_fps=30.00", System.IO.File.ReadAllText(files[0]));
            }
        }

        // The map button opens the world map and Escape closes it; the minimap's plus and minus
        // zoom its view by steps of 1.25 between 72 and 360 meters.
        [Fact]
        public void TheWorldMapOpensAndTheMinimapZooms()
        {
            using (Frontend frontend = InWorld.Enter("mona"))
            {
                frontend.Do("click ui.continue");
                frontend.Do("click WorldMapButton");
                Assert.Contains("WT World Map Window", frontend.Show());
                frontend.Do("key Escape");
                frontend.Do("wait 0.5");
                Assert.DoesNotContain("WT World Map Window", frontend.Show());

                WTMinimapRuntimeController minimap = Object.FindAnyObjectByType<WTMinimapRuntimeController>();
                // the view draws the part of the world overview around the player that it covers
                UnityEngine.UI.RawImage view = GameObject.Find("WT Minimap View").GetComponent<UnityEngine.UI.RawImage>();
                Assert.Equal("WT_World_Overview", view.texture.name);
                float coverage = minimap.CoverageMeters, shown = view.uvRect.width;
                frontend.Do("click Minimap/Panel/Plus");
                Assert.Equal(coverage * 0.8f, minimap.CoverageMeters, 3);
                Assert.Equal(shown * 0.8f, view.uvRect.width, 3);
                for (int i = 0; i < 6; ++i) frontend.Do("click Minimap/Panel/Minus");
                Assert.Equal(WTMinimapRuntimeController.MaxZoomCoverage, minimap.CoverageMeters);
                Assert.Equal(shown * WTMinimapRuntimeController.MaxZoomCoverage / coverage, view.uvRect.width, 3);
            }
        }

        // From level 10 the skills window offers the other specialization; choosing it teaches its
        // skills, announces them, puts the active ones on free action slots and marks them new in
        // the skills window until they are first used.
        [Fact]
        public void AChosenSpecializationTeachesNewSkillsMarkedUntilUsed()
        {
            using (Frontend frontend = InWorld.Enter("nina"))
            {
                frontend.Do("click ui.continue");
                Player hero = Player.localPlayer;
                frontend.Do("key R");
                Assert.DoesNotContain("SpecButton", frontend.Show());

                while (hero.level.current < 10) hero.experience.current += hero.experience.max;
                frontend.Do("wait 0.2");
                frontend.Do("click SpecButton");
                Assert.Contains("[AVAILABLE / Berserker", frontend.Show());
                frontend.Do("click Berserker");
                frontend.Do("click Confirm");
                frontend.RunUntil(() => hero.specialization == SpecializationId.Berserker);
                frontend.Do("wait 0.2");

                Assert.Contains("You learned: / Rage / Berserker Rage", frontend.Show());
                Assert.Equal("Savage Blow", hero.skillbar.slots[1].reference);
                Assert.True(MarkedNew("Savage Blow"));
                frontend.Do("key Alpha2");
                frontend.Do("wait 0.2");
                Assert.False(MarkedNew("Savage Blow"));
                Assert.True(MarkedNew("Crescent Cleave"));
            }
        }

        // The skills window's cell of the skill carries the glow of a newly learned skill.
        static bool MarkedNew(string skill)
        {
            foreach (UnityEngine.UI.Image image in Object.FindObjectsOfType<UnityEngine.UI.Image>())
                if (image.name == "NewGlow" && image.gameObject.activeInHierarchy && image.transform.parent.parent.name == skill)
                    return true;
            return false;
        }

        // The character window dragged by its header stays where it was put: closed and opened
        // again, and after the program restarts.
        [Fact]
        public void AMovedWindowKeepsItsPlace()
        {
            using (Frontend frontend = InWorld.Enter("olga"))
            {
                frontend.Do("click ui.continue");
                frontend.Do("click CharacterButton");
                frontend.Do("wait 0.5");
                RectTransform window = (RectTransform)Object.FindAnyObjectByType<UICharacterInfo>().panel.transform;
                Vector2 start = window.anchoredPosition;
                Vector3 header = window.Find("CharacterSheet/Header").position;
                frontend.Do(System.FormattableString.Invariant($"drag CharacterSheet/Header {header.x + 120},{header.y + 40}"));
                frontend.Do("wait 0.1");
                Vector2 moved = window.anchoredPosition;
                Assert.Equal(start + new Vector2(120, 40), moved);

                frontend.Do("click CharacterButton");
                frontend.Do("click CharacterButton");
                Assert.Equal(moved, window.anchoredPosition);
                frontend.Restart();
                Play.LogIn(frontend, "olga", false);
                Play.EnterWorld(frontend);
                frontend.Do("click CharacterButton");
                frontend.Do("wait 0.5");
                Assert.Equal(moved, ((RectTransform)Object.FindAnyObjectByType<UICharacterInfo>().panel.transform).anchoredPosition);
            }
        }
    }
}
