/*
 * Stores one action button's binding as a primary key plus required shift, control and alt flags,
 * and compares bindings by value. Per-frame polling calls MatchesCurrentInput, which fires only on
 * the frame the primary goes down and only when the held modifiers equal the stored flags exactly.
 * ToDisplayLabel builds a short label from the same fields. Both treat an unbound or unsupported
 * primary as inert.
 */
using System;
using UnityEngine;

namespace quaviNix
{
    // Serializable bind for one action button: optional modifiers + primary key.
    [Serializable]
    public struct ActionSlotBinding : IEquatable<ActionSlotBinding>
    {
        public KeyCode primary;
        public bool shift;
        public bool control;
        public bool alt;

        public bool IsBound => primary != KeyCode.None;

        public bool Equals(ActionSlotBinding other)
        {
            return primary == other.primary &&
                   shift == other.shift &&
                   control == other.control &&
                   alt == other.alt;
        }

        public override bool Equals(object obj)
        {
            return obj is ActionSlotBinding other && Equals(other);
        }

        public override int GetHashCode()
        {
            // Multiplication binds tighter than xor, so the primary fills the upper bits and the
            // flags toggle the low three bits, e.g. Space (32) with shift gives 12704 ^ 1 = 12705.
            return (int)primary * 397 ^ (shift ? 1 : 0) ^ (control ? 2 : 0) ^ (alt ? 4 : 0);
        }

        /// <summary>
        /// Modifier keys are refused as primaries: pressing LeftShift would make shiftHeld true, so
        /// a LeftShift binding without the shift flag could never match.
        /// </summary>
        public static bool IsSupportedPrimary(KeyCode key)
        {
            // of the mouse buttons only the two side buttons can be bound
            if (key >= KeyCode.Mouse0 && key <= KeyCode.Mouse6)
                return key == KeyCode.Mouse3 || key == KeyCode.Mouse4;
            switch (key)
            {
                case KeyCode.None:
                case KeyCode.LeftShift:
                case KeyCode.RightShift:
                case KeyCode.LeftControl:
                case KeyCode.RightControl:
                case KeyCode.LeftAlt:
                case KeyCode.RightAlt:
                    return false;
            }
            return true;
        }

        // True when the user pressed this frame and modifier state exactly matches.
        public bool MatchesCurrentInput()
        {
            // A stored primary that is not supported, for example from serialized data, never
            // fires.
            if (!IsBound || !IsSupportedPrimary(primary))
                return false;
            if (!Input.GetKeyDown(primary))
                return false;
            bool shiftHeld = Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift);
            bool ctrlHeld = Input.GetKey(KeyCode.LeftControl) || Input.GetKey(KeyCode.RightControl);
            bool altHeld = Input.GetKey(KeyCode.LeftAlt) || Input.GetKey(KeyCode.RightAlt);
            // Extra held modifiers block a match, so "1" and "S-1" are separate bindings.
            return shift == shiftHeld && control == ctrlHeld && alt == altHeld;
        }

        public string ToDisplayLabel()
        {
            if (!IsBound || !IsSupportedPrimary(primary))
                return "";

            string body = PrimaryDisplayLabel(primary);
            string mods = "";
            // Prefixes always come out in shift, control, alt order, e.g. shift+control+Alpha1
            // gives "S-C-1".
            if (shift) mods += "S-";
            if (control) mods += "C-";
            if (alt) mods += "A-";
            return mods + body;
        }

        static string PrimaryDisplayLabel(KeyCode key)
        {
            if (key >= KeyCode.Alpha0 && key <= KeyCode.Alpha9)
                return ((int)key - (int)KeyCode.Alpha0).ToString();
            switch (key)
            {
                case KeyCode.Mouse3: return "M4";
                case KeyCode.Mouse4: return "M5";
                case KeyCode.Space: return "SPACE";
                case KeyCode.Tab: return "TAB";
                case KeyCode.Return: return "ENTER";
                case KeyCode.Escape: return "ESC";
                case KeyCode.LeftArrow: return "LEFT";
                case KeyCode.RightArrow: return "RIGHT";
                case KeyCode.UpArrow: return "UP";
                case KeyCode.DownArrow: return "DOWN";
            }
            // Any other key uses its enum name in upper case, with Keypad shortened, e.g. Keypad5
            // gives "KP5".
            string name = key.ToString();
            name = name.Replace("Keypad", "KP");
            name = name.Replace("Alpha", "");
            return name.ToUpperInvariant();
        }
    }
}
