/*
 * Implements several Rogue abilities in one asset type, selected by mode: single-target hits,
 * multi-target area hits and ground-targeted Caltrops. The checks gate casting by class,
 * specialization and equipped weapon. Apply then does one of three things: it hits the current
 * target, hits the nearest enemies found by GetEnemies, or spawns a CaltropsZoneRuntime object.
 * That zone object stores the caster, skill and level. On the server it reuses GetZoneEnemies and
 * the skill's stun, threat and coefficient damage for periodic control and damage until it ends. A
 * VeilMaster casting RakingSweep gets a fixed radius, target cap and multiplier, plus
 * opening-based bonuses.
 */
using System.Collections.Generic;
using Mirror;
using UnityEngine;
using quaviNix;

namespace ElriTec
{
    [CreateAssetMenu(menuName = "Wandering Tales Skill/Rogue Ability")]
    public sealed class RogueAbilitySkill : DamageSkill
    {
        /// <summary>
        /// Caltrops spawns a zone, and Basic and DustToss hit the current target. Any other mode
        /// hits nearby enemies, limited to those in front of the caster only for RakingSweep.
        /// </summary>
        public RogueAbilityMode mode;
        [Min(0)] public float weaponDamageMultiplier = 1.0f;
        [Min(0)] public float radius = 3;
        [Min(1)] public int maximumTargets = 3;
        /// <summary>
        /// Compared with the dot product of the caster's flattened forward and the direction to an
        /// enemy. 0.2 admits enemies within roughly 78 degrees of forward on either side. It is
        /// only used by frontal searches.
        /// </summary>
        [Range(-1, 1)] public float minimumFacingDot = 0.2f;
        /// <summary>
        /// Seconds a Caltrops zone lasts once placed.
        /// </summary>
        [Min(1)] public float zoneLifetime = 10;

        /// <summary>
        /// FrenzyClaws players are barred from the Basic and RakingSweep modes of this skill but
        /// may use the others. Every caster must also be a Rogue wielding the weapon their
        /// specialization requires.
        /// </summary>
        public override bool CheckSelf(Entity caster, int skillLevel)
        {
            Player player = caster as Player;
            return player != null && player.baseClass == PlayerBaseClass.Rogue &&
                   (player.specialization != SpecializationId.FrenzyClaws ||
                    (mode != RogueAbilityMode.Basic && mode != RogueAbilityMode.RakingSweep)) &&
                   RogueNormalAttackSkill.HasCurrentSpecWeapon(caster) && base.CheckSelf(caster, skillLevel);
        }

        public override bool RequiresGroundTarget => mode == RogueAbilityMode.Caltrops;
        public override float GetGroundIndicatorRadius(int skillLevel) => radius;

        private bool IsCutthroatRakingSweep(Entity caster)
        {
            return mode == RogueAbilityMode.RakingSweep &&
                   caster is Player player &&
                   player.specialization == SpecializationId.VeilMaster;
        }

        /// <summary>
        /// These helpers replace the inspector values with a fixed 4 m radius, 5 targets and a 0.7
        /// multiplier, but only for a VeilMaster RakingSweep. Every other cast uses the serialized
        /// fields.
        /// </summary>
        private float EffectiveRadius(Entity caster)
        {
            return IsCutthroatRakingSweep(caster) ? 4f : radius;
        }

        private int EffectiveMaximumTargets(Entity caster)
        {
            return IsCutthroatRakingSweep(caster) ? 5 : maximumTargets;
        }

        private float EffectiveDamageMultiplier(Entity caster)
        {
            return IsCutthroatRakingSweep(caster) ? 0.7f : weaponDamageMultiplier;
        }

        public override bool CheckTarget(Entity caster)
        {
            // RakingSweep and Caltrops are centred on the caster or on a ground point, so they
            // need only a living caster. Other modes need a current target the caster can attack.
            return mode == RogueAbilityMode.RakingSweep || mode == RogueAbilityMode.Caltrops
                ? caster != null && caster.health.current > 0
                : caster != null && caster.target != null && caster.CanAttack(caster.target);
        }

