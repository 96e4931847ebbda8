/*
 * Runs a training dummy on the server that counterattacks one living player at a time. HandleAggro
 * picks the sparring partner from each attacker and always returns true. Update, only while the
 * server is active, refills health when WTTargetDummy.ShouldRestore agrees with a 10 second
 * window, drops a partner who is dead, inactive or beyond disengageDistance, and hits a partner
 * inside attackRange once per attackInterval.
 */
using Mirror;
using quaviNix;
using UnityEngine;

namespace ElriTec
{
    /// <summary>
    /// Training dummy that strikes back at the player sparring with it, within
    /// range and on a fixed interval. Health is restored after a quiet spell.
    /// </summary>
    [DisallowMultipleComponent]
    [RequireComponent(typeof(Monster))]
    public sealed class WTTankTrainingDummy : NetworkBehaviour, IMonsterAggroHandler, IWTAttackableTrainingTarget, IWTTrainingDamageSource
    {
        [SerializeField] private int rawDamage = 500;
        [SerializeField] private float attackInterval = 2f;
        [SerializeField] private float attackRange = 3f;
        /// <summary>
        /// Larger than attackRange: between 3 and 5 units the partner is kept but not hit.
        /// </summary>
        [SerializeField] private float disengageDistance = 5f;

        private Monster monster;
        private Player sparring;
        private double nextAttackTime;

        public override void OnStartServer()
        {
            monster = GetComponent<Monster>();
            WTTargetDummy.ApplyServerSetup(monster);
        }

        private void Update()
        {
            if (!NetworkServer.active || monster == null || monster.health == null) return;

            // The health check runs every server frame, with or without a partner.
            if (WTTargetDummy.ShouldRestore(monster.health.current, monster.health.max,
                NetworkTime.time, monster.lastCombatTime, 10f))
                monster.health.current = monster.health.max;

            if (!IsSparringValid(sparring) || !WithinRange(sparring)) { sparring = null; return; }
            if (Utils.ClosestDistance(monster, sparring) > attackRange) return;
            if (NetworkTime.time < nextAttackTime) return;
            if (monster.combat == null) return;

            // The 0.1 second floor means an interval of zero or less still gives at most ten hits
            // per second.
            nextAttackTime = NetworkTime.time + Mathf.Max(0.1f, attackInterval);
            monster.combat.DealDamageAt(sparring, rawDamage, 0f, 0f, 1f, false);
        }

        public bool HandleAggro(Monster owner, Entity attacker)
        {
            // A living player who hits the dummy becomes the sparring partner
            // unless a valid partner is already engaged.
            if (attacker is Player player && player.health != null && player.health.current > 0)
            {
                // Another player takes over only when there is no partner or the current one is
                // dead or inactive; range is not checked here, so a distant partner stays until
                // Update drops it.
                if (sparring == null || sparring == player
                    || !IsSparringValid(sparring))
                {
                    // A repeat hit from the same partner leaves the timer alone, while a new
                    // partner waits one full interval before the first counterattack.
                    if (sparring != player)
                    {
                        sparring = player;
                        nextAttackTime = NetworkTime.time + Mathf.Max(0.1f, attackInterval);
                    }
                }
            }
            return true; // custom: no normal aggro/combat path either way.
        }

        private bool WithinRange(Player player)
        {
            return Utils.ClosestDistance(monster, player) <= disengageDistance;
        }

        private static bool IsSparringValid(Player player)
        {
            return player != null && player.health != null && player.health.current > 0
                && player.gameObject.activeInHierarchy;
        }
    }
}
