using System;
using Mirror;
using UnityEngine;

namespace quaviNix
{
    /// <summary>
    /// A projectile flying from the caster to its target. The server resolves the hit on
    /// arrival and then destroys it; clients fly the same path for the visuals.
    /// </summary>
    public class ProjectileSkillEffect : SkillEffect
    {
        public float speed = 35;
        // set by the skill before spawning
        [HideInInspector] public int damage = 1;
        [HideInInspector] public float stunChance;
        [HideInInspector] public float stunTime;
        [HideInInspector] public float threatMultiplier = 1;
        // the skill that fired it, for damage attribution
        [HideInInspector] public string developmentSourceName;

        // The skill damage bonus of the cast that fired it; the hit lands after that cast ended.
        float skillDamagePercent;

        /// <summary>(projectile, target hit, health damage dealt) once the server resolved the hit.</summary>
        public event Action<ProjectileSkillEffect, Entity, int> onServerImpactResolved;

        /// <summary>Called for every projectile as it appears on a client.</summary>
        public static Action<ProjectileSkillEffect> ClientSpawned;

        /// <summary>Opens an attribution scope named after the source skill around the hit.</summary>
        public static Func<string, IDisposable> DevelopmentSourceScope;

        public override void OnStartServer()
        {
            // spawned inside the skill's Apply, where its bonus is still in scope
            skillDamagePercent = PlayerSkillDamage.CurrentPercent;
        }

        public override void OnStartClient()
        {
            base.OnStartClient();
            ClientSpawned?.Invoke(this);
        }

        void Update()
        {
            if (target != null && caster != null)
            {
                Vector3 goal = target.collider != null ? target.collider.bounds.center : target.transform.position;
                transform.position = Vector3.MoveTowards(transform.position, goal, speed * Time.deltaTime);
                transform.LookAt(goal);

                if (isServer && transform.position == goal)
                    Impact();
            }
            // the target or caster is gone (died and despawned, logged out)
            else if (isServer) NetworkServer.Destroy(gameObject);
        }

        [Server]
        void Impact()
        {
            if (target.health.current > 0 && caster.CanAttack(target))
            {
                int before = target.health.current;
                using (DevelopmentSourceScope?.Invoke(developmentSourceName))
                using (skillDamagePercent > 0 ? PlayerSkillDamage.PushPercent(skillDamagePercent) : null)
                    caster.combat.DealDamageAt(target, damage, stunChance, stunTime, threatMultiplier);
                onServerImpactResolved?.Invoke(this, target, Mathf.Max(0, before - target.health.current));
            }
            NetworkServer.Destroy(gameObject);
        }
    }
}
