using System;
using ElriTec;
using quaviNix;
using Start;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;

namespace Game.Tests
{
    // The Alpha world: City A as the gameplay scene (the development selection picks it), the
    // three regions loaded beside it, an obelisk in each.
    [Collection("Engine")]
    public class WorldTravelTests
    {
        static void InCityA(Action<Frontend, Player> job)
        {
            DevelopmentWorldSelection selection = Resources.Load<DevelopmentWorldSelection>(DevelopmentWorldSelection.ResourcesPath);
            selection.overrideWorld = DevelopmentWorldOverride.CityARegionTest;
            try
            {
                using (Frontend frontend = Company.Enter("bob"))
                    job(frontend, Player.localPlayer);
            }
            finally
            {
                selection.overrideWorld = DevelopmentWorldOverride.None;
            }
        }

        // The hero has walked the 1300 m to the Plains obelisk.
        static void WalkToPlains(Frontend frontend, Player hero)
        {
            hero.movement.Warp(new Vector3(2041, SceneBuilder.AlphaGround, 768));
            frontend.Do("wait 0.2");
        }

        [Fact]
        public void TheCityAWorldLoadsItsRegionsAndTheObelisksCarryAnAttunedTravellerForHisFare()
        {
            InCityA((frontend, hero) =>
            {
                // The world and its regions, the character at City A's start.
                Assert.Equal(DevelopmentWorldSelection.CityAScenePath, hero.gameObject.scene.path);
                foreach (string region in SceneBuilder.AlphaRegions.Keys)
                    Assert.True(SceneManager.GetSceneByPath(region).isLoaded, region);
                Assert.Equal(SceneBuilder.CityAStart, hero.transform.position);
                // the city's music zone: the village track plays, looping
                frontend.Do("wait 1");
                Assert.True(PresentationTests.Music("Autumn Village").isPlaying);
                hero.gold = 5000;

                // City A's obelisk opens the travel map; Plains is still locked.
                frontend.Do("click WT_Obelisk_city-a");
                frontend.Do("click Obelisk r1-c2");
                Assert.Contains("Plains is locked. Visit it to attune.", frontend.Show());
                frontend.Do("click World Map Close");

                // At the Plains obelisk the hero attunes, then travels home one tile for 12 silver.
                WalkToPlains(frontend, hero);
                frontend.Do("click WT_Obelisk_r1-c2");
                Assert.True(hero.IsObeliskUnlocked(WTObeliskRoutes.Plains));
                frontend.Do("click Obelisk city-a");
                frontend.Do("click WT Obelisk Teleport");
                frontend.Do("wait 0.2");
                Assert.Equal(5000 - WTObeliskFare.BronzeForTiles(1), hero.gold);
                Assert.True(Vector3.Distance(hero.transform.position, new Vector3(740.48f, SceneBuilder.AlphaGround, 489.84f)) < 6);
                Assert.Contains("You arrive in City A. Paid 12 silver.", frontend.Show());
            });
        }