        public override bool CheckDistance(Entity caster, int skillLevel, out Vector3 destination)
        {
            // Caltrops validates the chosen ground point, and RakingSweep is always in range at
            // the caster's position. Other modes compare the distance to the target's closest
            // point against castRange at this level.
            if (mode == RogueAbilityMode.Caltrops)
                return CheckGroundTargetDistance(caster, skillLevel, out destination);
            if (mode == RogueAbilityMode.RakingSweep)
            {
                destination = caster.transform.position;
                return true;
            }

            destination = caster.target != null ? caster.target.ClosestPoint(caster.transform.position) : caster.transform.position;
            return caster.target != null && caster.ClosestDistance(caster.target) <= castRange.Get(skillLevel);
        }

        public override void GetTotalDamageRange(Entity caster, int skillLevel, out int minimumDamage, out int maximumDamage)
        {
            // Scales the base range by the effective multiplier and clamps each end to at least 1.
            // For example, 10–20 at 0.7 gives 7–14, and a minimum of 1 at 0.4 rounds to 0 and
            // becomes 1.
            base.GetTotalDamageRange(caster, skillLevel, out minimumDamage, out maximumDamage);
            var damageMultiplier = EffectiveDamageMultiplier(caster);
            minimumDamage = Mathf.Max(1, Mathf.RoundToInt(minimumDamage * damageMultiplier));
            maximumDamage = Mathf.Max(1, Mathf.RoundToInt(maximumDamage * damageMultiplier));
        }

        private int GetWeaponDamage(Entity caster, int level)
        {
            return GetCoefficientDamage(caster, level, EffectiveDamageMultiplier(caster));
        }

        private List<Entity> GetEnemies(Entity caster, bool frontal, float searchRadius, int targetCap)
        {
            // Searches a sphere around the caster and ignores trigger colliders.
            var hits = Physics.OverlapSphere(caster.transform.position, searchRadius,
                Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore);
            // A HashSet collapses several colliders of one entity into a single hit.
            var enemies = new HashSet<Entity>();
            foreach (var hit in hits)
            {
                var enemy = hit.GetComponentInParent<Entity>();
                if (enemy == null || enemy == caster || enemy.health.current <= 0 || !caster.CanAttack(enemy))
                    continue;
                var toEnemy = enemy.transform.position - caster.transform.position;
                // Height is ignored for the facing test. Enemies almost exactly on the caster's
                // position skip the test and are kept.
                toEnemy.y = 0;
                if (frontal && toEnemy.sqrMagnitude > 0.001f &&
                    Vector3.Dot(caster.transform.forward, toEnemy.normalized) < minimumFacingDot)
                    continue;
                enemies.Add(enemy);
            }
            var result = new List<Entity>(enemies);
            // Sorting nearest first means the cap below keeps the closest enemies.
            result.Sort((left, right) =>
            {
                var leftSqr = (left.transform.position - caster.transform.position).sqrMagnitude;
                return leftSqr.CompareTo((right.transform.position - caster.transform.position).sqrMagnitude);
            });
            if (result.Count > targetCap)
                result.RemoveRange(targetCap, result.Count - targetCap);
            return result;
        }

        internal void Hit(Entity caster, Entity target, int level)
        {
            // Damage comes from the effective multiplier, and stun chance, stun time and threat
            // come from the skill at this level.
            caster.combat.DealDamageAt(target, GetWeaponDamage(caster, level),
                stunChance.Get(level), stunTime.Get(level), threatMultiplier, false);
        }

