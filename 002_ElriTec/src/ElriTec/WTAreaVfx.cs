using Mirror;
using quaviNix;
using UnityEngine;

namespace ElriTec
{
    /// <summary>
    /// Spawns a standing area's ground marker as a networked GO on the server, so every player
    /// sees it while the area exists. Retiring goes through its WTAreaPresentation, which fades
    /// it out on all clients before the server destroys it.
    /// </summary>
    public static class WTAreaVfx
    {
        /// <summary>Spawns the style's area GO centred on position, scaled by radius. Server only; null when
        /// the style has no asset. lifetime > 0 retires it after that many seconds; follow, when set, retires it
        /// once that entity dies; coneDegrees > 0 sets the cone's opening.</summary>
        public static GameObject Spawn(WTAreaStyle style, Entity caster, Vector3 position, float radius,
            Quaternion? rotation = null, float lifetime = 0f, Entity follow = null, float coneDegrees = 0f)
        {
            // Called from a client or without a caster, this does nothing and returns null.
            if (!NetworkServer.active || caster == null) return null;
            WTAlphaBuiltVfxCatalog catalog = WTAlphaBuiltVfxCatalog.Load();
            GameObject asset = catalog != null ? catalog.Area(style) : null;
            if (asset == null) return null;

            GameObject instance = Object.Instantiate(asset, position, rotation ?? Quaternion.identity);
            // The scale floor of 0.2 keeps a zero or tiny radius visible. Mesh radii are 1, so the
            // scale is the world radius.
            instance.transform.localScale = Vector3.one * Mathf.Max(0.2f, radius);

            // The presentation on the asset root takes the server lifetime, the owner whose death
            // retires it, and (when > 0) the cone's opening as a SyncVar.
            var presentation = instance.GetComponent<WTAreaPresentation>();
            if (presentation != null)
            {
                // Set before NetworkServer.Spawn so netConeDegrees is sent in the spawn message
                // and late joiners build the same wedge.
                presentation.serverLifetime = lifetime;
                presentation.serverOwner = follow != null ? follow : null;
                // A coneDegrees of zero keeps the prefab's opening (120 by default).
                if (coneDegrees > 0f) presentation.netConeDegrees = coneDegrees;
            }

            var playback = instance.GetComponent<WTSkillVfxPlayback>();
            if (playback != null)
            {
                bool followBody = follow != null;
                playback.followTarget = followBody;
                playback.netFollowBody = followBody;
                playback.Initialize(caster, follow);
            }

            // Spawn so every player sees it.
            NetworkIdentity identity;
            // Only an object with a NetworkIdentity can be spawned. Without one, the instance
            // exists on the server alone.
            if (instance.TryGetComponent(out identity))
                NetworkServer.Spawn(instance);
            else
                Object.Destroy(instance, 8f); // no identity: cannot network it; self-retire as a fallback
            return instance;
        }

        /// <summary>Call the presentation controller's Retire() so the GO fades out and is destroyed; falls back to WTSkillVfx.Stop when there is no controller or called on a client.</summary>
        public static void Retire(GameObject instance)
        {
            if (instance == null) return;
            var presentation = instance.GetComponent<WTAreaPresentation>();
            // Only the server can set the retiring SyncVar. On a client this falls back to
            // WTSkillVfx.Stop.
            if (presentation != null && NetworkServer.active)
                presentation.Retire();
            else
                WTSkillVfx.Stop(instance);
        }

        public static void Ripple(GameObject instance)
        {
            // Ripples are server-only; a client call is a no-op.
            if (instance == null || !NetworkServer.active) return;
            var presentation = instance.GetComponent<WTAreaPresentation>();
            if (presentation != null) presentation.Ripple();
        }

        /// <summary>False once the GO is gone or its controller reports it retiring.</summary>
        public static bool IsAlive(GameObject instance)
        {
            if (instance == null) return false;
            var presentation = instance.GetComponent<WTAreaPresentation>();
            // An instance without a presentation counts as alive until it is destroyed.
            return presentation == null || !presentation.Retiring;
        }
    }
}
