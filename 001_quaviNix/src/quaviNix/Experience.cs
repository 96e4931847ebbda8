using System;
using Mirror;
using UnityEngine;
using UnityEngine.Events;

namespace quaviNix
{
    /// <summary>
    /// Experience towards the next level. Adding experience levels up as often as it fills the
    /// requirement, up to the level cap.
    /// </summary>
    [RequireComponent(typeof(Level))]
    [DisallowMultipleComponent]
    public class Experience : NetworkBehaviour
    {
        [Header("Components")]
        public Level level;
        public Combat combat;

        [Header("Experience")]
        [SyncVar, SerializeField] long _current = 0;
        [Tooltip("Experience needed to finish each level.")]
        public ExponentialLong experienceMax = new ExponentialLong { multiplier = 100, baseValue = 1.1f };

        [Header("Events")]
        public UnityEvent onLevelUp = new UnityEvent();

        /// <summary>Called on clients when this entity levelled up (celebration effects).</summary>
        public static Action<Experience> ClientLevelUpPresented;

        // the requirement of the current level
        public long max => experienceMax.Get(level.current);

        public long current
        {
            get { return _current; }
            set
            {
                if (value <= _current)
                {
                    // losing experience never loses levels
                    _current = Math.Max(value, 0);
                    return;
                }

                _current = value;
                while (_current >= max && level.current < level.max)
                {
                    _current -= max;
                    ++level.current;
                    onLevelUp.Invoke();
                    if (isServer) RpcLevelUp();
                }
                // at the cap the bar stays full instead of growing forever
                if (level.current >= level.max && _current > max)
                    _current = max;
            }
        }

        // 0..1 for the experience bar
        public float Percent()
        {
            return (current != 0 && max != 0) ? (float)current / max : 0;
        }

        [ClientRpc]
        void RpcLevelUp()
        {
            ClientLevelUpPresented?.Invoke(this);
        }

        /// <summary>
        /// A reward adjusted for the level gap: 10% more per level the victim is above the
        /// attacker, 10% less per level below, counting at most maxLevelDifference levels. E.g.
        /// 100 from a victim 3 levels below gives 70, 3 levels above gives 130, 10 below nothing.
        /// </summary>
        public static long BalanceExperienceReward(long reward, int attackerLevel, int victimLevel, int maxLevelDifference = 20)
        {
            int levelDiff = Mathf.Clamp(victimLevel - attackerLevel, -maxLevelDifference, maxLevelDifference);
            float multiplier = 1 + levelDiff * 0.1f;
            return Math.Max(0, (long)Math.Round(reward * multiplier));
        }

        public override void OnStartServer()
        {
            // players earn experience from their kills
            if (GetComponent<Player>() != null)
                combat.onKilledEnemy.AddListener(OnKilledEnemy);
        }

        public override void OnStopServer()
        {
            combat.onKilledEnemy.RemoveListener(OnKilledEnemy);
        }

        [Server]
        void OnKilledEnemy(Entity victim)
        {
            Player player = GetComponent<Player>();
            Monster monster = victim as Monster;
            // In a party that shares experience, the party hands out the reward.
            if (monster == null || (player.party.InParty() && player.party.party.shareExperience))
                return;
            long reward = WTMonsterRewardRules.CalculatePlayerExperience(monster, level.current, max);
            current += ElriTec.RacialAbilityRules.AdjustMonsterExperience(player.race, reward);
        }
    }
}
