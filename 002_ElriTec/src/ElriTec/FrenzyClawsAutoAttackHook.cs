/*
 * Subscribes to the server's damage-resolved event at load and calls FrenzyClawsRuntime.Gain for a
 * valid Frenzy Claws player whose hit passes the normal-attack rhythm check.
 */
using UnityEngine;

namespace ElriTec
{
    static class FrenzyClawsAutoAttackHook
    {
        [RuntimeInitializeOnLoadMethod]
        static void Install()
        {
            quaviNix.Combat.onServerDamageResolved += OnDamage;
        }

        static void OnDamage(quaviNix.Entity attacker, quaviNix.Entity victim, int damage, float threat)
        {
            // Hits that deal zero or negative damage never grant anything.
            if (damage <= 0) return;
            var player = attacker as quaviNix.Player;
            if (player != null &&
                FrenzyClawsSkill.Valid(player) &&
                FrenzyClawsRuntime.ShouldGrantNormalAttackRhythm(quaviNix.CombatAutoAttack.IsNormalAttackHit))
                FrenzyClawsRuntime.Gain(player);
        }
    }
}
