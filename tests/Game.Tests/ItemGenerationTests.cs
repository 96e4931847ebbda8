/*
 * Checks that a kill makes a newly rolled item drop. The first test builds a monster at runtime
 * whose reward data can yield nothing but a falchion, kills it with one hit and inspects the
 * rolled item: its stat profile, its secondary stats and its instance id. The second test promotes
 * a spawned wolf to a giant so that its overworld loot profile yields equipment. The drop is then
 * picked up and its tooltip is read in the inventory window.
 */
using ElriTec;
using Mirror;
using quaviNix;
using UnityEngine;
using Xunit;

namespace Game.Tests
{
    [Collection("Engine")]
    public class ItemGenerationTests
    {
        // A monster whose reward data always drops a falchion, on the ground-loot bag the data names.
        static Monster SpawnFalchionCarrier(Vector3 position)
        {
            // The ground-loot template carries a NetworkIdentity, which Mirror needs on any object
            // it spawns over the network; the reward data below points drops at this template.
            GameObject bag = EngineLoop.BuildPrefab(() =>
            {
                GameObject loot = new GameObject("Ground Loot");
                loot.AddComponent<NetworkIdentity>();
                loot.AddComponent<GroundLoot>();
                Start.SceneBuilder.AsInEditor(loot);
                return loot;
            });
            GameObject go = new GameObject("Bandit");
            go.transform.position = position;
            go.layer = 9;
            go.AddComponent<NetworkIdentity>();
            go.AddComponent<CapsuleCollider>().center = new Vector3(0, 0.5f, 0);
            go.AddComponent<Animator>();
            go.AddComponent<AudioSource>();
            go.AddComponent<MonsterInventory>();
            go.AddComponent<RegularNavMeshMovement>();
            go.AddComponent<MonsterSkills>();
            Monster monster = go.AddComponent<Monster>();
            WTMonsterRewardMetadata reward = go.AddComponent<WTMonsterRewardMetadata>();
            reward.groundLootPrefab = bag;
            // Gold and potion chances are zero and equipment is certain from a one-entry pool, so
            // the falchion is the only thing that can drop and the single GroundLoot found later
            // is its bag.
            reward.goldChance = 0;
            reward.healthPotionChance = reward.manaPotionChance = 0;
            reward.standardEquipmentChance = 1;
            reward.standardEquipmentPool = new[] { ScriptableItem.All["Warrior D1 Falchion".GetStableHashCode()] };
            Start.SceneBuilder.AsInEditor(go);
            // Spawned on the server; the test waits for the client copy before targeting it.
            NetworkServer.Spawn(go);
            return monster;
        }

        [Fact]
        public void AKilledMonsterDropsAFreshlyRolledItem()
        {
            using (Frontend frontend = InWorld.Enter("bob"))
            {
                Player hero = Player.localPlayer;
                Monster monster = SpawnFalchionCarrier(hero.transform.position + hero.transform.forward * 1.2f);
                // Until the client sees the monster, the target command and the key press have
                // nothing on this side to act on.
                frontend.RunUntil(() => monster.isClient);
                // One point of health lets a single hit from the key 1 action kill it.
                monster.health.current = 1;
                hero.CmdSetTarget(monster.netIdentity);
                frontend.Do("key Alpha1");
                frontend.RunUntil(() => Object.FindAnyObjectByType<GroundLoot>() != null);

                // The drop is the killer's: a falchion with a stat profile from the falchion's pool,
                // the one secondary stat of a Standard item, and an identity of its own.
                GroundLoot loot = Object.FindAnyObjectByType<GroundLoot>();
                Item item = loot.item;
                Assert.Equal("Warrior D1 Falchion", item.name);
                Assert.True(loot.CanPickup(hero));
                Assert.True(EquipmentStatProfile.TryGet(item.statProfileHash, out EquipmentStatProfile profile));
                Assert.True(EquipmentStatProfileRegistry.Instance.IsAllowed((EquipmentItem)item.data, profile));
                // Slot 0 holds an active secondary stat and slot 1 holds None, which shows exactly
                // one was rolled.
                Assert.True(EquipmentSecondaryStatRoller.IsActiveType(item.GetEquipmentSecondaryStat(0)));
                Assert.Equal(EquipmentSecondaryStatType.None, item.GetEquipmentSecondaryStat(1));
                Assert.False(string.IsNullOrEmpty(item.itemInstanceId));
                Assert.False(item.starterGift);
            }
        }

        // The world's wolves roll their loot from the overworld profile; an old one come back a
        // giant is sure to drop equipment from its catalogue. A click puts it in the bag, where
        // its tooltip shows the stats it rolled.
        [Fact]
        public void AGiantWolfDropsEquipmentTheOverworldProfileRolls()
        {
            using (Frontend frontend = Adventure.Enter())
            {
                Player hero = Player.localPlayer;
                Monster wolf = Adventure.SpawnMonster(hero.transform.position + new Vector3(0, 0, 2));
                WTMonsterLootProfile profile = wolf.GetComponent<WTMonsterRewardMetadata>().lootProfile;
                Assert.Equal("WT_Overworld_Normal", profile.name);
                // The level is raised to the giant minimum before the giant tier is configured on
                // the threat controller.
                wolf.level.WTSetCurrentForSpawn(WTMonsterVariantRules.GiantMinimumLevel);
                wolf.GetComponent<MonsterThreatController>().ConfigureSpawnTier(MonsterSpawnRewardTier.Giant);
                // Damage far above any health kills it in one call, with no combat to wait
                // through.
                hero.combat.DealDamageAt(wolf, 1000000);
                frontend.Do("wait 0.5");

                // Only an item drop holding equipment is taken, so gold or potions dropped beside
                // it are skipped.
                GroundLoot drop = System.Array.Find(Object.FindObjectsOfType<GroundLoot>(),
                    loot => loot.kind == GroundLootKind.Item && loot.item.data is EquipmentItem);
                Assert.Contains((EquipmentItem)drop.item.data, profile.equipmentCatalog);
                string id = drop.item.itemInstanceId;
                // Calls the loot's click handler directly instead of going through a pointer
                // event.
                drop.SendMessage("OnMouseDown");
                frontend.Do("wait 0.1");
                // The bag index is not known in advance, so the picked-up item is found by the
                // instance id it had on the ground.
                int slot = hero.inventory.slots.FindIndex(s => s.amount > 0 && s.item.itemInstanceId == id);
                Assert.True(EquipmentStatProfile.TryGet(hero.inventory.slots[slot].item.statProfileHash, out _));
                frontend.Do("key I");
                frontend.Do("hover InventorySlot(Clone)/" + slot);
                // The wait gives the hover time to bring up the tooltip before its text is read.
                frontend.Do("wait 0.3");
                Assert.Contains("main attribute", frontend.Show());
            }
        }
    }
}
