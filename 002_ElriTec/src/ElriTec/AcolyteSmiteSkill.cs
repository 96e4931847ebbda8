/*
 * Defines a single-target projectile attack for Acolytes whose weapon category is holy staff or
 * hammer. CheckSelf applies class, weapon, faith and base checks, and CheckTarget with
 * CheckDistance require a living, attackable current target within cast range. Apply instantiates
 * the projectile at the caster's effect mount, hands it to AcolyteFaithRuntime for impact
 * observation, sets its damage from GetCoefficientDamage with stun turned off, hooks smite impact
 * effects to the server-side impact event, then spawns it over the network.
 */
using Mirror;
using UnityEngine;
using quaviNix;

namespace ElriTec
{
    [CreateAssetMenu(menuName = "Wandering Tales Skill/Acolyte Smite")]
    public sealed class AcolyteSmiteSkill : DamageSkill
    {
        private const string HolyStaffCategory = "WeaponAcolyteHolyStaff";
        private const string HammerCategory = "WeaponAcolyteHammer";

        public ProjectileSkillEffect projectile;
        [Min(0f)] public float weaponDamageMultiplier = 0.9f;

        private static bool HasAcolyteWeapon(Entity caster)
        {
            if (caster == null || caster.equipment == null) return false;

            string category = caster.equipment.GetEquippedWeaponCategory();
            return category == HolyStaffCategory || category == HammerCategory;
        }

        private int GetSmiteDamage(Entity caster, int skillLevel)
        {
            return GetCoefficientDamage(caster, skillLevel, weaponDamageMultiplier);
        }

        public override void GetTotalDamageRange(Entity caster, int skillLevel, out int minimumDamage, out int maximumDamage)
        {
            base.GetTotalDamageRange(caster, skillLevel, out minimumDamage, out maximumDamage);
            // Scale, round and floor at 1; e.g. 10 × 0.9 = 9, while 1 × 0.9 = 0.9 rounds to 1.
            minimumDamage = Mathf.Max(1, Mathf.RoundToInt(minimumDamage * weaponDamageMultiplier));
            maximumDamage = Mathf.Max(1, Mathf.RoundToInt(maximumDamage * weaponDamageMultiplier));
        }

        public override bool CheckSelf(Entity caster, int skillLevel)
        {
            return caster is Player player &&
                   player.baseClass == PlayerBaseClass.Acolyte &&
                   HasAcolyteWeapon(caster) &&
                   AcolyteFaithRuntime.EnsureFor(player) &&
                   base.CheckSelf(caster, skillLevel);
        }

        public override bool CheckTarget(Entity caster)
        {
            return caster != null && caster.target != null && caster.target.health != null && caster.target.health.current > 0 && caster.CanAttack(caster.target);
        }

        public override bool CheckDistance(Entity caster, int skillLevel, out Vector3 destination)
        {
            // Aims at the closest point on the target to the caster, falling back to the caster's
            // position, then to Vector3.zero when there is no caster.
            destination = caster != null && caster.target != null
                ? Utils.ClosestPoint(caster.target, caster.transform.position)
                : caster != null ? caster.transform.position : Vector3.zero;
            // Range is the ClosestDistance between caster and target compared with castRange at
            // this skill level.
            return caster != null && caster.target != null && Utils.ClosestDistance(caster, caster.target) <= castRange.Get(skillLevel);
        }

        public override void Apply(Entity caster, int skillLevel)
        {
            // Without a projectile prefab the cast only logs a warning.
            if (projectile == null) { Debug.LogWarning(name + ": missing projectile"); return; }
            // Uses the effect mount when the caster has one, otherwise the caster's own transform.
            Transform mount = caster.skills != null && caster.skills.effectMount != null ? caster.skills.effectMount : caster.transform;
            GameObject created = Object.Instantiate(projectile.gameObject, mount.position, mount.rotation);
            ProjectileSkillEffect effect = created.GetComponent<ProjectileSkillEffect>();
            effect.Initialize(caster, caster.target);
            AcolyteFaithRuntime.ObserveProjectileImpact(caster as Player, effect);
            effect.damage = GetSmiteDamage(caster, skillLevel);
            // Stun is forced to zero here whatever the asset's stun settings are.
            effect.stunChance = 0f;
            effect.stunTime = 0f;
            effect.threatMultiplier = threatMultiplier;
            // Attached before NetworkServer.Spawn so the handler is in place when the server
            // resolves the impact.
            effect.onServerImpactResolved += (_, hit, _) => WTAlphaCombatVfx.PlaySmiteImpact(caster, hit);
            NetworkServer.Spawn(created);
        }
    }
}
