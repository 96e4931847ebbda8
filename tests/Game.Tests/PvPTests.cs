using ElriTec;
using Mirror;
using quaviNix;
using UnityEngine;
using Xunit;

namespace Game.Tests
{
    [Collection("Engine")]
    public class PvPTests
    {
        // A selected player nearby is challenged with the HUD's Duel button; once accepted, a
        // 3 s countdown keeps both safe, then they may fight; the blow that would kill ends the
        // duel and leaves the loser a quarter of its health.
        [Fact]
        public void DuelAnotherPlayer()
        {
            using (Frontend frontend = Adventure.Enter(rival: true))
            {
                Player hero = Player.localPlayer;
                Player rival = Adventure.SpawnRival(frontend, hero.transform.position + new Vector3(0, 0, 1.5f));
                hero.transform.LookAt(rival.transform.position);
                Assert.False(hero.CanAttack(rival));
                frontend.Do("click Rival");
                frontend.Do("click Duel");
                Assert.Equal(WTDuelPresentation.PendingIncoming, rival.DuelPresentation);
                frontend.Do("as Rival CmdRespondToDuel true");
                frontend.Wait(0.1f);
                Assert.Contains("DUEL STARTING: 3", frontend.Show());
                Assert.False(hero.CanAttack(rival));

                frontend.Wait(3);
                Assert.Equal(WTDuelPresentation.Active, hero.DuelPresentation);
                Assert.True(hero.CanAttack(rival));
                int durability = rival.equipment.slots[rival.equipment.GetEquippedWeaponIndex()].item.durability;
                rival.health.current = 3;
                frontend.Do("click Rival");
                frontend.RunUntil(() => rival.DuelPresentation == WTDuelPresentation.None);

                Assert.Equal(Mathf.CeilToInt(rival.health.max * WTDuelManager.PostDuelHealthFloor), rival.health.current);
                Assert.NotEqual("DEAD", rival.state);
                Assert.Equal(WTDuelPresentation.None, hero.DuelPresentation);
                Assert.False(hero.CanAttack(rival));
                Assert.Equal(durability, rival.equipment.slots[rival.equipment.GetEquippedWeaponIndex()].item.durability);
                Assert.Contains("You won the duel.", frontend.Show());
            }
        }

        // Refusals: a challenge from beyond 15 m, or to a player in a PvP zone, goes nowhere;
        // a challenge left unanswered expires after 20 s; a forfeit ends it.
        [Fact]
        public void DuelChallengesNeedRangeAndAnAnswer()
        {
            using (Frontend frontend = Adventure.Enter(rival: true))
            {
                Player hero = Player.localPlayer;
                Player rival = Adventure.SpawnRival(frontend, hero.transform.position + new Vector3(0, 0, 16));
                hero.CmdRequestDuel(rival.netId);
                Assert.Equal(WTDuelPresentation.None, rival.DuelPresentation);

                rival.movement.Warp(new Vector3(-30, 0, 5));
                hero.movement.Warp(new Vector3(-30, 0, 0));
                frontend.Wait(0.1f);
                Assert.True(rival.InPvPZone);
                hero.CmdRequestDuel(rival.netId);
                Assert.Equal(WTDuelPresentation.None, rival.DuelPresentation);

                rival.movement.Warp(new Vector3(0, 0, 5));
                hero.movement.Warp(Vector3.zero);
                frontend.Wait(0.1f);
                hero.CmdRequestDuel(rival.netId);
                Assert.Equal(WTDuelPresentation.PendingOutgoing, hero.DuelPresentation);
                frontend.Wait(WTDuelManager.ChallengeExpiry + 0.5f);
                Assert.Equal(WTDuelPresentation.None, hero.DuelPresentation);
                Assert.Equal(WTDuelPresentation.None, rival.DuelPresentation);

                hero.CmdRequestDuel(rival.netId);
                frontend.Do("click Forfeit");
                Assert.Equal(WTDuelPresentation.None, rival.DuelPresentation);
            }
        }

        // Inside the PvP zone players may fight (the HUD says so); hits between players are
        // softened, and a death there costs no durability. Outside, neither may hurt the other.
        [Fact]
        public void FightInsideThePvPZoneOnly()
        {
            using (Frontend frontend = Adventure.Enter(rival: true))
            {
                Player hero = Player.localPlayer;
                Player rival = Adventure.SpawnRival(frontend, new Vector3(0, 0, 1.5f));
                Assert.False(hero.CanAttack(rival));
                Assert.False(rival.CanAttack(hero));

                hero.movement.Warp(new Vector3(-30, 0, 0));
                rival.movement.Warp(new Vector3(-30, 0, 1.5f));
                hero.transform.LookAt(rival.transform.position);
                frontend.Wait(0.1f);
                Assert.Contains("PVP ZONE", frontend.Show());
                Assert.True(hero.CanAttack(rival));
                // no one outside a fight may heal either of them
                Assert.False(WTPvPRules.MaySupport(rival, hero));

                int dealt = 0;
                rival.combat.onServerReceivedDamage.AddListener((attacker, amount) => dealt += amount);
                int durability = rival.equipment.slots[rival.equipment.GetEquippedWeaponIndex()].item.durability;
                rival.health.current = 6;
                frontend.Do("click Rival");
                frontend.Do("click Rival");
                frontend.RunUntil(() => rival.state == "DEAD");
                Assert.True(dealt > 0);
                Assert.Equal(durability, rival.equipment.slots[rival.equipment.GetEquippedWeaponIndex()].item.durability);
                Assert.False(hero.IsOffender() || hero.IsMurderer());

                // a hit of 100 between players lands as 65
                Assert.Equal(65, WTPvPRules.ApplyPlayerVersusPlayerDamage(hero, rival, 100));
                Assert.Equal(100, WTPvPRules.ApplyPlayerVersusPlayerDamage(Adventure.Wolf, rival, 100));
            }
        }

        // A Priest with the holy staff aims Prayer at an enemy player in the PvP zone, instead of
        // turning it into a heal around itself.
        [Fact]
        public void APriestsPrayerTakesAnEnemyPlayerAsItsTarget()
        {
            using (Frontend frontend = Adventure.Enter(4, rival: true))
            {
                Player hero = Player.localPlayer;
                Assert.Equal(SpecializationId.Priest, hero.specialization);
                Player rival = Adventure.SpawnRival(frontend, new Vector3(-30, 0, 1.5f));
                hero.movement.Warp(new Vector3(-30, 0, 0));
                frontend.Wait(0.1f);
                frontend.Do("click Rival");
                Assert.True(hero.CanAttack(rival));

                Assert.True(ScriptableSkill.All["Prayer".GetStableHashCode()].CheckTarget(hero));
                Assert.Equal(rival, hero.target);
            }
        }
    }
}
