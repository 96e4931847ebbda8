using System.Collections.Generic;
using ElriTec;
using Mirror;
using quaviNix;
using UnityEngine;
using Xunit;

namespace Game.Tests
{
    // The world systems the fights rest on: monster threat, taunt and leash, variant tiers, the
    // hunting spots that keep a population and the training dummies.
    [Collection("Engine")]
    public class WorldTests
    {
        // The wolf goes for whoever holds the most threat; a Guardian's Provoke pulls it for the
        // taunt's 3 s, and its threat stays above the other's afterwards.
        [Fact]
        public void ThreatPicksTheTargetAndProvokeTauntsIt()
        {
            using (Frontend frontend = Adventure.Enter(rival: true))
            {
                Player hero = Player.localPlayer;
                Monster wolf = Adventure.Wolf;
                wolf.health.baseHealth = new LinearInt { baseValue = 100000 };
                wolf.health.current = wolf.health.max;
                MonsterThreatController threat = wolf.GetComponent<MonsterThreatController>();
                Player rival = Adventure.SpawnRival(frontend, wolf.transform.position + new Vector3(0, 0, 1.5f));
                rival.transform.LookAt(wolf.transform.position);
                rival.SetTarget(wolf);
                rival.skills.CmdUse(0);
                frontend.Wait(4.5f);
                Assert.Equal(rival, wolf.target);

                hero.movement.Warp(wolf.transform.position - new Vector3(0, 0, 8));
                frontend.Do("click Wolf");
                Adventure.CastFromSkillBook(frontend, "Provoke");
                frontend.Wait(0.2f);
                Assert.Equal(hero, wolf.target);
                Assert.True(threat.GetThreat(hero) >= threat.GetThreat(rival) * 1.1f - 0.01f);
                frontend.Wait(3);
                Assert.Equal(hero, wolf.target);
            }
        }

        // Pulled beyond the hard leash (70 m from home), the wolf gives up, walks home, arrives at
        // full health and ignores the player standing there for a moment.
        [Fact]
        public void AMonsterPulledTooFarReturnsHomeHealed()
        {
            using (Frontend frontend = Adventure.Enter())
            {
                Player hero = Player.localPlayer;
                Monster wolf = Adventure.Wolf;
                wolf.health.baseRecoveryRate = 0;
                MonsterThreatController threat = wolf.GetComponent<MonsterThreatController>();
                Vector3 home = wolf.transform.position;
                Adventure.Approach(frontend, hero, wolf);
                frontend.Do("click Wolf");
                frontend.Wait(2.5f);
                Assert.Equal(hero, wolf.target);
                Assert.True(wolf.health.current < wolf.health.max);

                hero.movement.Warp(home + new Vector3(0, 0, 90));
                for (float waited = 0; !threat.IsReturningHome; waited += 1)
                {
                    Assert.True(waited < 30, "the wolf did not give up");
                    frontend.Wait(1);
                }
                Assert.InRange(Vector3.Distance(wolf.transform.position, home), 60, 80);
                Assert.Null(wolf.target);
                for (float waited = 0; threat.IsReturningHome; waited += 1)
                {
                    Assert.True(waited < 30, "the wolf did not get home");
                    frontend.Wait(1);
                }
                Assert.True(Vector3.Distance(wolf.transform.position, home) < 0.5f);
                Assert.Equal(wolf.health.max, wolf.health.current);
                Assert.False(threat.HasThreat);
            }
        }

        // A Champion has more health, hits harder and pays more experience than a Normal wolf.
        [Fact]
        public void AChampionHasMoreHealthAndPaysMore()
        {
            using (Frontend frontend = Adventure.Enter())
            {
                Player hero = Player.localPlayer;
                Monster wolf = Adventure.Wolf;
                int health = wolf.health.max;
                long experience = WTMonsterRewardRules.GetIntrinsicExperience(wolf);
                wolf.GetComponent<MonsterThreatController>().ConfigureSpawnTier(MonsterSpawnRewardTier.Champion);
                Assert.Equal(Mathf.RoundToInt(health * WTMonsterVariantRules.HealthMultiplier(MonsterSpawnRewardTier.Champion)), wolf.health.max);
                Assert.True(wolf.health.max > health);
                Assert.Equal(WTMonsterVariantRules.ScaleExperience(experience, MonsterSpawnRewardTier.Champion), WTMonsterRewardRules.GetIntrinsicExperience(wolf));
                Assert.True(WTMonsterRewardRules.GetIntrinsicExperience(wolf) > experience);

                // its bite lands harder than a Normal wolf's
                int normal = 0, champion = 0;
                hero.combat.onServerReceivedDamage.AddListener((attacker, amount) => champion = amount);
                Monster other = Adventure.SpawnMonster(new Vector3(-5, 0, -5));
                other.combat.baseCriticalChance = wolf.combat.baseCriticalChance = new LinearFloat();
                hero.combat.baseBlockChance = new LinearFloat();
                other.combat.DealDamageAt(hero, 100);
                normal = champion;
                wolf.combat.DealDamageAt(hero, 100);
                Assert.True(champion > normal);
            }
        }

