/*
 * Defines the rebindable command catalog with its default keys and keeps the live bindings in a
 * static array. That array is loaded lazily from JSON in PlayerPrefs and written back after every
 * change. Gameplay code polls commands through GetDown, GetHeld and GetMovementHeld, which read
 * keys through the legacy Input API, plus the Input System keyboard for Num Lock. GetDown and
 * GetHeld require the modifier state to match exactly. The keybinding window uses TryCapture to
 * read the next pressed key and then calls Set, which refuses Escape and clears any other command
 * holding the same key and modifiers before assigning. Get hands out copies, so the stored array
 * is changed only inside this class.
 */
using System;
using UnityEngine;
using UnityEngine.InputSystem;
using quaviNix;

namespace ElriTec
{
    /// <summary>
    /// Binding of one command: a key plus the exact Shift, Control and Alt state it requires;
    /// KeyCode.None means unbound.
    /// </summary>
    [Serializable]
    public sealed class WTKeybind
    {
        public string id;
        public KeyCode key;
        public bool shift;
        public bool control;
        public bool alt;
    }

    /// <summary>
    /// JSON envelope stored under PrefsKey; a version other than SaveVersion makes EnsureLoaded
    /// discard the stored data.
    /// </summary>
    [Serializable]
    internal sealed class WTKeybindSave
    {
        public WTKeybind[] binds;
        public int version = 1;
    }

    /// <summary>
    /// Static description of a command: category groups its row in the keybinding window, and
    /// defaults seeds the live binding.
    /// </summary>
    public sealed class WTKeybindDefinition
    {
        public string id;
        public string category;
        public string label;
        public WTKeybind defaults;
    }

    /// <summary>Rebindable keyboard commands stored in the local player preferences.</summary>
    public static class WTKeybinds
    {
        public const string Forward = "movement.forward";
        public const string Backward = "movement.backward";
        public const string Left = "movement.left";
        public const string Right = "movement.right";
        public const string TurnLeft = "movement.turnLeft";
        public const string TurnRight = "movement.turnRight";
        public const string Jump = "movement.jump";
        public const string Autorun = "movement.autorun";
        public const string TargetNearest = "target.nearest";
        public const string TargetParty1 = "target.party.1";
        public const string TargetParty2 = "target.party.2";
        public const string TargetParty3 = "target.party.3";
        public const string TargetParty4 = "target.party.4";
        public const string FocusSet = "target.focus.set";
        public const string FocusTarget = "target.focus.target";
        public const string FocusClear = "target.focus.clear";
        public const string WeaponDrawSheathe = "combat.weapon.drawSheathe";
        public const string Skillbook = "ui.skillbook";
        public const string Macros = "ui.macros";
        public const string Interface = "ui.interface";

        /// <summary>
        /// EnsureLoaded requires an exact match with this value, so changing it makes existing
        /// saves ignored.
        /// </summary>
        private const int SaveVersion = 1;
        private const string PrefsKey = "WT_Keybinds_v1";

        /// <summary>
        /// Changed only through ToggleAutorun and StopAutorun.
        /// </summary>
        public static bool AutorunActive { get; private set; }

        /// <summary>
        /// Live bindings, one per catalog entry in catalog order; null until the first EnsureLoaded
        /// call.
        /// </summary>
        private static WTKeybind[] current;