        // Cutthroat raking sweep: 70% weapon damage (+20% opening, +5%
        // Opportunist, +3% Fight Dirty, +15% No Rules) and no stun. Only
        // targets with an active opening are consumed.
        private int GetCutthroatRakingSweepDamage(Player caster, int level, bool hasOpening)
        {
            // With an opening, both learned skills and No Rules, the factor is 0.7 × 1.2 × 1.05 ×
            // 1.03 × 1.15 ≈ 1.045. With No Rules alone it is 0.805.
            var damageMultiplier = 0.7f;
            if (hasOpening)
            {
                damageMultiplier *= 1.20f;
                if (DirtyFighterRuntime.HasLearnedSkill(caster, "Opportunist"))
                    damageMultiplier *= 1.05f;
                if (DirtyFighterRuntime.HasLearnedSkill(caster, "Fight Dirty"))
                    damageMultiplier *= 1.03f;
            }
            if (DirtyFighterRuntime.HasNoRules(caster))
                damageMultiplier *= 1.15f;
            return GetCoefficientDamage(caster, level, damageMultiplier);
        }

        internal List<Entity> GetZoneEnemies(Entity caster, Vector3 center)
        {
            // Filters like GetEnemies but is centred on the zone point, with no facing test and a
            // null-health guard. It uses the serialized radius and maximumTargets rather than the
            // VeilMaster overrides.
            var hits = Physics.OverlapSphere(center, radius, Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore);
            var enemies = new HashSet<Entity>();
            foreach (var hit in hits)
            {
                var enemy = hit != null ? hit.GetComponentInParent<Entity>() : null;
                if (enemy == null || enemy == caster || enemy.health == null ||
                    enemy.health.current <= 0 || !caster.CanAttack(enemy))
                    continue;
                enemies.Add(enemy);
            }
            var result = new List<Entity>(enemies);
            result.Sort((left, right) =>
            {
                var leftSqr = (left.transform.position - center).sqrMagnitude;
                return leftSqr.CompareTo((right.transform.position - center).sqrMagnitude);
            });
            if (result.Count > maximumTargets)
                result.RemoveRange(maximumTargets, result.Count - maximumTargets);
            return result;
        }

        public override void Apply(Entity caster, int level)
        {
            if (mode == RogueAbilityMode.Caltrops)
            {
                Player caltropsCaster = caster as Player;
                Vector3 point;
                // The ground point comes from the player, so a non-player caster or a missing
                // point ends the cast with no effect.
                if (caltropsCaster == null || !caltropsCaster.TryTakeServerGroundPoint(out point)) return;
                // The zone lives on its own new object, so it keeps acting after Apply returns and
                // handles its own expiry.
                GameObject zoneObject = new GameObject("WT_CaltropsZone");
                zoneObject.transform.position = point;
                zoneObject.AddComponent<CaltropsZoneRuntime>().Initialize(caster, point, this, level);
                return;
            }

            if (mode == RogueAbilityMode.Basic || mode == RogueAbilityMode.DustToss)
            {
                Hit(caster, caster.target, level);
                return;
            }

            var cutthroatSweep = IsCutthroatRakingSweep(caster);
            var casterPlayer = caster as Player;
            foreach (var target in GetEnemies(caster, mode == RogueAbilityMode.RakingSweep,
                         EffectiveRadius(caster), EffectiveMaximumTargets(caster)))
            {
                // Openings matter only for the VeilMaster sweep. The opening is checked before
                // damage and consumed after it, so its bonus applies to this hit.
                var positionalHit = cutthroatSweep && DirtyFighterRuntime.HasOpening(casterPlayer, target);
                if (cutthroatSweep)
                {
                    // The sweep passes zero stun chance and stun time.
                    caster.combat.DealDamageAt(target,
                        GetCutthroatRakingSweepDamage(casterPlayer, level, positionalHit),
                        0, 0, threatMultiplier, false);
                }
                else
                {
                    Hit(caster, target, level);
                }
                if (positionalHit)
                    DirtyFighterRuntime.ConsumeOpening(casterPlayer, target);
            }
        }
    }

