/*
 * On the server, holds a Monster's health at 35% of its maximum. OnStartServer applies the shared
 * target-dummy setup, sets the floor and subscribes to healing events, and OnStopServer
 * unsubscribes. Each Update rewrites current health to the floor whenever it differs. An effective
 * heal on this monster only flags a reset for the next Update.
 */
using Mirror;
using UnityEngine;
using quaviNix;

namespace ElriTec
{
    /// <summary>
    /// Server-owned effective-healing test dummy. It keeps its health at a 35%
    /// floor of its maximum.
    /// </summary>
    [DisallowMultipleComponent]
    [RequireComponent(typeof(Monster))]
    public sealed class WTHealingTrainingDummy : NetworkBehaviour, IMonsterAggroHandler, IWTHealingTrainingTarget
    {
        public const float WoundedFraction = 0.35f;

        Monster monster;
        bool subscribed;
        bool resetAfterHealingEvent;

        /// <summary>
        /// Rounds to the nearest integer and never goes below 1. For example, max 200 gives 70, and
        /// max 1 gives 1 because 0.35 rounds to 0.
        /// </summary>
        public static int FloorFor(int maxHealth) { return Mathf.Max(1, Mathf.RoundToInt(maxHealth * WoundedFraction)); }

        public override void OnStartServer()
        {
            monster = GetComponent<Monster>();
            WTTargetDummy.ApplyServerSetup(monster);
            ApplyFloor();
            // The subscribed flag keeps a restart from adding a second handler.
            if (!subscribed) { ServerHealingEvents.onEffectiveHealthRestored += OnHealed; subscribed = true; }
        }

        public override void OnStopServer()
        {
            if (!subscribed) return;
            ServerHealingEvents.onEffectiveHealthRestored -= OnHealed; subscribed = false;
        }

        void Update()
        {
            // Runs only while a server is active and after OnStartServer has cached the monster.
            if (!NetworkServer.active || monster == null || monster.health == null) return;
            int floor = FloorFor(monster.health.max);
            // The floor is recomputed every frame, so the correction also covers damage and
            // changes to max health.
            if (resetAfterHealingEvent || monster.health.current != floor)
            {
                monster.health.current = floor;
                resetAfterHealingEvent = false;
            }
        }

        // The dummy handles aggro itself and never retaliates.
        public bool HandleAggro(Monster owner, Entity attacker) { return true; }

        void OnHealed(Entity caster, Entity target, int restored)
        {
            // Ignores zero or negative amounts and heals aimed at other entities.
            if (restored <= 0 || monster == null || target != monster) return;
            // Defer correction until Update.
            resetAfterHealingEvent = true;
        }

        void ApplyFloor()
        {
            if (monster == null || monster.health == null) return;
            monster.health.current = FloorFor(monster.health.max);
        }
    }
}
