namespace quaviNix
{
    /// <summary>
    /// Pure, testable heart of the "after N seconds, put it away" rule.
    ///
    /// It is stateless on purpose: every input is an argument and the output is a
    /// new state. A hold the player asked for (<c>manualHold</c>) is never changed
    /// or cleared from here.
    /// </summary>
    public static class WTWeaponHolsterAutoPolicy
    {
        /// <summary>
        /// Weapon out, and the sheath window slides forward.
        /// Does nothing while dead or while a manual hold is active.
        /// </summary>
        public static State Maintain(State state, double now, float autoSheathSeconds)
        {
            // Dead or manually held states come back unchanged, so the window is neither set nor
            // moved.
            if (state.dead || state.manualHold)
            {
                return state;
            }
            state.autoHold = true;
            state.drawn = true;
            // Each call pushes the deadline: with autoSheathSeconds 5 and now 100, sheathAt
            // becomes 105.
            state.sheathAt = now + autoSheathSeconds;
            return state;
        }

        /// <summary>
        /// Let go of the auto hold and wait out the window.
        ///
        /// The window is not restarted while <c>manualHold</c> is set or while the
        /// weapon is not drawn.
        /// </summary>
        public static State Release(State state, double now, float autoSheathSeconds)
        {
            // The auto hold is cleared even when the window is not restarted, so a later manual
            // release can still sheath.
            state.autoHold = false;
            if (state.manualHold || !state.drawn)
            {
                return state;
            }
            state.sheathAt = now + autoSheathSeconds;
            return state;
        }

        /// <summary>
        /// May the draw be removed right now?
        ///
        /// Casting, an active hold and a queued skill all veto it.
        /// </summary>
        public static bool ShouldSheath(State state, double now, bool casting, bool pendingSkill)
        {
            // Any single veto keeps the weapon out; only when none apply does the deadline matter.
            if (!state.drawn || state.dead || state.manualHold || casting || state.autoHold || pendingSkill)
            {
                return false;
            }
            // Reaching the deadline exactly already counts, so sheathAt equal to now sheathes.
            return now >= state.sheathAt;
        }

        /// <summary>Everything the decision needs.</summary>
        public struct State
        {
            public bool drawn;
            /// <summary>True while the auto rule keeps the weapon out.</summary>
            public bool autoHold;
            public bool manualHold;
            /// <summary>
            /// Absolute time on the same clock as the now arguments, not a duration.
            /// </summary>
            public double sheathAt;
            public bool dead;
        }
    }
}
