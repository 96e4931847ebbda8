// Stand-in for the engine: the legacy Input class, reading the console device's key state.
namespace UnityEngine
{
    public static class Input
    {
        public static bool GetKey(KeyCode key) => ConsoleDevice.IsHeld(key);
        public static bool GetKeyDown(KeyCode key) => ConsoleDevice.WentDown(key);
        public static bool GetMouseButtonDown(int button) => ConsoleDevice.WentDown(KeyCode.Mouse0 + button);
        public static bool GetMouseButtonUp(int button) => ConsoleDevice.WentUp(KeyCode.Mouse0 + button);
        public static Vector3 mousePosition => ConsoleDevice.mousePosition;
    }
}
