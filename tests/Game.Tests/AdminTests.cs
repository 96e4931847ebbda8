using Mirror;
using quaviNix;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace Game.Tests
{
    [Collection("Engine")]
    public class AdminTests
    {
        // The /wt verbs go to the server, which answers a player without the account's game
        // master flag, and any verb it does not know, with the same refusal.
        [Fact]
        public void APlayerWithoutTheGameMasterFlagIsRefused()
        {
            using (Frontend frontend = InWorld.Enter("vera"))
            {
                frontend.Do("click ui.continue");
                Assert.Equal("You do not have permission to use this command.", Chat(frontend, "/wtecon Hero"));
                Assert.Equal("You do not have permission to use this command.", Chat(frontend, "/wtunknown"));
            }
        }

        // An account made game master in the database (the flag is read at each login) reads
        // the economy: a sale's gold and item audit rows, the anomaly scans (a partly drunk potion
        // stack is no anomaly, gold written into the database by hand is), the snapshots taken at
        // each save, and the preview of a rollback, refused while the character is online.
        [Fact]
        public void AGameMasterAuditsScansAndPreviewsARollback()
        {
            using (Frontend frontend = Company.Enter("warden", "Ally"))
            {
                Database.singleton.connection.Execute("UPDATE accounts SET isGameMaster=1 WHERE name=?", "warden");
                InWorld.Relog(frontend, "warden", "Hero");
                Player hero = Player.localPlayer;

                frontend.Do("key I");
                frontend.Do("click InventorySlot(Clone)/" + InWorld.SlotOf(hero, "Minor Health Potion"));
                Assert.Contains("warning=0 high=0 critical=0", Chat(frontend, "/wteconscan Hero"));

                frontend.Do("click Merchant");
                frontend.Do("click Merchant");
                int axe = InWorld.SlotOf(hero, "Warrior D1 Two-Handed Axe");
                string axeId = hero.inventory.slots[axe].item.itemInstanceId;
                frontend.Do("rightclick InventorySlot(Clone)/" + axe);
                frontend.Do("wait 0.2");
                Assert.Equal(176, hero.gold);
                Assert.Contains(" +176 0->176 VendorSell Warrior D1 Two-Handed Axe", Chat(frontend, "/wtgold Hero"));
                Assert.Contains(" VendorSold Hero-> x1->0", Chat(frontend, "/wtitem " + axeId));

                Database.singleton.connection.Execute("UPDATE characters SET gold=5000 WHERE name=?", "Ally");
                Assert.Contains("high=1 critical=0 / High Invariant PersistedGoldMismatch", Chat(frontend, "/wteconscan Ally"));
                Assert.Equal("Usage: /wteconscanall", Chat(frontend, "/wteconscanall now"));
                Assert.Equal("Character not found: Nobody", Chat(frontend, "/wtsnapshots Nobody"));

                string snapshots = Chat(frontend, "/wtsnapshots Hero");
                Assert.StartsWith("snapshots Hero showing 1 of 1 / ", snapshots);
                string id = snapshots.Substring("snapshots Hero showing 1 of 1 / ".Length).Split(' ')[0];
                Assert.Contains("applyAllowed=no online=yes", Chat(frontend, "/wtrollbackpreview Hero " + id));
            }
        }

        // A chat line as typed, and the last line the chat window shows then, without its prefix.
        static string Chat(Frontend frontend, string line)
        {
            frontend.Do("type MessageInput " + line);
            frontend.Do("wait 0.1");
            Transform content = UIChat.singleton.content;
            Text last = content.GetChild(content.childCount - 1).GetComponent<Text>();
            return last.text.Replace("<b>(Info):</b> ", "").Replace("\n", " / ");
        }
    }
}
