/*
 * Scout normal attack. It checks Scout class and weapon and takes as its range the larger of the
 * skill range, with Hawkeye, and the ranged weapon's own range. It then either spawns the weapon's
 * projectile or deals damage directly. Every hit, by projectile or direct, is reported to
 * BoltmasterLockOnRuntime for lock-on.
 */
using quaviNix;
using Mirror;
using UnityEngine;

namespace ElriTec
{
    [CreateAssetMenu(menuName = "Wandering Tales Skill/Scout Normal Attack")]
    public sealed class ScoutNormalAttackSkill : TargetDamageSkill
    {
        public override bool CheckSelf(Entity caster, int skillLevel)
        {
            var player = caster as Player;
            return player != null && player.baseClass == PlayerBaseClass.Scout &&
                ScoutWeapon.HasRequiredCombatWeapon(caster) && base.CheckSelf(caster, skillLevel);
        }

        public override bool CheckDistance(Entity caster, int skillLevel, out Vector3 destination)
        {
            // Without a target the check fails, and the destination is the caster's own position.
            if (caster.target == null) { destination = caster.transform.position; return false; }
            destination = quaviNix.Utils.ClosestPoint(caster.target, caster.transform.position);
            float range = ScoutAttackRange.Get(caster as Player, this, skillLevel);
            // A ranged weapon's range can raise the limit: a cast range of 2 with a weapon range
            // of 15 allows 15.
            if (WeaponRangedNormalAttack.TryGet(caster, out float rangedRange, out _))
                range = Mathf.Max(range, rangedRange);
            return quaviNix.Utils.ClosestDistance(caster, caster.target) <= range;
        }

        public override void Apply(Entity caster, int skillLevel)
        {
            // Total damage passes through the normal-attack scaling before either delivery path.
            int damage = PlayerNormalAttackDamage.ScaleDirect(caster, GetTotalDamage(caster, skillLevel));
            Entity target = caster.target;
            if (WeaponRangedNormalAttack.TryGet(caster, out _, out var projectile))
            {
                // The projectile leaves from the effect mount if one is set, else from the caster,
                // and it is fully configured before it is spawned on the network.
                Transform mount = caster.skills != null && caster.skills.effectMount != null ? caster.skills.effectMount : caster.transform;
                var instance = Instantiate(projectile.gameObject, mount.position, mount.rotation);
                var component = instance.GetComponent<ProjectileSkillEffect>();
                component.Initialize(caster, target);
                component.damage = damage; component.stunChance = stunChance.Get(skillLevel); component.stunTime = stunTime.Get(skillLevel); component.threatMultiplier = threatMultiplier;
                BoltmasterLockOnRuntime.AttachPrimaryProjectile(caster as Player, target, component, true, false);
                NetworkServer.Spawn(instance);
                return;
            }
            BoltmasterLockOnRuntime.BeginDirectProjectile(caster as Player, target, true, false);
            // The health difference gives the damage that lock-on records, clamped at 0.
            int before = target.health.current;
            caster.combat.DealDamageAt(target, damage, stunChance.Get(skillLevel), stunTime.Get(skillLevel), threatMultiplier, false);
            BoltmasterLockOnRuntime.CompleteDirectProjectile(caster as Player, target, Mathf.Max(0, before - target.health.current));
        }
    }
}