        [Fact]
        public void AReturnScrollChannelsOnTheCastBarThenTakesTheHeroToCityAUnlessHeMovesOrIsHit()
        {
            InCityA((frontend, hero) =>
            {
                Item scroll = new Item(Resources.Load<ScriptableItem>("Items/Consumables/Return Scroll"));
                hero.inventory.Add(scroll, 2);
                WalkToPlains(frontend, hero);
                frontend.Do("wait " + RacialAbilityRules.CombatGraceSeconds(hero));

                // Read from the bag: the channel runs on the cast bar. A step breaks it.
                frontend.Do("key I");
                frontend.Do("click InventorySlot(Clone)/" + InWorld.SlotOf(hero, "Return Scroll"));
                frontend.Do("wait 1");
                Assert.Contains("Return Rune", frontend.Show());
                hero.movement.Navigate(hero.transform.position + new Vector3(3, 0, 0), 0);
                frontend.Do("wait 1");
                Assert.Equal(2, hero.inventory.Count(scroll));
                Assert.Contains("Return Rune interrupted", frontend.Show());

                // Standing still for the whole channel ends in City A, one scroll spent.
                frontend.Do("wait 1");
                frontend.Do("click InventorySlot(Clone)/" + InWorld.SlotOf(hero, "Return Scroll"));
                frontend.Do("wait " + (WTReturnScrollRules.ChannelDurationForRace(hero.race) + 0.5f));
                Assert.Equal(SceneBuilder.CityAStart, hero.transform.position);
                Assert.Equal(1, hero.inventory.Count(scroll));

                // A hit during the channel breaks it too.
                frontend.Do("click InventorySlot(Clone)/" + InWorld.SlotOf(hero, "Return Scroll"));
                frontend.Do("wait 1");
                GameObject.Find("Wolf").GetComponent<Monster>().combat.DealDamageAt(hero, 1);
                frontend.Do("wait 0.5");
                Assert.Contains("Return Rune interrupted", frontend.Show());
                Assert.False(hero.WTTryGetReturnRuneProgress(out _, out _));
                Assert.Equal(1, hero.inventory.Count(scroll));
            });
        }

        // City A's wolf den finds a home for each of its wolves, with no placement warning.
        [Fact]
        public void CityAsWolfDenHoldsItsWolves()
        {
            int warnings = 0;
            Application.LogCallback note = (message, stack, type) => { if (message.Contains("'Wolf Den' could not find")) ++warnings; };
            Application.logMessageReceived += note;
            try
            {
                InCityA((frontend, hero) =>
                {
                    HuntingSpot den = GameObject.Find("Wolf Den").GetComponent<HuntingSpot>();
                    frontend.Do("wait 1");
                    int wolves = 0;
                    foreach (HuntingSpotSpawnedMonster spawned in UnityEngine.Object.FindObjectsOfType<HuntingSpotSpawnedMonster>())
                        if (spawned.sourceSpot == den) ++wolves;
                    Assert.Equal(den.desiredAlivePopulation, wolves);
                });
            }
            finally
            {
                Application.logMessageReceived -= note;
            }
            Assert.Equal(0, warnings);
        }

        [Fact]
        public void AnAdminStartedPortalInvasionIsMarkedOnTheWorldMapAndEndsAfterThreeChampionWaves()
        {
            InCityA((frontend, hero) =>
            {
                // The admin's "Start Portal Invasion (Server Only)": the portal opens at the wolf
                // den with its first wave of four champions.
                WTPortalInvasion invasion = UnityEngine.Object.FindObjectOfType<WTPortalInvasion>();
                invasion.StartInvasionNow();
                frontend.Do("wait 0.5");
                Assert.True(invasion.PortalOpen);
                Assert.Equal(1, invasion.CurrentWave);

                // The world map asks for the invasions and marks this one with its countdown.
                frontend.Do("click WorldMapButton");
                frontend.Do("wait 1.5");
                WTInvasionMapEntry marker = Assert.Single(WTInvasionMapClient.Entries);
                Vector3 den = GameObject.Find("Wolf Den").transform.position;
                Assert.Equal(den.x, marker.x, 1);
                Assert.Equal(den.z, marker.z, 1);
                Assert.Contains("\"14:5", frontend.Show());

                // Each cleared wave brings the next; the third ends the event and its marker.
                for (int wave = 1; wave <= 3; ++wave)
                {
                    Assert.Equal(wave, invasion.CurrentWave);
                    foreach (Monster monster in UnityEngine.Object.FindObjectsOfType<Monster>())
                        if (monster.health.current > 0) hero.combat.DealDamageAt(monster, 100000);
                    frontend.Do("wait " + (invasion.gapBetweenWavesSeconds + 1));
                }
                Assert.False(invasion.PortalOpen);
                frontend.Do("wait 1.5");
                Assert.Empty(WTInvasionMapClient.Entries);
            });
        }
    }
}
