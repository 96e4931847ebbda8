/*
 * Static helpers that let a holy-staff Priest's heal skills turn on hostile targets.
 * ResolveSelectedTarget picks who a heal applies to. IsHostileConversion decides whether that
 * target should take damage instead, and ApplyHostile delivers that damage by projectile or direct
 * hit. The two checks follow related but separate rules, such as the priest check being present
 * only in IsHostileConversion.
 */
using Mirror;
using UnityEngine;
using quaviNix;

namespace ElriTec
{
    internal static class PriestHolyStaffHealConversion
    {
        public const string HolyStaffCategory = "WeaponAcolyteHolyStaff";

        /// <summary>
        /// True only for a Player who is an Acolyte Priest with the holy staff weapon category
        /// equipped.
        /// </summary>
        public static bool IsPriestWithHolyStaff(Entity caster)
        {
            Player player = caster as Player;
            return player != null
                && player.baseClass == PlayerBaseClass.Acolyte
                && player.specialization == SpecializationId.Priest
                && caster.equipment != null
                && caster.equipment.GetEquippedWeaponCategory() == HolyStaffCategory;
        }

        /// <summary>
        /// Resolves in this order. No target or self gives the caster, if alive. A dead target
        /// gives null, and a living one of the caster's exact type is returned without any
        /// hostility check. A healing training target is returned if PvP rules allow support. Any
        /// other target is returned only when hostile conversion is allowed and the caster can
        /// attack it.
        /// </summary>
        public static Entity ResolveSelectedTarget(Entity caster, bool allowHostileConversion)
        {
            if (caster == null) return null;
            Entity target = caster.target;
            if (target == null || target == caster)
            {
                return caster.health != null && caster.health.current > 0 ? caster : null;
            }
            if (target.health == null || target.health.current <= 0) return null;
            if (target.GetType() == caster.GetType()) return target;
            if (WTTrainingTargetRules.IsHealingTrainingTarget(target) && WTPvPRules.MaySupport(caster, target)) return target;
            return allowHostileConversion && caster.CanAttack(target) ? target : null;
        }

        public static bool IsHostileConversion(Entity caster, Entity target)
        {
            // Healing training targets are never converted, even when attackable, so they keep
            // receiving heals.
            return IsPriestWithHolyStaff(caster)
                && target != null
                && target != caster
                && !WTTrainingTargetRules.IsHealingTrainingTarget(target)
                && caster.CanAttack(target);
        }

        public static int GetConvertedDamage(Entity caster, float weaponDamageMultiplier)
        {
            return PlayerSkillPower.OffensiveCoefficientFromNormalAttack(caster, weaponDamageMultiplier);
        }

        public static void ApplyHostile(
            Entity caster,
            Entity target,
            float weaponDamageMultiplier,
            ProjectileSkillEffect projectile,
            float threatMultiplier,
            System.Action<Entity> onSuccessfulImpact = null)
        {
            // Bails out unless the caster has combat and the target is alive, so a dead target
            // produces neither damage nor callback.
            if (caster == null || caster.combat == null || target == null || target.health == null || target.health.current <= 0) return;
            int amount = GetConvertedDamage(caster, weaponDamageMultiplier);
            if (projectile != null)
            {
                Transform mount = caster.skills != null && caster.skills.effectMount != null ? caster.skills.effectMount : caster.transform;
                GameObject instance = UnityEngine.Object.Instantiate(projectile.gameObject, mount.position, mount.rotation);
                ProjectileSkillEffect effect = instance.GetComponent<ProjectileSkillEffect>();
                effect.Initialize(caster, target);
                effect.damage = amount;
                effect.stunChance = 0f;
                effect.stunTime = 0f;
                effect.threatMultiplier = threatMultiplier;
                // With a projectile, the callback waits for the server impact and fires only when
                // a hit entity is reported.
                if (onSuccessfulImpact != null)
                    effect.onServerImpactResolved += (_, impactTarget, _) =>
                    {
                        if (impactTarget != null) onSuccessfulImpact(impactTarget);
                    };
                NetworkServer.Spawn(instance);
            }
            else
            {
                // Without a projectile, damage lands at once with no stun. The callback then gets
                // the original target straight after the hit.
                caster.combat.DealDamageAt(target, amount, 0f, 0f, threatMultiplier, false);
                onSuccessfulImpact?.Invoke(target);
            }
        }
    }
}
