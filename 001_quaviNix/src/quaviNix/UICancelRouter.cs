using System;
using System.Collections.Generic;

namespace quaviNix
{
    /// <summary>
    /// Keeps global Escape routing string-free. A caller-owned handler returns true only when it
    /// has consumed the keypress; otherwise the global layer may retain its fallback behaviour.
    /// </summary>
    public static class UICancelRouter
    {
        /// <summary>
        /// Fallback tried only after every registered handler has declined.
        /// </summary>
        public static Func<bool> UnconsumedEscape;

        public static void Register(Func<bool> handler)
        {
            // Null and duplicate handlers are ignored, so registering twice cannot make a handler
            // run twice.
            if (handler == null || handlers.Contains(handler)) return;
            handlers.Add(handler);
        }

        public static void Unregister(Func<bool> handler)
        {
            if (handler == null) return;
            handlers.Remove(handler);
        }

        public static bool TryHandleCustomCancel()
        {
            // Walks from newest to oldest, so the most recently registered handler, usually the
            // topmost panel, gets the first chance to consume Escape.
            for (int i = handlers.Count - 1; i >= 0; --i)
            {
                Func<bool> handler = handlers[i];
                if (handler != null && handler()) return true;
            }
            return UnconsumedEscape != null && UnconsumedEscape();
        }

        static readonly List<Func<bool>> handlers = new List<Func<bool>>();
    }
}
