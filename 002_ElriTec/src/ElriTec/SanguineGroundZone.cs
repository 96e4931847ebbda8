/*
 * A server-side damage zone that pulses on a fixed cadence until its duration ends or its owner is
 * gone, hitting the nearest attackable entities around its center. Initialize must run first to
 * set the timers, clamp the values and start the area effect. Update tears the zone down once it
 * expires: it stops the effect, unregisters the zone from the owner runtime and destroys it. Each
 * pulse deals the fixed damage captured at creation, under a combat attribution label and an
 * optional skill-damage percent.
 */
using System.Collections.Generic;
using Mirror;
using quaviNix;
using UnityEngine;

namespace ElriTec
{
    sealed class SanguineGroundZone : MonoBehaviour
    {
        BloodboundRuntime ownerRuntime; Entity owner; Vector3 center; float radius, cadence, threat; int damage, maximumTargets; double end, next;
        float skillDamagePercent;
        GameObject areaInstance, pulsePrefab; bool pulseReady;

        public void Initialize(BloodboundRuntime runtime, Entity caster, Vector3 at, float r, float duration, float tick, int amount, float threatMultiplier, int targetCap, GameObject areaVfx = null, GameObject pulseVfx = null, float capturedSkillDamagePercent = 0f)
        {
            // Radius and cadence are clamped to 0.1, so a zero tick cannot make the zone pulse
            // every frame.
            ownerRuntime = runtime; owner = caster; center = at; radius = Mathf.Max(0.1f, r); cadence = Mathf.Max(0.1f, tick);
            damage = Mathf.Max(1, amount); threat = threatMultiplier; skillDamagePercent = Mathf.Max(0f, capturedSkillDamagePercent);
            maximumTargets = Mathf.Max(1, targetCap);
            // Setting next to the current time makes the first Update pulse immediately.
            end = NetworkTime.time + duration; next = NetworkTime.time;
            pulsePrefab = pulseVfx;
            areaInstance = WTSkillVfx.PlayGround(areaVfx, caster, at, true);
        }

        /// <summary>
        /// Returns false once expired, even before Update has destroyed the zone.
        /// </summary>
        public bool Contains(Vector3 position) => NetworkTime.time < end && (position - center).sqrMagnitude <= radius * radius;

        void Update()
        {
            // The zone is also torn down wherever NetworkServer is inactive.
            if (!NetworkServer.active || owner == null || NetworkTime.time >= end)
            {
                WTSkillVfx.Stop(areaInstance); areaInstance = null; ownerRuntime?.RemoveZone(this); Destroy(gameObject); return;
            }
            if (NetworkTime.time < next) return; next = NetworkTime.time + cadence;
            // The first pulse plays no pulse effect; every later pulse does.
            if (pulseReady) WTSkillVfx.PlayGround(pulsePrefab, owner, center); else pulseReady = true;
            List<Entity> targets = CollectNearestHostiles(owner, center, radius, maximumTargets);
            using var label = WTCombatAttribution.Push("Sanguine Ground");
            // Both scopes are disposed when Update returns, so the label and percent cover only
            // these hits.
            using var skillPercent = skillDamagePercent > 0f ? PlayerSkillDamage.PushPercent(skillDamagePercent) : null;
            foreach (Entity target in targets) owner.combat.DealDamageAt(target, damage, 0f, 0f, threat);
        }

        /// <summary>
        /// Returns an empty list for a null owner or a cap of zero or less; unlike the skill's own
        /// lookup, it uses an unbounded overlap and also skips entities without health.
        /// </summary>
        internal static List<Entity> CollectNearestHostiles(Entity owner, Vector3 center, float radius, int cap)
        {
            List<Entity> results = new List<Entity>();
            if (owner == null || cap <= 0) return results;
            Collider[] hits = Physics.OverlapSphere(center, radius, Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore);
            HashSet<Entity> unique = new HashSet<Entity>();
            foreach (Collider hit in hits)
            {
                Entity entity = hit != null ? hit.GetComponentInParent<Entity>() : null;
                if (entity == null || entity.health == null || entity.health.current <= 0 || !owner.CanAttack(entity) || !unique.Add(entity)) continue;
                results.Add(entity);
            }
            results.Sort((left, right) => (left.transform.position - center).sqrMagnitude.CompareTo((right.transform.position - center).sqrMagnitude));
            if (results.Count > cap) results.RemoveRange(cap, results.Count - cap);
            return results;
        }
    }
}
