/*
 * Fires a single homing projectile at the caster's locked target for an Elementalist mage holding
 * a staff. The damage is scaled and then adjusted by Fire resonance before launch. A
 * SearingLanceImpact added to the spawned projectile keeps the unadjusted damage and the prepared
 * reaction. It resolves the Fire residue and stores a Fire spellweave imprint only when the server
 * reports a damaging hit on that same target. The projectile's own server damage path deals the
 * hit.
 */
using Mirror;
using UnityEngine;
using quaviNix;

namespace ElriTec
{
    /// <summary>
    /// A single locked target and a projectile that uses the ordinary
    /// projectile server damage path.
    /// </summary>
    [CreateAssetMenu(menuName="Wandering Tales Skill/Elementalist Searing Lance")]
    public sealed class SearingLanceSkill : DamageSkill
    {
        public ProjectileSkillEffect projectile;
        [Min(0f)] public float damageMultiplier = 1.5f;

        static bool HasElementalistStaff(Entity caster) {
            return caster != null && caster.equipment != null && caster.equipment.GetEquippedWeaponCategory() == "WeaponMageStaff";
        }

        public override bool CheckSelf(Entity caster, int skillLevel) {
            Player player = caster as Player;
            return player != null && player.baseClass == PlayerBaseClass.Mage && player.specialization == SpecializationId.Elementalist && HasElementalistStaff(caster) && base.CheckSelf(caster, skillLevel);
        }

        /// <summary>
        /// A target is needed and it must be attackable; the range test is made separately in
        /// CheckDistance.
        /// </summary>
        public override bool CheckTarget(Entity caster) => caster != null && caster.target != null && caster.CanAttack(caster.target);

        public override bool CheckDistance(Entity caster, int skillLevel, out Vector3 destination) {
            // The destination is the point on the target nearest the caster. It falls back to the
            // caster's position, or the origin when there is no caster.
            destination = (caster != null && caster.target != null) ? caster.target.ClosestPoint(caster.transform.position) : caster != null ? caster.transform.position : Vector3.zero;
            return caster != null && caster.target != null && caster.ClosestDistance(caster.target) <= castRange.Get(skillLevel);
        }

        /// <summary>
        /// The total skill damage is scaled and rounded to an int, so a total of 30 at multiplier
        /// 1.5 gives 45.
        /// </summary>
        int GetDirectDamage(Entity caster, int skillLevel) =>
            Mathf.RoundToInt(GetTotalDamage(caster, skillLevel) * damageMultiplier);

        public override void Apply(Entity caster, int skillLevel) {
            if (projectile == null) { Debug.LogWarning(name + ": missing projectile"); return; }
            Player mage = caster as Player;
            Entity target = caster.target;
            int originalDirectDamage = GetDirectDamage(caster, skillLevel);
            // The resonance prepares a Fire reaction at cast time, and its damage adjustment is
            // applied to the launched projectile. The unadjusted value is kept for resolving the
            // reaction on impact.
            ElementalistResonanceRuntime resonance = ElementalistResonanceRuntime.GetOrAdd(mage);
            ElementalistReaction preparation = resonance != null ? resonance.Prepare(ElementalistResidue.Fire) : ElementalistReaction.None;
            int initialDamage = resonance != null ? resonance.GetDirectDamage(originalDirectDamage, preparation) : originalDirectDamage;
            Transform launchMount = caster.skills != null && caster.skills.effectMount != null ? caster.skills.effectMount : caster.transform;
            GameObject spawnedObject = UnityEngine.Object.Instantiate(projectile.gameObject, launchMount.position, launchMount.rotation);
            ProjectileSkillEffect spawned = spawnedObject.GetComponent<ProjectileSkillEffect>();
            // The impact listener must subscribe before the projectile is spawned, so it cannot
            // miss the server impact event.
            SearingLanceImpact impact = spawnedObject.AddComponent<SearingLanceImpact>();
            impact.Initialize(mage, resonance, target, preparation, originalDirectDamage, spawned);
            spawned.Initialize(caster, target); spawned.developmentSourceName = name; spawned.damage = initialDamage;
            spawned.stunChance = stunChance.Get(skillLevel); spawned.stunTime = stunTime.Get(skillLevel);
            // The projectile is spawned only after damage, stun and threat are set, so it enters
            // the network with its final values.
            spawned.threatMultiplier = threatMultiplier; NetworkServer.Spawn(spawnedObject);
        }
    }

    internal sealed class SearingLanceImpact : MonoBehaviour
    {
        Player caster; ElementalistResonanceRuntime resonance; Entity target;
        ElementalistReaction reaction; int originalDirectDamage; ProjectileSkillEffect effect;

        public void Initialize(Player sourceCaster, ElementalistResonanceRuntime sourceResonance,
                               Entity sourceTarget, ElementalistReaction sourceReaction,
                               int sourceOriginalDirectDamage, ProjectileSkillEffect projectile) {
            caster = sourceCaster; resonance = sourceResonance; target = sourceTarget;
            reaction = sourceReaction; originalDirectDamage = sourceOriginalDirectDamage;
            effect = projectile; effect.onServerImpactResolved += OnServerImpactResolved;
        }

        void OnDestroy() {
            if (effect != null) effect.onServerImpactResolved -= OnServerImpactResolved;
        }

        /// <summary>
        /// Hits on any entity other than the locked target, and hits that resolve to zero damage,
        /// leave both the imprint and the resonance untouched.
        /// </summary>
        void OnServerImpactResolved(ProjectileSkillEffect source, Entity resolvedTarget, int finalDamage) {
            if (caster == null || resolvedTarget != target || finalDamage <= 0) return;
            MageSpellweaveRuntime.GetOrAdd(caster).Store(MageSpellweaveImprint.Fire);
            // A single-target spell passes no set of primary targets to the resonance.
            resonance?.ResolveSuccessfulSpell(caster, target, ElementalistResidue.Fire,
                                              originalDirectDamage, reaction, null);
        }
    }
}
