/*
 * Drives client-side celebration effects. Enhancement outcomes are mapped to a success or failure
 * kind and a headline. Level-ups and enhancement results spawn particle prefabs from the built VFX
 * catalog under a named marker child of the anchor. Repeated plays reuse the marker and its
 * spawned slots, replaying their particle systems instead of instantiating again. Every particle
 * system is stopped, made non-looping and has its duration capped before it plays. A
 * WTCelebrationLifetime on the marker destroys the whole marker a quarter second after the
 * effect's lifetime, and each play restarts that timer.
 */
using System;
using quaviNix;
using UnityEngine;

namespace ElriTec
{
    public static class WTEnhancementFeedback
    {
        /// <summary>
        /// Every failed variant collapses to Failure; any outcome not listed yields None, which
        /// makes PlayEnhancement play nothing.
        /// </summary>
        public static WTEnhancementFeedbackKind For(EnhancementOutcome outcome)
        {
            switch (outcome)
            {
                case EnhancementOutcome.Success:
                    return WTEnhancementFeedbackKind.Success;
                case EnhancementOutcome.RetainedLevel:
                case EnhancementOutcome.Downgraded:
                case EnhancementOutcome.SafeguardedDowngrade:
                case EnhancementOutcome.ResetToZero:
                    return WTEnhancementFeedbackKind.Failure;
                default:
                    return WTEnhancementFeedbackKind.None;
            }
        }

        /// <summary>
        /// The localized message sits on the line after the outcome title. With a null or empty
        /// message the title still ends in a newline, and an unlisted outcome returns only the
        /// localized message.
        /// </summary>
        public static string Headline(EnhancementOutcome outcome, string message)
        {
            string detail = string.IsNullOrEmpty(message) ? "" : WTLocalization.PresentSystem(message);
            switch (outcome)
            {
                case EnhancementOutcome.Success:
                    return "SUCCESS\n" + detail;
                case EnhancementOutcome.RetainedLevel:
                    return "FAILED — level retained\n" + detail;
                case EnhancementOutcome.Downgraded:
                    return "FAILED — downgrade\n" + detail;
                case EnhancementOutcome.SafeguardedDowngrade:
                    return "FAILED — safeguarded\n" + detail;
                case EnhancementOutcome.ResetToZero:
                    return "FAILED — reset\n" + detail;
            }
            return detail;
        }
    }

    public static class WTCelebrationFeedback
    {
        const string LevelUpName = "WT_LevelUpGlow";
        const string EnhanceName = "WT_EnhancementFeedback";
        const float LevelUpLife = 2.6f;
        const float EnhanceLife = 1.15f;

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        static void Install()
        {
            // Removing before adding keeps a single subscription even if Install runs more than
            // once in a session.
            Experience.ClientLevelUpPresented -= OnLevelUpPresented;
            Experience.ClientLevelUpPresented += OnLevelUpPresented;
        }

        static void OnLevelUpPresented(Experience experience)
        {
            if (experience != null) PlayLevelUp(experience.transform);
        }

        public static void PlayLevelUp(Transform anchor)
        {
            Play(anchor, LevelUpName, true, true, LevelUpLife);
        }

        public static void PlayEnhancement(Transform anchor, WTEnhancementFeedbackKind kind)
        {
            if (kind == WTEnhancementFeedbackKind.Success) Play(anchor, EnhanceName, false, true, EnhanceLife);
            else if (kind == WTEnhancementFeedbackKind.Failure) Play(anchor, EnhanceName, false, false, 0.95f);
        }

        /// <summary>
        /// Unity only lets duration change on a stopped system, so the clear-stop comes first and
        /// the method gives up if the system is still playing. A lifetime at or below 0.05 leaves
        /// duration alone; for example, duration 5 with lifetime 2.6 becomes 2.6, and duration 1
        /// stays 1.
        /// </summary>
        public static void PrepareStopped(ParticleSystem system, float lifetime)
        {
            if (system == null) return;
            if (system.isPlaying) system.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            if (system.isPlaying) return;
            ParticleSystem.MainModule main = system.main;
            main.loop = false;
            main.playOnAwake = false;
            if (lifetime > 0.05f && main.duration > lifetime) main.duration = lifetime;
        }

