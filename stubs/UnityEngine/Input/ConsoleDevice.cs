// Stand-in for the engine: the console device (screen, keyboard and mouse) read from standard input.
// Commands: click <object>, type <field> <text>, key <KeyCode>, hold <KeyCode>, release <KeyCode>,
// wait <seconds>, show, quit. Objects are found among active objects by hierarchy path or by name.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using System.Text;
using TMPro;
using UnityEngine.EventSystems;
using UnityEngine.UI;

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
        // Keys pressed by `key`: released when the frame after begins.
        static readonly List<KeyCode> tapped = new List<KeyCode>();
        static readonly List<KeyCode> tapping = new List<KeyCode>();

        // Where the pointer last was: the screen point of the last object clicked.
        internal static Vector3 mousePosition;

        // What `show` and the error lines write to; the program's standard output unless a test sets it.
        public static System.IO.TextWriter Output { get; set; } = Console.Out;

        // Commands the program adds beside the device's own, by name; the start registers them.
        // Each gets the rest of the line.
        public static readonly Dictionary<string, Action<string>> Commands = new Dictionary<string, Action<string>>();

        internal static bool IsHeld(KeyCode key) => held.Contains(key);
        internal static bool WentDown(KeyCode key) => down.Contains(key);
        internal static bool WentUp(KeyCode key) => up.Contains(key);

        // Runs one console command; false ends the program.
        public static bool Execute(string line)
        {
            line = (line ?? "").Trim();
            if (line.Length == 0) return true;
            int space = line.IndexOf(' ');
            string command = (space < 0 ? line : line.Substring(0, space)).ToLowerInvariant();
            string rest = space < 0 ? "" : line.Substring(space + 1).Trim();
            switch (command)
            {
                case "quit":
                    return false;
                case "click":
                    Click(rest);
                    break;
                case "type":
                    Type(rest);
                    break;
                case "key":
                case "hold":
                case "release":
                    if (!Enum.TryParse(rest, true, out KeyCode key) || rest.Length == 0 || char.IsDigit(rest[0]))
                    {
                        Output.WriteLine("unknown key: " + rest);
                        break;
                    }
                    if (command == "release") toRelease.Add(key);
                    else toPress.Add(key);
                    if (command == "key") tapping.Add(key);
                    break;
                case "wait":
                    if (!float.TryParse(rest, NumberStyles.Float, CultureInfo.InvariantCulture, out float seconds) || seconds < 0f)
                    {
                        Output.WriteLine("wait needs seconds: " + rest);
                        break;
                    }
                    EngineLoop.RunFor(seconds);
                    break;
                case "show":
                    Output.Write(Show());
                    break;
                default:
                    if (Commands.TryGetValue(command, out Action<string> added))
                    {
                        added(rest);
                        break;
                    }
                    Output.WriteLine("unknown command: " + command + " (click, type, key, hold, release, wait, show, quit)");
                    break;
            }
            return true;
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
            tapped.AddRange(tapping);
            tapping.Clear();
            Physics.StepTriggers();
        }

        public static void EndFrame() { }

        // Called when the engine resets: every key lets go, as on a fresh start.
        public static void Reset()
        {
            foreach (List<KeyCode> keys in new[] { toPress, toRelease, tapped, tapping }) keys.Clear();
            held.Clear();
            down.Clear();
            up.Clear();
        }

        // ---- finding objects ----

        static string PathOf(Transform t)
        {
            string path = t.name;
            for (Transform p = t.parent; p != null; p = p.parent) path = p.name + "/" + path;
            return path;
        }

        // An active object whose hierarchy path is the given one, else whose path ends with it, else whose
        // name it is; the first in creation order.
        static GameObject Find(string pathOrName)
        {
            if (string.IsNullOrEmpty(pathOrName)) return null;
            GameObject byEnd = null, byName = null;
            foreach (GameObject go in Registry.SceneObjects())
            {
                if (!go.activeInHierarchy) continue;
                string path = PathOf(go.transform);
                if (path == pathOrName) return go;
                if (byEnd == null && path.EndsWith("/" + pathOrName, StringComparison.Ordinal)) byEnd = go;
                if (byName == null && go.name == pathOrName) byName = go;
            }
            return byEnd ?? byName;
        }

        // ---- commands ----

        static void Click(string target)
        {
            GameObject go = Find(target);
            if (go == null)
            {
                // A button drawn by an OnGUI pass, clicked by its label.
                GUI.pressed = target;
                GuiPass();
                bool pressed = GUI.pressed == null;
                GUI.pressed = null;
                if (!pressed) Output.WriteLine("no active object named " + target);
                return;
            }
            if (EventSystem.IgnoresPointer(go.transform))
            {
                Output.WriteLine(target + " does not take clicks");
                return;
            }
            Vector3 screen = go.transform.position;
            Canvas canvas = go.GetComponentInParent<Canvas>();
            if ((canvas == null || canvas.renderMode == RenderMode.WorldSpace) && Camera.main != null)
                screen = Camera.main.WorldToScreenPoint(go.transform.position);
            mousePosition = new Vector3(screen.x, screen.y, 0f);

            var data = new PointerEventData(EventSystem.current)
            {
                button = PointerEventData.InputButton.Left,
                position = mousePosition,
                pointerPressRaycast = new RaycastResult { gameObject = go }
            };
            ExecuteEvents.ExecuteHierarchy(go, data, ExecuteEvents.pointerDownHandler);
            ExecuteEvents.ExecuteHierarchy(go, data, ExecuteEvents.pointerUpHandler);
            GameObject clicked = ExecuteEvents.ExecuteHierarchy(go, data, ExecuteEvents.pointerClickHandler);
            if (clicked != null)
            {
                Selectable selectable = clicked.GetComponent<Selectable>();
                if (selectable != null && EventSystem.current != null) EventSystem.current.SetSelectedGameObject(clicked);
                return;
            }
            // Not a UI control: an object with a collider gets the mouse messages, as the engine sends them.
            Collider collider = go.GetComponentInParent<Collider>();
            if (collider != null && collider.enabled)
            {
                collider.gameObject.SendMessage("OnMouseDown", SendMessageOptions.DontRequireReceiver);
                collider.gameObject.SendMessage("OnMouseUp", SendMessageOptions.DontRequireReceiver);
                collider.gameObject.SendMessage("OnMouseUpAsButton", SendMessageOptions.DontRequireReceiver);
                return;
            }
            Output.WriteLine(target + " takes no clicks");
        }

        // type <field> <text>: the field name may be quoted when it holds spaces.
        static void Type(string rest)
        {
            string field, text;
            if (rest.StartsWith("\""))
            {
                int close = rest.IndexOf('"', 1);
                if (close < 0) close = rest.Length;
                field = rest.Substring(1, Math.Max(0, close - 1));
                text = close + 1 < rest.Length ? rest.Substring(close + 1).TrimStart() : "";
            }
            else
            {
                int space = rest.IndexOf(' ');
                field = space < 0 ? rest : rest.Substring(0, space);
                text = space < 0 ? "" : rest.Substring(space + 1);
            }
            GameObject go = Find(field);
            if (go == null)
            {
                Output.WriteLine("no active object named " + field);
                return;
            }
            InputField legacy = go.GetComponentInChildren<InputField>();
            TMP_InputField tmp = go.GetComponentInChildren<TMP_InputField>();
            if (legacy != null && legacy.isActiveAndEnabled && legacy.IsInteractable()) legacy.Type(text);
            else if (tmp != null && tmp.isActiveAndEnabled && tmp.IsInteractable()) tmp.Type(text);
            else Output.WriteLine(field + " is not an input field that takes text");
        }

        // ---- show: the screen ----

        // Each root canvas and, below it, the active visible UI: texts, input fields (passwords masked),
        // toggles, sliders, dropdowns and buttons with their labels. A name line stands for each window
        // (a canvas's child) and for each object where the content branches; what is below it is indented.
        static string Show()
        {
            var sb = new StringBuilder();
            var roots = new List<Canvas>();
            foreach (Canvas c in Object.FindObjectsOfType<Canvas>())
                if (c.isActiveAndEnabled && c.rootCanvas == c) roots.Add(c);
            roots.Sort((a, b) => a.renderMode == b.renderMode ? a.sortingOrder.CompareTo(b.sortingOrder)
                : (a.renderMode == RenderMode.WorldSpace).CompareTo(b.renderMode == RenderMode.WorldSpace));
            foreach (Canvas c in roots)
            {
                var lines = new List<string>();
                foreach (Transform child in c.transform)
                    if (!Hidden(child)) lines.AddRange(Walk(child, true));
                if (lines.Count == 0) continue;
                sb.AppendLine(c.name);
                foreach (string l in lines) sb.AppendLine("  " + l);
            }
            List<string> gui = GuiPass();
            if (gui.Count > 0)
            {
                sb.AppendLine("GUI");
                foreach (string l in gui) sb.AppendLine("  " + OneLine(l));
            }
            if (sb.Length == 0) sb.AppendLine("(nothing on the screen)");
            return sb.ToString();
        }

        // One OnGUI call on every active and enabled behaviour that has one, in creation order; what they
        // draw comes back as lines.
        static List<string> GuiPass()
        {
            var lines = new List<string>();
            GUI.drawn = lines;
            try
            {
                foreach (GameObject go in Registry.SceneObjects())
                {
                    if (!go.activeInHierarchy) continue;
                    foreach (MonoBehaviour b in go.GetComponents<MonoBehaviour>())
                    {
                        if (b == null || !b.isActiveAndEnabled) continue;
                        MethodInfo onGui = null;
                        for (System.Type t = b.GetType(); t != null && t != typeof(MonoBehaviour) && onGui == null; t = t.BaseType)
                            onGui = t.GetMethod("OnGUI", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, System.Type.EmptyTypes, null);
                        if (onGui == null) continue;
                        try
                        {
                            onGui.Invoke(b, null);
                        }
                        catch (TargetInvocationException e)
                        {
                            Debug.LogException(e.InnerException ?? e);
                        }
                    }
                }
            }
            finally
            {
                GUI.drawn = null;
            }
            return lines;
        }

        static bool Hidden(Transform t)
        {
            if (!t.gameObject.activeSelf) return true;
            if (t.localScale.x == 0f || t.localScale.y == 0f) return true;
            CanvasGroup g = t.GetComponent<CanvasGroup>();
            if (g != null && g.enabled && g.alpha <= 0.001f) return true;
            Canvas c = t.GetComponent<Canvas>();
            return c != null && !c.enabled;
        }

        // The lines of t's subtree, relative to t. A control stands for its whole subtree (its label).
        static List<string> Walk(Transform t, bool window)
        {
            var lines = new List<string>();
            string own = Describe(t, out bool control);
            if (control)
            {
                lines.Add(own);
                return lines;
            }
            var parts = new List<List<string>>();
            foreach (Transform child in t)
            {
                if (Hidden(child)) continue;
                List<string> sub = Walk(child, false);
                if (sub.Count > 0) parts.Add(sub);
            }
            bool named = parts.Count > 0 && (window || parts.Count + (own != null ? 1 : 0) > 1);
            string pad = named ? "  " : "";
            if (named) lines.Add(t.name);
            if (own != null) lines.Add(pad + own);
            foreach (List<string> sub in parts)
                foreach (string l in sub) lines.Add(pad + l);
            return lines;
        }

        static bool Visible(Graphic g) => g != null && g.isActiveAndEnabled && g.color.a > 0.001f;

        // The label of a control: its first visible text below it.
        static string Label(Transform t)
        {
            foreach (Text text in t.GetComponentsInChildren<Text>())
                if (Visible(text) && !string.IsNullOrWhiteSpace(text.text)) return OneLine(text.text);
            foreach (TMP_Text text in t.GetComponentsInChildren<TMP_Text>())
                if (Visible(text) && !string.IsNullOrWhiteSpace(text.text)) return OneLine(text.text);
            return null;
        }

        static string OneLine(string s) => s.Replace("\r", "").Replace("\n", " / ").Trim();

        static string Masked(string value, bool password) => password ? new string('*', value.Length) : value;

        // One line for a control or a text on t itself; null when t holds none.
        static string Describe(Transform t, out bool control)
        {
            control = true;
            InputField field = t.GetComponent<InputField>();
            if (field != null && field.isActiveAndEnabled)
            {
                bool password = field.contentType == InputField.ContentType.Password || field.contentType == InputField.ContentType.Pin;
                string placeholder = field.placeholder is Text p && field.text.Length == 0 ? " (" + OneLine(p.text) + ")" : "";
                return "field " + t.name + ": [" + Masked(field.text, password) + "]" + placeholder + Disabled(field);
            }
            TMP_InputField tmpField = t.GetComponent<TMP_InputField>();
            if (tmpField != null && tmpField.isActiveAndEnabled)
            {
                bool password = tmpField.contentType == TMP_InputField.ContentType.Password || tmpField.contentType == TMP_InputField.ContentType.Pin;
                return "field " + t.name + ": [" + Masked(tmpField.text, password) + "]" + Disabled(tmpField);
            }
            Dropdown dropdown = t.GetComponent<Dropdown>();
            if (dropdown != null && dropdown.isActiveAndEnabled)
            {
                string caption = dropdown.value < dropdown.options.Count ? dropdown.options[dropdown.value].text : "";
                return "dropdown " + t.name + ": <" + caption + ">" + Disabled(dropdown);
            }
            Toggle toggle = t.GetComponent<Toggle>();
            if (toggle != null && toggle.isActiveAndEnabled)
                return "toggle " + t.name + ": [" + (toggle.isOn ? "x" : " ") + "] " + (Label(t) ?? "") + Disabled(toggle);
            Slider slider = t.GetComponent<Slider>();
            if (slider != null && slider.isActiveAndEnabled)
                return "slider " + t.name + ": " + slider.value.ToString("0.##", CultureInfo.InvariantCulture)
                    + " (" + slider.minValue.ToString("0.##", CultureInfo.InvariantCulture) + ".."
                    + slider.maxValue.ToString("0.##", CultureInfo.InvariantCulture) + ")" + Disabled(slider);
            Button button = t.GetComponent<Button>();
            if (button != null && button.isActiveAndEnabled)
                return "button " + t.name + ": [" + (Label(t) ?? t.name) + "]" + Disabled(button);
            control = false;
            Text text = t.GetComponent<Text>();
            if (Visible(text) && !string.IsNullOrWhiteSpace(text.text)) return "\"" + OneLine(text.text) + "\"";
            TMP_Text tmp = t.GetComponent<TMP_Text>();
            if (Visible(tmp) && !string.IsNullOrWhiteSpace(tmp.text)) return "\"" + OneLine(tmp.text) + "\"";
            return null;
        }

        static string Disabled(Selectable s) => s.IsInteractable() ? "" : " (not interactable)";
    }
}
