/*
 * Listens for a projectile's server-side impact and, when the resolved hit lands on the remembered
 * target with positive damage, stores a Frost spellweave imprint on the caster and forwards the
 * hit to the caster's elemental resonance. Initialize must run first: it captures the caster,
 * target, reaction and original damage and subscribes to the projectile event, which OnDestroy
 * later removes.
 */
using quaviNix;
using UnityEngine;

namespace ElriTec
{
    internal sealed class IcePrisonImpact : MonoBehaviour
    {
        private Player caster;
        private ElementalistResonanceRuntime resonance;
        private Entity target;
        private ElementalistReaction reaction;
        private int originalDirectDamage;
        private ProjectileSkillEffect effect;

        public void Initialize(Player sourceCaster, ElementalistResonanceRuntime sourceResonance,
            Entity sourceTarget, ElementalistReaction sourceReaction, int sourceOriginalDirectDamage,
            ProjectileSkillEffect projectile)
        {
            caster = sourceCaster;
            resonance = sourceResonance;
            target = sourceTarget;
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

        private void OnServerImpactResolved(ProjectileSkillEffect source, Entity resolvedTarget, int finalDamage)
        {
            // A missing caster, a hit on another entity or a hit dealing no damage stores nothing
            // and skips resonance.
            if (caster == null || resolvedTarget != target || finalDamage <= 0)
                return;

            MageSpellweaveRuntime.GetOrAdd(caster).Store(MageSpellweaveImprint.Frost);
            resonance?.ResolveSuccessfulSpell(caster, target, ElementalistResidue.Frost,
                originalDirectDamage, reaction);
        }
    }
}
