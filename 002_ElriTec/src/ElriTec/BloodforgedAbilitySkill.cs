/*
 * A damage skill whose behavior is chosen by the mode field, usable only by a Bloodbound
 * Bloodforged player holding a two-handed sword. CheckSelf also requires current health above the
 * health-percent cost, which Apply deducts through BloodboundRuntime before any effect. Damage
 * combines weapon-scaled physical damage with a slice of maximum health that doubles while blood
 * surge is active. Apply then branches by mode into a ground zone, a defense buff, a self-heal, an
 * interrupt, a plague, a mark, a dash with stun, or a direct hit that cleaves when the caster
 * stands in its own sanguine ground.
 */
using System.Collections.Generic;
using Mirror;
using quaviNix;
using UnityEngine;

namespace ElriTec
{
    [CreateAssetMenu(menuName="Wandering Tales Skill/Bloodforged Ability")]
    public sealed class BloodforgedAbilitySkill : DamageSkill, IAutoAttackFollowupPolicy
    {
        /// <summary>
        /// Reusing the surge skill's constant keeps both skills agreeing on the sword category
        /// string.
        /// </summary>
        private const string SwordCategory = BloodboundSurgeSkill.TwoHandedSword;
        public BloodforgedAbilityMode mode;
        [Min(0f)] public float weaponDamageMultiplier = 1f;
        [Min(0.1f)] public float radius = 4f;
        [Min(0.1f)] public float duration = 8f;
        [Min(0.1f)] public float cadence = 1f;
        [Min(1)] public int maximumTargets = 3;
        [Min(0f)] public float maxHealthCoefficient = 0.05f;
        /// <summary>
        /// Fraction of maximum health spent per cast; e.g. 0.1 of 250 max health gives a cost of
        /// 25, so the caster needs more than 25 current health.
        /// </summary>
        [Range(0f, 0.5f)] public float healthCostPercent;
        public LinearFloat buffTime = new LinearFloat { baseValue = 8f };
        public LinearFloat incomingDamageMultiplier = new LinearFloat { baseValue = 1f };

        public GameObject plagueInitialVfx;
        public GameObject plagueSpreadVfx;
        public GameObject plaguePulseVfx;
        public GameObject groundAreaVfx;
        public GameObject groundPulseVfx;

        /// <summary>
        /// Defensive, CrimsonMend and Interrupt report no auto-attack followup, while every other
        /// mode allows one.
        /// </summary>
        public bool AllowsAutoAttackFollowup => mode != BloodforgedAbilityMode.Defensive &&
            mode != BloodforgedAbilityMode.CrimsonMend && mode != BloodforgedAbilityMode.Interrupt;

        static bool Eligible(Entity caster)
        {
            Player player = caster as Player;
            return player != null && player.baseClass == PlayerBaseClass.Bloodbound &&
                player.specialization == SpecializationId.Bloodforged && player.equipment != null &&
                player.equipment.GetEquippedWeaponCategory() == SwordCategory;
        }
        public static int SanguineGroundTargetCap(int characterLevel) => WTAbilityEvolutionStage.SanguineGroundTargetCap(characterLevel);

