/*
 * Drops a frost field on a ground point the server accepts. The field pulses damage and a slow on
 * nearby attackable entities. The skill asset lets only living Elementalist Mages holding a staff
 * cast it. Apply then spawns a plain GameObject carrying GlacialFieldRuntime, which stores the
 * caster, center, level and current skill-damage percent, starts the field visual and runs a
 * coroutine. Each pulse asks the skill for its nearest targets and per-target damage, and the
 * first hit that actually lowers health feeds Elementalist resonance and Mage spellweave once per
 * field. When the pulses end or the caster dies, the object destroys itself and OnDestroy retires
 * the visual.
 */
using System.Collections;
using System.Collections.Generic;
using Mirror;
using UnityEngine;
using quaviNix;

namespace ElriTec
{
    [CreateAssetMenu(menuName = "Wandering Tales Skill/Elementalist Glacial Field")]
    public sealed class GlacialFieldSkill : DamageSkill
    {
        [Min(0f)] public float damageMultiplier = .30f;
        [Min(.1f)] public float radius = 4f;
        [Min(1)] public int maximumTargets = 8;
        [Min(1)] public int maximumPulses = 5;
        [Min(.05f)] public float pulseInterval = 1f;
        [Range(0f, 1f)] public float slowMultiplier = .65f;
        [Min(0f)] public float slowDuration = 1.25f;
        /// <summary>
        /// The equipped weapon category must equal the staff category string exactly; a missing
        /// caster or missing equipment gives false.
        /// </summary>
        private static bool HasElementalistStaff(Entity caster) => caster != null && caster.equipment != null && caster.equipment.GetEquippedWeaponCategory() == "WeaponMageStaff";

        public override bool CheckSelf(Entity caster, int skillLevel) =>
            caster is Player player && player.baseClass == PlayerBaseClass.Mage && player.specialization == SpecializationId.Elementalist && HasElementalistStaff(caster) && base.CheckSelf(caster, skillLevel);
        public override bool RequiresGroundTarget => true;
        public override float GetGroundIndicatorRadius(int skillLevel) => radius;
        /// <summary>
        /// Only the caster's own life is checked, because the field aims at a ground point rather
        /// than an entity.
        /// </summary>
        public override bool CheckTarget(Entity caster) => caster != null && caster.health != null && caster.health.current > 0;
        public override bool CheckDistance(Entity caster, int skillLevel, out Vector3 destination) =>
            CheckGroundTargetDistance(caster, skillLevel, out destination);
        /// <summary>
        /// Scales the full skill damage by damageMultiplier and rounds: a total of 105 at 0.30
        /// gives 31.5, which rounds to 32.
        /// </summary>
        internal int GetPulseDamage(Entity caster, int skillLevel) => Mathf.RoundToInt(GetTotalDamage(caster, skillLevel) * damageMultiplier);

        internal List<Entity> GetPulseTargets(Entity caster, Vector3 center)
        {
            // OverlapSphereNonAlloc fills at most this buffer, so colliders past the 32nd in the
            // sphere are never seen.
            Collider[] colliders = new Collider[32];
            int count = Physics.OverlapSphereNonAlloc(center, radius, colliders, Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore);
            HashSet<Entity> unique = new HashSet<Entity>();
            List<Entity> targets = new List<Entity>();
            for (int i = 0; i < count; ++i)
            {
                Entity target = colliders[i] != null ? colliders[i].GetComponentInParent<Entity>() : null;
                // An entity with several colliders shows up more than once. After the dead, caster
                // and non-attackable cases are dropped, unique.Add returns false on repeats, so
                // each entity is kept once.
                if (target == null || target == caster || target.health == null || target.health.current <= 0 ||
                    !caster.CanAttack(target) || !unique.Add(target)) continue;
                targets.Add(target);
            }
            // Sorts nearest first by squared distance to the field center, so the trim below drops
            // the farthest; with 11 valid entities and maximumTargets 8, the three farthest are
            // removed.
            targets.Sort((left, right) => (left.transform.position - center).sqrMagnitude.CompareTo((right.transform.position - center).sqrMagnitude));
            if (targets.Count > maximumTargets) targets.RemoveRange(maximumTargets, targets.Count - maximumTargets);
            return targets;
        }

        public override void Apply(Entity caster, int skillLevel)
        {
            // Needs a Player with a ground point the server accepts; otherwise nothing is spawned
            // and no pulses run.
            if (!(caster is Player player) || !player.TryTakeServerGroundPoint(out Vector3 center)) return;
            GameObject runtime = new GameObject("WT_GlacialFieldRuntime");
            runtime.AddComponent<GlacialFieldRuntime>().Initialize(caster, center, this, skillLevel);
        }
    }

