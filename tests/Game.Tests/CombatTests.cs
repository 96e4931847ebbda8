using System;
using ElriTec;
using kcp2k;
using Mirror;
using quaviNix;
using Start;
using UnityEngine;
using Xunit;

namespace Game.Tests
{
    // Combat through the game's own code: a server with a player built from the start's player
    // prefab and a monster built as the start builds its monsters; the entities' state machines,
    // the skills component and the damage pipeline do the rest.
    [Collection("Engine")]
    public class CombatTests : IDisposable
    {
        public CombatTests()
        {
            EngineLoop.Boot();
            // Without a balance asset every stat lookup would log it missing.
            Resources.Register("PlayerStatBalance", ScriptableObject.CreateInstance<PlayerStatBalance>());
            // a dedicated server on the in-memory transport
            GameObject network = new GameObject("Network");
            Transport.active = network.AddComponent<KcpTransport>();
            NetworkServer.Listen(16);
        }

        public void Dispose()
        {
            NetworkServer.Shutdown();
            EngineLoop.Reset();
        }

        static void Frames(int count)
        {
            for (int i = 0; i < count; ++i) EngineLoop.Frame();
        }

        // A skill asset as the data would hold it, known to the skill lookup by its name.
        static TargetDamageSkill Skill(string name, int damage, float castTime, float cooldown, float range)
        {
            TargetDamageSkill skill = ScriptableObject.CreateInstance<TargetDamageSkill>();
            skill.name = name;
            skill.damage = new LinearInt { baseValue = damage };
            skill.castTime = new LinearFloat { baseValue = castTime };
            skill.cooldown = new LinearFloat { baseValue = cooldown };
            skill.castRange = new LinearFloat { baseValue = range };
            skill.maxLevel = 1;
            ScriptableSkill.All[name.GetStableHashCode()] = skill;
            return skill;
        }

        Monster SpawnMonster(Vector3 position, TargetDamageSkill attack, bool aggressive = true)
        {
            GameObject go = new GameObject("Bandit");
            go.transform.position = position;
            go.AddComponent<NetworkIdentity>();
            CapsuleCollider capsule = go.AddComponent<CapsuleCollider>();
            capsule.center = new Vector3(0, 0.5f, 0);
            capsule.height = 1;
            capsule.radius = 0.5f;
            go.AddComponent<MonsterInventory>();
            go.AddComponent<RegularNavMeshMovement>();
            MonsterSkills skills = go.AddComponent<MonsterSkills>();
            skills.skillTemplates = new ScriptableSkill[] { attack };
            Monster monster = go.AddComponent<Monster>();
            SceneBuilder.AsInEditor(go);
            monster.level.current = 5;
            monster.health.baseHealth = new LinearInt { baseValue = 500 };
            monster.health.baseRecoveryRate = 0;
            monster.combat.baseDamage = new LinearInt { baseValue = 12 };
            monster.combat.baseDefense = new LinearInt { baseValue = 40 };

            // It notices whoever walks into its aggro sphere.
            if (aggressive)
            {
                GameObject aggro = new GameObject("AggroArea");
                aggro.transform.SetParent(go.transform, false);
                SphereCollider sphere = aggro.AddComponent<SphereCollider>();
                sphere.radius = 5;
                sphere.isTrigger = true;
                aggro.AddComponent<AggroArea>();
            }

            NetworkServer.Spawn(go);
            return monster;
        }

        Player SpawnPlayer(Vector3 position, params TargetDamageSkill[] templates)
        {
            Player player = UnityEngine.Object.Instantiate(SceneBuilder.BuildPlayerPrefab("Alice", 0));
            player.transform.position = position;
            PlayerSkills skills = player.skills;
            player.className = "Warrior";
            player.level.current = 5;
            player.health.baseHealth = new LinearInt { baseValue = 400 };
            player.health.baseRecoveryRate = 0;
            player.combat.baseDamage = new LinearInt { baseValue = 20 };
            player.combat.baseDefense = new LinearInt { baseValue = 150 };
            // index 0 is the basic attack; every template is learned
            foreach (TargetDamageSkill template in templates)
            {
                Skill skill = new Skill(template);
                skill.level = 1;
                skills.skills.Add(skill);
            }
            NetworkServer.Spawn(player.gameObject);
            return player;
        }

