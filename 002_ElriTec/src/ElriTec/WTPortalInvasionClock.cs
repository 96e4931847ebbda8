/*
 * Keeps an invasion countdown with three phases: Idle uses up base time, Combat freezes it, and
 * Grace keeps it frozen for a set time after fighting stops. A separate hard deadline, measured
 * from opening, ends the invasion regardless of phase. The caller runs Open first, then calls
 * Advance with the current time each tick and NotifyCombat when fighting happens, and Close to
 * stop. Advance and NotifyCombat change the state, while EffectiveRemaining and ToMapEntry only
 * read it.
 */
using System;
using UnityEngine;

namespace ElriTec
{
    /// <summary>
    /// Deterministic time accounting for a visible Wing of Teleportation invasion.
    /// The caller remains responsible for wall-clock time, combat detection, and spawning.
    /// </summary>
    public sealed class WTPortalInvasionClock
    {
        /// <summary>
        /// These give 900, 180, 8 and 2700 seconds.
        /// </summary>
        public const double DefaultBaseSeconds = 15.0 * 60.0;
        public const double DefaultGraceSeconds = 3.0 * 60.0;
        public const double DefaultDisengageSeconds = 8.0;
        public const double DefaultHardSeconds = 45.0 * 60.0;

        bool isOpen;
        bool expired;
        double graceSeconds;
        double disengageSeconds;
        double baseRemaining;
        /// <summary>
        /// The moment up to which elapsed time has been accounted. Phase changes back-date it to
        /// the exact transition time.
        /// </summary>
        double stateTime;
        /// <summary>
        /// Starts at negative infinity so that the first combat report sets it through Math.Max.
        /// </summary>
        double lastCombatAt;
        double graceEndsAt;
        double openedAt;
        double hardDeadlineAt;

        public quaviNix.WTInvasionPhase Phase { get; private set; }
        public bool IsOpen { get { return isOpen && !expired; } }
        public bool Expired { get { return expired; } }
        public double OpenedAt { get { return openedAt; } }
        public double HardDeadlineAt { get { return hardDeadlineAt; } }

        public double BaseRemaining { get { return baseRemaining; } }
        public double StateTime { get { return stateTime; } }
        public double GraceEndsAt { get { return graceEndsAt; } }

        /// <summary>
        /// Grace and disengage delays are clamped to at least 0, and the base and hard durations to
        /// at least 1 second. The phase restarts at Idle with no combat recorded.
        /// </summary>
        public void Open(double now, double baseSeconds,
            double graceSeconds, double disengageSeconds, double hardSeconds)
        {
            this.graceSeconds = Math.Max(0.0, graceSeconds);
            this.disengageSeconds = Math.Max(0.0, disengageSeconds);
            baseRemaining = Math.Max(1.0, baseSeconds);
            openedAt = now;
            hardDeadlineAt = now + Math.Max(1.0, hardSeconds);
            stateTime = now;
            lastCombatAt = double.NegativeInfinity;
            graceEndsAt = 0.0;
            Phase = quaviNix.WTInvasionPhase.Idle;
            expired = false;
            isOpen = true;
        }

        /// <summary>
        /// Timers are kept, but Advance and NotifyCombat do nothing until Open runs again.
        /// </summary>
        public void Close()
        {
            isOpen = false;
            expired = false;
            Phase = quaviNix.WTInvasionPhase.Idle;
        }

