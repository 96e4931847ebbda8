/*
 * Plays a local copy of the Prayer heal skill's effect prefab on clients whenever a heal impact is
 * reported. Register subscribes to Combat.onClientHealImpact at startup. The handler picks a scale
 * from the impact code, and Play and PlayAt spawn the prefab, switch off its networked components
 * and attach WTHealImpactPlayback. That component keeps the effect on the target's collider center
 * each frame and destroys it once its particles finish or after four unscaled seconds.
 */
using System;
using UnityEngine;

namespace quaviNix
{
    /// <summary>
    /// Client-side heal impact VFX using the same Prayer/Blessing effect prefab as one-time heals
    /// (<see cref="OneTimeTargetSkillEffect"/>).
    /// </summary>
    public static class WTHealImpactVfx
    {
        private const string PrayerSkillName = "Prayer";

        /// <summary>
        /// Scale used when the impact code is 2.
        /// </summary>
        public const float ReducedScale = 0.55f;

        static GameObject prefab;
        /// <summary>
        /// Static flag so the missing-prefab error is logged at most once.
        /// </summary>
        static bool missingReported;

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void Register()
        {
            // Removing before adding means repeated registration leaves exactly one subscription.
            Combat.onClientHealImpact -= OnClientHealImpact;
            Combat.onClientHealImpact += OnClientHealImpact;
        }

        static void OnClientHealImpact(Combat combat, byte impact)
        {
            // Impact 1 plays nothing, 2 plays at ReducedScale, and any other value plays at full
            // size.
            if (combat == null || impact == 1)
                return;
            float scale = impact == 2 ? ReducedScale : 1f;
            Play(combat.entity, scale);
        }

        public static void Play(Entity follow, float scale)
        {
            if (follow == null)
                return;
            Vector3 center = follow.collider != null
                ? follow.collider.bounds.center
                : follow.transform.position;
            PlayAt(center, scale, follow);
        }

        public static void PlayAt(Vector3 worldPosition, float scale, Entity follow)
        {
            GameObject source = ResolvePrefab();
            if (source == null)
                return;

            GameObject instance = UnityEngine.Object.Instantiate(source, worldPosition, Quaternion.identity);
            DisableNetworkedPlayback(instance);
            // The floor of 0.05 keeps a zero or negative scale from collapsing the effect.
            instance.transform.localScale = Vector3.one * Mathf.Max(0.05f, scale);

            WTHealImpactPlayback playback = instance.AddComponent<WTHealImpactPlayback>();
            playback.Bind(follow);
        }

        static GameObject ResolvePrefab()
        {
            if (prefab != null)
                return prefab;

            // The prefab is cached only when the lookup succeeds, so a later call retries if the
            // skill was not yet available.
            if (ScriptableSkill.All.TryGetValue(PrayerSkillName.GetStableHashCode(), out ScriptableSkill skill)
                && skill is HealSkill healSkill
                && healSkill.effect != null)
            {
                prefab = healSkill.effect.gameObject;
            }

            if (prefab == null && !missingReported)
            {
                missingReported = true;
                // Logged once; PlayAt then returns without spawning anything, on this call and on
                // later ones, until the prefab resolves.
                Debug.LogError("Standard heal impact VFX missing: Prayer HealSkill.effect (Blessing particle).");
            }

            return prefab;
        }

        static void DisableNetworkedPlayback(GameObject instance)
        {
            // Client add-on owns lifetime; disable networked playback on the local copy.
            var networked = instance.GetComponent<OneTimeTargetSkillEffect>();
            if (networked != null)
                networked.enabled = false;

            var identity = instance.GetComponent<Mirror.NetworkIdentity>();
            if (identity != null)
                identity.enabled = false;
        }
    }

    internal sealed class WTHealImpactPlayback : MonoBehaviour
    {
        Entity follow;
        ParticleSystem particles;
        float destroyAt;

        public void Bind(Entity target)
        {
            follow = target;
            particles = GetComponent<ParticleSystem>();
            // Unscaled time means a paused or slowed game does not stretch this four-second cap.
            destroyAt = Time.unscaledTime + 4f;
        }

        void LateUpdate()
        {
            if (follow != null)
            {
                if (follow.collider != null)
                    transform.position = follow.collider.bounds.center;
                else if (follow.transform != null)
                    transform.position = follow.transform.position;
            }

            // With no ParticleSystem on the root object, only the timeout removes the instance.
            bool playbackDone = particles != null && !particles.IsAlive();
            if (playbackDone || Time.unscaledTime >= destroyAt)
                Destroy(gameObject);
        }
    }
}
