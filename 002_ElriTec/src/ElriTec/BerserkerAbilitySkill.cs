using System.Collections.Generic;
using UnityEngine;
using UnityEngine.AI;
using quaviNix;

namespace ElriTec
{
    // Consolidated Berserker action definition.
    [CreateAssetMenu(menuName = "Wandering Tales Skill/Berserker Ability")]
    public sealed class BerserkerAbilitySkill : DamageSkill
    {
        /// <summary>
        /// Applied only to Overhead Smash and Shockwave when rage was full at cast start.
        /// </summary>
        const float FullRageAbilityDamageMultiplier = 1.15f;

        public BerserkerAbilityMode mode;
        [Min(0.0f)] public float weaponDamageMultiplier = 1.00f;

        // Area payloads inspect only enemies inside this radius and preserve the
        // original cap of four outcomes per activation.
        [Min(0.0f)] public float radius = 3.0f;
        [Min(1)] public int maximumTargets = 4;

        // Crescent Cleave remains a true half-circle. A value of 0.15 keeps the
        // selected enemy and a few units to either side, but rejects strict rear
        // targets just behind the forward hemisphere boundary.
        [Range(-1.0f, 1.0f)] public float minimumFacingDot = 0.15f;

        // Frenzied Slam applies a strong execute multiplier only below 35 percent
        // health, preventing it from trivializing an opponent's full pool.
        [Range(0.0f, 1.0f)] public float executeHealthThreshold = 0.35f;
        [Min(1.0f)] public float executeMultiplier = 1.60f;

        // Blood Rush instantly closes to the front edge of an outer melee circle,
        // preserving its existing authored melee range. It never enters an enemy.
        [Min(0.0f)] public int selfHeal = 35;
        public override bool CheckSelf(Entity caster, int skillLevel) =>
            caster is Player player && player.specialization == SpecializationId.Berserker && base.CheckSelf(caster, skillLevel);

        public override bool CheckTarget(Entity caster)
        {
            // Rage and area abilities validate the owner's health and sphere after
            // the existing cast-time/cooldown pipeline has completed.
            if (mode == BerserkerAbilityMode.CrescentCleave || mode == BerserkerAbilityMode.Shockwave || mode == BerserkerAbilityMode.IntimidatingRoar)
                return caster != null && caster.health.current > 0;

            return caster != null && caster.target != null && caster.CanAttack(caster.target);
        }

        public override bool CheckDistance(Entity caster, int level, out Vector3 destination)
        {
            if (mode == BerserkerAbilityMode.CrescentCleave || mode == BerserkerAbilityMode.Shockwave || mode == BerserkerAbilityMode.IntimidatingRoar)
            {
                destination = caster.transform.position;
                return true;
            }

            destination = caster.target != null
                ? caster.target.ClosestPoint(caster.transform.position)
                : caster.transform.position;
            // Targeted modes use the authored cast range, measured to the target's closest point.
            return caster.target != null && Utils.ClosestDistance(caster, caster.target) <= castRange.Get(level);
        }

        public override void GetTotalDamageRange(Entity caster, int skillLevel, out int minimumDamage, out int maximumDamage)
        {
            base.GetTotalDamageRange(caster, skillLevel, out minimumDamage, out maximumDamage);
            minimumDamage = Mathf.Max(1, Mathf.RoundToInt(minimumDamage * weaponDamageMultiplier));
            maximumDamage = Mathf.Max(1, Mathf.RoundToInt(maximumDamage * weaponDamageMultiplier));
        }

        int Damage(Entity caster, Entity target, int level, bool fullRageAtCast)
        {
            float damage = GetCoefficientDamage(caster, level, weaponDamageMultiplier);
            if (mode == BerserkerAbilityMode.Execution && target != null && target.health.max > 0)
            {
                // Example: 30 of 100 health is 0.30, under 0.35, so 1.6 times damage applies;
                // exactly 0.35 also qualifies.
                float healthPercent = (float)target.health.current / target.health.max;
                // Checks only the Execution mode, even though the field comments name Frenzied
                // Slam.
                if (healthPercent <= executeHealthThreshold) damage *= executeMultiplier;
            }

            // A full bar does not block an active rage. The state check is read
            // when the activation starts, so the cast remains authoritative and fair.
            if (fullRageAtCast && (mode == BerserkerAbilityMode.OverheadSmash || mode == BerserkerAbilityMode.Shockwave))
                damage *= FullRageAbilityDamageMultiplier;

            return Mathf.Max(1, Mathf.RoundToInt(damage));
        }

        List<Entity> Enemies(Entity caster, bool frontal)
        {
            Collider[] colliders = Physics.OverlapSphere(caster.transform.position, radius, Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore);
            // One entity with several colliders is added only once.
            HashSet<Entity> entities = new HashSet<Entity>();
            foreach (Collider collider in colliders)
            {
                Entity victim = collider.GetComponentInParent<Entity>();
                if (victim == null || victim == caster || victim.health.current <= 0 || !caster.CanAttack(victim)) continue;
                Vector3 delta = victim.transform.position - caster.transform.position;
                delta.y = 0;
                // A victim on the caster's exact spot skips the arc test rather than normalizing a
                // near-zero vector.
                if (frontal && delta.sqrMagnitude > 0.001f && Vector3.Dot(caster.transform.forward, delta.normalized) < minimumFacingDot) continue;
                entities.Add(victim);
            }
            List<Entity> result = new List<Entity>(entities);
            // Nearest victims come first, so the target cap drops the farthest ones.
            result.Sort((a, b) => ((a.transform.position - caster.transform.position).sqrMagnitude).CompareTo((b.transform.position - caster.transform.position).sqrMagnitude));
            // Area damage is capped at maximumTargets victims per cast.
            if (result.Count > maximumTargets) result.RemoveRange(maximumTargets, result.Count - maximumTargets);
            return result;
        }

