/*
 * Holds in static fields whether an auto-attack is running and under which source name. Begin sets
 * both and returns a scope whose disposal restores the prior values, so nested scopes unwind in
 * reverse order.
 */
using System;
using UnityEngine;

namespace quaviNix
{
    [Serializable]
    public class UnityEventIntDamageType : UnityEngine.Events.UnityEvent<int, DamageType> { }

    public static class CombatAutoAttack
    {
        public static bool Executing { get; private set; }
        public static string SourceName { get; private set; }

        /// <summary>
        /// With no open scope both fields are back at their start values (false and null), so this
        /// yields false.
        /// </summary>
        public static bool IsNormalAttackHit =>
            Executing ||
            (!string.IsNullOrEmpty(SourceName) && SourceName.StartsWith("Normal Attack", StringComparison.Ordinal));

        public static IDisposable Begin(string sourceName)
        {
            bool previousExecuting = Executing;
            string previousName = SourceName;

            Executing = true;
            // A null or empty name falls back to the default, so IsNormalAttackHit stays true for
            // it.
            SourceName = string.IsNullOrEmpty(sourceName) ? "Normal Attack" : sourceName;

            return new Scope(previousExecuting, previousName);
        }

        private sealed class Scope : IDisposable
        {
            private readonly bool previousExecuting;
            private readonly string previousName;
            private bool disposed;

            public Scope(bool previousExecuting, string previousName)
            {
                this.previousExecuting = previousExecuting;
                this.previousName = previousName;
            }

            public void Dispose()
            {
                // A second Dispose returns early, so it cannot overwrite state that a later scope
                // has set.
                if (disposed)
                {
                    return;
                }

                disposed = true;
                CombatAutoAttack.Executing = previousExecuting;
                CombatAutoAttack.SourceName = previousName;
            }
        }
    }
}