        public bool Advance(double now)
        {
            if (!isOpen) return false;
            // Expiry stays set until Open or Close resets it.
            if (expired) return true;
            // A time earlier than the accounted point is raised to it, so the clock never runs
            // backwards.
            if (now < stateTime) now = stateTime;

            // A bounded loop prevents pathological frame gaps from spinning forever.
            for (int safety = 0; safety < 8; ++safety)
            {
                // The hard deadline is checked on every pass, before the phase logic.
                if (WTPortalInvasionRules.Expired(now, hardDeadlineAt))
                {
                    expired = true;
                    return true;
                }

                switch (Phase)
                {
                    case quaviNix.WTInvasionPhase.Idle:
                        // For example, with stateTime 100 and baseRemaining 50, calling at 130
                        // leaves 20 remaining. Calling at 160 expires the invasion with stateTime
                        // set to the exact end at 150.
                        double baseEndsAt = stateTime + baseRemaining;
                        if (baseEndsAt <= now)
                        {
                            baseRemaining = 0.0;
                            stateTime = baseEndsAt;
                            expired = true;
                            return true;
                        }
                        baseRemaining -= now - stateTime;
                        stateTime = now;
                        return false;

                    case quaviNix.WTInvasionPhase.Combat:
                        // Grace begins disengageSeconds after the last combat and is back-dated,
                        // so the loop's next pass accounts for the rest of the gap. With last
                        // combat at 200, disengage 8, grace 180 and now 400, grace runs from 208
                        // to 388, and then Idle uses 12 base seconds.
                        double graceBeginsAt = lastCombatAt + disengageSeconds;
                        if (graceBeginsAt <= now)
                        {
                            Phase = quaviNix.WTInvasionPhase.Grace;
                            graceEndsAt = graceBeginsAt + graceSeconds;
                            stateTime = graceBeginsAt;
                        }
                        else
                        {
                            stateTime = now;
                            return false;
                        }
                        break;

                    // The default case is the Grace phase. When grace ends, the phase returns to
                    // Idle at graceEndsAt, and the next pass uses up the remaining time.
                    default:
                        if (graceEndsAt <= now)
                        {
                            Phase = quaviNix.WTInvasionPhase.Idle;
                            stateTime = graceEndsAt;
                            break;
                        }
                        stateTime = now;
                        return false;
                }
            }
            // If all passes are used up, the call returns without expiring. Any remaining time is
            // handled on the next call.
            return false;
        }

        public bool NotifyCombat(double now)
        {
            // Advancing first counts the idle time that has passed and catches expiry before the
            // phase switches. A closed or expired clock returns false.
            if (!isOpen || Advance(now)) return false;

            Phase = quaviNix.WTInvasionPhase.Combat;
            // Any phase, including Grace, goes back to Combat. Math.Max stops a timestamp that
            // arrives late from moving the last combat earlier.
            lastCombatAt = Math.Max(lastCombatAt, now);
            return true;
        }

        /// <summary>
        /// Projects the current state without mutating it, for side-effect-free
        /// HUD and UMAP presentation.
        /// </summary>
        public double EffectiveRemaining(double now)
        {
            // Idle projects the time passed since stateTime, while Combat and Grace report the
            // frozen base. Both are capped by the hard remaining time, so at 2650 with a deadline
            // at 2700, 300 base seconds show as 50. The open flag is not checked.
            double hardRemaining = Math.Max(0.0, hardDeadlineAt - now);
            double stateRemaining = Phase == quaviNix.WTInvasionPhase.Idle
                ? Math.Max(0.0, baseRemaining - Math.Max(0.0, now - stateTime))
                : baseRemaining;
            return Math.Min(hardRemaining, stateRemaining);
        }

        /// <summary>
        /// A null zone becomes empty, the phase is cast to a byte, and baseRemaining is narrowed to
        /// float.
        /// </summary>
        public quaviNix.WTInvasionMapEntry ToMapEntry(int eventId, string zoneId, float x, float z)
        {
            return new quaviNix.WTInvasionMapEntry
            {
                eventId = eventId,
                zoneId = zoneId ?? string.Empty,
                x = x,
                z = z,
                phase = (byte)Phase,
                stateTime = stateTime,
                baseRemaining = (float)baseRemaining,
                graceEndsAt = graceEndsAt,
                hardDeadlineAt = hardDeadlineAt
            };
        }
    }
}
