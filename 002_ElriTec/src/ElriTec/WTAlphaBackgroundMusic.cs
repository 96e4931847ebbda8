/*
 * Plays background music for the local player by cross-fading between two AudioSources on a
 * persistent GameObject that creates itself after the first scene load. Each frame, Update
 * advances fades, decides whether music should play at all, refreshes the city zone list at most
 * once a second, and samples city membership and combat. It passes these inputs to
 * WTAlphaMusicSelection.Tick, which returns the next State. Apply turns a changed decision into
 * clip changes: the new clip starts at zero volume on the idle source, and the old source is
 * queued in fadingOut. Fade ramps both sources in unscaled time. The combat track's playback
 * position is remembered so that combat re-entered within seconds resumes instead of restarting.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace ElriTec
{
    /// <summary>
    /// Asset with one clip per audible Track; ClipFor maps tracks to these fields, and an
    /// unassigned field silences that track.
    /// </summary>
    public sealed class WTAlphaMusicSet : ScriptableObject
    {
        public AudioClip autumnVillage;
        public AudioClip wanderersTrail;
        public AudioClip windsweptPlains;
        public AudioClip marauders;
    }

    [DisallowMultipleComponent]
    public sealed class WTAlphaBackgroundMusic : MonoBehaviour
    {
        const string SetResourcePath = "Audio/WTAlphaMusicSet";

        /// <summary>
        /// Level that Fade moves the active source toward; UseSavedLevel recomputes it from the
        /// saved music mix.
        /// </summary>
        [SerializeField] float volume = WTAlphaMusicSelection.DefaultVolume;

        WTAlphaMusicSet set;
        /// <summary>
        /// Two cross-fade slots; activeSource indexes the one fading in, or is -1 when nothing
        /// should be audible.
        /// </summary>
        AudioSource[] sources;
        int activeSource = -1;
        /// <summary>
        /// Track that Apply last acted on; each new decision is compared with it, so clips change
        /// only on transitions.
        /// </summary>
        WTAlphaMusicSelection.Track applied;
        WTAlphaMusicSelection.State state;
        WTAlphaCityMusicZone[] zones = Array.Empty<WTAlphaCityMusicZone>();
        /// <summary>
        /// Sources still sounding but fading to silence; entries are removed once silent, destroyed
        /// or reactivated.
        /// </summary>
        readonly List<AudioSource> fadingOut = new List<AudioSource>(2);
        /// <summary>
        /// Unscaled time after which zones are fetched again; scene load and unload set it to 0 to
        /// force an immediate refresh.
        /// </summary>
        float nextZoneRefresh;
        bool reportedMissingSet;
        quaviNix.Player lastObservedPlayer;

        // Playback point of the combat track when it was last left.
        float lastCombatTrackCursor;
        /// <summary>
        /// Negative infinity makes the elapsed time infinite, so RecentCombatResumeTime falls back
        /// to the clip start.
        /// </summary>
        float lastCombatTrackExitTime = float.NegativeInfinity;

        /// <summary>
        /// Unscaled time of the last frame with reported combat; this feeds the dropout grace.
        /// </summary>
        float lastValidCombatRealtime = float.NegativeInfinity;

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        static void Boot()
        {
            // Creates the music object only when no instance already exists in the loaded scenes.
            if (FindAnyObjectByType<WTAlphaBackgroundMusic>() != null) return;

            var go = new GameObject("WT_AlphaBackgroundMusic");
            DontDestroyOnLoad(go);
            go.AddComponent<WTAlphaBackgroundMusic>();
        }

        void Awake()
        {
            sources = new AudioSource[2];
            for (int i = 0; i < sources.Length; ++i)
            {
                var source = gameObject.AddComponent<AudioSource>();
                source.playOnAwake = false;
                source.spatialBlend = 0f; // Non-spatial.
                source.dopplerLevel = 0f;
                // Looping starts off; Apply enables it only for the village and combat tracks, so
                // overworld clips can run out while Tick alternates them.
                source.loop = false;
                source.volume = 0f;
                sources[i] = source;
            }

            set = Resources.Load<WTAlphaMusicSet>(SetResourcePath);
            UseSavedLevel();
            SceneManager.sceneLoaded += OnSceneLoaded;
            SceneManager.sceneUnloaded += OnSceneUnloaded;
        }

        void OnDestroy()
        {
            SceneManager.sceneLoaded -= OnSceneLoaded;
            SceneManager.sceneUnloaded -= OnSceneUnloaded;
        }

        /// <summary>
        /// Any scene change forces a zone refresh on the next Update, because zones in an unloaded
        /// scene are gone and a new scene may add some.
        /// </summary>
        void OnSceneLoaded(Scene scene, LoadSceneMode mode) => nextZoneRefresh = 0f;
        void OnSceneUnloaded(Scene scene) => nextZoneRefresh = 0f;

        void Update()
        {
            // Unscaled time keeps fades and track timing running when Time.timeScale changes. Fade
            // runs before every early return, so queued sources keep fading even when music stops
            // or the set is missing.
            float deltaTime = Time.unscaledDeltaTime;
            Fade(deltaTime);

            bool serverWithoutClient = WTHudBootstrap.ServerWithoutLocalClient();
            var player = quaviNix.Player.localPlayer;
            if (!WTAlphaMusicSelection.ShouldPlay(serverWithoutClient, player != null))
            {
                // With no local player, or on a server without a local client, the combat memory
                // is cleared and Tick is driven with hasPlayer false, which yields Track.None. The
                // length arguments are unused on that path.
                lastObservedPlayer = null;
                lastValidCombatRealtime = float.NegativeInfinity;
                lastCombatTrackExitTime = float.NegativeInfinity;
                state = WTAlphaMusicSelection.Tick(
                    state,
                    0f,
                    false,
                    false,
                    false,
                    1f,
                    1f);
                Apply(state);
                return;
            }

            // A different player object must not inherit the previous player's combat timing.
            if (lastObservedPlayer != player)
            {
                lastObservedPlayer = player;
                lastValidCombatRealtime = float.NegativeInfinity;
                lastCombatTrackExitTime = float.NegativeInfinity;
            }

            // Warns once and returns before Tick, so state and applied stay unchanged while the
            // set is missing.
            if (set == null)
            {
                if (!reportedMissingSet)
                {
                    Debug.LogWarning("Alpha music set is missing from Resources/Audio.");
                    reportedMissingSet = true;
                }
                return;
            }

            if (Time.unscaledTime >= nextZoneRefresh)
            {
                // Throttled to once per second because FindObjectsByType searches every loaded
                // scene.
                zones = FindObjectsByType<WTAlphaCityMusicZone>(FindObjectsSortMode.None);
                nextZoneRefresh = Time.unscaledTime + 1f;
            }

            bool insideCity = SampleCity(player.transform.position);
            // A lastCombatTime of 0 or less counts as never in combat, because the elapsed time
            // becomes infinite. For example, combat 5 s ago is inside the 8 s hold, while 9 s ago
            // is not.
            bool reportedCombat = WTAlphaMusicSelection.InCombat(
                player.lastCombatTime > 0 ? Mirror.NetworkTime.time - player.lastCombatTime : double.PositiveInfinity);
            if (reportedCombat) lastValidCombatRealtime = Time.unscaledTime;
            // While the combat track is already playing, frames without reported combat keep it
            // for up to 1 s after the last good sample, so a brief gap in the signal doesn't
            // switch tracks.
            bool combat = WTAlphaMusicSelection.CombatWithDropoutGrace(
                reportedCombat,
                applied == WTAlphaMusicSelection.Track.Marauders,
                Time.unscaledTime - lastValidCombatRealtime);
            // Lengths let Tick time the switch between the two overworld tracks.
            float wandererLength = Length(set.wanderersTrail);
            float plainsLength = Length(set.windsweptPlains);
            state = WTAlphaMusicSelection.Tick(
                state,
                deltaTime,
                true,
                insideCity,
                combat,
                wandererLength,
                plainsLength);
            Apply(state);
        }

        bool SampleCity(Vector3 position)
        {
            // Hysteresis based on the previous tick's answer. Inside a city, the zone grows by 8
            // m, so leaving takes 8 m past the edge; outside, it shrinks by 8 m, so entering takes
            // 8 m of penetration.
            float padding = WTAlphaMusicSelection.CityPadding(state.insideCity);
            for (int i = 0; i < zones.Length; ++i)
            {
                var zone = zones[i];
                if (zone != null && zone.isActiveAndEnabled && zone.Contains(position, padding))
                    return true;
            }
            return false;
        }

        void Apply(WTAlphaMusicSelection.State decision)
        {
            // Identical consecutive decisions leave playback untouched.
            if (decision.playing == applied) return;

            // Records the combat track's position before applied is overwritten, so a return
            // within a few seconds can resume from there.
            if (applied == WTAlphaMusicSelection.Track.Marauders && activeSource >= 0)
            {
                AudioSource leavingCombat = sources[activeSource];
                if (leavingCombat != null && leavingCombat.clip != null)
                {
                    lastCombatTrackCursor = leavingCombat.time;
                    lastCombatTrackExitTime = Time.unscaledTime;
                }
            }

            applied = decision.playing;
            if (decision.playing == WTAlphaMusicSelection.Track.None)
            {
                Silence();
                return;
            }

            // An unassigned clip silences output; applied already holds the new track, so the
            // attempt isn't repeated every frame.
            AudioClip clip = ClipFor(decision.playing);
            if (clip == null)
            {
                Silence();
                return;
            }

            // The new clip goes to the slot that isn't active; with activeSource -1, slot 0 is
            // used.
            int destination = activeSource == 0 ? 1 : 0;
            AudioSource next = sources[destination];
            // If that slot is still playing the same clip, for example while fading out after a
            // quick switch away, it is taken off the fade list. It then fades back in from its
            // current volume and position instead of restarting.
            bool alreadyHasClip = next.clip == clip && next.isPlaying;
            fadingOut.Remove(next);
            if (!alreadyHasClip)
            {
                float resumeTime = decision.resumeTime;
                // Combat uses its own remembered cursor; other tracks use Tick's resumeTime, which
                // is the stored overworld elapsed time when an overworld track starts.
                if (decision.playing == WTAlphaMusicSelection.Track.Marauders)
                {
                    resumeTime = WTAlphaMusicSelection.RecentCombatResumeTime(
                        clip.length,
                        lastCombatTrackCursor,
                        Time.unscaledTime - lastCombatTrackExitTime);
                }

                next.clip = clip;
                // Clamped to 0.05 s before the clip end so the seek never lands at or past the
                // end.
                next.time = Mathf.Clamp(resumeTime, 0f, Mathf.Max(0f, clip.length - 0.05f));
                next.volume = 0f;
                next.Play();
            }
            // Set on every switch, including reuse of an already playing slot, because the slot
            // may still carry an earlier track's looping setting.
            next.loop = decision.playing == WTAlphaMusicSelection.Track.AutumnVillage
                || decision.playing == WTAlphaMusicSelection.Track.Marauders;
            // Queues the previously active source for fade-out without adding it twice.
            if (activeSource >= 0 && sources[activeSource] != next && !fadingOut.Contains(sources[activeSource]))
                fadingOut.Add(sources[activeSource]);
            activeSource = destination;
        }

        void Silence()
        {
            if (activeSource >= 0) fadingOut.Add(sources[activeSource]);
            activeSource = -1;
        }

        /// <summary>
        /// Re-reads the saved music level on the existing player, if there is one.
        /// </summary>
        public static void ApplySavedVolume()
        {
            var existing = FindAnyObjectByType<WTAlphaBackgroundMusic>();
            if (existing != null)
                existing.UseSavedLevel();
        }

        /// <summary>
        /// The mix scales the default: a mix of 0.5 gives 0.22 × 0.5 = 0.11.
        /// </summary>
        public void UseSavedLevel() => volume = WTAlphaMusicSelection.DefaultVolume * quaviNix.WTAlphaAudioMix.Music;

        /// <summary>
        /// The active source rises toward volume and each queued source falls toward 0 at the same
        /// rate. A queued source is dropped if it was destroyed or has become active again.
        /// </summary>
        void Fade(float deltaTime)
        {
            if (activeSource >= 0)
            {
                AudioSource active = sources[activeSource];
                active.volume = WTAlphaMusicSelection.FadeTowards(active.volume, volume, deltaTime);
            }
            for (int i = fadingOut.Count - 1; i >= 0; --i)
            {
                AudioSource old = fadingOut[i];
                if (old == null || (activeSource >= 0 && old == sources[activeSource]))
                {
                    fadingOut.RemoveAt(i);
                    continue;
                }
                old.volume = WTAlphaMusicSelection.FadeTowards(old.volume, 0f, deltaTime);
                // Once effectively silent, the source is stopped and no longer tracked.
                if (old.volume <= 0.001f)
                {
                    old.Stop();
                    fadingOut.RemoveAt(i);
                }
            }
        }

        AudioClip ClipFor(WTAlphaMusicSelection.Track track)
        {
            if (set == null) return null;
            switch (track)
            {
                case WTAlphaMusicSelection.Track.AutumnVillage: return set.autumnVillage;
                case WTAlphaMusicSelection.Track.WanderersTrail: return set.wanderersTrail;
                case WTAlphaMusicSelection.Track.WindsweptPlains: return set.windsweptPlains;
                case WTAlphaMusicSelection.Track.Marauders: return set.marauders;
                default: return null;
            }
        }

        /// <summary>
        /// A missing clip counts as length 0, which never triggers Tick's timed overworld switch.
        /// </summary>
        static float Length(AudioClip clip) => clip != null ? clip.length : 0f;
    }
}
