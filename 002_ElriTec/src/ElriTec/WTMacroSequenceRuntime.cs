/*
 * Tracks, per macro id, which step of a cast sequence comes next. CurrentStep reads the step and
 * first applies any resets the command asks for: a changed body, a changed target or focus since
 * the last read, or too long since the last advance. Advance moves the step on and stamps the time
 * the timed reset measures from. All state lives in one static dictionary keyed by macro id, which
 * WTMacroStore clears when macros change or a different character loads.
 */
using System.Collections.Generic;
using Mirror;
using UnityEngine;
using quaviNix;

namespace ElriTec
{
    public static class WTMacroSequenceRuntime
    {
        /// <summary>
        /// step is the next index to cast; each hasSample flag stays false until a first reading of
        /// that unit exists, and lastAdvanceUnscaled is -1 until the first Advance.
        /// </summary>
        sealed class State
        {
            public int step;
            public uint lastTargetNetId;
            public bool hasTargetSample;
            public uint lastFocusNetId;
            public bool hasFocusSample;
            public string body;
            public float lastAdvanceUnscaled = -1f;
        }

        static readonly Dictionary<string, State> states = new Dictionary<string, State>();

        public static void ClearAll()
        {
            states.Clear();
        }

        public static void Clear(string id)
        {
            if (!string.IsNullOrEmpty(id))
                states.Remove(id);
        }

        /// <summary>
        /// Returns 0 for a command without steps; otherwise returns the step after applying resets,
        /// always within range of sequenceSteps.
        /// </summary>
        public static int CurrentStep(string id, string body, WTMacroCommand command, Player player)
        {
            if (command == null || command.sequenceSteps == null || command.sequenceSteps.Length == 0)
                return 0;

            State state = GetOrCreate(id, body);
            // A body that differs from the stored one starts the sequence over and drops the old
            // unit samples, so a stale target id cannot cause a spurious reset.
            if (state.body != (body ?? ""))
            {
                state.step = 0;
                state.body = body ?? "";
                state.lastAdvanceUnscaled = -1f;
                state.hasTargetSample = false;
                state.hasFocusSample = false;
            }

            uint currentTarget = NetId(CurrentTarget(player));
            uint currentFocus = NetId(CurrentFocus());

            // The first call only records the unit; later calls reset when its net id differs.
            // Losing the target also counts as a change, because no unit reads as 0.
            if (command.resetOnTarget)
            {
                if (state.hasTargetSample && state.lastTargetNetId != currentTarget)
                    state.step = 0;
                state.lastTargetNetId = currentTarget;
                state.hasTargetSample = true;
            }
            if (command.resetOnFocus)
            {
                if (state.hasFocusSample && state.lastFocusNetId != currentFocus)
                    state.step = 0;
                state.lastFocusNetId = currentFocus;
                state.hasFocusSample = true;
            }
            // Measured with unscaled time from the last Advance: with resetSeconds 5 and the last
            // advance at 10.0, a read at 15.2 returns step 0.
            if (command.resetSeconds > 0f && state.lastAdvanceUnscaled >= 0f &&
                Time.unscaledTime - state.lastAdvanceUnscaled >= command.resetSeconds)
            {
                state.step = 0;
            }
            // Guards against a step left over from a longer sequence, such as a body edit that
            // shortened the list without this id's body check noticing.
            if (state.step < 0 || state.step >= command.sequenceSteps.Length)
                state.step = 0;
            return state.step;
        }

        /// <summary>
        /// Wraps modulo stepCount, so with 3 steps, step 2 advances to 0; a non-positive count does
        /// nothing.
        /// </summary>
        public static void Advance(string id, string body, int stepCount)
        {
            if (stepCount <= 0)
                return;
            State state = GetOrCreate(id, body);
            state.step = (state.step + 1) % stepCount;
            state.lastAdvanceUnscaled = Time.unscaledTime;
        }

        /// <summary>
        /// Null and empty ids share the "" key; a new entry starts at step 0 with the given body.
        /// </summary>
        static State GetOrCreate(string id, string body)
        {
            if (string.IsNullOrEmpty(id))
                id = "";
            State state;
            if (!states.TryGetValue(id, out state) || state == null)
            {
                state = new State { body = body ?? "" };
                states[id] = state;
            }
            return state;
        }

        /// <summary>
        /// Prefers the pending nextTarget over the displayed one, so a target change made earlier
        /// in the same input is already seen.
        /// </summary>
        static Entity CurrentTarget(Player player)
        {
            if (player == null)
                return null;
            return player.nextTarget != null ? player.nextTarget : player.DisplayedTarget;
        }

        static Entity CurrentFocus()
        {
            return WTUnitFrameController.Instance != null
                ? WTUnitFrameController.Instance.Focus.Resolve()
                : null;
        }

        /// <summary>
        /// 0 stands for "no unit", including entities without a network identity.
        /// </summary>
        static uint NetId(Entity entity)
        {
            return entity != null && entity.netIdentity != null ? entity.netId : 0u;
        }
    }
}
