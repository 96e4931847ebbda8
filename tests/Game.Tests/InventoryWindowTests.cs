using Mirror;
using quaviNix;
using UnityEngine;
using Xunit;

namespace Game.Tests
{
    [Collection("Engine")]
    public class InventoryWindowTests
    {
        [Fact]
        public void OpenTheInventoryAndDrinkAPotionFromIt()
        {
            using (Frontend frontend = InWorld.Enter("bob"))
            {
                Player hero = Player.localPlayer;
                int potion = InWorld.SlotOf(hero, "Minor Health Potion");
                int potions = hero.inventory.slots[potion].amount;
                hero.health.current = 100;

                frontend.Do("key I");
                Assert.True(UIInventory.singleton.IsLogicallyOpen);
                Assert.Contains("Inventory", frontend.Show());

                // The slot's button is named after its inventory index.
                frontend.Do("click InventorySlot(Clone)/" + potion);
                frontend.Do("wait 0.5");

                Assert.Equal(potions - 1, hero.inventory.slots[potion].amount);
                Assert.True(hero.health.current >= 180);

                // Its cooldown refuses a second drink at once.
                frontend.Do("click InventorySlot(Clone)/" + potion);
                Assert.Equal(potions - 1, hero.inventory.slots[potion].amount);
            }
        }
    }

    // A character in the world, as a player gets there: the login, a new character (a warrior, or the class that
    // many steps along the class row), Enter World.
    static class InWorld
    {
        public static Frontend Enter(string account, int classRow = 0)
        {
            Frontend frontend = Frontend.Boot();
            frontend.Do("click Server Only");
            frontend.SeedAccount(account, "secret123");
            frontend.Do("type Account " + account);
            frontend.Do("type Password secret123");
            frontend.Do("click LoginPanel/Login");
            frontend.RunUntil(() => frontend.Manager.state == NetworkState.Lobby);
            Adventure.Create(frontend, "Hero", classRow, 0, "A");
            frontend.Do("click Enter World");
            frontend.RunUntil(() => Player.localPlayer != null);
            frontend.Do("wait 1");
            return frontend;
        }

        // Logout from the game menu, then the login and Enter World with the same character (or
        // the one of the given name, picked in the list).
        public static void Relog(Frontend frontend, string account, string character = null)
        {
            // The server counts its first seconds as combat time.
            frontend.RunUntil(() => Player.localPlayer.remainingLogoutTime == 0);
            frontend.Do("click GameMenuButton");
            frontend.Do("click ui.logout");
            frontend.RunUntil(() => Player.localPlayer == null);
            frontend.LogIn(account, "secret123");
            frontend.RunUntil(() => frontend.Manager.state == NetworkState.Lobby);
            if (character != null) frontend.Do("click Character Entry(Clone): [" + character + "]");
            frontend.Do("click Enter World");
            frontend.RunUntil(() => Player.localPlayer != null);
            frontend.Do("wait 1");
        }

        public static int SlotOf(Player player, string itemName)
        {
            for (int i = 0; i < player.inventory.slots.Count; ++i)
                if (player.inventory.slots[i].amount > 0 && player.inventory.slots[i].item.name == itemName)
                    return i;
            Assert.Fail(itemName + " is not in the inventory");
            return -1;
        }
    }
}
