using ElriTec;
using Mirror;
using quaviNix;
using UnityEngine;
using Xunit;

namespace Game.Tests
{
    // One test for each mechanism the class skills are built from, each through one skill cast
    // from the skill book as a player casts it: ground targeting, a self buff, a buff on another
    // player, a projectile, an area strike, a stance, an interrupt and a leap.
    [Collection("Engine")]
    public class SkillFamilyTests
    {
        static Monster ToughWolf()
        {
            Monster wolf = Adventure.Wolf;
            wolf.health.baseHealth = new LinearInt { baseValue = 100000 };
            wolf.health.current = wolf.health.max;
            wolf.health.baseRecoveryRate = 0;
            return wolf;
        }

        // A ground target: the Scout's Snare Trap opens the ground marker, a click on the ground
        // (at the wolf's feet) places it, and the wolf it catches is stunned and slowed.
        [Fact]
        public void AGroundTargetedTrapCatchesAMonster()
        {
            using (Frontend frontend = Adventure.Enter(2))
            {
                Player hero = Player.localPlayer;
                Monster wolf = Adventure.Wolf;
                hero.movement.Warp(wolf.transform.position - new Vector3(0, 0, 8));
                hero.transform.LookAt(wolf.transform.position);
                Adventure.CastFromSkillBook(frontend, "Snare Trap");
                Assert.True(WTGroundTargetingController.IsActive);
                // the pointer on the ground under the wolf, then the mouse button
                frontend.Do("click Wolf");
                frontend.Do("key Mouse0");
                Assert.False(WTGroundTargetingController.IsActive);
                frontend.Wait(1);

                Assert.Equal("STUNNED", wolf.state);
                Assert.True(wolf.skills.GetBuffIndexByName("Snare Trap Slow") >= 0);
                int snare = hero.skills.GetSkillIndexByName("Snare Trap");
                // placed out of reach (beyond its 15 m) the marker refuses the click and waits
                hero.movement.Warp(new Vector3(0, 0, -30));
                frontend.Wait(1.5f);
                Adventure.CastFromSkillBook(frontend, "Snare Trap");
                frontend.Do("hover Start Position");
                frontend.Do("key Mouse0");
                Assert.True(WTGroundTargetingController.IsActive);
                Assert.Equal(snare, WTGroundTargetingController.ActiveSkillIndex);
                frontend.Do("key Escape");
                Assert.False(WTGroundTargetingController.IsActive);
            }
        }

        // A self buff (the Stoneborn's Stone Form) weighs its bearer down while it lasts and
        // leaves with its time.
        [Fact]
        public void ASelfBuffLastsItsTime()
        {
            using (Frontend frontend = Adventure.Enter(0, 4))
            {
                Player hero = Player.localPlayer;
                float speed = hero.speed;
                Adventure.CastFromSkillBook(frontend, "Stone Form");
                frontend.Wait(0.5f);
                int buff = hero.skills.GetBuffIndexByName("Stone Form");
                Assert.True(buff >= 0);
                Assert.InRange(hero.skills.buffs[buff].BuffTimeRemaining(), 5, 6);
                Assert.True(hero.speed < speed);
                frontend.Wait(6);
                Assert.Equal(-1, hero.skills.GetBuffIndexByName("Stone Form"));
                Assert.Equal(speed, hero.speed);
            }
        }

        // A buff on another: the Acolyte's Blessing lands on the selected player, and on the
        // caster itself when nothing friendly is selected.
        [Fact]
        public void ABlessingLandsOnTheSelectedPlayer()
        {
            using (Frontend frontend = Adventure.Enter(4, rival: true))
            {
                Player hero = Player.localPlayer;
                Player rival = Adventure.SpawnRival(frontend, hero.transform.position + new Vector3(0, 0, 4));
                frontend.Do("click Rival");
                Adventure.CastFromSkillBook(frontend, "Blessing");
                frontend.Wait(0.5f);
                Assert.True(rival.skills.GetBuffIndexByName("Blessing") >= 0);
                Assert.Equal(-1, hero.skills.GetBuffIndexByName("Blessing"));

                // Escape closes the skill book, then clears the selection
                frontend.Do("key Escape");
                frontend.Wait(0.5f);
                frontend.Do("key Escape");
                Assert.Null(hero.target);
                frontend.Wait(1);
                Adventure.CastFromSkillBook(frontend, "Blessing");
                frontend.Wait(0.5f);
                Assert.True(hero.skills.GetBuffIndexByName("Blessing") >= 0);
            }
        }

        // A projectile: Smite flies from the Acolyte to the wolf and hurts it when it arrives,
        // not when it is cast.
        [Fact]
        public void AProjectileHurtsWhenItArrives()
        {
            using (Frontend frontend = Adventure.Enter(4))
            {
                Player hero = Player.localPlayer;
                Monster wolf = ToughWolf();
                hero.movement.Warp(wolf.transform.position - new Vector3(0, 0, 12));
                hero.transform.LookAt(wolf.transform.position);
                frontend.Do("key Tab");
                int health = wolf.health.current;
                Adventure.CastFromSkillBook(frontend, "Smite");
                frontend.Do("wait 0.05");
                ProjectileSkillEffect projectile = Object.FindAnyObjectByType<ProjectileSkillEffect>();
                Assert.NotNull(projectile);
                Assert.Equal(health, wolf.health.current);
                frontend.Wait(2);
                Assert.True(projectile == null);
                Assert.True(wolf.health.current < health);
            }
        }