        // Shared model-relative arc gate. A zero dot threshold keeps lateral and
        // flank targets while still excluding the character's back.
        public static bool IsOnForwardShockwave(Vector3 origin, Vector3 casterForward, Vector3 candidatePosition)
        {
            Vector3 forward = casterForward;
            forward.y = 0.0f; // Ignore slope/tilt, so terrain height cannot alter the test.
            // A caster facing straight up or down has no horizontal facing, so nothing is hit.
            if (forward.sqrMagnitude <= 0.001f) return false;
            forward.Normalize();

            Vector3 delta = candidatePosition - origin;
            delta.y = 0.0f; // Horizontal distance means differing terrain height does not distort the arc.
            if (delta.sqrMagnitude <= 0.001f) return true; // Defensive overlap at the cast origin.
            // A dot of zero includes targets exactly to the side.
            return Vector3.Dot(forward, delta.normalized) >= 0.0f;
        }

        // Independent enemy scan for the forward shockwave. Other area slashes
        // retain their established hemisphere/mode behavior by deliberate design.
        List<Entity> ShockwaveEnemies(Entity caster)
        {
            Collider[] colliders = Physics.OverlapSphere(caster.transform.position, radius, Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore);
            HashSet<Entity> entities = new HashSet<Entity>();
            foreach (Collider collider in colliders)
            {
                Entity victim = collider.GetComponentInParent<Entity>();
                if (victim == null || victim == caster || victim.health.current <= 0 || !caster.CanAttack(victim)) continue;
                if (!IsOnForwardShockwave(caster.transform.position, caster.transform.forward, victim.transform.position)) continue;
                entities.Add(victim);
            }

            List<Entity> result = new List<Entity>(entities);
            result.Sort((a, b) => ((a.transform.position - caster.transform.position).sqrMagnitude)
                                  .CompareTo((b.transform.position - caster.transform.position).sqrMagnitude));
            if (result.Count > maximumTargets) result.RemoveRange(maximumTargets, result.Count - maximumTargets);
            return result;
        }

        void Hit(Entity caster, Entity target, int level, bool fullRageAtCast)
        {
            caster.combat.DealDamageAt(target, Damage(caster, target, level, fullRageAtCast), stunChance.Get(level), stunTime.Get(level), threatMultiplier);
        }

        bool MoveBloodRushToMelee(Entity caster)
        {
            // This is a deliberate exception to the general no-collision warping:
            // the skill needs a short readable gap-close above Movement's leash.
            if (!(caster is Player player) || caster.target == null || player.movement == null)
                return false;

            Vector3 enemy = caster.target.ClosestPoint(caster.transform.position);
            Vector3 origin = caster.transform.position;
            Vector3 toOrigin = origin - enemy;
            toOrigin.y = 0.0f;
            // 5.0625 is 2.25 squared, so a caster already inside arrival distance skips the
            // teleport but still hits and heals.
            if (toOrigin.sqrMagnitude <= 5.0625f) // Already within 2.25 m.
                return true;

            const float arrivalDistance = 2.25f;
            // Lands on the caster's side of the target, 2.25 m from its closest point.
            Vector3 desired = enemy + toOrigin.normalized * arrivalDistance;
            Vector3 destination = player.movement.NearestValidDestination(desired);
            if (!player.movement.IsValidSpawnPoint(destination))
                return false;

            // Reject destinations behind walls or terrain. A single linecast is the
            // narrow safety exception for the movement teleport.
            Vector3 start = origin + Vector3.up * 0.5f;
            Vector3 end = destination + Vector3.up * 0.5f;
            // Hits on the caster or target themselves do not block the dash.
            foreach (RaycastHit hit in Physics.RaycastAll(start, end - start, Vector3.Distance(start, end), Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore))
                if (!hit.collider.transform.IsChildOf(caster.transform) &&
                    !hit.collider.transform.IsChildOf(caster.target.transform))
                    return false;

            WTAlphaCombatVfx.PlayMovement(name, caster, origin, destination);

            // The destination has already been verified as a navigable, non-overlapping
            // space, so use the server warp path that also notifies remote observers.
            player.movement.Warp(destination);
            return true;
        }

        public override void Apply(Entity caster, int level)
        {
            WarriorRageRuntime rage = caster.GetComponent<WarriorRageRuntime>();
            // Rage is sampled before any damage, so rage gained from these hits cannot boost the
            // same cast.
            bool fullRageAtCast = rage != null && rage.IsFullRage;

            if (mode == BerserkerAbilityMode.BloodRush && !MoveBloodRushToMelee(caster))
                return;

            if (mode == BerserkerAbilityMode.CrescentCleave)
                foreach (Entity target in Enemies(caster, true))
                    Hit(caster, target, level, fullRageAtCast);
            else if (mode == BerserkerAbilityMode.Shockwave)
                foreach (Entity target in ShockwaveEnemies(caster))
                    Hit(caster, target, level, fullRageAtCast);
            else if (mode == BerserkerAbilityMode.IntimidatingRoar)
                foreach (Entity target in Enemies(caster, false))
                    Hit(caster, target, level, fullRageAtCast);
            else
            {
                Hit(caster, caster.target, level, fullRageAtCast);
                // Blood Rush's self-heal respects healing reduction and uses the
                // common hit-feedback healing path.
                if (mode == BerserkerAbilityMode.BloodRush)
                    ServerHealingEvents.RestoreHealth(
                        caster, caster, selfHeal + PlayerSkillPower.AttributeBonusMatchingNormalAttack(caster), false,
                        HealImpactPresentation.Reduced);
            }
        }
    }
}