        /// <summary>
        /// Entries of one category are kept contiguous, because the window emits a new header
        /// whenever the category changes. Entries with KeyCode.None start unbound.
        /// </summary>
        private static readonly WTKeybindDefinition[] catalog =
        {
            Def(Forward, "Movement", "Move Forward", KeyCode.W),
            Def(Backward, "Movement", "Move Backward", KeyCode.S),
            Def(Left, "Movement", "Strafe Left", KeyCode.A),
            Def(Right, "Movement", "Strafe Right", KeyCode.D),
            Def(TurnLeft, "Movement", "Turn Left", KeyCode.Q),
            Def(TurnRight, "Movement", "Turn Right", KeyCode.E),
            Def(Jump, "Movement", "Jump", KeyCode.Space),
            Def(Autorun, "Movement", "Autorun", KeyCode.Numlock),
            Def(TargetNearest, "Targeting", "Target Nearest", KeyCode.Tab),
            Def(TargetParty1, "Targeting", "Target Party Member 1", KeyCode.None),
            Def(TargetParty2, "Targeting", "Target Party Member 2", KeyCode.None),
            Def(TargetParty3, "Targeting", "Target Party Member 3", KeyCode.None),
            Def(TargetParty4, "Targeting", "Target Party Member 4", KeyCode.None),
            Def(FocusSet, "Targeting", "Set Focus", KeyCode.None),
            Def(FocusTarget, "Targeting", "Target Focus", KeyCode.None),
            Def(FocusClear, "Targeting", "Clear Focus", KeyCode.None),
            Def(WeaponDrawSheathe, "Combat", "Draw / Sheathe Weapon", KeyCode.Z),
            Def(Skillbook, "UI", "Skillbook", KeyCode.R),
            Def(Macros, "UI", "Macros", KeyCode.None),
            Def(Interface, "UI", "Interface", KeyCode.None)
        };

        public static WTKeybindDefinition[] Catalog => catalog;

        public static void EnsureLoaded()
        {
            // Loading is skipped once current has the catalog's length; a length mismatch forces a
            // fresh load from defaults plus saved data.
            if (current != null && current.Length == catalog.Length) return;
            current = Defaults();
            string raw = PlayerPrefs.GetString(PrefsKey, "");
            if (string.IsNullOrEmpty(raw)) return;
            // Malformed JSON, a null, wrong-version or empty result all keep the defaults.
            WTKeybindSave save;
            try { save = JsonUtility.FromJson<WTKeybindSave>(raw); }
            catch (Exception) { save = null; }
            if (save == null || save.version != SaveVersion || save.binds == null) return;
            // Saved values are matched by id. Commands missing from the save keep their defaults,
            // and saved ids absent from the catalog are ignored.
            for (int i = 0; i < current.Length; ++i)
            {
                var candidate = Find(save.binds, current[i].id);
                if (candidate != null) current[i] = Clone(candidate);
            }
        }

        public static void ResetDefaults()
        {
            current = Defaults();
            // The defaults are written to PlayerPrefs at once, replacing any saved bindings.
            Save();
        }

        public static WTKeybind Get(string id)
        {
            EnsureLoaded();
            var found = Find(current, id);
            // An unknown id yields an unbound binding carrying that id rather than null, so Label
            // shows the unbound text.
            return found != null ? Clone(found) : new WTKeybind { id = id };
        }

        /// <summary>
        /// Returns null on success or an error message otherwise; value.id is ignored, and the id
        /// argument chooses the target.
        /// </summary>
        public static string Set(string id, WTKeybind value, out string displacedId)
        {
            EnsureLoaded();
            displacedId = null;
            if (value == null) return "Invalid key.";
            if (value.key == KeyCode.Escape) return "Escape is reserved.";
            // Unbinding cannot conflict with anything, so the duplicate scan is skipped.
            if (value.key == KeyCode.None)
            {
                Assign(id, value);
                Save();
                return null;
            }
            for (int i = 0; i < current.Length; ++i)
            {
                // Every other command with the same key and identical modifiers is cleared, and
                // displacedId keeps the last one found. For example, with Forward on W, setting
                // Jump to W clears Forward and reports it, while Shift+W would leave Forward
                // alone.
                if (current[i].id == id || !Same(current[i], value)) continue;
                displacedId = current[i].id;
                current[i].key = KeyCode.None;
                current[i].shift = current[i].control = current[i].alt = false;
            }
            // An id absent from current matches nothing in Assign, yet the bindings are still
            // saved.
            Assign(id, value);
            Save();
            return null;
        }

        public static bool GetDown(string id)
        {
            EnsureLoaded();
            var b = Find(current, id);
            return b != null && IsDown(b);
        }

        public static bool GetHeld(string id)
        {
            EnsureLoaded();
            var b = Find(current, id);
            return b != null && IsHeld(b);
        }

