using Mirror;
using quaviNix;
using UnityEngine;
using UnityEngine.EventSystems;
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

                Drag(Slot("SkillsSlot", hero.skills.GetSkillIndexByName("Iron Guard")), Slot("SkillbarSlot", 1));
                Drag(Slot("SkillsSlot", hero.skills.GetSkillIndexByName("Battle Hardened")), Slot("SkillbarSlot", 3));
                Drag(Slot("InventorySlot", InWorld.SlotOf(hero, "Minor Health Potion")), Slot("SkillbarSlot", 2));
                Drag(Slot("SkillbarSlot", 0), Slot("SkillbarSlot", 13));
                Drag(Slot("SkillbarSlot", 1), null);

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

        // The shown slot of a kind ("SkillbarSlot", "SkillsSlot", "InventorySlot") by its index.
        internal static GameObject Slot(string tag, int index)
        {
            foreach (UIDragAndDropable slot in Object.FindObjectsOfType<UIDragAndDropable>())
                if (slot.isActiveAndEnabled && slot.CompareTag(tag) && slot.name == index.ToString())
                    return slot.gameObject;
            Assert.Fail("no " + tag + " " + index + " on screen");
            return null;
        }

        // A mouse drag from one object onto another, or onto nothing.
        internal static void Drag(GameObject from, GameObject to)
        {
            var drag = new PointerEventData(EventSystem.current) { pointerDrag = from };
            ExecuteEvents.Execute<IBeginDragHandler>(from, drag, (h, d) => h.OnBeginDrag((PointerEventData)d));
            if (to != null) ExecuteEvents.Execute<IDropHandler>(to, drag, (h, d) => h.OnDrop((PointerEventData)d));
            ExecuteEvents.Execute<IEndDragHandler>(from, drag, (h, d) => h.OnEndDrag((PointerEventData)d));
            EngineLoop.Frame();
        }
    }
}