        // An area strike: the Guardian's Groundbreaker hurts every enemy around it, and nothing
        // farther away.
        [Fact]
        public void AnAreaStrikeHitsEveryEnemyAround()
        {
            using (Frontend frontend = Adventure.Enter())
            {
                Player hero = Player.localPlayer;
                Monster wolf = ToughWolf();
                Monster beside = Adventure.SpawnMonster(wolf.transform.position + new Vector3(1.5f, 0, -1.5f));
                Monster far = Adventure.SpawnMonster(wolf.transform.position + new Vector3(0, 0, 12));
                Adventure.Approach(frontend, hero, wolf);
                int[] before = { wolf.health.current, beside.health.current, far.health.current };
                Adventure.CastFromSkillBook(frontend, "Groundbreaker");
                frontend.Wait(0.5f);
                Assert.True(wolf.health.current < before[0]);
                Assert.True(beside.health.current < before[1]);
                Assert.Equal(before[2], far.health.current);
            }
        }

        // A stance: a Battlemage with its estoc in hand takes the Flame stance; its normal attacks
        // then set the target burning, and the shared cooldown refuses another stance at once.
        [Fact]
        public void AStanceChangesTheNormalAttack()
        {
            using (Frontend frontend = Adventure.Enter(3, spec: "B"))
            {
                Player hero = Player.localPlayer;
                Assert.Equal(SpecializationId.Battlemage, hero.specialization);
                Monster wolf = ToughWolf();
                int estoc = -1;
                for (int i = 0; i < hero.inventory.slots.Count; ++i)
                    if (hero.inventory.slots[i].amount > 0 && hero.inventory.slots[i].item.name == "Warrior D1 Estoc") estoc = i;
                frontend.Do("key I");
                frontend.Do("click InventorySlot(Clone)/" + estoc);
                frontend.Wait(0.1f);
                Assert.Equal("WeaponMageEstoc", hero.equipment.GetEquippedWeaponCategory());

                Adventure.Approach(frontend, hero, wolf);
                Adventure.CastFromSkillBook(frontend, "Flame Stance");
                frontend.Wait(0.5f);
                BattlemageElementalStanceRuntime stance = hero.GetComponent<BattlemageElementalStanceRuntime>();
                Assert.Equal(BattlemageElementalStance.Flame, stance.CurrentStance);
                int frost = hero.skills.GetSkillIndexByName("Frost Stance");
                Assert.False(hero.skills.CastCheckSelf(hero.skills.skills[frost]));

                frontend.Do("key Alpha1");
                frontend.Wait(4);
                MageControlStatusRuntime status = wolf.GetComponent<MageControlStatusRuntime>();
                Assert.NotNull(status);
                Assert.True(status.HasBurnFrom(hero));
            }
        }

        // An interrupt: the Guardian's Shield Bash cuts the wolf's bite short; with nothing being
        // cast it cannot be used.
        [Fact]
        public void AnInterruptStopsACast()
        {
            using (Frontend frontend = Adventure.Enter())
            {
                Player hero = Player.localPlayer;
                Monster wolf = ToughWolf();
                int bash = hero.skills.GetSkillIndexByName("Shield Bash");
                Adventure.Approach(frontend, hero, wolf);
                Assert.False(hero.skills.CastCheckTarget(hero.skills.skills[bash]));
                Adventure.OpenSkillBook(frontend);
                for (float waited = 0; wolf.state != "CASTING"; waited += 0.05f)
                {
                    Assert.True(waited < 5, "the wolf never bit");
                    frontend.Do("wait 0.05");
                }
                // the bite under way would land at its cast end: it never does
                double biteLands = wolf.skills.skills[wolf.skills.currentSkill].castTimeEnd;
                int bites = 0;
                hero.combat.onServerReceivedDamage.AddListener((attacker, amount) => ++bites);
                frontend.Do("click Shield Bash/" + bash);
                while (NetworkTime.time < biteLands + 0.1) frontend.Do("wait 0.05");
                Assert.Equal(0, bites);
            }
        }

        // A leap: the Scout's Backstep jumps away from the wolf it faces.
        [Fact]
        public void ALeapMovesTheCaster()
        {
            using (Frontend frontend = Adventure.Enter(2))
            {
                Player hero = Player.localPlayer;
                Monster wolf = ToughWolf();
                Adventure.Approach(frontend, hero, wolf);
                float distance = Vector3.Distance(hero.transform.position, wolf.transform.position);
                Adventure.CastFromSkillBook(frontend, "Backstep");
                frontend.Wait(1);
                Assert.True(Vector3.Distance(hero.transform.position, wolf.transform.position) > distance + 5);
            }
        }
    }
}