    internal sealed class GlacialFieldRuntime : MonoBehaviour
    {
        private Entity caster;
        private Vector3 center;
        private GlacialFieldSkill skill;
        private int skillLevel;
        private ElementalistResonanceRuntime resonance;
        private MageSpellweaveRuntime spellweave;
        private float skillDamagePercent;
        /// <summary>
        /// Set once a hit first lowers a target's health. From then on no resonance reaction is
        /// prepared, and the spellweave and resonance hand-off is not repeated.
        /// </summary>
        private bool firstSuccessfulElementalEventResolved;
        private bool initialPulseControlApplied;
        private GameObject presentation;
        public void Initialize(Entity source, Vector3 targetCenter, GlacialFieldSkill sourceSkill, int level)
        {
            caster = source; center = targetCenter; skill = sourceSkill; skillLevel = level;
            Player player = caster as Player;
            resonance = ElementalistResonanceRuntime.GetOrAdd(player);
            spellweave = MageSpellweaveRuntime.GetOrAdd(player);
            // Captured at cast time and pushed again around each damage call, so later pulses use
            // this percent rather than whatever is current at that moment.
            skillDamagePercent = PlayerSkillDamage.CurrentPercent;
            // The visual lasts the pulse count times the interval, e.g. 5 pulses at 1 s gives 5 s.
            presentation = WTAlphaCombatVfx.PlayGlacial(caster, center, skill.radius, skill.maximumPulses * skill.pulseInterval);
            // The coroutine runs its first pulse at once, then one per interval: with 5 pulses at
            // 1 s they land at 0, 1, 2, 3 and 4 s, and the object is destroyed at 5 s.
            StartCoroutine(Pulse());
        }

        private void OnDestroy()
        {
            WTAreaVfx.Retire(presentation);
            presentation = null;
        }

        private IEnumerator Pulse()
        {
            for (int pulse = 0; pulse < skill.maximumPulses; ++pulse)
            {
                // A dead or missing caster ends the field early; the Destroy after the loop still
                // runs.
                if (caster == null || caster.health == null || caster.health.current <= 0) break;
                foreach (Entity target in skill.GetPulseTargets(caster, center))
                {
                    // Until a successful hit resolves, each target gets a freshly prepared Frost
                    // reaction, which raises its damage through GetDirectDamage.
                    ElementalistReaction reaction = !firstSuccessfulElementalEventResolved && resonance != null
                        ? resonance.Prepare(ElementalistResidue.Frost)
                        : ElementalistReaction.None;
                    int directDamage = skill.GetPulseDamage(caster, skillLevel);
                    int targetedDamage = reaction != ElementalistReaction.None && resonance != null
                        ? resonance.GetDirectDamage(directDamage, reaction)
                        : directDamage;
                    // The flag flips on the first target processed, so the 1.0 stun chance and 0.5
                    // stun time go only to the nearest target of pulse 0; every other hit passes
                    // zeros.
                    bool firstPulse = pulse == 0 && !initialPulseControlApplied;
                    if (firstPulse) initialPulseControlApplied = true;
                    int initialHealth = target.health.current;
                    using (WTCombatAttribution.Push(skill.name))
                    using (skillDamagePercent > 0f ? PlayerSkillDamage.PushPercent(skillDamagePercent) : null)
                    {
                        caster.combat.DealDamageAt(target, targetedDamage, firstPulse ? 1f : 0f, firstPulse ? .5f : 0f,
                            skill.threatMultiplier, false);
                    }
                    // The slow is applied on every hit, whether or not damage got through.
                    MageControlStatusRuntime.GetOrAdd(target)?.ApplySlow(skill.slowMultiplier, skill.slowDuration);
                    // Comparing health before and after the hit shows whether damage actually
                    // landed. Resolution receives the unboosted directDamage and the reaction
                    // prepared for this target.
                    if (!firstSuccessfulElementalEventResolved && target.health.current < initialHealth)
                    {
                        spellweave?.Store(MageSpellweaveImprint.Frost);
                        resonance?.ResolveSuccessfulSpell(caster, target, ElementalistResidue.Frost, directDamage, reaction);
                        firstSuccessfulElementalEventResolved = true;
                    }
                }
                yield return new WaitForSeconds(skill.pulseInterval);
            }
            // Destroying the object triggers OnDestroy, which retires the visual.
            Destroy(gameObject);
        }
    }
}
