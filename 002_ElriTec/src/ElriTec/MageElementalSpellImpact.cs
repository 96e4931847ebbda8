/*
 * Links a spawned elemental projectile back to the skill that fired it. When the projectile
 * resolves a damaging server hit on the intended target, it applies the skill's burn or slow,
 * stores the imprint in the caster's spellweave runtime and resolves resonance. It stands in for
 * the skill's direct-hit follow-up when a projectile is used, and must be initialized before the
 * projectile can resolve an impact.
 */
using UnityEngine;
using quaviNix;

namespace ElriTec
{
    internal sealed class MageElementalSpellImpact : MonoBehaviour
    {
        private MageSpellweaveRuntime runtime;
        private MageElementalSpellSkill skill;
        private ElementalistResonanceRuntime resonance;
        private Entity target;
        private MageSpellweaveImprint imprint;
        private ElementalistReaction reaction;
        private int originalDirectDamage;
        private ProjectileSkillEffect effect;

        public void Initialize(MageElementalSpellSkill sourceSkill,
            MageSpellweaveRuntime sourceRuntime,
            ElementalistResonanceRuntime sourceResonance,
            Entity sourceTarget, MageSpellweaveImprint sourceImprint,
            ElementalistReaction sourceReaction, int sourceOriginalDirectDamage,
            ProjectileSkillEffect projectile)
        {
            skill = sourceSkill;
            runtime = sourceRuntime;
            resonance = sourceResonance;
            target = sourceTarget;
            imprint = sourceImprint;
            reaction = sourceReaction;
            originalDirectDamage = sourceOriginalDirectDamage;
            effect = projectile;
            effect.onServerImpactResolved += OnServerImpactResolved;
        }

        private void OnDestroy()
        {
            if (effect != null)
                effect.onServerImpactResolved -= OnServerImpactResolved;
        }

        private void OnServerImpactResolved(ProjectileSkillEffect source,
            Entity resolvedTarget, int finalDamage)
        {
            // With no spellweave runtime nothing is applied, not even the status effects.
            if (runtime != null && resolvedTarget == target && finalDamage > 0)
            {
                skill?.ApplyElementalStatus(source.caster, target);
                runtime.Store(imprint);
                // Resonance gets the stored original damage rather than finalDamage, and the
                // imprint is cast to a residue by underlying value.
                resonance?.ResolveSuccessfulSpell(source.caster, target,
                    (ElementalistResidue)imprint, originalDirectDamage, reaction);
            }
        }
    }
}
