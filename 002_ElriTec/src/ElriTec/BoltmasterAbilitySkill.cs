/*
 * Runs a Boltmaster crossbow skill asset whose mode field picks the behaviour. Apply handles the
 * single-cast modes on the server. Explosive and heavy bolts spawn a networked projectile, or deal
 * damage at once when no ranged-weapon projectile is found; execution bolts deal direct damage;
 * shrapnel bolts hit targets around a ground point held on the server. Triple and ballista modes
 * do nothing in Apply: OnServerCastStarted commits the cooldown and creates a runtime object that
 * fires repeated direct bolts. Direct hits are wrapped in BoltmasterLockOnRuntime Begin/Complete
 * calls, while area hits go through DealDamageWithoutLockOn.
 */
using System;
using System.Collections.Generic;
using Mirror;
using UnityEngine;
using quaviNix;

namespace ElriTec
{
    [CreateAssetMenu(menuName = "Wandering Tales Skill/Boltmaster Ability")]
    public sealed class BoltmasterAbilitySkill : DamageSkill
    {
        public BoltmasterAbilityMode mode;
        [Min(0f)] public float primaryWeaponDamageMultiplier = 1f;
        [Min(0f)] public float secondaryWeaponDamageMultiplier = 1f;
        [Min(0f)] public float radius = 4f;
        [Min(1)] public int maximumTargets = 1;
        [Min(1)] public int maximumShots = 4;
        [Min(0.05f)] public float shotInterval = 1f;
        [Range(0f, 1f)] public float executionHealthThreshold = .35f;
        [Min(0f)] public float executionLowHealthMultiplier = 2f;
        public ProjectileSkillEffect explosiveBoltProjectileOverride;
        public ProjectileSkillEffect heavyBoltProjectileOverride;
        public const int TripleBoltShots = 3;
        public const float TripleBoltCastSeconds = .90f;
        public const float TripleBoltBoltCoefficient = .45f;
        public const float HeavyBoltCastSeconds = 2.10f;
        public const float HeavyBoltCoefficient = 2.70f;
        public const float ExplosiveBoltCastSeconds = .80f;
        public const float BallistaChannelSeconds = 3.50f;

        /// <summary>
        /// Shared by every instance for area queries, so each query must finish reading it before
        /// the next runs. OverlapSphereNonAlloc fills at most 32 colliders and drops any beyond
        /// that.
        /// </summary>
        private static readonly Collider[] overlapResults = new Collider[32];

        /// <summary>
        /// Grants on every shot when grantEverySuccessfulHit is true; otherwise it grants only
        /// until one grant has happened. The repeated-bolt runtime passes the negation of its
        /// first-hit-only flag, so triple bolts stop granting after their first success.
        /// </summary>
        public static bool ShouldGrantLockOnForShot(bool grantEverySuccessfulHit, bool alreadyGranted) { return grantEverySuccessfulHit || !alreadyGranted; }

        /// <summary>
        /// Only a Scout player specialized as Boltmaster holding a scout crossbow qualifies; any
        /// non-player entity fails.
        /// </summary>
        public static bool IsEligible(Entity caster)
        {
            Player player = caster as Player;
            return player != null &&
                   player.baseClass == PlayerBaseClass.Scout &&
                   player.specialization == SpecializationId.Boltmaster &&
                   caster.equipment != null &&
                   caster.equipment.GetEquippedWeaponCategory() == "WeaponScoutCrossbow";
        }

        public override bool CheckSelf(Entity caster, int skillLevel) { return IsEligible(caster) && base.CheckSelf(caster, skillLevel); }
        /// <summary>
        /// Only shrapnel mode aims at the ground; this flag switches CheckTarget and CheckDistance
        /// between ground and entity rules.
        /// </summary>
        public override bool RequiresGroundTarget { get { return mode == BoltmasterAbilityMode.ShrapnelBolt; } }
        public override float GetGroundIndicatorRadius(int skillLevel) { return radius; }

        public override bool CheckTarget(Entity caster)
        {
            // A ground cast needs no entity target, only a living caster.
            if (RequiresGroundTarget)
                return caster != null && caster.health != null && caster.health.current > 0;
            return caster != null && caster.target != null && caster.CanAttack(caster.target);
        }

