/*
 * Defines a configurable single-target elemental spell for a Mage holding a staff or estoc
 * category weapon, with access further limited by specialization. Apply scales the skill damage
 * and lets the caster's resonance runtime prepare a reaction and adjust direct damage. It then
 * either spawns a projectile carrying that damage and hands hit follow-up to an attached impact
 * component, or deals the damage at once. After a successful hit, both paths apply burn and slow,
 * store the imprint and resolve resonance with the unadjusted damage.
 */
using UnityEngine;
using Mirror;
using quaviNix;

namespace ElriTec
{
    [CreateAssetMenu(menuName = "Wandering Tales Skill/Mage Elemental Spell")]
    public sealed class MageElementalSpellSkill : DamageSkill
    {
        /// <summary>
        /// MageOnly allows only unspecialized Mages; ElementalistOnly allows only Elementalists
        /// holding a staff.
        /// </summary>
        public MageElementalSpellAccess access;
        public MageSpellweaveImprint imprint;
        [Min(0f)] public float damageMultiplier = 1f;
        /// <summary>
        /// Rounded to whole damage per tick when applied; a burn is applied only when this and
        /// burnDuration are both positive.
        /// </summary>
        [Min(0f)] public float burnDamagePerTick;
        [Min(0f)] public float burnDuration;
        /// <summary>
        /// 1 means no slow; a slow is applied only below 1 and with a positive slowDuration.
        /// </summary>
        [Range(0f, 1f)] public float slowMultiplier = 1f;
        [Min(0f)] public float slowDuration;
        /// <summary>
        /// Optional prefab; when null, Apply deals damage instantly instead of spawning one.
        /// </summary>
        public ProjectileSkillEffect projectile;

        private static bool HasMageWeapon(Entity caster)
        {
            string equippedCategory = caster != null && caster.equipment != null
                ? caster.equipment.GetEquippedWeaponCategory() : "";
            return equippedCategory == "WeaponMageStaff"
                || equippedCategory == "WeaponMageEstoc";
        }

        public override bool CheckSelf(Entity caster, int skillLevel)
        {
            Player player = caster as Player;
            if (player == null || player.baseClass != PlayerBaseClass.Mage
                || !HasMageWeapon(caster))
                return false;
            if (access == MageElementalSpellAccess.MageOnly
                && player.specialization != SpecializationId.None)
                return false;
            // ElementalistOnly also rules out the estoc category even though HasMageWeapon
            // accepted it.
            if (access == MageElementalSpellAccess.ElementalistOnly &&
                (player.specialization != SpecializationId.Elementalist
                 || player.equipment.GetEquippedWeaponCategory()
                    != "WeaponMageStaff"))
                return false;
            return base.CheckSelf(caster, skillLevel);
        }

        public override bool CheckTarget(Entity caster) =>
            caster != null && caster.target != null && caster.CanAttack(caster.target);

        public override bool CheckDistance(Entity caster, int skillLevel,
            out Vector3 destination)
        {
            destination = caster != null && caster.target != null
                ? caster.target.ClosestPoint(caster.transform.position)
                : caster != null ? caster.transform.position : Vector3.zero;
            return caster != null && caster.target != null
                && caster.target.ClosestDistance(caster) <= castRange.Get(skillLevel);
        }

        private int GetElementalDamage(Entity caster, int skillLevel) =>
            Mathf.RoundToInt(GetTotalDamage(caster, skillLevel) * damageMultiplier);

        /// <summary>
        /// Used by the direct-hit path and by MageElementalSpellImpact; with a null target GetOrAdd
        /// returns null and nothing happens.
        /// </summary>
        internal void ApplyElementalStatus(Entity caster, Entity target)
        {
            MageControlStatusRuntime status =
                MageControlStatusRuntime.GetOrAdd(target);
            if (status == null)
                return;
            if (burnDuration > 0f && burnDamagePerTick > 0f)
                status.ApplyBurn(caster, Mathf.RoundToInt(burnDamagePerTick),
                    burnDuration, name);
            if (slowDuration > 0f && slowMultiplier < 1f)
                status.ApplySlow(slowMultiplier, slowDuration);
        }

        /// <summary>
        /// Maps by underlying value, so each imprint needs a residue with the same number.
        /// </summary>
        private static ElementalistResidue ToResidue(MageSpellweaveImprint value) =>
            (ElementalistResidue)value;

        public override void Apply(Entity caster, int skillLevel)
        {
            Player player = caster as Player;
            Entity target = caster.target;
            // Example: 120 total damage with damageMultiplier 1.25 gives 150.
            int damage = GetElementalDamage(caster, skillLevel);
            MageSpellweaveRuntime runtime = MageSpellweaveRuntime.GetOrAdd(player);
            ElementalistResonanceRuntime resonance =
                ElementalistResonanceRuntime.GetOrAdd(player);
            // Prepare runs once per cast, before any hit, and its reaction goes with the
            // projectile so the later impact resolves that same reaction.
            ElementalistReaction reaction = resonance != null
                ? resonance.Prepare(ToResidue(imprint)) : ElementalistReaction.None;
            int finalDamage = resonance != null
                ? resonance.GetDirectDamage(damage, reaction) : damage;

            if (projectile != null)
            {
                // Falls back to the caster's transform when there is no effect mount.
                Transform mount = caster.skills != null && caster.skills.effectMount != null
                    ? caster.skills.effectMount : caster.transform;
                GameObject impactObject = Object.Instantiate(projectile.gameObject,
                    mount.position, mount.rotation);
                ProjectileSkillEffect instance =
                    impactObject.GetComponent<ProjectileSkillEffect>();
                MageElementalSpellImpact impact =
                    impactObject.AddComponent<MageElementalSpellImpact>();
                // The impact handler is attached before the projectile is initialized and spawned;
                // it gets the unadjusted damage, while the projectile carries finalDamage.
                impact.Initialize(this, runtime, resonance, target, imprint,
                    reaction, damage, instance);
                instance.Initialize(caster, target);
                instance.developmentSourceName = name;
                instance.damage = finalDamage;
                instance.stunChance = stunChance.Get(skillLevel);
                instance.stunTime = stunTime.Get(skillLevel);
                instance.threatMultiplier = threatMultiplier;
                // Returns right after spawning; the follow-up effects wait for the impact to
                // resolve.
                NetworkServer.Spawn(impactObject);
                return;
            }

            // Success is judged by a drop in health, so a hit that leaves health unchanged applies
            // no status, imprint or resonance.
            int previousHealth = target.health.current;
            caster.combat.DealDamageAt(target, finalDamage, stunChance.Get(skillLevel),
                stunTime.Get(skillLevel), threatMultiplier);
            if (target.health.current < previousHealth)
            {
                ApplyElementalStatus(caster, target);
                runtime.Store(imprint);
                resonance?.ResolveSuccessfulSpell(caster, target,
                    ToResidue(imprint), damage, reaction);
            }
        }
    }
}