        /// <summary>
        /// Unlike GetHeld, a movement key still counts when other modifiers are held, unless
        /// another command is bound to that exact key and modifier combination.
        /// </summary>
        public static bool GetMovementHeld(string id)
        {
            EnsureLoaded();
            var movement = Find(current, id);
            if (movement == null || movement.key == KeyCode.None || !KeyHeld(movement.key)) return false;
            bool shift = KeyHeld(KeyCode.LeftShift) || KeyHeld(KeyCode.RightShift);
            bool control = KeyHeld(KeyCode.LeftControl) || KeyHeld(KeyCode.RightControl);
            bool alt = KeyHeld(KeyCode.LeftAlt) || KeyHeld(KeyCode.RightAlt);
            return MovementModifiersAllow(movement, current, shift, control, alt);
        }

        public static bool MovementModifiersAllow(WTKeybind movement, WTKeybind[] bindings,
                                                  bool shift, bool control, bool alt)
        {
            if (movement == null || movement.key == KeyCode.None) return false;
            // For example, Forward on plain W with Shift held passes when no binding is Shift+W,
            // but fails when another command owns Shift+W, leaving that keypress to it.
            if (movement.shift == shift && movement.control == control && movement.alt == alt) return true;
            if (bindings != null)
            {
                for (int i = 0; i < bindings.Length; ++i)
                {
                    var other = bindings[i];
                    if (other == null || other.id == movement.id || other.key != movement.key ||
                        other.shift != shift || other.control != control || other.alt != alt) continue;
                    return false;
                }
            }
            return true;
        }

        public static void ToggleAutorun()
        {
            AutorunActive = !AutorunActive;
        }

        public static void StopAutorun()
        {
            AutorunActive = false;
        }

        public static string Label(WTKeybind bind)
        {
            if (bind == null || bind.key == KeyCode.None) return WTLocalization.Get("keybind.unbound");
            // Modifiers are listed in the fixed order Shift, Ctrl, Alt; Q with control and alt
            // reads Ctrl+Alt+Q.
            string prefix = (bind.shift ? "Shift+" : "") + (bind.control ? "Ctrl+" : "") + (bind.alt ? "Alt+" : "");
            return prefix + Pretty(bind.key);
        }

        public static string Label(string id)
        {
            return Label(Get(id));
        }

        private static void Assign(string id, WTKeybind value)
        {
            // Copies the fields into the stored object, so the caller's instance is never kept; an
            // unmatched id changes nothing.
            for (int i = 0; i < current.Length; ++i)
            {
                if (current[i].id != id) continue;
                current[i].key = value.key;
                current[i].shift = value.shift;
                current[i].control = value.control;
                current[i].alt = value.alt;
                return;
            }
        }

        private static void Save()
        {
            // Serializes the whole live array and flushes PlayerPrefs on every change.
            PlayerPrefs.SetString(PrefsKey, JsonUtility.ToJson(new WTKeybindSave { version = SaveVersion, binds = current }));
            PlayerPrefs.Save();
        }

        private static WTKeybind[] Defaults()
        {
            var defaults = new WTKeybind[catalog.Length];
            // Clones the defaults so that edits to current never alter the catalog's default
            // objects.
            for (int i = 0; i < catalog.Length; ++i) defaults[i] = Clone(catalog[i].defaults);
            return defaults;
        }

        private static WTKeybindDefinition Def(string id, string category, string label, KeyCode key)
        {
            return new WTKeybindDefinition
            {
                id = id,
                category = category,
                label = label,
                defaults = new WTKeybind { id = id, key = key }
            };
        }

        private static WTKeybind Find(WTKeybind[] binds, string id)
        {
            if (binds == null) return null;
            // Linear search by id that skips null entries and returns the stored instance itself,
            // not a copy.
            for (int i = 0; i < binds.Length; ++i) if (binds[i] != null && binds[i].id == id) return binds[i];
            return null;
        }

        private static WTKeybind Clone(WTKeybind bind)
        {
            // The argument must be non-null; every field is copied.
            return new WTKeybind
            {
                id = bind.id,
                key = bind.key,
                shift = bind.shift,
                control = bind.control,
                alt = bind.alt
            };
        }