        public override bool CheckDistance(Entity caster, int skillLevel, out Vector3 destination)
        {
            if (RequiresGroundTarget)
                return CheckGroundTargetDistance(caster, skillLevel, out destination);
            // The destination is the point on the target's collider nearest the caster, or zero
            // without a target. Range is measured edge to edge against castRange at this level.
            destination = caster != null && caster.target != null ? caster.target.collider.ClosestPoint(caster.transform.position) : Vector3.zero;
            return caster != null && caster.target != null && Utils.ClosestDistance(caster, caster.target) <= castRange.Get(skillLevel);
        }

        /// <summary>
        /// Rounds to the nearest integer and never goes below 1. For example, 10 × 0.04 = 0.4
        /// rounds to 0 and is raised to 1.
        /// </summary>
        private int ScaleWeaponDamage(int unscaled) { return Mathf.Max(1, Mathf.RoundToInt(unscaled * primaryWeaponDamageMultiplier)); }

        public override void GetTotalDamageRange(Entity caster, int skillLevel, out int minimumDamage, out int maximumDamage)
        {
            // The reported range always uses the primary multiplier, whatever the mode.
            base.GetTotalDamageRange(caster, skillLevel, out minimumDamage, out maximumDamage);
            minimumDamage = ScaleWeaponDamage(minimumDamage);
            maximumDamage = ScaleWeaponDamage(maximumDamage);
        }

        /// <summary>
        /// The multiplier is passed as the coefficient to the base coefficient damage calculation.
        /// </summary>
        private int GetWeaponDamage(Entity caster, int skillLevel, float multiplier) { return GetCoefficientDamage(caster, skillLevel, multiplier); }

        private void ApplyExplosiveBolt(Entity caster, int skillLevel)
        {
            Entity target = caster.target; int damage = GetWeaponDamage(caster, skillLevel, primaryWeaponDamageMultiplier);
            Player player = caster as Player;
            // Lock-on tracking opens before the projectile exists. It is closed later by the
            // impact component, or right away in the fallback path below.
            BoltmasterLockOnRuntime.BeginDirectProjectile(player, target, true, true);
            if (WeaponRangedNormalAttack.TryGet(caster, out _, out ProjectileSkillEffect projectilePrefab))
            {
                // An assigned override prefab wins; otherwise the weapon's normal ranged-attack
                // projectile is reused.
                ProjectileSkillEffect overrideProjectile = explosiveBoltProjectileOverride != null ? explosiveBoltProjectileOverride : projectilePrefab;
                Transform mount = caster.skills != null && caster.skills.effectMount != null ? caster.skills.effectMount : caster.transform;
                GameObject go = UnityEngine.Object.Instantiate(overrideProjectile.gameObject, mount.position, mount.rotation);
                ProjectileSkillEffect projectile = go.GetComponent<ProjectileSkillEffect>();
                // The impact component subscribes before Spawn, so the impact event cannot fire
                // unobserved. Passing true makes the impact also trigger the area explosion.
                go.AddComponent<BoltmasterExplosiveBoltImpact>().Initialize(player, target, this, skillLevel, projectile, true);
                projectile.Initialize(caster, target); projectile.developmentSourceName = name; projectile.damage = damage; projectile.stunChance = stunChance.Get(skillLevel); projectile.stunTime = stunTime.Get(skillLevel); projectile.threatMultiplier = threatMultiplier;
                NetworkServer.Spawn(go); return;
            }
            // Fallback when no projectile prefab exists. Damage actually dealt is the drop in
            // health, clamped at zero, and it feeds lock-on completion.
            int before = target.health.current;
            caster.combat.DealDamageAt(target, damage, stunChance.Get(skillLevel), stunTime.Get(skillLevel), threatMultiplier, false);
            int dealt = Mathf.Max(0, before - target.health.current);
            BoltmasterLockOnRuntime.CompleteDirectProjectile(player, target, dealt);
            // The explosion is centred on the primary target, which is excluded from the area
            // hits.
            ApplyExplosiveSecondary(caster, target, target.transform.position, skillLevel);
        }

