/*
 * Defines Scout Archer skill assets in three modes, plus a self buff that uses the same class,
 * specialization and bow check. TitanArrow hits the current target once, either by spawning an
 * arrow that carries the damage or by dealing it at once. PiercingShot hits every valid entity in
 * a narrow strip from the caster toward the target. StormOfArrows takes a ground point from the
 * server and hands it to a new ArcherArrowRainRuntime object. That runtime calls back into the
 * skill's ApplyArrowRainPulse on a timer and destroys itself afterwards, which stops the ground
 * visual.
 */
using UnityEngine;
using Mirror;
using UnityEngine.InputSystem;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using quaviNix;
using UnityEngine.UI;

namespace ElriTec
{
    /// <summary>
    /// Chooses the branch that Apply takes; StormOfArrows is the only mode that needs a ground
    /// point.
    /// </summary>
    public enum ArcherAbilityMode { TitanArrow, StormOfArrows, PiercingShot }

    [CreateAssetMenu(menuName = "Wandering Tales Skill/Archer Ability")]
    public sealed class ArcherAbilitySkill : DamageSkill
    {
        public ArcherAbilityMode mode;
        /// <summary>
        /// Scales the displayed damage range and the damage that is actually dealt, so tooltips and
        /// hits move together.
        /// </summary>
        [Min(0f)] public float weaponDamageMultiplier = 1f;
        /// <summary>
        /// Sets both the ground indicator size and the sphere that each StormOfArrows pulse
        /// searches.
        /// </summary>
        [Min(0f)] public float radius = 4f;
        /// <summary>
        /// Applies per pulse and per piercing shot; when more entities qualify, the farthest ones
        /// are dropped.
        /// </summary>
        [Min(1)] public int maximumTargets = 8;
        /// <summary>
        /// With 5 pulses and a 1 second interval, pulses land at 0, 1, 2, 3 and 4 seconds, and the
        /// runtime is destroyed at about 5 seconds.
        /// </summary>
        [Min(1)] public int maximumPulses = 5;
        [Min(0.05f)] public float pulseInterval = 1f;
        public GameObject presentationVfx;
        /// <summary>
        /// Replaces the normal-attack arrow prefab for TitanArrow only; when left null, the
        /// weapon's own arrow is used.
        /// </summary>
        public ProjectileSkillEffect titanArrowProjectileOverride;

        /// <summary>
        /// Returns false for a null caster or null equipment, so the callers never dereference
        /// either one.
        /// </summary>
        public static bool HasArcherBow(Entity caster) => caster != null && caster.equipment != null && caster.equipment.GetEquippedWeaponCategory() == "WeaponScoutBow";

        public override bool CheckSelf(Entity caster, int skillLevel) => caster is Player player && player.baseClass == PlayerBaseClass.Scout && player.specialization == SpecializationId.Archer && HasArcherBow(caster) && base.CheckSelf(caster, skillLevel);

        public override bool RequiresGroundTarget => mode == ArcherAbilityMode.StormOfArrows;
        public override float GetGroundIndicatorRadius(int skillLevel) => radius;
        /// <summary>
        /// Ground placement uses the same scout attack range as the target distance check.
        /// </summary>
        public override float GetGroundPlacementRange(Entity caster, int skillLevel) => ScoutAttackRange.Get(caster as Player, this, skillLevel);

        /// <summary>
        /// Ground mode only needs a living caster; the target modes need a current target that the
        /// caster can attack.
        /// </summary>
        public override bool CheckTarget(Entity caster)
        {
            if (RequiresGroundTarget) return caster != null && caster.health != null && caster.health.current > 0;
            return caster != null && caster.target != null && caster.CanAttack(caster.target);
        }

        public override bool CheckDistance(Entity caster, int skillLevel, out Vector3 destination)
        {
            if (RequiresGroundTarget) return base.CheckGroundTargetDistance(caster, skillLevel, out destination);
            // Without a target, destination falls back to the caster position and the check fails.
            // Range is measured between closest points, so larger targets can be hit from farther
            // away.
            destination = caster.target != null ? Utils.ClosestPoint(caster.target, caster.transform.position) : caster.transform.position;
            float range = ScoutAttackRange.Get(caster as Player, this, skillLevel);
            return caster.target != null && Utils.ClosestDistance(caster, caster.target) <= range;
        }

        /// <summary>
        /// Rounds and keeps at least 1. Example: 37 × 1.25 = 46.25 becomes 46, and 0 becomes 1.
        /// </summary>
        private int ScaleWeaponDamage(int unscaled) => Mathf.Max(1, Mathf.RoundToInt(unscaled * weaponDamageMultiplier));
        public override void GetTotalDamageRange(Entity caster, int skillLevel, out int minimumDamage, out int maximumDamage)
        {
            // The displayed range is the base range passed through ScaleWeaponDamage.
            base.GetTotalDamageRange(caster, skillLevel, out minimumDamage, out maximumDamage);
            minimumDamage = ScaleWeaponDamage(minimumDamage);
            maximumDamage = ScaleWeaponDamage(maximumDamage);
        }
        /// <summary>
        /// Each call computes damage anew, so every pulse target and every pierced target gets its
        /// own value.
        /// </summary>
        private int GetWeaponDamage(Entity caster, int skillLevel) => GetCoefficientDamage(caster, skillLevel, weaponDamageMultiplier);