        /// <summary>
        /// Only CleavingStrike is level-gated, and both levels are clamped to at least 1, so
        /// character level 0 against a requirement of 1 still passes.
        /// </summary>
        public static bool IsEffectiveLevelAllowed(BloodforgedAbilityMode abilityMode, int characterLevel, int requiredLevel) =>
            abilityMode != BloodforgedAbilityMode.CleavingStrike || Mathf.Max(1, characterLevel) >= Mathf.Max(1, requiredLevel);
        public override bool CheckSelf(Entity caster, int level)
        {
            if (!Eligible(caster) || !base.CheckSelf(caster, level) || !IsEffectiveLevelAllowed(mode, CharacterLevel(caster), requiredLevel.Get(level))) return false;
            // The cost rounds up, so any nonzero percent costs at least 1 health, and current
            // health must strictly exceed it.
            BloodboundRuntime runtime = BloodboundRuntime.GetOrAdd(caster as Player); int cost = Mathf.CeilToInt(caster.health.max * healthCostPercent);
            return runtime != null && caster.health.current > cost;
        }
        public override bool RequiresGroundTarget => mode == BloodforgedAbilityMode.SanguineGround;
        public override float GetGroundIndicatorRadius(int skillLevel) => radius;
        public override bool CheckTarget(Entity caster)
        {
            // Ground and defensive modes need no hostile target; every other mode needs a current
            // target the caster can attack.
            if (mode == BloodforgedAbilityMode.SanguineGround || mode == BloodforgedAbilityMode.Defensive) return caster != null;
            return caster != null && caster.target != null && caster.CanAttack(caster.target);
        }
        public override bool CheckDistance(Entity caster, int level, out Vector3 destination)
        {
            if (mode == BloodforgedAbilityMode.SanguineGround) return CheckGroundTargetDistance(caster, level, out destination);
            // The destination is the target's closest point to the caster, falling back to the
            // caster's position, then to the origin when the caster is null.
            destination = caster?.target != null ? Utils.ClosestPoint(caster.target, caster.transform.position) : caster != null ? caster.transform.position : Vector3.zero;
            // Defensive always passes; other modes compare the closest distance between caster and
            // target with castRange at this level.
            return mode == BloodforgedAbilityMode.Defensive || (caster?.target != null && Utils.ClosestDistance(caster, caster.target) <= castRange.Get(level));
        }
        public override void GetTotalDamageRange(Entity caster, int skillLevel, out int minimumDamage, out int maximumDamage)
        {
            base.GetTotalDamageRange(caster, skillLevel, out minimumDamage, out maximumDamage);
            // Each bound is scaled with a floor of 1, then the same flat max-health bonus is added
            // to both; e.g. base 10-20 with multiplier 1.5 and a bonus of 30 gives 45-60.
            minimumDamage = Mathf.Max(1, Mathf.RoundToInt(minimumDamage * weaponDamageMultiplier));
            maximumDamage = Mathf.Max(1, Mathf.RoundToInt(maximumDamage * weaponDamageMultiplier));
            int surge = MaxHealthDamage(caster, BloodboundRuntime.GetOrAdd(caster as Player));
            minimumDamage += surge; maximumDamage += surge;
        }
        int MaxHealthDamage(Entity caster, BloodboundRuntime runtime)
        {
            if (caster == null || caster.health == null || maxHealthCoefficient <= 0f) return 0;
            // E.g. 400 max health with coefficient 0.05 yields 20, or 40 during a surge.
            float coefficient = maxHealthCoefficient * (runtime != null && runtime.IsBloodSurgeActive ? 2f : 1f);
            return Mathf.RoundToInt(caster.health.max * coefficient);
        }
        int PhysicalDamage(Entity caster, int level) => GetCoefficientDamage(caster, level, weaponDamageMultiplier);
        /// <summary>
        /// The floor of 1 ensures each hit deals damage even when both parts come out as zero.
        /// </summary>
        int Damage(Entity caster, int level, BloodboundRuntime runtime) => Mathf.Max(1, PhysicalDamage(caster, level) + MaxHealthDamage(caster, runtime));
        List<Entity> Nearby(Entity caster, Vector3 point, int cap)
        {
            // The fixed 32-slot buffer means colliders beyond that count are never examined.
            Collider[] hits = new Collider[32];
            int count = Physics.OverlapSphereNonAlloc(point, radius, hits, Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore);
            HashSet<Entity> unique = new HashSet<Entity>(); List<Entity> results = new List<Entity>();
            for (int i = 0; i < count; i++)
            {
                Entity entity = hits[i]?.GetComponentInParent<Entity>();
                // The HashSet merges several colliders of one entity, and dead or non-attackable
                // entities are skipped.
                if (entity != null && entity.health.current > 0 && caster.CanAttack(entity) && unique.Add(entity)) results.Add(entity);
            }
            // Sorting by squared distance from the query point makes the cap keep the nearest
            // targets.
            results.Sort((a, b) => (a.transform.position - point).sqrMagnitude.CompareTo((b.transform.position - point).sqrMagnitude));
            if (results.Count > cap) results.RemoveRange(cap, results.Count - cap);
            return results;
        }
        /// <summary>
        /// The multiplier scales the final combined damage and is used for reduced cleave hits.
        /// </summary>
        void Direct(Entity caster, Entity target, int level, BloodboundRuntime runtime, float multiplier = 1f) =>
            caster.combat.DealDamageAt(target, Mathf.RoundToInt(Damage(caster, level, runtime) * multiplier), stunChance.Get(level), stunTime.Get(level), threatMultiplier);

