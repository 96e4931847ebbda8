using System.Globalization;
using ElriTec;
using Mirror;
using quaviNix;
using UnityEngine;
using Xunit;

namespace Game.Tests
{
    [Collection("Engine")]
    public class ProgressionTests
    {
        // The character window's distribute popup spends the points a level gives; the
        // server takes them and the sheet shows what is left.
        [Fact]
        public void SpendAttributePointsInTheCharacterSheet()
        {
            using (Frontend frontend = Adventure.Enter())
            {
                Player hero = Player.localPlayer;
                Assert.Equal(1, hero.strength.PointsSpendable());
                int vitality = hero.vitality.totalValue, maxHealth = hero.health.max;

                frontend.Do("key C");
                frontend.Do("click StatsToggle");
                frontend.Do("click DistributeStats");
                // one point to give: a second plus press changes nothing
                frontend.Do("click VitalityPlus");
                frontend.Do("click VitalityPlus");
                Assert.Contains("Remaining: 0", frontend.Show());
                frontend.Do("click StatDistributionWindow/Confirm");
                frontend.Do("wait 0.1");

                Assert.Equal(1, hero.vitality.value);
                Assert.Equal(vitality + 1, hero.vitality.totalValue);
                Assert.True(hero.health.max > maxHealth);
                Assert.Equal(0, hero.strength.PointsSpendable());
                Assert.Contains("Attributes applied.", frontend.Show());
            }
        }

        // The derived stats' tips show on hover through the sheet's tooltip, as the attributes' do.
        [Fact]
        public void ADerivedStatShowsItsTipOnHover()
        {
            using (Frontend frontend = InWorld.Enter("bob"))
            {
                frontend.Do("key C");
                frontend.Do("click StatsToggle");
                frontend.Do("hover OFFENSERow2/Text");
                frontend.Do("wait 0.3");
                Assert.Contains("\"The chance that a hit strikes critically.", frontend.Show());
            }
        }

        // Refusals: more points than the pool, negative parts, nothing at all, or a dead
        // character change nothing and tell the client why.
        [Fact]
        public void AnAllocationBeyondThePoolIsRefused()
        {
            using (Frontend frontend = Adventure.Enter())
            {
                Player hero = Player.localPlayer;
                string answer = null;
                hero.OnAttributeAllocationResult += (accepted, message) => answer = accepted + " " + message;

                hero.CmdAllocateAttributes(1, 1, 0, 0);
                Assert.StartsWith("False Allocation rejected", answer);
                hero.CmdAllocateAttributes(2, -1, 0, 0);
                Assert.StartsWith("False", answer);
                hero.CmdAllocateAttributes(0, 0, 0, 0);
                Assert.StartsWith("False", answer);
                hero.health.current = 0;
                hero.CmdAllocateAttributes(1, 0, 0, 0);
                Assert.StartsWith("False", answer);
                Assert.Equal(0, hero.strength.value + hero.agility.value + hero.intelligence.value + hero.vitality.value);
            }
        }

        // A kill pays the experience the reward rules compute; filling the requirement raises
        // the level (a new attribute point), and the level stops at the cap of 60.
        [Fact]
        public void KillsGiveExperienceAndLevelsStopAtTheCap()
        {
            using (Frontend frontend = Adventure.Enter())
            {
                Player hero = Player.localPlayer;
                Monster wolf = Adventure.Wolf;
                long reward = WTMonsterRewardRules.CalculatePlayerExperience(wolf, 1, hero.experience.max);
                Assert.True(reward > 0);
                // one kill short of the next level
                hero.experience.current = hero.experience.max - reward;

                Adventure.Kill(frontend, hero, wolf);
                Assert.Equal(2, hero.level.current);
                Assert.Equal(0, hero.experience.current);
                Assert.Equal(2, hero.strength.PointsSpendable());

                // experience worth many levels stops at 60 with a full bar
                for (int i = 0; i < 70; ++i) hero.experience.current += hero.experience.max;
                Assert.Equal(60, hero.level.current);
                Assert.Equal(hero.experience.max, hero.experience.current);
            }
        }

