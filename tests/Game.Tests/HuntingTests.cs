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
        // D1: a click on a monster selects it; Tab picks the nearest attackable entity (never the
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

        // D2: the second click on the selected monster starts the auto-attack, one swing per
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

        // D3: a kill pays experience and skill experience; the gold it drops lands beside the
        // corpse, is picked up by walking over it, and an item drop is picked up by a click.
        [Fact]
        public void KillAMonsterForExperienceGoldAndLoot()
        {
            using (Frontend frontend = Adventure.Enter())
            {
                Player hero = Player.localPlayer;
                Monster wolf = Adventure.Wolf;
                WTMonsterRewardMetadata reward = wolf.GetComponent<WTMonsterRewardMetadata>();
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

        // D3: the drop is the killer's for its protection time; another player cannot take it.
        [Fact]
        public void AnotherPlayerCannotTakeProtectedGold()
        {
            using (Frontend frontend = Adventure.Enter(rival: true))
            {
                Player hero = Player.localPlayer;
                Monster wolf = Adventure.Wolf;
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

        // D4: killed by a monster, the equipment loses durability; the "You Died!" window's
        // Respawn brings the player back at the nearest start position with half health.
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
                frontend.Do("click Respawn/Panel/Respawn");
                frontend.Wait(0.1f);
                Assert.Equal("IDLE", hero.state);
                Assert.Equal(Vector3.zero, hero.transform.position);
                Assert.Equal(Mathf.RoundToInt(hero.health.max * 0.5f), hero.health.current);
                Assert.DoesNotContain("You Died!", frontend.Show());
            }
        }
    }
}