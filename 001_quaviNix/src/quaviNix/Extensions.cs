using UnityEngine;
using UnityEngine.AI;
using UnityEngine.Events;

namespace quaviNix
{
    public static class Extensions
    {
        // Stops the agent at once: ResetPath alone lets it slide on with its velocity.
        public static void ResetMovement(this NavMeshAgent agent)
        {
            agent.ResetPath();
            agent.velocity = Vector3.zero;
        }

        // Replaces the listeners added from code, e.g. when a reused slot gets a new click action.
        public static void SetListener(this UnityEvent uEvent, UnityAction call)
        {
            uEvent.RemoveAllListeners();
            uEvent.AddListener(call);
        }

        // string.GetHashCode differs between runs and platforms, but skill and item names are
        // hashed for lookups and saves, so they need a hash that never changes.
        public static int GetStableHashCode(this string text)
        {
            unchecked
            {
                int hash = 23;
                foreach (char c in text)
                    hash = hash * 31 + c;
                return hash;
            }
        }

        // Whole number in a string, or the fallback when it cannot be parsed.
        public static int ToInt(this string value, int errorValue = 0)
        {
            int result;
            return int.TryParse(value, out result) ? result : errorValue;
        }
    }
}
