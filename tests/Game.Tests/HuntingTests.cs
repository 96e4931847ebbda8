using ElriTec;
using Mirror;
using quaviNix;
using UnityEngine;
using Xunit;

namespace Game.Tests
{
    [Collection("Engine")]
    public class HuntingTests
    {
        // A click on a monster selects it; Tab picks the nearest attackable entity (never the
        // merchant), then the next farther one, then the nearest again; Escape clears the target
        // and opens the game menu.
        [Fact]
        public void SelectATargetByClickTabAndEscape()
        {
            using (Frontend frontend = Adventure.Enter())
            {
                Player hero = Player.localPlayer;
                Monster wolf = Adventure.Wolf;
                Monster second = Adventure.SpawnMonster(wolf.transform.position + new Vector3(6, 0, 0));
                frontend.Do("click Wolf");
                Assert.Equal(wolf, hero.target);

                frontend.Do("key Escape");
                Assert.Null(hero.target);
                Assert.Contains("Game Menu", frontend.Show());

                hero.movement.Warp(wolf.transform.position - new Vector3(0, 0, 3));
                frontend.Do("key Tab");
                Assert.Equal(wolf, hero.target);
                frontend.Do("key Tab");
                Assert.Equal(second, hero.target);
                frontend.Do("key Tab");
                Assert.Equal(wolf, hero.target);
            }
        }

        // The second click on the selected monster starts the auto-attack, one swing per
        // weapon interval; a skill starts the global cooldown, a press during it is refused, a
        // press inside the last 0.35 s is queued and cast when the cooldown ends.
        [Fact]
        public void AutoAttackGlobalCooldownAndTheQueueWindow()
        {
            using (Frontend frontend = Adventure.Enter())
            {
                Player hero = Player.localPlayer;
                Monster wolf = Adventure.Wolf;
                wolf.health.baseHealth = new LinearInt { baseValue = 100000 };
                wolf.health.current = wolf.health.max;
                int hits = 0;
                wolf.combat.onServerReceivedDamage.AddListener((attacker, amount) => ++hits);
                Adventure.Approach(frontend, hero, wolf);
                frontend.Do("click Wolf");
                frontend.Wait(6.1f);
                float interval = hero.equipment.GetEquippedWeaponAttackInterval();
                Assert.True(interval > 0);
                Assert.Equal(Mathf.FloorToInt(6 / interval), hits);

                int crush = hero.skills.GetSkillIndexByName("Shield Crush");
                int sweep = hero.skills.GetSkillIndexByName("Sweeping Guard");
                Adventure.CastFromSkillBook(frontend, "Shield Crush");
                frontend.Wait(0.1f);
                float globalCooldown = hero.skills.GlobalCooldownRemaining(hero.skills.skills[sweep]);
                Assert.InRange(globalCooldown, 0.8f, 1f);
                // too early: refused, nothing waits
                frontend.Do("click Sweeping Guard/" + sweep);
                Assert.Equal(-1, hero.pendingSkill);
                frontend.Wait(0.55f);
                // inside the queue window: it waits for the cooldown
                frontend.Do("click Sweeping Guard/" + sweep);
                Assert.Equal(sweep, hero.pendingSkill);
                int health = wolf.health.current;
                frontend.Wait(0.4f);
                Assert.Equal(-1, hero.pendingSkill);
                Assert.True(wolf.health.current < health);
                Assert.True(hero.skills.GlobalCooldownRemaining(hero.skills.skills[crush]) > 0.5f);
            }
        }

        // A kill pays experience and skill experience; the gold it drops lands beside the
        // corpse, is picked up by walking over it, and an item drop is picked up by a click.
        [Fact]
        public void KillAMonsterForExperienceGoldAndLoot()
        {
            using (Frontend frontend = Adventure.Enter())
            {
                Player hero = Player.localPlayer;
                Monster wolf = Adventure.Wolf;
                WTMonsterRewardMetadata reward = wolf.GetComponent<WTMonsterRewardMetadata>();
                // the metadata's own chances, not the overworld profile's
                reward.lootProfile = null;
                reward.goldChance = 1;
                reward.healthPotion = Resources.Load<ScriptableItem>("Items/Consumables/Minor Health Potion");
                reward.healthPotionChance = 1;
                long experience = WTMonsterRewardRules.CalculatePlayerExperience(wolf, 1, hero.experience.max);

                Adventure.Kill(frontend, hero, wolf);
                Assert.Equal(experience, hero.experience.current);
                Assert.Equal("DEAD", wolf.state);
                GroundLoot gold = null, bag = null;
                foreach (GroundLoot loot in Object.FindObjectsByType<GroundLoot>(FindObjectsInactive.Exclude))
                    if (loot.kind == GroundLootKind.Gold) gold = loot; else bag = loot;
                Assert.NotNull(gold);
                Assert.NotNull(bag);
                long amount = gold.goldAmount;
                Assert.InRange(amount, reward.goldMinimum, reward.goldMaximum);

                // standing on it picks it up once its short grace is over
                hero.movement.Warp(gold.transform.position);
                frontend.Wait(1);
                Assert.Equal(amount, hero.gold);
                Assert.True(gold == null);

                int potions = hero.inventory.Count(new Item(reward.healthPotion));
                frontend.Do("click " + bag.name);
                Assert.Equal(potions + 1, hero.inventory.Count(new Item(reward.healthPotion)));
            }
        }

