// Stand-in for the engine: the console device (screen, keyboard and mouse) read from standard input.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public static class ConsoleDevice
    {
        static readonly HashSet<KeyCode> held = new HashSet<KeyCode>();
        static readonly HashSet<KeyCode> down = new HashSet<KeyCode>();
        static readonly HashSet<KeyCode> up = new HashSet<KeyCode>();
        // Changes asked for between frames; they take effect when the next frame begins.
        static readonly List<KeyCode> toPress = new List<KeyCode>();
        static readonly List<KeyCode> toRelease = new List<KeyCode>();
        // Keys pressed by `key`: released at the start of the frame after.
        static readonly List<KeyCode> tapped = new List<KeyCode>();

        internal static Vector3 mousePosition;

        internal static bool IsHeld(KeyCode key) => held.Contains(key);
        internal static bool WentDown(KeyCode key) => down.Contains(key);
        internal static bool WentUp(KeyCode key) => up.Contains(key);

        // Runs one console command; false ends the program.
        public static bool Execute(string line)
        {
            return line.Trim() != "quit";
        }

        // Called by the frame loop at the start and the end of every frame.
        public static void BeginFrame()
        {
            down.Clear();
            up.Clear();
            foreach (KeyCode k in tapped)
                if (held.Remove(k)) up.Add(k);
            tapped.Clear();
            foreach (KeyCode k in toRelease)
                if (held.Remove(k)) up.Add(k);
            toRelease.Clear();
            foreach (KeyCode k in toPress)
                if (held.Add(k)) down.Add(k);
            toPress.Clear();
        }

        public static void EndFrame() { }
    }
}
