/*
 * Damage skill for a holy-staff Acolyte Priest that fires a projectile at the caster's current,
 * attackable, living target. The distance check measures to the target's closest point against
 * castRange. Apply copies the projectile prefab, sets weapon-scaled damage with no stun, adds an
 * impact VFX handler and spawns it over the network.
 */
using Mirror;
using UnityEngine;
using quaviNix;

namespace ElriTec
{
    [CreateAssetMenu(menuName = "Wandering Tales Skill/Priest Holy Spark")]
    public sealed class PriestHolySparkSkill : DamageSkill
    {
        const string HolyStaffCategory = "WeaponAcolyteHolyStaff";
        public ProjectileSkillEffect projectile;
        [Min(0f)] public float weaponDamageMultiplier = 0.5f;
        public GameObject hostilePresentationVfx;

        public override bool CheckSelf(Entity caster, int skillLevel)
        {
            Player player = caster as Player;
            return player != null && player.baseClass == PlayerBaseClass.Acolyte && player.specialization == SpecializationId.Priest
                && caster.equipment != null && caster.equipment.GetEquippedWeaponCategory() == HolyStaffCategory && base.CheckSelf(caster, skillLevel);
        }

        public override bool CheckTarget(Entity caster)
        {
            return caster != null && caster.target != null && caster.target.health != null && caster.target.health.current > 0 && caster.CanAttack(caster.target);
        }

        public override bool CheckDistance(Entity caster, int skillLevel, out Vector3 destination)
        {
            // Destination is the target's closest point to the caster. It falls back to the
            // caster's own position, or the origin when there is no caster.
            destination = caster != null && caster.target != null
                ? Utils.ClosestPoint(caster.target, caster.transform.position)
                : caster != null ? caster.transform.position : Vector3.zero;
            return caster != null && caster.target != null && Utils.ClosestDistance(caster, caster.target) <= castRange.Get(skillLevel);
        }

        public override void Apply(Entity caster, int skillLevel)
        {
            // Without a projectile prefab or a target, the skill only logs a warning and does
            // nothing.
            if (projectile == null || caster == null || caster.target == null)
            {
                Debug.LogWarning(name + ": missing projectile or target");
                return;
            }
            Transform mount = caster.skills != null && caster.skills.effectMount != null ? caster.skills.effectMount : caster.transform;
            GameObject instance = Instantiate(projectile.gameObject, mount.position, mount.rotation);
            ProjectileSkillEffect effect = instance.GetComponent<ProjectileSkillEffect>();
            effect.Initialize(caster, caster.target);
            // Damage comes from the caster's weapon scaled by weaponDamageMultiplier, and stun is
            // forced off whatever the prefab holds.
            effect.damage = GetCoefficientDamage(caster, skillLevel, weaponDamageMultiplier);
            effect.stunChance = 0f;
            effect.stunTime = 0f;
            effect.threatMultiplier = threatMultiplier;
            // Copied to a local so the impact handler uses this asset's VFX.
            GameObject impact = hostilePresentationVfx;
            effect.onServerImpactResolved += (_, hit, _) =>
            {
                // VFX plays only when the resolved impact reports a hit entity.
                if (hit != null) WTSkillVfx.PlayOnBody(impact, caster, hit, false, WTVfxAnchor.BodyCenter);
            };
            // Spawned only after damage, threat and the impact handler are set on the instance.
            NetworkServer.Spawn(instance);
        }
    }
}
