/*
 * Implements a chaining lightning attack for Elementalist mages whose weapon category is the mage
 * staff. Apply prepares a Storm reaction on the ElementalistResonanceRuntime, launches a
 * projectile at the current target and attaches an ArcLightningImpact component carrying the
 * cast-time values. When the server resolves a damaging hit on the primary target, the impact
 * finds nearby living, attackable entities through FindNormalSecondaries, damages up to two of
 * them, or one under a ConductiveMoisture reaction, stores a Storm imprint in
 * MageSpellweaveRuntime and lets the resonance runtime resolve the spell. Damage values are fixed
 * at cast time, before the projectile flies.
 */
using System.Collections.Generic;
using Mirror;
using UnityEngine;
using quaviNix;

namespace ElriTec
{
    [CreateAssetMenu(menuName = "Wandering Tales Skill/Elementalist Arc Lightning")]
    public sealed class ArcLightningSkill : DamageSkill
    {
        /// <summary>
        /// Multiplier on GetTotalDamage for the projectile's own hit.
        /// </summary>
        [Min(0f)] public float primaryDamageMultiplier = 1.2f;
        /// <summary>
        /// Multiplier on GetTotalDamage for each chained secondary hit.
        /// </summary>
        [Min(0f)] public float secondaryDamageMultiplier = 0.6f;
        /// <summary>
        /// Radius of the secondary search, centred on the primary target rather than on the caster.
        /// </summary>
        [Min(0.1f)] public float secondarySearchRadius = 5f;
        public ProjectileSkillEffect projectile;

        private static bool HasElementalistStaff(Entity caster)
        {
            return caster != null && caster.equipment != null && caster.equipment.GetEquippedWeaponCategory() == "WeaponMageStaff";
        }

        public override bool CheckSelf(Entity caster, int skillLevel)
        {
            return caster is Player player &&
                   player.baseClass == PlayerBaseClass.Mage &&
                   player.specialization == SpecializationId.Elementalist &&
                   HasElementalistStaff(caster) &&
                   base.CheckSelf(caster, skillLevel);
        }

        public override bool CheckTarget(Entity caster)
        {
            // Only needs a current target the caster can attack.
            return caster != null && caster.target != null && caster.CanAttack(caster.target);
        }

        public override bool CheckDistance(Entity caster, int skillLevel, out Vector3 destination)
        {
            destination = caster != null && caster.target != null
                ? Utils.ClosestPoint(caster.target, caster.transform.position)
                : caster != null ? caster.transform.position : Vector3.zero;
            return caster != null && caster.target != null && Utils.ClosestDistance(caster, caster.target) <= castRange.Get(skillLevel);
        }

        private int GetPrimaryDamage(Entity caster, int skillLevel)
        {
            // Rounded with no floor; e.g. a total of 25 gives 30 primary and, in the next method,
            // 15 per secondary with the default multipliers.
            return Mathf.RoundToInt(GetTotalDamage(caster, skillLevel) * primaryDamageMultiplier);
        }

        private int GetNormalSecondaryDamage(Entity caster, int skillLevel)
        {
            return Mathf.RoundToInt(GetTotalDamage(caster, skillLevel) * secondaryDamageMultiplier);
        }

        public override void Apply(Entity caster, int skillLevel)
        {
            if (projectile == null) { Debug.LogWarning(name + ": missing projectile"); return; }
            Player player = caster as Player;
            Entity primaryTarget = caster.target;
            int primaryDamage = GetPrimaryDamage(caster, skillLevel);
            ElementalistResonanceRuntime resonance = ElementalistResonanceRuntime.GetOrAdd(player);
            // Prepare is called with the Storm residue at cast time; with no resonance runtime the
            // reaction is None, which later allows two secondaries.
            ElementalistReaction reaction = resonance != null ? resonance.Prepare(ElementalistResidue.Storm) : ElementalistReaction.None;
            Transform mount = caster.skills != null && caster.skills.effectMount != null ? caster.skills.effectMount : caster.transform;
            GameObject created = Object.Instantiate(projectile.gameObject, mount.position, mount.rotation);
            ProjectileSkillEffect effect = created.GetComponent<ProjectileSkillEffect>();
            // The impact component subscribes inside its Initialize, which runs before
            // NetworkServer.Spawn, so its handler exists before any impact.
            ArcLightningImpact behaviour = created.AddComponent<ArcLightningImpact>();
            // Secondary damage is computed now, so it reflects the caster's stats at cast time
            // rather than at impact.
            behaviour.Initialize(player, resonance, primaryTarget, reaction, primaryDamage, GetNormalSecondaryDamage(caster, skillLevel), secondarySearchRadius, effect);
            effect.Initialize(caster, primaryTarget);
            effect.developmentSourceName = name;
            effect.damage = primaryDamage;
            effect.stunChance = stunChance.Get(skillLevel);
            effect.stunTime = stunTime.Get(skillLevel);
            effect.threatMultiplier = threatMultiplier;
            NetworkServer.Spawn(created);
        }

