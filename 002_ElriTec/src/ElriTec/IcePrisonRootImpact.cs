/*
 * Roots the remembered target when the subscribed projectile resolves a damaging server hit on it;
 * Initialize subscribes and OnDestroy unsubscribes.
 */
using quaviNix;
using UnityEngine;

namespace ElriTec
{
    internal sealed class IcePrisonRootImpact : MonoBehaviour
    {
        private Entity target;
        private ProjectileSkillEffect effect;

        public void Initialize(Entity value, ProjectileSkillEffect projectile)
        {
            target = value;
            effect = projectile;
            effect.onServerImpactResolved += OnImpact;
        }

        private void OnDestroy()
        {
            if (effect != null) effect.onServerImpactResolved -= OnImpact;
        }

        private void OnImpact(ProjectileSkillEffect source, Entity resolved, int damage)
        {
            // The post-root slow duration stays at its default of 0, so only the 1.5 second root,
            // before racial scaling, is applied.
            if (resolved == target && damage > 0)
                MageControlStatusRuntime.GetOrAdd(target)?.ApplyRoot(1.5f, 1f);
        }
    }
}