        public override void Apply(Entity caster, int level)
        {
            // Without a runtime nothing happens, including the health cost.
            Player player = caster as Player; BloodboundRuntime runtime = BloodboundRuntime.GetOrAdd(player); if (runtime == null) return;
            if (mode == BloodforgedAbilityMode.SanguineGround)
            {
                // The ground point is taken before paying, so a missing point costs no health.
                if (player == null || !player.TryTakeServerGroundPoint(out Vector3 point) || !runtime.TryPayHealthPercent(healthCostPercent)) return;
                // The smaller of the inspector cap and the level-based cap applies.
                int targetCap = Mathf.Min(maximumTargets, SanguineGroundTargetCap(CharacterLevel(caster)));
                // Damage is computed once here, so surge state at cast time fixes the zone's
                // damage per pulse.
                runtime.CreateSanguineGround(point, radius, duration, cadence, Damage(caster, level, runtime), threatMultiplier, targetCap, groundAreaVfx, groundPulseVfx);
                return;
            }
            if (!runtime.TryPayHealthPercent(healthCostPercent)) return;
            if (mode == BloodforgedAbilityMode.Defensive)
            {
                int ownLevel = CharacterLevel(caster);
                // At evolution stage 28 or higher, the level-scaled buff values are replaced by a
                // fixed 8 seconds and a level-based damage multiplier.
                bool bulwarkEvolved = WTAbilityEvolutionStage.Resolve(SpecializationId.Bloodforged, "Crimson Bulwark", ownLevel) >= 28;
                float defenseTime = bulwarkEvolved ? 8f : buffTime.Get(level);
                float reduction = bulwarkEvolved ? WTAbilityEvolutionStage.BulwarkIncomingDamageMultiplier(ownLevel) : incomingDamageMultiplier.Get(level);
                BloodmenderProtectionRuntime.GetOrAdd(player)?.SetDefense(defenseTime, reduction); return;
            }
            Entity target = caster.target;
            if (mode == BloodforgedAbilityMode.CrimsonMend)
            {
                // The heal uses the same coefficient and surge doubling as the bonus damage and
                // passes through the Bloodthirst adjustment before restoring the caster.
                int heal = Mathf.RoundToInt(caster.health.max * maxHealthCoefficient * (runtime.IsBloodSurgeActive ? 2f : 1f));
                ServerHealingEvents.RestoreHealth(caster, caster, BloodboundRuntime.ApplyBloodthirstOwnedHeal(player, heal)); return;
            }
            // Interrupt deals no damage; it only cancels the target's cast.
            if (mode == BloodforgedAbilityMode.Interrupt) { target.skills.CancelCast(); return; }
            if (mode == BloodforgedAbilityMode.BloodPlague)
            {
                // The plague's damage is snapshotted at cast time, and the target also takes one
                // immediate direct hit.
                runtime.ApplyPlague(target, Damage(caster, level, runtime), duration, cadence, plagueInitialVfx, plagueSpreadVfx, plaguePulseVfx); Direct(caster, target, level, runtime); return;
            }
            if (mode == BloodforgedAbilityMode.Bloodmark) { runtime.Mark(target, duration, radius, maxHealthCoefficient); return; }
            if (mode == BloodforgedAbilityMode.SanguineRush)
            {
                Vector3 targetPoint = Utils.ClosestPoint(target, caster.transform.position);
                Vector3 direction = caster.transform.position - targetPoint; direction.y = 0f;
                // The landing point is 2 units from the target along the horizontal line to the
                // caster; a caster already within 2 units (squared distance 4) stays in place.
                Vector3 contactPoint = direction.sqrMagnitude <= 4f ? caster.transform.position : targetPoint + direction.normalized * 2f;
                Vector3 destination = player.movement.NearestValidDestination(contactPoint);
                // An invalid spawn point or a blocked line half a unit above ground cancels the
                // dash, with the health cost already paid.
                if (!player.movement.IsValidSpawnPoint(destination) || Physics.Linecast(caster.transform.position + Vector3.up * 0.5f, destination + Vector3.up * 0.5f, Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore)) return;
                WTAlphaCombatVfx.PlayMovement(name, caster, caster.transform.position, destination); player.movement.Warp(destination);
                // The stun is applied after the hit lands.
                Direct(caster, target, level, runtime); RacialAbilityRules.ApplyStun(target, stunTime.Get(level)); return;
            }
            Direct(caster, target, level, runtime);
            // Cleave triggers only inside the caster's own sanguine ground; of the three entities
            // nearest the target, every one except the target takes a scaled hit.
            if (mode == BloodforgedAbilityMode.CleavingStrike && runtime.HasOwnSanguineGroundAt(caster.transform.position))
            {
                float secondaryMultiplier = WTAbilityEvolutionStage.CleaveSecondaryDamageMultiplier(CharacterLevel(caster));
                foreach (Entity entity in Nearby(caster, target.transform.position, 3))
                    if (entity != target) Direct(caster, entity, level, runtime, secondaryMultiplier);
            }
        }
    }
}
