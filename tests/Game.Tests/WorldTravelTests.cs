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
                // I4: the world and its regions, the character at City A's start.
                Assert.Equal(DevelopmentWorldSelection.CityAScenePath, hero.gameObject.scene.path);
                foreach (string region in SceneBuilder.AlphaRegions.Keys)
                    Assert.True(SceneManager.GetSceneByPath(region).isLoaded, region);
                Assert.Equal(SceneBuilder.CityAStart, hero.transform.position);
                hero.gold = 5000;

                // I1: City A's obelisk opens the travel map; Plains is still locked.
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
        public void AReturnScrollChannelsOnTheCastBarThenTakesTheHeroToCityAUnlessHeMoves()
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
            });
        }
    }
}