    // A separate server object owns a Caltrops zone.
    internal sealed class CaltropsZoneRuntime : MonoBehaviour
    {
        private Entity caster;
        private Vector3 center;
        private RogueAbilitySkill skill;
        private int skillLevel;
        /// <summary>
        /// Times are in NetworkTime seconds.
        /// </summary>
        private double expireTime;
        private double nextControlScan;
        private double nextDamageTick;
        private readonly HashSet<Entity> stunned = new HashSet<Entity>();
        private float skillDamagePercent;
        private GameObject presentation;

        public void Initialize(Entity source, Vector3 worldPoint, RogueAbilitySkill sourceSkill, int level)
        {
            caster = source;
            center = worldPoint;
            skill = sourceSkill;
            skillLevel = level;
            expireTime = NetworkTime.time + sourceSkill.zoneLifetime;
            // Zero makes the first LateUpdate run a control scan at once, while damage waits one
            // second.
            nextControlScan = 0;
            nextDamageTick = NetworkTime.time + 1;
            // The player skill-damage percent in effect at placement is captured so that later
            // ticks reuse it.
            skillDamagePercent = PlayerSkillDamage.CurrentPercent;
            var vfxs = WTAlphaBuiltVfxCatalog.Load();
            presentation = WTSkillVfx.PlayGround(vfxs != null ? vfxs.batchBCaltrops : null,
                caster, center, true, 0f);
        }

        private void OnDestroy() { WTSkillVfx.Stop(presentation); }

        private void LateUpdate()
        {
            // The zone is destroyed on expiry, when the server is inactive, when the skill or
            // caster is missing, or when the caster is dead. Destroying it stops its effect in
            // OnDestroy.
            if (!NetworkServer.active || skill == null || caster == null || caster.health == null ||
                caster.health.current <= 0 || NetworkTime.time >= expireTime)
            {
                Destroy(gameObject);
                return;
            }

            if (NetworkTime.time >= nextControlScan)
            {
                // Each target is stunned once per zone; the slow is refreshed
                // on every scan.
                nextControlScan = NetworkTime.time + 0.25;
                foreach (var target in skill.GetZoneEnemies(caster, center))
                {
                    // The stun goes through a zero-damage hit, so it still rolls stun chance and
                    // adds threat. The stunned set keeps each entity for the zone's whole
                    // lifetime.
                    if (stunned.Add(target))
                    {
                        using (WTCombatAttribution.Push(skill.name))
                        {
                            caster.combat.DealDamageAt(target, 0, skill.stunChance.Get(skillLevel), skill.stunTime.Get(skillLevel), skill.threatMultiplier, false);
                        }
                    }
                    // Applies a 0.65 slow for 3 s. It is reapplied on every scan, so it persists
                    // while the target stays inside.
                    MageControlStatusRuntime.GetOrAdd(target)?.ApplySlow(0.65f, 3f);
                    WTStatusBuffDisplay.Apply(target, "Skills/Rogue/Caltrops Slow");
                }
            }

            if (NetworkTime.time < nextDamageTick) return;
            // Advancing from the previous tick rather than from now keeps ticks on a one-second
            // grid. After a stall, later frames fire one tick each until the schedule catches up.
            nextDamageTick += 1;
            using (WTCombatAttribution.Push(skill.name))
            {
                // A null resource in a using statement is skipped, so the captured percent is
                // pushed only when it was positive.
                using (skillDamagePercent > 0f ? PlayerSkillDamage.PushPercent(skillDamagePercent) : null)
                {
                    foreach (var target in skill.GetZoneEnemies(caster, center))
                    {
                        // Each tick deals 10% coefficient damage, with no stun, to up to
                        // maximumTargets of the nearest enemies.
                        int dot = skill.GetCoefficientDamage(caster, skillLevel, 0.10f);
                        caster.combat.DealDamageAt(target, dot, 0f, 0f,
                            skill.threatMultiplier, false);
                    }
                }
            }
        }
    }
}