        // At level 10 the skill book's specialization button changes the specialization: the
        // skills are rebuilt for it, and each specialization keeps its own spent points.
        [Fact]
        public void ChangeSpecializationInTheSkillBookAtLevelTen()
        {
            using (Frontend frontend = Adventure.Enter())
            {
                Player hero = Player.localPlayer;
                Assert.Equal(SpecializationId.Guardian, hero.specialization);
                while (hero.level.current < 10) hero.experience.current += hero.experience.max;
                hero.CmdAllocateAttributes(4, 0, 0, 0);
                Assert.True(hero.skills.HasLearned("Shield Bash"));

                // in combat the prompt refuses and keeps the choice open
                hero.lastCombatTime = NetworkTime.time;
                ChooseInSkillBook(frontend, "Berserker");
                Assert.Contains("You cannot change specialization while in combat.", frontend.Show());
                Assert.Equal(SpecializationId.Guardian, hero.specialization);
                frontend.Do("click Choices/Cancel");

                hero.lastCombatTime = 0;
                ChooseInSkillBook(frontend, "Berserker");
                frontend.Do("wait 0.1");
                Assert.Equal(SpecializationId.Berserker, hero.specialization);
                // the starter axe from the bag replaces sword and shield
                Assert.Equal("Warrior D1 Two-Handed Axe", hero.equipment.slots[hero.equipment.GetEquippedWeaponIndex()].item.name);
                Assert.False(hero.equipment.HasEquippedShieldItem());
                Assert.True(hero.skills.HasLearned("Skullbreaker"));
                Assert.Equal(-1, hero.skills.GetSkillIndexByName("Shield Bash"));
                Assert.Equal(0, hero.strength.value);
                Assert.Equal(10, hero.strength.PointsSpendable());

                // back to Guardian: its four points come back
                ChooseInSkillBook(frontend, "Guardian");
                frontend.Do("wait 0.1");
                Assert.Equal(SpecializationId.Guardian, hero.specialization);
                Assert.Equal(4, hero.strength.value);
            }
        }

        // The skill book (R), its specialization button, a choice and its confirmation.
        static void ChooseInSkillBook(Frontend frontend, string specialization)
        {
            if (!Object.FindAnyObjectByType<UISkills>().panel.activeSelf) frontend.Do("key R");
            frontend.Do("wait 0.3");
            frontend.Do("click SpecButton");
            frontend.Do("click " + specialization);
            frontend.Do("click Choices/Confirm");
        }

        // Refusals: below level 10, a specialization of another class, or while dead.
        [Fact]
        public void SpecializationChangesAreRefusedBelowLevelTenForOtherClassesAndWhenDead()
        {
            using (Frontend frontend = Adventure.Enter())
            {
                Player hero = Player.localPlayer;
                Assert.Equal("You need to reach level 10 to change specialization.", hero.GetSpecializationChangeDenial(SpecializationId.Berserker));
                while (hero.level.current < 10) hero.experience.current += hero.experience.max;
                Assert.Equal("That specialization is not available.", hero.GetSpecializationChangeDenial(SpecializationId.Priest));
                // choosing the current one is always allowed
                Assert.Null(hero.GetSpecializationChangeDenial(SpecializationId.Guardian));
                hero.health.current = 0;
                hero.CmdChangeSpecialization((int)SpecializationId.Berserker);
                Assert.Equal(SpecializationId.Guardian, hero.specialization);
                Assert.Equal("You cannot change specialization while dead.", hero.GetSpecializationChangeDenial(SpecializationId.Berserker));
            }
        }

        // Kills pay skill experience (the monster's reward, balanced by level); an upgrade
        // spends it for the next level of a skill that has one. The class skills of the data are
        // all single-level and no window sends the upgrade, so a two-level skill stands in here.
        [Fact]
        public void SkillExperienceFromKillsUpgradesASkill()
        {
            using (Frontend frontend = Adventure.Enter())
            {
                Player hero = Player.localPlayer;
                PlayerSkills skills = hero.skills;
                Adventure.Kill(frontend, hero, Adventure.Wolf);
                long earned = Experience.BalanceExperienceReward(Adventure.Wolf.rewardSkillExperience, 1, Adventure.Wolf.level.current);
                Assert.True(earned > 0);
                Assert.Equal(earned, skills.skillExperience);

                // a learned single-level skill cannot go higher: nothing is spent
                skills.CmdUpgrade(0);
                Assert.Equal(1, skills.skills[0].level);
                Assert.Equal(earned, skills.skillExperience);

                TargetDamageSkill honed = ScriptableObject.CreateInstance<TargetDamageSkill>();
                honed.name = "Honed Strike";
                honed.maxLevel = 3;
                honed.requiredSkillExperience = new LinearLong { baseValue = earned };
                honed.requiredLevel = new LinearInt { baseValue = 0, bonusPerLevel = 1 };
                ScriptableSkill.All[honed.name.GetStableHashCode()] = honed;
                Skill learned = new Skill(honed);
                learned.level = 1;
                skills.skills.Add(learned);
                int index = skills.skills.Count - 1;

                skills.CmdUpgrade(index);
                Assert.Equal(2, skills.skills[index].level);
                Assert.Equal(0, skills.skillExperience);
                // the third level needs character level 2
                skills.skillExperience = earned;
                skills.CmdUpgrade(index);
                Assert.Equal(2, skills.skills[index].level);
                Assert.Equal(earned, skills.skillExperience);
            }
        }

