/*
 * Sends a one-time impact effect to clients. On the server the component listens for its
 * projectile's resolved impact and calls an RPC with the projectile's position. Each client spawns
 * and scales the impact prefab and schedules its destruction. WTRadiantPrayerVfx separately
 * toggles a secondary prayer layer at startup.
 */
using Mirror;
using quaviNix;
using UnityEngine;

namespace ElriTec
{
    // Plays an impact prefab on clients once the server has resolved the
    // projectile's impact.
    [DisallowMultipleComponent]
    [RequireComponent(typeof(ProjectileSkillEffect))]
    public sealed class WTProjectileImpactVfx : NetworkBehaviour
    {
        [SerializeField] GameObject impactPrefab;
        [SerializeField, Min(0.1f)] float impactLifetimeSeconds = 3f;
        ProjectileSkillEffect projectile;
        /// <summary>
        /// Set on the first resolved impact so a projectile that resolves several impacts sends
        /// only one RPC.
        /// </summary>
        bool impactSent;

        public override void OnStartServer()
        {
            base.OnStartServer();
            projectile = GetComponent<ProjectileSkillEffect>();
            if (projectile != null) projectile.onServerImpactResolved += OnServerImpactResolved;
        }

        public override void OnStopServer()
        {
            if (projectile != null) projectile.onServerImpactResolved -= OnServerImpactResolved;
            base.OnStopServer();
        }

        [Server]
        void OnServerImpactResolved(ProjectileSkillEffect source, Entity resolvedTarget, int finalDamage)
        {
            if (impactSent || impactPrefab == null || source == null) return;
            impactSent = true;
            RpcPlayImpact(source.transform.position);
        }

        [ClientRpc]
        void RpcPlayImpact(Vector3 worldPosition)
        {
            if (impactPrefab == null || !WTVisualEffects.Enabled) return;
            GameObject instance = Instantiate(impactPrefab, worldPosition, impactPrefab.transform.rotation);
            float impactScale = WTVfxPresentationScale.For(impactPrefab);
            // Scale is multiplied only when it differs from 1; for example, 0.5 halves the
            // prefab's own scale.
            if (!Mathf.Approximately(impactScale, 1f)) instance.transform.localScale *= impactScale;
            WTVisualEffects.Apply(instance);
            Destroy(instance, impactLifetimeSeconds);
        }
    }

    public sealed class WTRadiantPrayerVfx : MonoBehaviour
    {
        public GameObject secondaryLayer;
        public bool enableSecondaryLayer;

        void Awake()
        {
            // The layer's active state is forced to the flag on Awake, so it is off unless
            // enableSecondaryLayer is set.
            if (secondaryLayer != null) secondaryLayer.SetActive(enableSecondaryLayer);
        }
    }
}
