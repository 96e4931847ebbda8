using Mirror;
using quaviNix;
using UnityEngine;
using Xunit;

namespace Game.Tests
{
    [Collection("Engine")]
    public class ActionBarTests
    {
        // Skills from the skills window and usable items from the bag dragged onto action slots;
        // slots dragged onto each other swap, dragged off they empty; a passive skill stays off the
        // bars. The bars come back as they were after a logout and login.
        [Fact]
        public void DragSkillsAndItemsOntoTheBarsAndFindThemAgainAfterALogin()
        {
            using (Frontend frontend = InWorld.Enter("erin"))
            {
                frontend.Do("click ui.continue");
                Player hero = Player.localPlayer;
                string attack = hero.skillbar.slots[0].reference;
                frontend.Do("click SkillsButton");
                frontend.Do("key I");

                // A skill from the book on the second slot is cast with that slot's key.
                frontend.Do("drag \"Iron Guard/" + hero.skills.GetSkillIndexByName("Iron Guard") + "\" Skillbar/Panel/1");
                frontend.Do("key Alpha2");
                frontend.Do("wait 0.2");
                Assert.True(hero.skills.GetBuffIndexByName("Iron Guard") >= 0);
                frontend.Do("drag \"Battle Hardened/" + hero.skills.GetSkillIndexByName("Battle Hardened") + "\" Skillbar/Panel/3");
                frontend.Do("drag InventorySlot(Clone)/" + InWorld.SlotOf(hero, "Minor Health Potion") + " Skillbar/Panel/2");
                frontend.Do("drag Skillbar/Panel/0 \"WT Action Bar 2/Panel/13\"");
                frontend.Do("drag Skillbar/Panel/1 960,540");

                Assert.Equal(new[] { "", "", "Minor Health Potion", "" }, References(hero, 0, 4));
                Assert.Equal(attack, hero.skillbar.slots[13].reference);

                InWorld.Relog(frontend, "erin");
                Assert.Equal(new[] { "", "", "Minor Health Potion", "" }, References(Player.localPlayer, 0, 4));
                Assert.Equal(attack, Player.localPlayer.skillbar.slots[13].reference);
            }
        }

        static string[] References(Player player, int first, int count)
        {
            string[] references = new string[count];
            for (int i = 0; i < count; ++i) references[i] = player.skillbar.slots[first + i].reference;
            return references;
        }
    }
}