        private void ApplyHeavyBolt(Entity caster, int skillLevel)
        {
            Entity target = caster.target; Player player = caster as Player;
            BoltmasterLockOnRuntime.BeginDirectProjectile(player, target, true, true);
            int damage = GetWeaponDamage(caster, skillLevel, primaryWeaponDamageMultiplier);
            if (WeaponRangedNormalAttack.TryGet(caster, out _, out ProjectileSkillEffect projectilePrefab))
            {
                ProjectileSkillEffect overrideProjectile = heavyBoltProjectileOverride != null ? heavyBoltProjectileOverride : projectilePrefab;
                Transform mount = caster.skills != null && caster.skills.effectMount != null ? caster.skills.effectMount : caster.transform;
                GameObject go = UnityEngine.Object.Instantiate(overrideProjectile.gameObject, mount.position, mount.rotation);
                ProjectileSkillEffect projectile = go.GetComponent<ProjectileSkillEffect>();
                // Same impact hook with explode false: it completes lock-on on impact but adds no
                // area damage.
                go.AddComponent<BoltmasterExplosiveBoltImpact>().Initialize(player, target, this, skillLevel, projectile, false);
                projectile.Initialize(caster, target); projectile.developmentSourceName = name; projectile.damage = damage; projectile.stunChance = stunChance.Get(skillLevel); projectile.stunTime = stunTime.Get(skillLevel); projectile.threatMultiplier = threatMultiplier;
                NetworkServer.Spawn(go); return;
            }
            ApplyDirectBolt(caster, target, damage, skillLevel, true);
        }

        private void ApplyExecutionBolt(Entity caster, int skillLevel)
        {
            Entity target = caster.target;
            // The health fraction is treated as 1 when max is 0. Example: 30/100 = 0.30 ≤ 0.35, so
            // executionLowHealthMultiplier (2) replaces the primary multiplier rather than
            // stacking with it.
            float multiplier = (target.health.max > 0 ? (float)target.health.current / target.health.max : 1f) <= executionHealthThreshold ? executionLowHealthMultiplier : primaryWeaponDamageMultiplier;
            ApplyDirectBolt(caster, target, GetWeaponDamage(caster, skillLevel, multiplier), skillLevel, true);
        }

        /// <summary>
        /// Measures real damage as the health drop around DealDamageAt and returns
        /// CompleteDirectProjectile's result, which the repeated-bolt runtime reads as whether
        /// lock-on was granted.
        /// </summary>
        internal bool ApplyDirectBolt(Entity caster, Entity target, int totalDamage, int skillLevel, bool grantLockOnOnSuccess)
        {
            Player player = caster as Player; BoltmasterLockOnRuntime.BeginDirectProjectile(player, target, grantLockOnOnSuccess, true);
            int before = target.health.current;
            using (WTCombatAttribution.Push(name)) caster.combat.DealDamageAt(target, totalDamage, stunChance.Get(skillLevel), stunTime.Get(skillLevel), threatMultiplier, false);
            int dealt = Mathf.Max(0, before - target.health.current);
            return BoltmasterLockOnRuntime.CompleteDirectProjectile(player, target, dealt);
        }

        internal int GetBallistaShotDamage(Entity caster, int skillLevel) { return GetWeaponDamage(caster, skillLevel, primaryWeaponDamageMultiplier); }

        internal void ApplyExplosiveSecondary(Entity caster, Entity primaryTarget, Vector3 center, int skillLevel)
        {
            // Each secondary target is damaged separately at the secondary multiplier, outside
            // lock-on tracking.
            foreach (Entity target in GetTargets(caster, center, primaryTarget))
                BoltmasterLockOnRuntime.DealDamageWithoutLockOn(caster as Player, () =>
                {
                    using (WTCombatAttribution.Push(name))
                        caster.combat.DealDamageAt(target, GetWeaponDamage(caster, skillLevel, secondaryWeaponDamageMultiplier), stunChance.Get(skillLevel), stunTime.Get(skillLevel), threatMultiplier, false);
                });
        }

        private void ApplyShrapnelBolt(Entity caster, int skillLevel)
        {
            Player player = caster as Player;
            Vector3 dest = default(Vector3);
            // Non-players, and players with no server ground point, produce no effect at all.
            if (player == null || !player.TryTakeServerGroundPoint(out dest)) return;
            WTAlphaBuiltVfxCatalog vfxCatalog = WTAlphaBuiltVfxCatalog.Load();
            // A missing catalog passes a null effect to PlayGround.
            WTSkillVfx.PlayGround(vfxCatalog != null ? vfxCatalog.batchBShrapnelBolt : null, caster, dest);
            foreach (Entity target in GetTargets(caster, dest, null))
                BoltmasterLockOnRuntime.DealDamageWithoutLockOn(caster as Player, () =>
                {
                    using (WTCombatAttribution.Push(name))
                        caster.combat.DealDamageAt(target, GetWeaponDamage(caster, skillLevel, primaryWeaponDamageMultiplier), stunChance.Get(skillLevel), stunTime.Get(skillLevel), threatMultiplier, false);
                });
        }