        // Every race is given Rest and its own pair of racial skills; the active one, cast
        // from the skill book, works and starts its cooldown.
        [Theory]
        [InlineData(0, "Rally", "Haggler")]
        [InlineData(1, "Hellstep", "Relentless")]
        [InlineData(2, "Draconic Roar", "Hoarder")]
        [InlineData(3, "Gravebind", "Soul Eater")]
        [InlineData(4, "Stone Form", "Waystone Affinity")]
        public void EachRaceHasItsRacialKit(int race, string active, string passive)
        {
            using (Frontend frontend = Adventure.Enter(0, race))
            {
                Player hero = Player.localPlayer;
                Assert.Equal(race, hero.race);
                Assert.True(hero.skills.HasLearned("Rest"));
                Assert.True(hero.skills.HasLearned(passive));
                Monster wolf = Adventure.Wolf;
                // the wolf ahead, a few steps off (Gravebind's target)
                hero.movement.Warp(race == 1 ? Vector3.zero : wolf.transform.position - new Vector3(0, 0, 6));
                // Hellstep dashes 8 m ahead: away from the wolf, which would block it
                if (race == 1) hero.transform.rotation = Quaternion.Euler(0, -90, 0);
                else frontend.Do("click Wolf");
                float speed = hero.speed;
                Vector3 start = hero.transform.position;

                Adventure.CastFromSkillBook(frontend, active);
                frontend.Wait(0.5f);
                int index = hero.skills.GetSkillIndexByName(active);
                Assert.True(hero.skills.skills[index].CooldownRemaining() > 50);
                switch (race)
                {
                    case 0: Assert.Equal(speed * RacialAbilityRules.RallySpeedMultiplier, hero.speed, 3); break;
                    case 1: Assert.Equal(RacialAbilityRules.HellstepDistance, Vector3.Distance(start, hero.transform.position), 1); break;
                    case 4: Assert.Equal(speed * RacialAbilityRules.StoneFormMoveMultiplier, hero.speed, 3); break;
                    // the roar and the bind slow the wolf
                    default: Assert.True(wolf.speed < wolf.baseSpeed); break;
                }
            }
        }

        // Rest, out of combat, channels back 60% of health over its 15 s; moving breaks it
        // off, and its cooldown began with the cast.
        [Fact]
        public void RestRecoversHealthOutOfCombatAndMovingBreaksIt()
        {
            using (Frontend frontend = Adventure.Enter())
            {
                Player hero = Player.localPlayer;
                int rest = hero.skills.GetSkillIndexByName("Rest");
                hero.health.current = 100;
                Adventure.CastFromSkillBook(frontend, "Rest");
                frontend.Wait(5);
                Assert.Equal("CASTING", hero.state);
                // 4% of the maximum a second, besides the usual recovery
                int perSecond = Mathf.RoundToInt(hero.health.max * RacialAbilityRules.RestRecoverPerSecond);
                Assert.InRange(hero.health.current - 100, 5 * perSecond - 1, 5 * perSecond + 6 * hero.health.recoveryRate);
                frontend.Wait(11);
                Assert.NotEqual("CASTING", hero.state);
                int channelled = Mathf.RoundToInt(hero.health.max * RacialAbilityRules.RestRecoverFraction);
                Assert.InRange(hero.health.current - 100 - channelled, 0, 17 * hero.health.recoveryRate);

                // a new rest, broken by walking away: its cooldown stays
                hero.skills.skills[rest] = new Skill(hero.skills.skills[rest].data) { level = 1 };
                hero.health.current = 100;
                Adventure.CastFromSkillBook(frontend, "Rest");
                frontend.Wait(1);
                frontend.Do("hold W");
                frontend.Wait(1);
                frontend.Do("release W");
                Assert.NotEqual("CASTING", hero.state);
                Assert.True(hero.health.current < 100 + 60);
                Assert.True(hero.skills.skills[rest].CooldownRemaining() > 50);
            }
        }
    }

