/*
 * Fires a frost bolt at an attackable target in range; only an Elementalist Mage with a staff can
 * cast it. Apply computes direct damage, prepares one Frost resonance reaction and applies its
 * damage change. It then spawns the projectile prefab at the effect mount, with two impact
 * components attached and configured before the network spawn. IcePrisonImpact gets the unboosted
 * direct damage and the reaction, while the projectile carries the boosted damage.
 */
using UnityEngine;
using Mirror;
using quaviNix;

namespace ElriTec
{
    [CreateAssetMenu(menuName = "Wandering Tales Skill/Elementalist Ice Prison")]
    public sealed class IcePrisonSkill : DamageSkill
    {
        public ProjectileSkillEffect projectile;
        [Min(0f)] public float damageMultiplier = .80f;
        private static bool HasElementalistStaff(Entity caster) => caster != null && caster.equipment != null && caster.equipment.GetEquippedWeaponCategory() == "WeaponMageStaff";

        public override bool CheckSelf(Entity caster, int skillLevel) =>
            caster is Player player && player.baseClass == PlayerBaseClass.Mage && player.specialization == SpecializationId.Elementalist && HasElementalistStaff(caster) && base.CheckSelf(caster, skillLevel);
        public override bool CheckTarget(Entity caster) => caster != null && caster.target != null && caster.CanAttack(caster.target);
        public override bool CheckDistance(Entity caster, int skillLevel, out Vector3 destination)
        {
            destination = caster != null && caster.target != null ? Utils.ClosestPoint(caster.target, caster.transform.position) : caster != null ? caster.transform.position : Vector3.zero;
            return caster != null && caster.target != null && Utils.ClosestDistance(caster, caster.target) <= castRange.Get(skillLevel);
        }

        /// <summary>
        /// Full skill damage times damageMultiplier, rounded: 100 at 0.80 gives 80.
        /// </summary>
        private int GetDirectDamage(Entity caster, int skillLevel) => Mathf.RoundToInt(GetTotalDamage(caster, skillLevel) * damageMultiplier);

        public override void Apply(Entity caster, int skillLevel)
        {
            // Without a projectile prefab, the cast logs a warning and does nothing.
            if (projectile == null) { Debug.LogWarning(name + ": missing projectile"); return; }
            Player player = caster as Player;
            Entity target = caster.target;
            int directDamage = GetDirectDamage(caster, skillLevel);
            ElementalistResonanceRuntime resonance = ElementalistResonanceRuntime.GetOrAdd(player);
            // Without a resonance runtime the reaction is None, and damage stays at directDamage.
            ElementalistReaction reaction = resonance != null ? resonance.Prepare(ElementalistResidue.Frost) : ElementalistReaction.None;
            int damage = resonance != null ? resonance.GetDirectDamage(directDamage, reaction) : directDamage;
            // The bolt appears at the skills effect mount when one is set, otherwise at the
            // caster's transform.
            Transform mount = caster.skills != null && caster.skills.effectMount != null ? caster.skills.effectMount : caster.transform;
            GameObject bolt = Instantiate(projectile.gameObject, mount.position, mount.rotation);
            ProjectileSkillEffect boltEffect = bolt.GetComponent<ProjectileSkillEffect>();
            IcePrisonImpact impact = bolt.AddComponent<IcePrisonImpact>();
            impact.Initialize(player, resonance, target, reaction, directDamage, boltEffect);
            boltEffect.Initialize(caster, target);
            boltEffect.damage = damage;
            // Every Ice Prison hit carries stun chance 1 and stun time 1.
            boltEffect.stunChance = 1; boltEffect.stunTime = 1;
            boltEffect.threatMultiplier = threatMultiplier;
            bolt.AddComponent<IcePrisonRootImpact>().Initialize(target, boltEffect);
            // Spawned only after all components are added and their values set.
            NetworkServer.Spawn(bolt);
        }
    }
}