        /// <summary>
        /// Maps colliders to their parent Entity, deduplicates entities with several colliders,
        /// drops the caster, the excluded target, dead or unattackable entities, sorts by squared
        /// distance to the centre and keeps the nearest maximumTargets. With five valid entities
        /// and a maximum of 1, only the nearest is hit.
        /// </summary>
        private List<Entity> GetTargets(Entity caster, Vector3 center, Entity excludedTarget)
        {
            // Searches every layer except Ignore Raycast and skips trigger colliders.
            int count = Physics.OverlapSphereNonAlloc(center, radius, overlapResults, ~Physics.IgnoreRaycastLayer, QueryTriggerInteraction.Ignore);
            HashSet<Entity> targets = new HashSet<Entity>();
            for (int i = 0; i < count; ++i)
            {
                Entity target = overlapResults[i] != null ? overlapResults[i].GetComponentInParent<Entity>() : null;
                if (target == null || target == caster || target == excludedTarget || target.health == null || target.health.current <= 0 || !caster.CanAttack(target)) continue;
                targets.Add(target);
            }
            List<Entity> sorted = new List<Entity>(targets);
            sorted.Sort((left, right) =>
            {
                Vector3 leftDelta = left.transform.position - center;
                Vector3 rightDelta = right.transform.position - center;
                return leftDelta.sqrMagnitude.CompareTo(rightDelta.sqrMagnitude);
            });
            if (sorted.Count > maximumTargets) sorted.RemoveRange(maximumTargets, sorted.Count - maximumTargets);
            return sorted;
        }

        public override void OnServerCastStarted(Entity caster)
        {
            // Repeated modes start when the cast begins rather than at Apply, so the runtime paces
            // its own shots.
            if (mode == BoltmasterAbilityMode.TripleBolt)
                BeginRepeatedBolts(caster, true);
            else if (mode == BoltmasterAbilityMode.BallistaBarrage)
                BeginRepeatedBolts(caster, false);
        }

        public override void Apply(Entity caster, int skillLevel)
        {
            // Repeated modes are returned from here because their damage comes only from the
            // runtime object.
            if (mode == BoltmasterAbilityMode.TripleBolt || mode == BoltmasterAbilityMode.BallistaBarrage) return;
            if (mode == BoltmasterAbilityMode.ExplosiveBolt) ApplyExplosiveBolt(caster, skillLevel);
            else if (mode == BoltmasterAbilityMode.ShrapnelBolt) ApplyShrapnelBolt(caster, skillLevel);
            else if (mode == BoltmasterAbilityMode.HeavyBolt) ApplyHeavyBolt(caster, skillLevel);
            else if (mode == BoltmasterAbilityMode.ExecutionBolt) ApplyExecutionBolt(caster, skillLevel);
        }

        private void BeginRepeatedBolts(Entity caster, bool firstHitLockOnOnly)
        {
            // Without a player caster holding a target, no runtime is created and no cooldown is
            // committed.
            if (!(caster is Player player) || player.target == null) return;
            CommitChannelCooldown(player);
            GameObject host = new GameObject(firstHitLockOnOnly ? "WT_TripleBoltRuntime" : "WT_BallistaBarrageRuntime");
            BoltmasterRepeatedBoltRuntime runtime = host.AddComponent<BoltmasterRepeatedBoltRuntime>();
            // Triple bolt ignores maximumShots and shotInterval: 3 shots at 0.90 / 3 = 0.30 s
            // apart. Ballista uses maximumShots (at least 1) at shotInterval (at least 0.05 s).
            int shots = mode == BoltmasterAbilityMode.TripleBolt ? TripleBoltShots : Mathf.Max(1, maximumShots);
            float interval = mode == BoltmasterAbilityMode.TripleBolt ? TripleBoltCastSeconds / TripleBoltShots : Mathf.Max(.05f, shotInterval);
            runtime.Initialize(player, player.target, this, shots, interval, firstHitLockOnOnly);
        }

        /// <summary>
        /// Acts only when the caster's current skill slot holds this skill by name. It sets
        /// cooldownEnd to now plus the skill's cooldown, never moving an already later end earlier,
        /// and writes the entry back into the list.
        /// </summary>
        private void CommitChannelCooldown(Player player)
        {
            if (player.skills == null) return;
            int index = player.skills.currentSkill;
            if (index < 0 || index >= player.skills.skills.Count) return;
            Skill committed = player.skills.skills[index];
            if (committed.name != name) return;
            double expected = NetworkTime.time + committed.cooldown;
            if (committed.cooldownEnd >= expected) return;
            committed.cooldownEnd = expected;
            player.skills.skills[index] = committed;
        }

    }
}