        [Fact]
        public void MonsterAttackLowersPlayerHealthByItsDamageAfterArmor()
        {
            TargetDamageSkill bite = Skill("Bite", 18, 0.5f, 2f, 2f);
            Monster monster = SpawnMonster(Vector3.zero, bite);
            Player player = SpawnPlayer(new Vector3(1.5f, 0, 0), Skill("Normal Attack (Test)", 1, 0.5f, 1f, 2f));
            Frames(1);
            int fullHealth = player.health.current;
            Assert.Equal(player.health.max, fullHealth);

            // The player stands in the monster's aggro sphere: it targets the player, casts its
            // bite (0.5 s) and hits once before the 2 s cooldown allows another.
            Frames(30);
            Assert.Equal(player, monster.target);

            int raw = monster.combat.damage + bite.damage.Get(1);
            float armor = WTResourceLoop.ArmorMitigation(player.combat.defense, monster.level.current);
            int expected = Mathf.Max(1, Mathf.RoundToInt(raw * (1 - armor)));
            Assert.True(armor > 0.2f);
            Assert.Equal(fullHealth - expected, player.health.current);
        }

        [Fact]
        public void TargetDamageSkillCastFinishesAfterItsCastTimeHurtsAndStartsItsCooldown()
        {
            TargetDamageSkill strike = Skill("Heavy Test Strike", 30, 1f, 4f, 3f);
            Monster monster = SpawnMonster(Vector3.zero, Skill("Bite", 1, 0.5f, 60f, 0.1f), false);
            Player player = SpawnPlayer(new Vector3(2f, 0, 0), Skill("Normal Attack (Test)", 1, 0.5f, 1f, 2f), strike);
            player.transform.LookAt(monster.transform.position);
            player.SetTarget(monster);
            PlayerSkills skills = player.skills;
            Frames(1);
            int before = monster.health.current;

            skills.CmdUse(1);
            Frames(2);
            Assert.Equal("CASTING", player.state);
            Assert.Equal(before, monster.health.current);
            // the global cooldown runs from the start of the cast
            Assert.True(skills.GlobalCooldownRemaining(skills.skills[1]) > 0.9f);

            // 1 s cast at 30 frames a second: still casting just before its end, done after it
            Frames(26);
            Assert.Equal("CASTING", player.state);
            Frames(4);
            Assert.Equal("IDLE", player.state);

            int raw = DamageSkill.GetLevelPower(player) + player.combat.damage + strike.damage.Get(1);
            float armor = WTResourceLoop.ArmorMitigation(monster.combat.defense, player.level.current);
            Assert.Equal(before - Mathf.Max(1, Mathf.RoundToInt(raw * (1 - armor))), monster.health.current);
            Assert.InRange(skills.skills[1].CooldownRemaining(), 3.8f, 4f);
            Assert.False(skills.skills[1].IsReady());
        }

        [Fact]
        public void BlocksStopAHitAndCriticalHitsDoubleIt()
        {
            Monster monster = SpawnMonster(Vector3.zero, Skill("Bite", 1, 0.5f, 60f, 0.1f));
            Player player = SpawnPlayer(new Vector3(30f, 0, 0), Skill("Normal Attack (Test)", 1, 0.5f, 1f, 2f));
            Frames(1);
            float armor = WTResourceLoop.ArmorMitigation(player.combat.defense, monster.level.current);
            int normal = Mathf.RoundToInt(100 * (1 - armor));

            int health = player.health.current;
            monster.combat.DealDamageAt(player, 100);
            Assert.Equal(health - normal, player.health.current);

            // a certain block: nothing gets through, not even the stun
            player.combat.baseBlockChance = new LinearFloat { baseValue = 1 };
            health = player.health.current;
            monster.combat.DealDamageAt(player, 100, 1, 5);
            Assert.Equal(health, player.health.current);
            Assert.True(player.stunTimeEnd < NetworkTime.time);

            // a certain critical hit doubles the hit before armor
            player.combat.baseBlockChance = new LinearFloat();
            monster.combat.baseCriticalChance = new LinearFloat { baseValue = 1 };
            health = player.health.current;
            monster.combat.DealDamageAt(player, 100);
            Assert.Equal(health - Mathf.RoundToInt(200 * (1 - armor)), player.health.current);
        }

        [Fact]
        public void HealthAndManaRecoverEverySecondWhileAlive()
        {
            Player player = SpawnPlayer(Vector3.zero, Skill("Normal Attack (Test)", 1, 0.5f, 1f, 2f));
            player.health.baseRecoveryRate = 4;
            player.mana.baseRecoveryRate = 1.5f;
            Frames(1);
            player.health.current -= 100;
            player.mana.current -= 50;
            int health = player.health.current, mana = player.mana.current;

            // two recovery ticks: 4 health each, and 1.5 mana each with the half carried over
            Frames(70);
            Assert.Equal(health + 2 * player.health.recoveryRate, player.health.current);
            Assert.Equal(mana + 3, player.mana.current);

            // the dead recover nothing
            player.health.current = 0;
            Frames(60);
            Assert.Equal(0, player.health.current);
        }
    }
}