        // The drop is the killer's for its protection time; another player cannot take it.
        [Fact]
        public void AnotherPlayerCannotTakeProtectedGold()
        {
            using (Frontend frontend = Adventure.Enter(rival: true))
            {
                Player hero = Player.localPlayer;
                Monster wolf = Adventure.Wolf;
                wolf.GetComponent<WTMonsterRewardMetadata>().lootProfile = null;
                wolf.GetComponent<WTMonsterRewardMetadata>().goldChance = 1;
                Adventure.Kill(frontend, hero, wolf);
                hero.movement.Warp(hero.transform.position + new Vector3(10, 0, 0));
                GroundLoot gold = Object.FindAnyObjectByType<GroundLoot>();
                Player rival = Adventure.SpawnRival(frontend, gold.transform.position);
                frontend.Wait(1);
                rival.looting.CmdPickupGroundLoot(gold.netId);
                Assert.Equal(0, rival.gold);
                Assert.True(gold != null);
                Assert.True(gold.IsProtected());
            }
        }

        // Killed by a monster, the equipment loses durability; the "You Died!" window's
        // Respawn brings the player back at the nearest start position with half health, and the
        // merchant repairs the gear.
        [Fact]
        public void DieToAMonsterAndRespawn()
        {
            using (Frontend frontend = Adventure.Enter())
            {
                Player hero = Player.localPlayer;
                PlayerEquipment equipment = hero.equipment;
                int weapon = equipment.GetEquippedWeaponIndex();
                int durability = equipment.slots[weapon].item.durability;
                // a tenth of the maximum
                int loss = Mathf.Max(1, Mathf.RoundToInt(equipment.slots[weapon].item.maxDurability * 0.1f));
                Monster wolf = Adventure.Wolf;
                hero.movement.Warp(wolf.transform.position - new Vector3(0, 0, 2));
                hero.health.current = 1;
                frontend.RunUntil(() => hero.state == "DEAD");
                frontend.Wait(0.1f);

                Assert.Equal(durability - loss, equipment.slots[weapon].item.durability);
                Assert.Contains("You Died!", frontend.Show());
                frontend.Do("click Respawn");
                frontend.Wait(0.1f);
                Assert.Equal("IDLE", hero.state);
                Assert.Equal(Vector3.zero, hero.transform.position);
                Assert.Equal(Mathf.RoundToInt(hero.health.max * 0.5f), hero.health.current);
                Assert.DoesNotContain("You Died!", frontend.Show());

                // The merchant mends every worn piece for its rate per missing point.
                hero.gold = 1000;
                int missing = equipment.GetTotalMissingDurability();
                Assert.True(missing >= loss);
                frontend.Do("click Merchant");
                frontend.Do("click Merchant");
                frontend.Do("click Repair All");
                frontend.Do("click Confirmation/Panel/Confirm");
                frontend.Wait(0.1f);
                Assert.Equal(1000 - missing * GameObject.Find("Merchant").GetComponent<NpcTrading>().repairCostPerDurabilityPoint, hero.gold);
                Assert.Equal(durability, equipment.slots[weapon].item.durability);
            }
        }

        // The pet item in the bag calls up the pet, which fights what its owner fights; a pet
        // that died stays in its item until the revive Npc restores it for the item's price.
        [Fact]
        public void SummonAPetThatFightsAndReviveIt()
        {
            using (Frontend frontend = Adventure.Enter())
            {
                Player hero = Player.localPlayer;
                int slot = Adventure.Give(hero, "Items/Summons/Wolf Pup");
                Monster wolf = Adventure.Wolf;
                hero.movement.Warp(wolf.transform.position - new Vector3(0, 0, 4));
                frontend.Do("key I");
                frontend.Do("click InventorySlot(Clone)/" + slot);
                frontend.Wait(0.1f);
                Pet pet = hero.petControl.activePet;
                Assert.NotNull(pet);
                Assert.Equal(hero, pet.owner);
                Assert.True(Vector3.Distance(pet.transform.position, hero.transform.position) < 3);

                int bites = 0;
                wolf.combat.onServerReceivedDamage.AddListener((attacker, amount) => { if (attacker == pet) ++bites; });
                Adventure.Kill(frontend, hero, wolf);
                Assert.True(bites > 0);

                // a dead pet cannot be called up again
                pet.health.current = 0;
                frontend.Wait(3);
                Assert.True(hero.petControl.activePet == null);
                Assert.Equal(0, hero.inventory.slots[slot].item.summonedHealth);
                Assert.False(((PetItem)hero.inventory.slots[slot].item.data).CanUse(hero, slot));

                // the stable keeper revives it: select, talk, the Revive offer, the item (dropped
                // on the window's slot), the button
                hero.gold = 100;
                Npc keeper = GameObject.Find("Stable Keeper").GetComponent<Npc>();
                hero.movement.Warp(keeper.transform.position - new Vector3(0, 0, 2));
                frontend.Do("click Stable Keeper");
                frontend.Do("click Stable Keeper");
                frontend.Do("click Offer(Clone): [Revive]");
                UINpcRevive.singleton.itemIndex = slot;
                frontend.Wait(0.1f);
                frontend.Do("click NpcRevive/Panel/Revive");
                long price = ((PetItem)hero.inventory.slots[slot].item.data).revivePrice;
                Assert.Equal(100 - price, hero.gold);
                Assert.Equal(pet.health.max, hero.inventory.slots[slot].item.summonedHealth);
            }
        }

