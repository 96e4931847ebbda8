// Stand-in for the engine: the legacy Input class, reading the console device's key state.
using System;

namespace UnityEngine
{
    public static class Input
    {
        public static bool GetKey(KeyCode key) => ConsoleDevice.IsHeld(key);
        public static bool GetKeyDown(KeyCode key) => ConsoleDevice.WentDown(key);
        public static bool GetMouseButtonDown(int button) => ConsoleDevice.WentDown(KeyCode.Mouse0 + button);
        public static bool GetMouseButtonUp(int button) => ConsoleDevice.WentUp(KeyCode.Mouse0 + button);
        public static Vector3 mousePosition => ConsoleDevice.mousePosition;

        // The default axes from the keys: Horizontal from A/D and the side arrows, Vertical from W/S and
        // the up/down arrows.
        public static float GetAxisRaw(string axisName)
        {
            switch (axisName)
            {
                case "Horizontal": return Axis(KeyCode.D, KeyCode.RightArrow, KeyCode.A, KeyCode.LeftArrow);
                case "Vertical": return Axis(KeyCode.W, KeyCode.UpArrow, KeyCode.S, KeyCode.DownArrow);
                default: throw new ArgumentException("Input Axis " + axisName + " is not setup.");
            }
        }

        static float Axis(KeyCode plus, KeyCode plusAlt, KeyCode minus, KeyCode minusAlt)
        {
            float v = 0f;
            if (GetKey(plus) || GetKey(plusAlt)) v += 1f;
            if (GetKey(minus) || GetKey(minusAlt)) v -= 1f;
            return v;
        }
    }
}
