// Stand-in for the engine's input package: Keyboard.current reads the console device's key state.
namespace UnityEngine.InputSystem
{
    public class KeyControl
    {
        readonly KeyCode key;
        internal KeyControl(KeyCode key) { this.key = key; }
        public bool isPressed => ConsoleDevice.IsHeld(key);
        public bool wasPressedThisFrame => ConsoleDevice.WentDown(key);
    }

    public class Keyboard
    {
        // One keyboard: the console device.
        public static Keyboard current { get; } = new Keyboard();

        public KeyControl tabKey { get; } = new KeyControl(KeyCode.Tab);
        public KeyControl leftShiftKey { get; } = new KeyControl(KeyCode.LeftShift);
        public KeyControl rightShiftKey { get; } = new KeyControl(KeyCode.RightShift);
        public KeyControl numLockKey { get; } = new KeyControl(KeyCode.Numlock);
    }
}
