/*
 * Keeps a timed, damage-absorbing barrier on a Player and, as an ICombatIncomingDamageModifier,
 * subtracts it from incoming damage. Skills obtain the component through GetOrAdd and call
 * AddBarrier; ModifyIncomingDamage drains it, and the health onEmpty event clears it. WardKeeper
 * players do not keep the component: GetOrAdd removes it and Update destroys it on the server.
 */
using Mirror;
using UnityEngine;
using quaviNix;

namespace ElriTec
{
    public sealed class AcolyteSacredWardRuntime : MonoBehaviour, ICombatIncomingDamageModifier
    {
        private Player player;
        private float barrier;
        /// <summary>
        /// Expiry in NetworkTime seconds; the barrier only counts while NetworkTime.time is below
        /// this.
        /// </summary>
        private double barrierEnd;

        public float Barrier => NetworkTime.time < barrierEnd ? barrier : 0f;

        public static void RemoveFrom(Player value)
        {
            if (value == null) return;
            AcolyteSacredWardRuntime runtime = value.GetComponent<AcolyteSacredWardRuntime>();
            if (runtime != null) Object.DestroyImmediate(runtime);
        }

        /// <summary>
        /// Ward Keepers never keep a ward: the component is removed and null is returned, so callers
        /// must handle null.
        /// </summary>
        public static AcolyteSacredWardRuntime GetOrAdd(Player value)
        {
            if (value == null) return null;
            if (value.specialization == SpecializationId.WardKeeper)
            {
                RemoveFrom(value);
                return null;
            }

            AcolyteSacredWardRuntime existing = value.GetComponent<AcolyteSacredWardRuntime>();
            return existing != null ? existing : value.gameObject.AddComponent<AcolyteSacredWardRuntime>();
        }

        private void Awake()
        {
            player = GetComponent<Player>();
            // Subscribes Clear so a barrier does not outlast the player's health reaching empty;
            // OnDestroy removes the same listener.
            if (player != null && player.health != null) player.health.onEmpty.AddListener(Clear);
        }

        private void OnDestroy()
        {
            if (player != null && player.health != null) player.health.onEmpty.RemoveListener(Clear);
        }

        private void Update()
        {
            if (!NetworkServer.active) return;
            if (player != null && player.specialization == SpecializationId.WardKeeper)
            {
                Object.DestroyImmediate(this);
                return;
            }
            // Barrier already reads zero after expiry; this also zeroes the stored field on the
            // server.
            if (NetworkTime.time >= barrierEnd) barrier = 0f;
        }

        public void AddBarrier(float amount, float duration)
        {
            // Keeps the larger of the live barrier and the new amount rather than adding them;
            // e.g. 15 remaining then AddBarrier(20, 6) leaves 20, and the end time can only move
            // later.
            barrier = Mathf.Max(Barrier, Mathf.Max(0f, amount));
            barrierEnd = System.Math.Max(barrierEnd, NetworkTime.time + duration);
        }

        public int ModifyIncomingDamage(Entity attacker, Entity victim, int damage)
        {
            if (victim != player || damage <= 0) return damage;
            if (player != null && player.specialization == SpecializationId.WardKeeper) return damage;
            float current = Barrier;
            if (current <= 0f) return damage;
            // Absorbs at most the incoming damage; e.g. a 12.4 barrier against 20 damage absorbs
            // 12.4, leaves 0 and returns 20 − 12 = 8.
            float absorbed = Mathf.Min(current, damage);
            barrier = Mathf.Max(0f, current - absorbed);
            return Mathf.Max(0, damage - Mathf.RoundToInt(absorbed));
        }

        private void Clear()
        {
            barrier = 0f;
            // Setting the end to now makes Barrier read zero at once.
            barrierEnd = NetworkTime.time;
        }
    }
}