    /// <summary>
    /// A new character in the world as a player gets there: the program boots, the account logs
    /// in, a character of the chosen race and class row is created and enters the world.
    /// </summary>
    static class Adventure
    {
        public static Frontend Enter(int classRow = 0, int raceRow = 0, bool rival = false, string spec = "A")
        {
            Frontend frontend = Frontend.Boot();
            frontend.Do("click Server Only");
            frontend.SeedAccount("bob", "secret123");
            frontend.LogIn("bob", "secret123");
            frontend.RunUntil(() => frontend.Manager.state == NetworkState.Lobby);
            // a name of its own: the skill book keeps its new-skill marks by character name
            Create(frontend, "Wren", classRow, raceRow, spec);
            // a second character of the account, brought into the world by SpawnRival
            if (rival) Create(frontend, "Rival", 0, 0, "A");
            frontend.Manager.selection = Database.singleton.CharactersForAccount("bob").IndexOf("Wren");
            frontend.Do("click Enter World");
            frontend.RunUntil(() => Player.localPlayer != null);
            // the note shown on a first entry, in the middle of the screen
            frontend.Do("click ui.continue");
            return frontend;
        }

        public static void Create(Frontend frontend, string name, int classRow, int raceRow, string spec)
        {
            int count = frontend.Manager.charactersAvailableMsg.characters.Length;
            frontend.Do("click Create");
            for (int i = 0; i < raceRow; ++i) frontend.Do("click Race Row/Right");
            for (int i = 0; i < classRow; ++i) frontend.Do("click Class Row/Right");
            frontend.Do("type Name " + name);
            frontend.Do("click Spec Card " + spec);
            frontend.Do("click Create Character");
            frontend.RunUntil(() => frontend.Manager.charactersAvailableMsg.characters.Length == count + 1);
        }

        // The other character of the account, brought in by the console's join, standing there.
        public static Player SpawnRival(Frontend frontend, Vector3 position)
        {
            frontend.Do("join Rival");
            Player rival = Player.onlinePlayers["Rival"];
            rival.movement.Warp(position);
            frontend.Do("wait 0.1");
            return rival;
        }

        // An item of the data put into the bag (as bought or found); its slot.
        public static int Give(Player hero, string path)
        {
            Assert.True(hero.inventory.Add(new Item(Resources.Load<ScriptableItem>(path)), 1));
            for (int i = 0; i < hero.inventory.slots.Count; ++i)
                if (hero.inventory.slots[i].amount > 0 && hero.inventory.slots[i].item.name == System.IO.Path.GetFileName(path)) return i;
            return -1;
        }

        public static System.Collections.Generic.List<Monster> MonstersNear(Vector3 position, float radius)
        {
            var near = new System.Collections.Generic.List<Monster>();
            foreach (Monster monster in Object.FindObjectsByType<Monster>(FindObjectsInactive.Exclude))
                if (Vector3.Distance(monster.transform.position, position) <= radius) near.Add(monster);
            return near;
        }

        // Another monster of the world's kind, as a hunting spot or a scroll spawns one.
        public static Monster SpawnMonster(Vector3 position)
        {
            GameObject go = Object.Instantiate(Resources.Load<GameObject>(Start.SceneBuilder.WolfPath), position, Quaternion.identity);
            go.name = "Wolf";
            NetworkServer.Spawn(go);
            EngineLoop.Frame();
            return go.GetComponent<Monster>();
        }

        public static Monster Wolf => GameObject.Find("Wolf").GetComponent<Monster>();

        public static void Wait(this Frontend frontend, float seconds)
        {
            frontend.Do("wait " + seconds.ToString(CultureInfo.InvariantCulture));
        }

        // The skill book (R) open, a click on the skill's icon.
        public static void CastFromSkillBook(Frontend frontend, string skill)
        {
            OpenSkillBook(frontend);
            frontend.Do("click " + skill + "/" + Player.localPlayer.skills.GetSkillIndexByName(skill));
        }

        // A step in front of the monster, facing it, and Tab to select it (the nearest).
        public static void Approach(Frontend frontend, Player hero, Monster monster)
        {
            hero.movement.Warp(monster.transform.position - monster.transform.forward * 1.5f);
            hero.transform.LookAt(monster.transform.position);
            frontend.Do("key Tab");
            Assert.Equal(monster, hero.target);
        }

        public static void OpenSkillBook(Frontend frontend)
        {
            if (!Object.FindAnyObjectByType<UISkills>().panel.activeSelf) frontend.Do("key R");
            frontend.Do("wait 0.3");
        }

        // Walks up to the monster, selects it, presses the attack key (the normal attack on the
        // first action slot) and lets the auto-attack swing until it dies.
        public static void Kill(Frontend frontend, Player hero, Monster monster)
        {
            Approach(frontend, hero, monster);
            frontend.Do("key Alpha1");
            for (float waited = 0; monster.health.current > 0; waited += 1)
            {
                Assert.True(waited < 120, "the monster did not die");
                frontend.Wait(1);
            }
            frontend.Do("wait 0.1");
        }
    }
}