        /// <summary>
        /// When the caster's ranged normal attack supplies a projectile, the damage travels on a
        /// spawned arrow; otherwise it lands immediately on the target.
        /// </summary>
        private void DealProjectileOrDirectDamage(Entity caster, Entity target, int skillLevel, ProjectileSkillEffect projectileOverride = null)
        {
            int damage = GetWeaponDamage(caster, skillLevel);
            if (WeaponRangedNormalAttack.TryGet(caster, out _, out ProjectileSkillEffect arrowPrefab))
            {
                ProjectileSkillEffect selectedPrefab = projectileOverride != null ? projectileOverride : arrowPrefab;
                // Falls back to the caster transform when there is no effect mount.
                Transform mount = caster.skills != null && caster.skills.effectMount != null ? caster.skills.effectMount : caster.transform;
                GameObject arrow = Instantiate(selectedPrefab.gameObject, mount.position, mount.rotation);
                ProjectileSkillEffect projectile = arrow.GetComponent<ProjectileSkillEffect>();
                // The projectile is fully configured before NetworkServer.Spawn is called on it.
                projectile.Initialize(caster, target);
                projectile.developmentSourceName = name;
                projectile.damage = damage;
                projectile.stunChance = stunChance.Get(skillLevel);
                projectile.stunTime = stunTime.Get(skillLevel);
                projectile.threatMultiplier = threatMultiplier;
                NetworkServer.Spawn(arrow);
            }
            else
            {
                caster.combat.DealDamageAt(target, damage, stunChance.Get(skillLevel), stunTime.Get(skillLevel), threatMultiplier);
            }
        }

        internal void ApplyArrowRainPulse(Entity caster, Vector3 center, int skillLevel)
        {
            // A fresh 32-slot buffer is used for each pulse, so at most 32 colliders are
            // considered.
            Collider[] buffer = new Collider[32];
            int count = Physics.OverlapSphereNonAlloc(center, radius, buffer, Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore);
            // Deduplicates entities that own several colliders inside the sphere.
            HashSet<Entity> unique = new HashSet<Entity>();
            for (int i = 0; i < count; i++)
            {
                Entity target = buffer[i] != null ? buffer[i].GetComponentInParent<Entity>() : null;
                if (target != null && target != caster && target.health != null && target.health.current > 0 && caster.CanAttack(target)) unique.Add(target);
            }
            List<Entity> targets = new List<Entity>(unique);
            // Sorts nearest to the center first, so the cap keeps the closest. Example: 11 valid
            // targets with a cap of 8 drops the three farthest.
            targets.Sort((a, b) => (a.transform.position - center).sqrMagnitude.CompareTo((b.transform.position - center).sqrMagnitude));
            if (targets.Count > maximumTargets) targets.RemoveRange(maximumTargets, targets.Count - maximumTargets);
            // Damage dealt inside this using block is attributed to the skill name until the scope
            // is disposed.
            using (WTCombatAttribution.Push(name))
                foreach (Entity target in targets) caster.combat.DealDamageAt(target, GetWeaponDamage(caster, skillLevel), stunChance.Get(skillLevel), stunTime.Get(skillLevel), threatMultiplier);
        }

        private void ApplyPiercingShot(Entity caster, int skillLevel)
        {
            Vector3 origin = caster.transform.position;
            // Flattening the direction stops a height difference from tilting the strip.
            Vector3 forward = caster.target.transform.position - origin; forward.y = 0f;
            // A target standing on the caster gives no direction, so the shot does nothing.
            if (forward.sqrMagnitude <= .001f) return;
            forward.Normalize();
            float range = ScoutAttackRange.Get(caster as Player, this, skillLevel);
            // Uses the whole attack range as the sphere radius and collects every collider in it.
            // Every slot is checked, with null slots skipped.
            Collider[] buffer = Physics.OverlapSphere(origin, range, Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore);
            HashSet<Entity> unique = new HashSet<Entity>();
            foreach (Collider collider in buffer)
            {
                Entity target = collider != null ? collider.GetComponentInParent<Entity>() : null;
                if (target == null || target == caster || target.health == null || target.health.current <= 0 || !caster.CanAttack(target)) continue;
                Vector3 delta = target.transform.position - origin; delta.y = 0f;
                // longitudinal is the distance along the line, and lateral is the sideways offset
                // from it.
                float longitudinal = Vector3.Dot(delta, forward);
                Vector3 lateral = delta - forward * longitudinal;
                // Keeps entities in front of the caster, no farther than range and within 1 unit
                // sideways. Example: with forward (1,0,0), delta (3,0,0.8) is hit (0.64 ≤ 1);
                // delta (3,0,1.2) is not; delta (-2,0,0) is behind the caster.
                if (longitudinal >= 0f && longitudinal <= range && lateral.sqrMagnitude <= 1f) unique.Add(target);
            }
            List<Entity> targets = new List<Entity>(unique);
            // Orders targets along the line, nearest first; forward has no y component, so height
            // does not change the order.
            targets.Sort((a, b) => Vector3.Dot(a.transform.position - origin, forward).CompareTo(Vector3.Dot(b.transform.position - origin, forward)));
            if (targets.Count > maximumTargets) targets.RemoveRange(maximumTargets, targets.Count - maximumTargets);
            foreach (Entity target in targets) { caster.combat.DealDamageAt(target, GetWeaponDamage(caster, skillLevel), stunChance.Get(skillLevel), stunTime.Get(skillLevel), threatMultiplier); WTAlphaCombatVfx.PlayPiercingHit(caster, target); }
        }