        /// <summary>
        /// Static buffer shared by all searches; at most 16 colliders are considered per search and
        /// its contents only hold until the next search.
        /// </summary>
        private static readonly Collider[] secondaryHits = new Collider[16];

        internal static List<Entity> FindNormalSecondaries(Entity caster, Entity primaryTarget, float searchRadius, int maximumTargets)
        {
            // Centred on the primary target's position at the moment the search runs.
            int hitCount = Physics.OverlapSphereNonAlloc(primaryTarget.transform.position, searchRadius, secondaryHits, Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore);
            HashSet<Entity> unique = new HashSet<Entity>();
            List<Entity> candidates = new List<Entity>();
            for (int i = 0; i < hitCount; ++i)
            {
                Entity entity = secondaryHits[i] != null ? secondaryHits[i].GetComponentInParent<Entity>() : null;
                // unique.Add returns false for an entity already reached through another collider,
                // so each entity appears once; the caster and the primary target are excluded.
                if (entity == null || entity == caster || entity == primaryTarget || entity.health == null || entity.health.current <= 0 || !caster.CanAttack(entity) || !unique.Add(entity)) continue;
                candidates.Add(entity);
            }
            // Nearest to the primary target first, so the trim below keeps the closest; e.g. four
            // candidates with a limit of 2 keep the two nearest.
            candidates.Sort((left, right) => (left.transform.position - primaryTarget.transform.position).sqrMagnitude.CompareTo((right.transform.position - primaryTarget.transform.position).sqrMagnitude));
            if (candidates.Count > maximumTargets) candidates.RemoveRange(maximumTargets, candidates.Count - maximumTargets);
            return candidates;
        }
    }

    /// <summary>
    /// Lives on the spawned projectile object and carries cast-time data to its server-side impact
    /// handler.
    /// </summary>
    internal sealed class ArcLightningImpact : MonoBehaviour
    {
        private Player caster;
        private ElementalistResonanceRuntime resonance;
        private Entity primaryTarget;
        private ElementalistReaction reaction;
        private int primaryBaseDamage;
        private int normalSecondaryDamage;
        private float secondarySearchRadius;
        private ProjectileSkillEffect effect;

        public void Initialize(Player sourceCaster, ElementalistResonanceRuntime sourceResonance, Entity sourcePrimaryTarget, ElementalistReaction sourceReaction, int sourcePrimaryBaseDamage, int sourceNormalSecondaryDamage, float sourceSecondarySearchRadius, ProjectileSkillEffect projectile)
        {
            caster = sourceCaster;
            resonance = sourceResonance;
            primaryTarget = sourcePrimaryTarget;
            reaction = sourceReaction;
            primaryBaseDamage = sourcePrimaryBaseDamage;
            normalSecondaryDamage = sourceNormalSecondaryDamage;
            secondarySearchRadius = sourceSecondarySearchRadius;
            effect = projectile;
            // Subscribes to the projectile's impact event; OnDestroy removes the subscription.
            effect.onServerImpactResolved += OnServerImpactResolved;
        }

        private void OnDestroy()
        {
            if (effect != null) effect.onServerImpactResolved -= OnServerImpactResolved;
        }

        private void OnServerImpactResolved(ProjectileSkillEffect source, Entity resolvedTarget, int finalDamage)
        {
            // Chaining only happens when the hit that resolved is on the intended primary target
            // and dealt positive damage.
            if (caster == null || resolvedTarget != primaryTarget || finalDamage <= 0) return;
            // A ConductiveMoisture reaction lowers the chain to one secondary; every other
            // reaction allows two.
            int limit = reaction == ElementalistReaction.ConductiveMoisture ? 1 : 2;
            List<Entity> secondaries = ArcLightningSkill.FindNormalSecondaries(caster, primaryTarget, secondarySearchRadius, limit);
            // Collects the primary and every damaged secondary to hand to the resonance runtime.
            HashSet<Entity> impactedByStorm = new HashSet<Entity> { primaryTarget };
            foreach (Entity secondary in secondaries)
            {
                impactedByStorm.Add(secondary);
                // Each secondary takes the cast-time secondary damage; the last argument is 1f
                // here, where the other skills pass threatMultiplier.
                caster.combat.DealDamageAt(secondary, normalSecondaryDamage, 0f, 0f, 1f);
            }

            // The Storm imprint is stored only after a damaging primary hit.
            MageSpellweaveRuntime.GetOrAdd(caster).Store(MageSpellweaveImprint.Storm);
            // resonance is null when none was obtained at cast time; otherwise it receives the
            // cast-time primary damage, the prepared reaction and the storm-hit set.
            resonance?.ResolveSuccessfulSpell(caster, primaryTarget, ElementalistResidue.Storm, primaryBaseDamage, reaction, impactedByStorm);
        }
    }
}