        private static bool Same(WTKeybind a, WTKeybind b)
        {
            return a.key == b.key && a.shift == b.shift && a.control == b.control && a.alt == b.alt;
        }

        private static bool IsDown(WTKeybind bind)
        {
            // Both down and held need the modifier state to match exactly, so holding Shift blocks
            // a plain W binding here.
            return bind.key != KeyCode.None && KeyDown(bind.key) && ModsMatch(bind, true);
        }

        private static bool IsHeld(WTKeybind bind)
        {
            return bind.key != KeyCode.None && KeyHeld(bind.key) && ModsMatch(bind, false);
        }

        private static bool ModsMatch(WTKeybind bind, bool downFrame)
        {
            bool shift = KeyHeld(KeyCode.LeftShift) || KeyHeld(KeyCode.RightShift);
            bool control = KeyHeld(KeyCode.LeftControl) || KeyHeld(KeyCode.RightControl);
            bool alt = KeyHeld(KeyCode.LeftAlt) || KeyHeld(KeyCode.RightAlt);
            // Left and right variants count the same; any held modifier that the binding lacks
            // makes the match fail.
            return bind.shift == shift && bind.control == control && bind.alt == alt;
        }

        private static bool KeyDown(KeyCode key)
        {
            // Num Lock is read from the Input System keyboard first, falling back to the legacy
            // Input query when that reports nothing or no keyboard is present.
            if (key == KeyCode.Numlock && Keyboard.current != null && Keyboard.current.numLockKey.wasPressedThisFrame) return true;
            return Input.GetKeyDown(key);
        }

        private static bool KeyHeld(KeyCode key)
        {
            if (key == KeyCode.Numlock && Keyboard.current != null && Keyboard.current.numLockKey.isPressed) return true;
            return Input.GetKey(key);
        }

        public static bool TryCapture(out WTKeybind bind)
        {
            bind = null;
            // An Escape press this frame aborts the scan, so Escape can never be captured.
            if (Input.GetKeyDown(KeyCode.Escape)) return false;
            bool shift = Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift);
            bool control = Input.GetKey(KeyCode.LeftControl) || Input.GetKey(KeyCode.RightControl);
            bool alt = Input.GetKey(KeyCode.LeftAlt) || Input.GetKey(KeyCode.RightAlt);
            // Scans KeyCode values in enum order, and the first bindable key pressed this frame
            // wins. Pressing only a modifier captures nothing until a non-modifier key goes down.
            // The returned binding has no id, so the caller sets it.
            foreach (KeyCode key in Enum.GetValues(typeof(KeyCode)))
            {
                if (!IsBindable(key) || !KeyDown(key)) continue;
                bind = new WTKeybind { key = key, shift = shift, control = control, alt = alt };
                return true;
            }
            return false;
        }

        public static bool IsBindable(KeyCode key)
        {
            // Excludes None, Escape, the six modifier keys, the left and right mouse buttons and
            // the joystick button range; other mouse buttons stay bindable.
            if (key == KeyCode.None || key == KeyCode.Escape) return false;
            if (key == KeyCode.LeftShift || key == KeyCode.RightShift ||
                key == KeyCode.LeftControl || key == KeyCode.RightControl ||
                key == KeyCode.LeftAlt || key == KeyCode.RightAlt) return false;
            if (key == KeyCode.Mouse0 || key == KeyCode.Mouse1) return false;
            if (key >= KeyCode.JoystickButton0 && key <= KeyCode.Joystick8Button19) return false;
            return true;
        }

        private static string Pretty(KeyCode key)
        {
            // Keys not listed fall back to the enum name; Mouse2 to Mouse4 are shown one-based, as
            // Mouse 3 to Mouse 5.
            switch (key)
            {
                case KeyCode.Numlock: return "Num Lock";
                case KeyCode.Space: return "Space";
                case KeyCode.Tab: return "Tab";
                case KeyCode.Mouse2: return "Mouse 3";
                case KeyCode.Mouse3: return "Mouse 4";
                case KeyCode.Mouse4: return "Mouse 5";
                default: return key.ToString();
            }
        }
    }
}