        // The wolf hollow keeps three wolves alive in its area; a killed one comes back after its
        // corpse time and respawn delay.
        [Fact]
        public void TheHuntingSpotKeepsItsPopulation()
        {
            using (Frontend frontend = Adventure.Enter())
            {
                Player hero = Player.localPlayer;
                Vector3 den = GameObject.Find("Wolf Hollow").transform.position;
                List<Monster> wolves = Adventure.MonstersNear(den, 15);
                Assert.Equal(3, wolves.Count);
                // young wolves and old ones, which may come back giants
                foreach (Monster wolf in wolves)
                    Assert.Contains(wolf.level.current, new[] { 2, WTMonsterVariantRules.GiantMinimumLevel });

                Monster prey = wolves.Find(wolf => wolf.level.current == 2);
                Adventure.Kill(frontend, hero, prey);
                hero.movement.Warp(Vector3.zero);
                frontend.Wait(3);
                Assert.Equal(2, AliveFromTheDen());
                frontend.Wait(19);
                Assert.Equal(3, AliveFromTheDen());
                Assert.True(prey == null);
            }
        }

        // The hollow's wolves are awake while a player is near; he goes far away and they sleep,
        // he comes back and they wake and can be targeted.
        [Fact]
        public void HollowWolvesSleepFarFromEveryPlayerAndWakeWhenOneComesNear()
        {
            using (Frontend frontend = Adventure.Enter())
            {
                Player hero = Player.localPlayer;
                Monster wolf = Adventure.MonstersNear(GameObject.Find("Wolf Hollow").transform.position, 15)[0];
                WTOverworldMonsterSleep sleep = wolf.GetComponent<WTOverworldMonsterSleep>();
                frontend.Wait(3.1f);
                Assert.False(sleep.IsSleeping);

                hero.movement.Warp(new Vector3(-150, 0, -150));
                frontend.Wait(3.1f);
                Assert.True(sleep.IsSleeping);
                Assert.False(wolf.enabled);

                hero.movement.Warp(wolf.transform.position - new Vector3(0, 0, 20));
                frontend.Wait(3.1f);
                Assert.False(sleep.IsSleeping);
                Adventure.Approach(frontend, hero, wolf);
            }
        }

        static int AliveFromTheDen()
        {
            int alive = 0;
            foreach (HuntingSpotSpawnedMonster spawned in Object.FindObjectsByType<HuntingSpotSpawnedMonster>(FindObjectsInactive.Exclude))
                if (spawned.GetComponent<Monster>().health.current > 0) ++alive;
            return alive;
        }

        // The training ground: the target dummy takes any beating and refills, the tank dummy
        // strikes back at its sparring partner, the healing dummy stays wounded for the next heal.
        [Fact]
        public void TheTrainingDummies()
        {
            using (Frontend frontend = Adventure.Enter(4))
            {
                Player hero = Player.localPlayer;
                Monster target = GameObject.Find("Target Dummy").GetComponent<Monster>();
                Monster tank = GameObject.Find("Tank Dummy").GetComponent<Monster>();
                Monster healing = GameObject.Find("Healing Dummy").GetComponent<Monster>();
                Assert.Equal(WTTargetDummy.HealthPool, target.health.max);
                hero.combat.DealDamageAt(target, 5000);
                Assert.True(target.health.current < target.health.max);
                frontend.Wait(WTTargetDummy.ResetAfterSeconds + 1);
                Assert.Equal(target.health.max, target.health.current);

                int health = hero.health.current;
                hero.movement.Warp(tank.transform.position - new Vector3(0, 0, 1.5f));
                hero.combat.DealDamageAt(tank, 10);
                frontend.Wait(2.5f);
                Assert.True(hero.health.current < health);

                int wounded = WTHealingTrainingDummy.FloorFor(healing.health.max);
                Assert.Equal(wounded, healing.health.current);
                Assert.False(hero.CanAttack(healing));
                int restored = ServerHealingEvents.RestoreHealth(hero, healing, 50);
                Assert.Equal(50, restored);
                frontend.Wait(0.1f);
                Assert.Equal(wounded, healing.health.current);
            }
        }
    }
}
