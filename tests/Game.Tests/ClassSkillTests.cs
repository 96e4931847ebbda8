using ElriTec;
using Mirror;
using quaviNix;
using UnityEngine;
using Xunit;

namespace Game.Tests
{
    [Collection("Engine")]
    public class ClassSkillTests
    {
        // One new character of each base class, in the creation screen's class order: it enters
        // the world with its starter weapon in hand and its normal attack first and on the action
        // bar, and that attack, pressed on the bar, hurts a training dummy.
        [Theory]
        [InlineData(0, "Warrior D1 Falchion", "Normal Attack (Warrior)")]
        [InlineData(1, "Warrior D1 Dagger", "Normal Attack (Rogue)")]
        [InlineData(2, "Warrior D1 Bow", "Normal Attack (Scout)")]
        [InlineData(3, "Warrior D1 Mage Staff", "Normal Attack (Mage)")]
        [InlineData(4, "Warrior D1 Holy Staff", "Normal Attack (Acolyte)")]
        [InlineData(5, "Warrior D1 Two-Handed Sword", "Normal Attack (Bloodbound)")]
        public void TheNormalAttackOfANewCharacterHitsATrainingDummy(int classRow, string weapon, string normalAttack)
        {
            using (Frontend frontend = InWorld.Enter("bob", classRow))
            {
                Player hero = Player.localPlayer;
                Assert.Equal(PlayerGameplayIdentity.PlayableBaseClasses[classRow], hero.baseClass);
                PlayerEquipment equipment = hero.equipment;
                int weaponSlot = equipment.GetEquippedWeaponIndex();
                Assert.True(weaponSlot >= 0, "no weapon equipped");
                Assert.Equal(weapon, equipment.slots[weaponSlot].item.name);
                Assert.Equal(normalAttack, hero.skills.skills[0].name);
                Assert.Equal(1, hero.skills.skills[0].level);
                Assert.Equal(normalAttack, hero.skillbar.slots[0].reference);

                Monster dummy = SpawnTrainingDummy(hero.transform.position + hero.transform.forward * 1.2f);
                frontend.RunUntil(() => dummy.isClient);
                int reported = 0;
                dummy.combat.onServerReceivedDamage.AddListener((attacker, amount) => reported += amount);

                // Select the dummy, then press the first action bar key.
                hero.CmdSetTarget(dummy.netIdentity);
                frontend.Do("key Alpha1");
                frontend.RunUntil(() => dummy.health.current < dummy.health.max);

                Assert.True(reported > 0);
                Assert.Equal(dummy.health.max - reported, dummy.health.current);
            }
        }

        // A skill costs the mana its category is priced at for the character's level; without
        // that much, its cast is refused and the screen says why.
        [Fact]
        public void ASkillCostsTheManaOfItsCategoryAndIsRefusedWithoutIt()
        {
            using (Frontend frontend = Adventure.Enter(4))
            {
                Player hero = Player.localPlayer;
                hero.health.current = 100;
                int mana = hero.mana.current;
                Adventure.CastFromSkillBook(frontend, "Mend");
                frontend.Do("wait 0.1");
                Assert.Equal(mana - WTManaCostBalance.Cost(WTManaCostCategory.Basic, hero.level.current), hero.mana.current);
                Assert.True(hero.health.current > 100);

                frontend.Do("wait 1.5");
                hero.mana.current = 0;
                int health = hero.health.current;
                frontend.Do("click Mend/" + hero.skills.GetSkillIndexByName("Mend"));
                frontend.Do("wait 0.2");
                Assert.InRange(hero.health.current, health, health + 2);
                Assert.Contains("Not enough mana", frontend.Show());
            }
        }

        // An Archer's Titan Arrow is a shot at the selected enemy: cast from the skill book it asks
        // for no ground point and hurts the wolf at once.
        [Fact]
        public void AnArchersTitanArrowHitsTheSelectedTarget()
        {
            using (Frontend frontend = Adventure.Enter(2))
            {
                Player hero = Player.localPlayer;
                Assert.Equal(SpecializationId.Archer, hero.specialization);
                Monster wolf = Adventure.Wolf;
                Adventure.Approach(frontend, hero, wolf);
                int health = wolf.health.current;
                Adventure.CastFromSkillBook(frontend, "Titan Arrow");
                Assert.False(WTGroundTargetingController.IsActive);
                frontend.Wait(0.5f);
                Assert.True(wolf.health.current < health);
            }
        }

        // Predator Rhythm counts up while a Frenzy Claws Rogue keeps gaining it; once its five
        // seconds have passed the next gain starts again at one.
        [Fact]
        public void FrenzyRhythmStartsAgainAfterItsWindow()
        {
            using (Frontend frontend = Adventure.Enter(1, spec: "B"))
            {
                Player hero = Player.localPlayer;
                frontend.Do("key I");
                frontend.Do("click InventorySlot(Clone)/" + InWorld.SlotOf(hero, "Warrior D1 Claws"));
                frontend.Do("key I");
                for (int cast = 0; cast < 3; ++cast)
                {
                    Adventure.CastFromSkillBook(frontend, "Predator Rhythm");
                    frontend.Wait(1.5f);
                }
                int rhythm = hero.skills.GetBuffIndexByName("Predator Rhythm");
                Assert.Equal(3, hero.skills.buffs[rhythm].level);
                frontend.Wait(6);
                Adventure.CastFromSkillBook(frontend, "Predator Rhythm");
                frontend.Wait(0.5f);
                rhythm = hero.skills.GetBuffIndexByName("Predator Rhythm");
                Assert.Equal(1, hero.skills.buffs[rhythm].level);
            }
        }

        // The training dummy of the practice ground: a monster the target dummy keeps alive.
        internal static Monster SpawnTrainingDummy(Vector3 position)
        {
            WTTargetDummy dummy = Start.SceneBuilder.BuildDummy<WTTargetDummy>("Target Dummy", position);
            NetworkServer.Spawn(dummy.gameObject);
            return dummy.GetComponent<Monster>();
        }
    }
}