        /// <summary>
        /// The marker child is found by name, so a second call on the same anchor reuses and resets
        /// it rather than stacking markers. With no catalog nothing spawns, but the lifetime timer
        /// still restarts.
        /// </summary>
        static void Play(Transform anchor, string objectName, bool levelUp, bool success, float lifetime)
        {
            if (anchor == null) return;
            Transform marker = anchor.Find(objectName);
            GameObject root = marker != null ? marker.gameObject : new GameObject(objectName);
            if (marker == null) root.transform.SetParent(anchor, false);
            root.transform.localPosition = new Vector3(0f, 0.02f, 0f);
            root.transform.localRotation = Quaternion.identity;
            root.transform.localScale = Vector3.one;

            WTAlphaBuiltVfxCatalog catalog = WTAlphaBuiltVfxCatalog.Load();
            WTCelebrationLifetime retire;
            if (levelUp && catalog != null)
            {
                Spawn(root.transform, catalog.g1LevelUp, "G1LevelUp", Vector3.zero, 1f, lifetime, true);
            }
            else if (!levelUp && catalog != null)
            {
                // Success uses the radiant burst at scale 0.48 and failure the blood hit at 0.32,
                // both raised 0.55 above the marker.
                GameObject burstPrefab = success ? catalog.radiantBurst : catalog.bloodHit;
                Spawn(root.transform, burstPrefab, "Burst",
                    new Vector3(0f, 0.55f, 0f), success ? 0.48f : 0.32f, lifetime, false);
            }

            retire = root.GetComponent<WTCelebrationLifetime>();
            if (retire == null) retire = root.AddComponent<WTCelebrationLifetime>();
            // The extra 0.25 seconds lets the particle systems run out their capped duration
            // before the marker and its children are destroyed.
            retire.Begin(lifetime + 0.25f);
        }

        /// <summary>
        /// Reuses a child slot of the same name when present, so replays touch existing instances.
        /// Only the level-up path passes respectVisualEffects, which lets WTVisualEffects settings
        /// suppress playback.
        /// </summary>
        static void Spawn(Transform parent, GameObject prefab, string name, Vector3 localPosition,
            float scale, float lifetime, bool respectVisualEffects = false)
        {
            if (prefab == null) return;
            Transform existing = parent.Find(name);
            if (existing != null)
            {
                existing.localPosition = localPosition;
                existing.localScale = Vector3.one * scale;
                if (respectVisualEffects)
                {
                    WTVisualEffects.Apply(existing.gameObject);
                    if (!WTVisualEffects.Enabled) return;
                }
                Replay(existing.gameObject, lifetime);
                return;
            }

            GameObject slot = new GameObject(name);
            // Keeping the slot inactive during Instantiate delays the instance's Awake and
            // OnEnable, so network components are stripped and particle systems stopped before any
            // of them can start on their own.
            slot.SetActive(false);
            slot.transform.SetParent(parent, false);
            slot.transform.localPosition = localPosition;
            slot.transform.localRotation = Quaternion.identity;
            slot.transform.localScale = Vector3.one * scale;

            GameObject instance = UnityEngine.Object.Instantiate(prefab, slot.transform);
            instance.transform.localPosition = Vector3.zero;
            instance.transform.localRotation = Quaternion.identity;
            instance.transform.localScale = Vector3.one;
            StripNetwork(instance);
            PrepareTree(instance, lifetime);
            if (respectVisualEffects) WTVisualEffects.ApplyLocal(instance);
            slot.SetActive(true);
            if (!respectVisualEffects || WTVisualEffects.Enabled) PlayTree(instance);
        }

        static void Replay(GameObject root, float lifetime)
        {
            PrepareTree(root, lifetime);
            PlayTree(root);
        }

        /// <summary>
        /// Includes inactive children so every system in the prefab gets the same non-looping,
        /// capped setup.
        /// </summary>
        static void PrepareTree(GameObject root, float lifetime)
        {
            ParticleSystem[] systems = root.GetComponentsInChildren<ParticleSystem>(true);
            for (int i = 0; i < systems.Length; i++) PrepareStopped(systems[i], lifetime);
        }

        static void PlayTree(GameObject root)
        {
            ParticleSystem[] systems = root.GetComponentsInChildren<ParticleSystem>(true);
            for (int i = 0; i < systems.Length; i++)
                if (!systems[i].isPlaying) systems[i].Play(true);
        }

        /// <summary>
        /// Removes the skill playback adapters and Mirror NetworkIdentity components from the local
        /// copy so it exists only as a presentation object.
        /// </summary>
        static void StripNetwork(GameObject instance)
        {
            WTSkillVfxPlayback[] adapters = instance.GetComponentsInChildren<WTSkillVfxPlayback>(true);
            for (int i = 0; i < adapters.Length; i++) UnityEngine.Object.DestroyImmediate(adapters[i]);
            Mirror.NetworkIdentity[] identities = instance.GetComponentsInChildren<Mirror.NetworkIdentity>(true);
            for (int i = 0; i < identities.Length; i++) UnityEngine.Object.DestroyImmediate(identities[i]);
        }
    }

    // Bounds a client-presentation FX coroutine. Destroying the marker also
    // destroys its descendants and coroutines.
    public sealed class WTCelebrationLifetime : MonoBehaviour
    {
        Coroutine running;

        public void Begin(float seconds)
        {
            // Does nothing in edit mode or on a disabled component, where coroutines cannot start;
            // a second call cancels the pending retire so the marker lives for the latest
            // lifetime.
            if (!Application.isPlaying || !isActiveAndEnabled) return;
            if (running != null) StopCoroutine(running);
            running = StartCoroutine(Retire(seconds));
        }

        System.Collections.IEnumerator Retire(float seconds)
        {
            yield return new WaitForSeconds(seconds);
            if (this != null) Destroy(gameObject);
        }
    }
}