        // The mount item calls up a mount that carries its rider (its speed is the rider's);
        // using the item again sends it away.
        [Fact]
        public void RideAMountAndDismissIt()
        {
            using (Frontend frontend = Adventure.Enter())
            {
                Player hero = Player.localPlayer;
                int slot = Adventure.Give(hero, "Items/Summons/Horse");
                float walk = hero.speed;
                frontend.Do("key I");
                frontend.Do("click InventorySlot(Clone)/" + slot);
                frontend.Wait(0.1f);
                Mount horse = hero.mountControl.activeMount;
                Assert.NotNull(horse);
                Assert.True(hero.mountControl.IsMounted());
                Assert.Equal(horse.speed, hero.speed);
                Assert.True(hero.speed > walk, "the horse is no faster than walking");
                hero.movement.Warp(new Vector3(5, 0, 5));
                frontend.Wait(0.1f);
                Assert.Equal(hero.transform.position, horse.transform.position);

                frontend.Do("click InventorySlot(Clone)/" + slot);
                frontend.Wait(0.1f);
                Assert.True(hero.mountControl.activeMount == null);
                Assert.False(hero.mountControl.IsMounted());
            }
        }

        // Reading a monster scroll spawns its monsters around the reader and uses it up.
        [Fact]
        public void AMonsterScrollSpawnsMonsters()
        {
            using (Frontend frontend = Adventure.Enter())
            {
                Player hero = Player.localPlayer;
                int slot = Adventure.Give(hero, "Items/Summons/Wolf Scroll");
                Assert.Empty(Adventure.MonstersNear(hero.transform.position, 3.01f));
                frontend.Do("key I");
                frontend.Do("click InventorySlot(Clone)/" + slot);
                frontend.Wait(0.1f);

                System.Collections.Generic.List<Monster> spawned = Adventure.MonstersNear(hero.transform.position, 3.01f);
                Assert.Equal(2, spawned.Count);
                foreach (Monster monster in spawned)
                {
                    Assert.Equal("Wolf", monster.name);
                    Assert.NotEqual(0u, monster.netId);
                }
                Assert.Equal(0, hero.inventory.slots[slot].amount);
            }
        }

        // An Acolyte's Mend heals itself with nothing selected and the selected player
        // otherwise; a player in the PvP zone may not be helped from outside a fight.
        [Fact]
        public void HealYourselfAndAnotherPlayerButNotAcrossAFight()
        {
            using (Frontend frontend = Adventure.Enter(4, rival: true))
            {
                Player hero = Player.localPlayer;
                Player rival = Adventure.SpawnRival(frontend, hero.transform.position + new Vector3(0, 0, 3));
                int mend = hero.skills.GetSkillIndexByName("Mend");
                int expected = ((HealSkill)hero.skills.skills[mend].data).GetTotalHeal(hero, 1);
                Assert.True(expected > 0);
                Entity healed = null;
                int restored = 0;
                ServerHealingEvents.onEffectiveHealthRestored += Note;
                void Note(Entity healer, Entity target, int amount) { healed = target; restored = amount; }
                try
                {
                    hero.health.current = 100;
                    Adventure.CastFromSkillBook(frontend, "Mend");
                    frontend.Wait(0.5f);
                    Assert.Equal(hero, healed);
                    Assert.True(restored >= expected);

                    rival.health.current = 100;
                    frontend.Do("click Rival");
                    frontend.Wait(1.1f);
                    healed = null;
                    frontend.Do("click Mend/" + mend);
                    frontend.Wait(0.5f);
                    Assert.Equal(rival, healed);
                    Assert.True(rival.health.current >= 100 + expected);

                    // the rival fights in the PvP zone, the healer stands outside
                    rival.movement.Warp(new Vector3(-21, 0, 0));
                    hero.movement.Warp(new Vector3(-18, 0, 0));
                    frontend.Wait(1.1f);
                    Assert.True(rival.InPvPZone);
                    healed = null;
                    frontend.Do("click Mend/" + mend);
                    frontend.Wait(0.5f);
                    Assert.Null(healed);
                }
                finally { ServerHealingEvents.onEffectiveHealthRestored -= Note; }
            }
        }
    }
}