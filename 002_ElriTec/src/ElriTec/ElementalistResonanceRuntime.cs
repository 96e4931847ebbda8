/*
 * Keeps one stored elemental residue per Elementalist mage and turns a matching follow-up spell
 * into a reaction. Prepare compares the incoming element with the stored residue. GetDirectDamage
 * scales the hit. ResolveSuccessfulSpell then either consumes the residue or stores the new
 * element. The Elemental Convergence buff raises every multiplier. The residue is reset when the
 * owner's health fires onEmpty and when the component is destroyed.
 */
using System.Collections.Generic;
using UnityEngine;

namespace ElriTec
{
    public sealed class ElementalistResonanceRuntime : MonoBehaviour
    {
        const float BaseReactionDamageMultiplier = 1.20f;
        const float ConvergenceReactionDamageMultiplier = 1.30f;
        const float BaseConductiveSecondaryDamageMultiplier = 0.70f;
        const float ConvergenceConductiveSecondaryDamageMultiplier = 1.00f;
        const float ConductiveSearchRadius = 4.00f;
        /// <summary>
        /// Static, so every instance shares this buffer; a query keeps at most 16 colliders and
        /// drops the rest.
        /// </summary>
        static readonly Collider[] conductiveHits = new Collider[16];

        ElementalistResidue residue;
        quaviNix.Health health;
        quaviNix.Player owner;

        public ElementalistResidue CurrentResidue => residue;

        void Awake()
        {
            owner = GetComponent<quaviNix.Player>();
            health = GetComponent<quaviNix.Health>();
            // Resets the residue when health empties, so a stored element does not carry over past
            // that event.
            if (health != null) health.onEmpty.AddListener(Clear);
        }

        void OnDestroy()
        {
            if (health != null) health.onEmpty.RemoveListener(Clear);
            Clear();
        }

        public static ElementalistResonanceRuntime GetOrAdd(quaviNix.Player player)
        {
            // Returns null for anyone who is not a Mage with the Elementalist specialization, so
            // only those players ever get the component.
            if (player == null || player.baseClass != quaviNix.PlayerBaseClass.Mage || player.specialization != quaviNix.SpecializationId.Elementalist) return null;
            ElementalistResonanceRuntime runtime = player.GetComponent<ElementalistResonanceRuntime>();
            return runtime != null ? runtime : player.gameObject.AddComponent<ElementalistResonanceRuntime>();
        }

        public ElementalistReaction Prepare(ElementalistResidue incoming)
        {
            // Reactions follow the cycle Fire→Frost→Storm→Fire. Any other pair, the same element
            // twice, or an empty residue gives None.
            if (incoming == ElementalistResidue.Frost && residue == ElementalistResidue.Fire) return ElementalistReaction.ThermalShock;
            if (incoming == ElementalistResidue.Storm && residue == ElementalistResidue.Frost) return ElementalistReaction.ConductiveMoisture;
            if (incoming == ElementalistResidue.Fire && residue == ElementalistResidue.Storm) return ElementalistReaction.FlashIgnition;
            return ElementalistReaction.None;
        }

        /// <summary>
        /// The buff is found by its exact name; an index of 0 or more means it is active.
        /// </summary>
        bool HasElementalConvergence() => owner != null && owner.skills != null && owner.skills.GetBuffIndexByName("Elemental Convergence") >= 0;

        public float GetThermalShockDamageMultiplier()
            => HasElementalConvergence() ? ConvergenceReactionDamageMultiplier : BaseReactionDamageMultiplier;

        public float GetFlashIgnitionDamageMultiplier()
            => HasElementalConvergence() ? ConvergenceReactionDamageMultiplier : BaseReactionDamageMultiplier;

        public float GetConductiveSecondaryDamageMultiplier()
            => HasElementalConvergence() ? ConvergenceConductiveSecondaryDamageMultiplier : BaseConductiveSecondaryDamageMultiplier;

        /// <summary>
        /// With residue Fire and Frost incoming, a base of 100 becomes 120, or 130 while
        /// Convergence is active. ConductiveMoisture and None leave the direct hit unchanged.
        /// </summary>
        public int GetDirectDamage(int baseDamage, ElementalistReaction reaction)
        {
            switch (reaction)
            {
                case ElementalistReaction.ThermalShock:
                    return Mathf.RoundToInt(baseDamage * GetThermalShockDamageMultiplier());
                case ElementalistReaction.FlashIgnition:
                    return Mathf.RoundToInt(baseDamage * GetFlashIgnitionDamageMultiplier());
                default:
                    return baseDamage;
            }
        }

        public void ResolveSuccessfulSpell(quaviNix.Entity caster,
                                           quaviNix.Entity primaryTarget,
                                           ElementalistResidue incoming,
                                           int originalDirectDamage,
                                           ElementalistReaction reaction,
                                           HashSet<quaviNix.Entity> excludedConductiveTargets = null)
        {
            if (reaction == ElementalistReaction.ConductiveMoisture)
                DealConductiveSecondary(caster, primaryTarget, originalDirectDamage, excludedConductiveTargets);

            // Any reaction consumes the residue, so the incoming element is not stored after a
            // reaction.
            if (reaction != ElementalistReaction.None)
            {
                Clear();
                return;
            }

            // With no reaction, the incoming element replaces whatever was stored. For example,
            // Fire followed by Storm leaves Storm.
            residue = incoming;
        }

        void DealConductiveSecondary(quaviNix.Entity caster,
                                     quaviNix.Entity primaryTarget,
                                     int originalDirectDamage,
                                     HashSet<quaviNix.Entity> excludedTargets)
        {
            if (caster == null || primaryTarget == null) return;

            // Trigger colliders are ignored, and the search is centred on the primary target
            // rather than the caster.
            int count = Physics.OverlapSphereNonAlloc(primaryTarget.transform.position, ConductiveSearchRadius, conductiveHits, Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore);
            HashSet<quaviNix.Entity> seen = new HashSet<quaviNix.Entity>();
            List<quaviNix.Entity> candidates = new List<quaviNix.Entity>();

            for (int i = 0; i < count; i++)
            {
                // Several colliders can belong to one entity through child objects. The seen set
                // makes sure each entity is counted only once.
                quaviNix.Entity entity = conductiveHits[i] != null ? conductiveHits[i].GetComponentInParent<quaviNix.Entity>() : null;
                if (entity == null ||
                    entity == caster ||
                    entity == primaryTarget ||
                    (excludedTargets != null && excludedTargets.Contains(entity)) ||
                    entity.health == null ||
                    entity.health.current <= 0 ||
                    !caster.CanAttack(entity) ||
                    !seen.Add(entity))
                    continue;

                candidates.Add(entity);
            }

            if (candidates.Count == 0) return;
            // Candidates are ordered by squared distance to the primary target, and only the
            // nearest one is hit below.
            candidates.Sort((left, right) =>
            {
                float l = (left.transform.position - primaryTarget.transform.position).sqrMagnitude;
                return l.CompareTo((right.transform.position - primaryTarget.transform.position).sqrMagnitude);
            });

            // Based on the unscaled direct damage: 100 gives 70 normally, or 100 with Convergence.
            int damage = Mathf.RoundToInt(originalDirectDamage * GetConductiveSecondaryDamageMultiplier());
            caster.combat.DealDamageAt(candidates[0], damage, 0, 0, 1, false);
        }

        public void Clear()
        {
            residue = ElementalistResidue.None;
        }
    }
}