        public override void Apply(Entity caster, int skillLevel)
        {
            // TitanArrow and PiercingShot return here, so the ground-target branch below only
            // runs for StormOfArrows.
            if (mode == ArcherAbilityMode.TitanArrow) { DealProjectileOrDirectDamage(caster, caster.target, skillLevel, titanArrowProjectileOverride); return; }
            if (mode == ArcherAbilityMode.PiercingShot) { ApplyPiercingShot(caster, skillLevel); return; }
            // StormOfArrows path: anything other than a Player, or a cast with no server ground
            // point, does nothing.
            if (!(caster is Player player) || !player.TryTakeServerGroundPoint(out Vector3 destination)) return;
            // A ScriptableObject cannot run coroutines, so a new scene object hosts the timed
            // pulses.
            GameObject runtime = new GameObject("WT_ArrowRainRuntime");
            ArcherArrowRainRuntime rain = runtime.AddComponent<ArcherArrowRainRuntime>();
            GameObject visual = null;
            if ((mode == ArcherAbilityMode.TitanArrow || mode == ArcherAbilityMode.StormOfArrows) && presentationVfx != null)
                visual = WTSkillVfx.PlayGround(presentationVfx, caster, destination, persist: true);
            rain.Initialize(caster, destination, this, skillLevel, visual);
        }
    }

    internal sealed class ArcherArrowRainRuntime : MonoBehaviour
    {
        /// <summary>
        /// skillDamagePercent is captured once at cast time and pushed again for each pulse.
        /// </summary>
        private Entity caster; private Vector3 center; private ArcherAbilitySkill skill; private int skillLevel; private float skillDamagePercent;
        private GameObject visual;
        private bool completed;

        /// <summary>
        /// Starts pulsing at once, so the skill and the level must be valid when this is called.
        /// </summary>
        public void Initialize(Entity source, Vector3 targetCenter, ArcherAbilitySkill sourceSkill, int level, GameObject presentation = null)
        {
            // Later pulses run outside the cast call, so the percent read now is the one every
            // pulse reuses.
            caster = source; center = targetCenter; skill = sourceSkill; skillLevel = level; skillDamagePercent = PlayerSkillDamage.CurrentPercent; visual = presentation;
            StartCoroutine(Pulse());
        }

        private IEnumerator Pulse()
        {
            for (int pulse = 0; pulse < skill.maximumPulses; ++pulse)
            {
                // A missing or dead caster ends the rain early; the object is still destroyed
                // after the loop.
                if (caster == null || caster.health == null || caster.health.current <= 0) break;
                // The percent is pushed only when it is positive; otherwise the pulse runs without
                // a push.
                using (skillDamagePercent > 0f ? PlayerSkillDamage.PushPercent(skillDamagePercent) : default)
                    skill.ApplyArrowRainPulse(caster, center, skillLevel);
                // The wait also follows the last pulse, which delays destruction by one interval.
                yield return new WaitForSeconds(skill.pulseInterval);
            }
            completed = true;
            Destroy(gameObject);
        }

        /// <summary>
        /// Stops the visual however the object is destroyed, including the early exit when the
        /// caster dies.
        /// </summary>
        private void OnDestroy() { WTSkillVfx.Stop(visual); visual = null; }
    }

    [CreateAssetMenuAttribute(menuName = "Wandering Tales Skill/Archer Self Buff")]
    public sealed class ArcherSelfBuffSkill : BuffSkill
    {
        public override bool CheckSelf(Entity caster, int skillLevel) => caster is Player player && player.baseClass == PlayerBaseClass.Scout && player.specialization == SpecializationId.Archer && ArcherAbilitySkill.HasArcherBow(caster) && base.CheckSelf(caster, skillLevel);
        /// <summary>
        /// Needs a living caster; the buff always goes on the caster itself.
        /// </summary>
        public override bool CheckTarget(Entity caster) => caster != null && caster.health.current > 0;
        public override bool CheckDistance(Entity caster, int skillLevel, out Vector3 destination)
        { destination = caster != null ? caster.transform.position : UnityEngine.Vector3.zero; return caster != null; }
        public override void Apply(Entity caster, int skillLevel)
        {
            // Adds or refreshes the buff on the caster, then spawns the skill effect on the
            // caster.
            caster.skills.AddOrRefreshBuff(new Buff(this, skillLevel));
            SpawnEffect(caster, caster);
        }
    }
}
