/*
 * Music decision logic that works only on plain values and holds no scene objects. Tick takes the
 * previous State and this frame's inputs and returns the next State: combat wins first, then the
 * city, and otherwise two overworld tracks alternate by elapsed time. The constants set the combat
 * hold, dropout grace, combat resume window, fade speed, city hysteresis and default level.
 */
using UnityEngine;

namespace ElriTec
{
    public static class WTAlphaMusicSelection
    {
        public const float CombatHoldSeconds = 8f;
        public const float CombatDropoutGraceSeconds = 1f;
        public const float RecentCombatResumeSeconds = 3f;
        public const float FadeSeconds = 2f;
        public const float CityHysteresisMeters = 8f;
        public const float DefaultVolume = 0.22f;

        public enum Track
        {
            None,
            AutumnVillage,
            WanderersTrail,
            WindsweptPlains,
            Marauders,
        }

        public struct State
        {
            public Track playing;
            public int overworldIndex; // 0 = Wanderer's Trail, 1 = Windswept Plains.
            public float overworldElapsed;
            public bool insideCity;
            public float resumeTime;
        }

        public static bool ShouldPlay(bool serverWithoutLocalClient, bool hasLocalPlayer)
            => !serverWithoutLocalClient && hasLocalPlayer;

        public static float CityPadding(bool currentlyInside)
            => currentlyInside ? CityHysteresisMeters : -CityHysteresisMeters;
        public static float FadeTowards(float current, float target, float deltaTime)
        {
            // Fixed rate at which a full DefaultVolume change takes FadeSeconds. For example, at
            // 60 fps each step is 0.22 × (1/60) / 2 ≈ 0.0018, so a target above DefaultVolume
            // takes proportionally longer.
            float increment = DefaultVolume * (Mathf.Max(0f, deltaTime) / FadeSeconds);
            return Mathf.MoveTowards(current, target, increment);
        }
        /// <summary>
        /// A negative elapsed time counts as not in combat.
        /// </summary>
        public static bool InCombat(double secondsSinceLastCombat)
            => secondsSinceLastCombat >= 0.0 && secondsSinceLastCombat <= CombatHoldSeconds;
        public static bool CombatWithDropoutGrace(
            bool reportedCombat,
            bool alreadyPlayingCombat,
            float secondsSinceGoodSample)
            => reportedCombat || (alreadyPlayingCombat
                && secondsSinceGoodSample >= 0f
                && secondsSinceGoodSample <= CombatDropoutGraceSeconds);

        // A combat track left only moments ago resumes where it would be now.
        public static float RecentCombatResumeTime(
            float clipLength,
            float previousCursor,
            float secondsSinceExit)
        {
            if (clipLength <= 0.05f
                || secondsSinceExit < 0f
                || secondsSinceExit > RecentCombatResumeSeconds)
            {
                return 0f;
            }

            // For example, a 120 s clip left at 118 s and re-entered 3 s later gives Repeat(121,
            // 120) = 1, wrapping as a looping track would.
            return Mathf.Repeat(previousCursor + secondsSinceExit, clipLength);
        }

        public static State Tick(
            State state,
            float deltaTime,
            bool hasPlayer,
            bool insideCity,
            bool combat,
            float wandererLength,
            float plainsLength)
        {
            // ResumeTime is reset every tick and is set again only on the tick an overworld track
            // starts.
            state.resumeTime = 0f;
            if (!hasPlayer)
            {
                state.playing = Track.None;
                state.insideCity = false;
                return state;
            }

            state.insideCity = insideCity;
            if (combat)
            {
                if (state.playing != Track.Marauders)
                    state.resumeTime = 0f;
                state.playing = Track.Marauders;
                return state;
            }

            if (insideCity)
            {
                // Combat is checked first and takes precedence over the city track.
                state.playing = Track.AutumnVillage;
                return state;
            }

            float currentLength = state.overworldIndex == 0 ? wandererLength : plainsLength;
            // The switch happens one crossfade window before the end, capped at a quarter of the
            // track: a 120 s track switches at 118 s and a 4 s track at 3 s.
            float crossfadeWindow = Mathf.Min(FadeSeconds, Mathf.Max(0f, currentLength * 0.25f));
            Track currentTrack = state.overworldIndex == 0 ? Track.WanderersTrail : Track.WindsweptPlains;
            // An overworld track starting after city, combat or silence resumes at its stored
            // elapsed time instead of 0.
            bool started = state.playing != currentTrack;
            if (started)
                state.resumeTime = state.overworldElapsed;

            float delta = Mathf.Max(0f, deltaTime);
            // Skipped on the starting tick. Testing elapsed plus delta fires the switch on the
            // frame that would cross the threshold, and the other track then starts from 0.
            if (!started && currentLength > crossfadeWindow
                && state.overworldElapsed + delta >= currentLength - crossfadeWindow)
            {
                state.overworldIndex = state.overworldIndex == 0 ? 1 : 0;
                state.overworldElapsed = 0f;
                state.resumeTime = 0f;
                state.playing = state.overworldIndex == 0 ? Track.WanderersTrail : Track.WindsweptPlains;
                return state;
            }

            state.overworldElapsed += delta;
            state.playing = currentTrack;
            return state;
        }
    }
}
