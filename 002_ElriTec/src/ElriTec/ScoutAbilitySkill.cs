/*
 * Implements a Scout weapon skill asset with behaviour chosen by mode. MultiShot hits several
 * living, attackable enemies in a frontal cone around the caster, while the other modes strike the
 * caster's current target, and AimedShot can gain a Deadeye bonus. The Check methods gate casting
 * on Scout class, a required weapon, a target and a range taken from ScoutAttackRange. Apply sends
 * every hit through DealProjectileOrDirectDamage, which either spawns the weapon's networked
 * projectile or deals damage at once. Only single-target hits feed BoltmasterLockOnRuntime
 * lock-on.
 */
using System.Collections.Generic;
using Mirror;
using UnityEngine;

namespace ElriTec
{
    [CreateAssetMenu(menuName = "Wandering Tales Skill/Scout Ability")]
    public sealed class ScoutAbilitySkill : quaviNix.DamageSkill
    {
        public ScoutAbilityMode mode;
        /// <summary>
        /// Scales the inherited damage range shown by GetTotalDamageRange and is also passed to
        /// GetCoefficientDamage for actual hits.
        /// </summary>
        [Min(0f)] public float weaponDamageMultiplier = 1f;
        [Min(0f)] public float radius = 12f;
        /// <summary>
        /// Base cap on MultiShot targets; Volley Mastery with an archer bow can raise it to 6.
        /// </summary>
        [Min(1)] public int maximumTargets = 4;
        /// <summary>
        /// Applied on top of weapon damage for an AimedShot only when every Deadeye condition
        /// holds; 100 damage becomes 145.
        /// </summary>
        public const float DeadeyeAimedShotMultiplier = 1.45f;
        /// <summary>
        /// Cosine threshold for MultiShot's frontal cone: 0.5 admits enemies within about 60
        /// degrees either side of forward on the horizontal plane, and -1 admits every direction.
        /// </summary>
        [Range(-1f, 1f)] public float minimumFacingDot = 0.5f;
        public static bool HasScoutRangedWeapon(quaviNix.Entity caster) { return ScoutWeapon.HasRequiredCombatWeapon(caster); }
        /// <summary>
        /// Rounds to the nearest integer and floors at 1, so a multiplier of 0 still yields 1; 10
        /// at 1.3 gives 13.
        /// </summary>
        int ScaleWeaponDamage(int unscaled) { return Mathf.Max(1, Mathf.RoundToInt(unscaled * weaponDamageMultiplier)); }
        public override void GetTotalDamageRange(quaviNix.Entity caster, int skillLevel, out int minimumDamage, out int maximumDamage)
        {
            // Both ends of the inherited range are scaled separately with the same rounding and
            // floor.
            base.GetTotalDamageRange(caster, skillLevel, out minimumDamage, out maximumDamage);
            minimumDamage = ScaleWeaponDamage(minimumDamage);
            maximumDamage = ScaleWeaponDamage(maximumDamage);
        }
        public override bool CheckSelf(quaviNix.Entity caster, int skillLevel)
        {
            var player = caster as quaviNix.Player;
            return player != null && player.baseClass == quaviNix.PlayerBaseClass.Scout &&
                ScoutWeapon.HasRequiredCombatWeapon(caster) && base.CheckSelf(caster, skillLevel);
        }
        public override bool CheckTarget(quaviNix.Entity caster)
        {
            // MultiShot picks its targets itself in Apply, so it only needs a living caster; other
            // modes need an attackable current target.
            return mode != ScoutAbilityMode.MultiShot
                ? caster != null && caster.target != null && caster.CanAttack(caster.target)
                : caster != null && caster.health.current > 0;
        }
        public override bool CheckDistance(quaviNix.Entity caster, int skillLevel, out Vector3 destination)
        {
            if (mode == ScoutAbilityMode.MultiShot)
            {
                // MultiShot is centred on the caster, so it is in range whenever a caster exists.
                destination = caster != null ? caster.transform.position : Vector3.zero;
                return caster != null;
            }
            destination = caster.target != null ? quaviNix.Utils.ClosestPoint(caster.target, caster.transform.position) : caster.transform.position;
            // The range includes the Hawkeye extension when ScoutAttackRange grants it; distance
            // is measured between closest points, not centres.
            float range = ScoutAttackRange.Get(caster as quaviNix.Player, this, skillLevel);
            return caster.target != null && quaviNix.Utils.ClosestDistance(caster, caster.target) <= range;
        }
        int GetWeaponDamage(quaviNix.Entity caster, quaviNix.Entity target, int skillLevel)
        {
            // The Deadeye bonus needs AimedShot, a Boltmaster crossbow, Deadeye learned and
            // maximum lock-on stacks on this very target; the result rounds and floors at 1, so 7
            // becomes 10.
            int damage = GetCoefficientDamage(caster, skillLevel, weaponDamageMultiplier);
            if (mode == ScoutAbilityMode.AimedShot && caster is quaviNix.Player player &&
                ScoutWeapon.IsBoltmasterCrossbow(player) &&
                BoltmasterLockOnRuntime.HasLearned(player, "Deadeye") &&
                BoltmasterLockOnRuntime.HasMaximumStacks(player, target))
                damage = Mathf.Max(1, Mathf.RoundToInt(damage * DeadeyeAimedShotMultiplier));
            return damage;
        }
        /// <summary>
        /// These buffers are static and shared by every instance. Only the first 32 overlapping
        /// colliders are examined, and the list returned is this same static object, so the next
        /// call overwrites it.
        /// </summary>
        static readonly Collider[] hits = new Collider[32];
        static readonly List<quaviNix.Entity> unique = new List<quaviNix.Entity>(16);
        List<quaviNix.Entity> GetFrontalEnemies(quaviNix.Entity caster)
        {
            unique.Clear();
            // Queries every layer except layer 2 and ignores trigger colliders.
            int n = Physics.OverlapSphereNonAlloc(caster.transform.position, radius, hits, ~(1 << 2), QueryTriggerInteraction.Ignore);
            for (int i = 0; i < n; ++i)
            {
                // Several colliders can belong to one entity, hence the parent lookup and the
                // Contains check.
                var entity = hits[i] != null ? hits[i].GetComponentInParent<quaviNix.Entity>() : null;
                if (entity == null || entity == caster || entity.health == null || entity.health.current <= 0 || !caster.CanAttack(entity) || unique.Contains(entity)) continue;
                Vector3 toTarget = entity.transform.position - caster.transform.position;
                // Height is flattened so elevation does not affect the cone; an enemy standing
                // almost exactly at the caster's position skips the facing test and is kept.
                toTarget.y = 0f; if (toTarget.sqrMagnitude > 0.001f && Vector3.Dot(caster.transform.forward, toTarget.normalized) < minimumFacingDot) continue;
                unique.Add(entity);
            }
            // Sorts nearest first by squared distance, so trimming keeps the closest targets.
            unique.Sort((a, b) => (a.transform.position - caster.transform.position).sqrMagnitude.CompareTo((b.transform.position - caster.transform.position).sqrMagnitude));
            int target = maximumTargets;
            // Volley Mastery raises the cap to at least 6: a cap of 4 becomes 6, while 8 stays 8.
            if (mode == ScoutAbilityMode.MultiShot && caster is quaviNix.Player player && ScoutWeapon.IsArcherBow(player) &&
                ArcherHasLearned(player, "Volley Mastery")) target = Mathf.Max(target, 6);
            if (unique.Count > target) unique.RemoveRange(target, unique.Count - target);
            return unique;
        }
        static bool ArcherHasLearned(quaviNix.Player player, string skillName)
        {
            // Yields -1 when player or skills is null, so a missing skill list reads as not
            // learned; any level above 0 counts as learned.
            int index = player?.skills?.GetSkillIndexByName(skillName) ?? -1;
            return index >= 0 && player.skills.skills[index].level > 0;
        }
        void DealProjectileOrDirectDamage(quaviNix.Entity caster, quaviNix.Entity target, int skillLevel, bool grantLockOn)
        {
            int weaponDamage = GetWeaponDamage(caster, target, skillLevel);
            // With a ranged weapon, its projectile carries the damage to the target; otherwise the
            // damage lands immediately.
            if (quaviNix.WeaponRangedNormalAttack.TryGet(caster, out _, out var projectile))
            {
                // The projectile spawns at the effect mount when there is one, else at the
                // caster's transform.
                Transform mount = caster.skills != null && caster.skills.effectMount != null ? caster.skills.effectMount : caster.transform;
                var instance = Object.Instantiate(projectile.gameObject, mount.position, mount.rotation);
                var component = instance.GetComponent<quaviNix.ProjectileSkillEffect>();
                component.Initialize(caster, target);
                // Stun values come from the per-level settings, and every field is set before the
                // object is spawned on the network.
                component.developmentSourceName = name; component.damage = weaponDamage; component.stunChance = stunChance.Get(skillLevel); component.stunTime = stunTime.Get(skillLevel); component.threatMultiplier = threatMultiplier;
                if (grantLockOn) BoltmasterLockOnRuntime.AttachPrimaryProjectile(caster as quaviNix.Player, target, component, true, false);
                NetworkServer.Spawn(instance);
                return;
            }
            if (grantLockOn) BoltmasterLockOnRuntime.BeginDirectProjectile(caster as quaviNix.Player, target, true, false);
            // Health is read before and after the hit so lock-on is told the damage actually
            // dealt, clamped at 0; health dropping from 50 to 20 reports 30.
            int before = target.health.current;
            caster.combat.DealDamageAt(target, weaponDamage, stunChance.Get(skillLevel), stunTime.Get(skillLevel), threatMultiplier, false);
            if (grantLockOn) BoltmasterLockOnRuntime.CompleteDirectProjectile(caster as quaviNix.Player, target, Mathf.Max(0, before - target.health.current));
        }
        public override void Apply(quaviNix.Entity caster, int skillLevel)
        {
            if (mode == ScoutAbilityMode.MultiShot)
            {
                // MultiShot grants no lock-on, and each chosen enemy gets its own projectile or
                // direct hit.
                foreach (var target in GetFrontalEnemies(caster)) DealProjectileOrDirectDamage(caster, target, skillLevel, false);
                return;
            }
            // Single-target modes hit caster.target and grant lock-on.
            DealProjectileOrDirectDamage(caster, caster.target, skillLevel, true);
        }
    }
}
