using System;
using System.Collections.Generic;
using Mirror;
using UnityEngine;

namespace ElriTec
{
    /// <summary>
    /// PERF-12 C2/C3 — sub-label attribution for NetworkLoad, kept as a stack
    /// of source names scoped by the disposable returned from Push.
    /// </summary>
    public static class WTCombatAttribution
    {
        /// <summary>
        /// Shared static stack, so Push and Dispose must run on the same thread and scopes should
        /// close in reverse order of opening.
        /// </summary>
        private static readonly Stack<string> sources = new Stack<string>();

        /// <summary>
        /// Returns null when no scope is open, so callers must handle an unattributed sample.
        /// </summary>
        public static string Current => sources.Count > 0
            ? sources.Peek()
            : null;

        public static IDisposable Push(string sourceName)
        {
            // Null or empty names still push an entry, so every Push is balanced by exactly one
            // Pop.
            sources.Push(string.IsNullOrEmpty(sourceName)
                ? "Unattributed"
                : sourceName);
            return new PopScope();
        }

        private sealed class PopScope : IDisposable
        {
            private bool disposed;

            public void Dispose()
            {
                // Repeated Dispose calls pop only once; a scope disposed out of order still pops
                // the top entry, not its own.
                if (disposed)
                    return;

                disposed = true;
                // Guards against popping an empty stack if scopes were disposed more times than
                // pushed.
                if (sources.Count > 0)
                    sources.Pop();
            }
        }
    }
}
