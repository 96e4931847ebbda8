// Stand-in for the engine: the console device (screen, keyboard and mouse) read from standard input.
// Commands: click <object>, rightclick <object>, hover <object>, drag <object> <object or x,y>,
// type <field> <text>, set <slider> <value>, choose <dropdown> <option>, key <KeyCode>, hold <KeyCode>,
// release <KeyCode>, wait <seconds>, show, quit. Objects are found among active objects by hierarchy path
// or by name.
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

        // Where the pointer last was: the screen point of the last object clicked, hovered or dropped on.
        internal static Vector3 mousePosition;
        // What the pointer is over since the last hover: the object and its parents, as the engine keeps them.
        static readonly List<GameObject> hovered = new List<GameObject>();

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
                case "rightclick":
                    Click(rest, PointerEventData.InputButton.Right);
                    break;
                case "hover":
                    Hover(rest);
                    break;
                case "drag":
                    Drag(rest);
                    break;
                case "set":
                    Set(rest);
                    break;
                case "choose":
                    Choose(rest);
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
                    Output.WriteLine("unknown command: " + command + " (click, rightclick, hover, drag, type, set, choose, key, hold, release, wait, show, quit"
                        + (Commands.Count > 0 ? ", " + string.Join(", ", Commands.Keys) : "") + ")");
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
            hovered.Clear();
        }

        // ---- finding objects ----

        static string PathOf(Transform t)
        {
            string path = t.name;
            for (Transform p = t.parent; p != null; p = p.parent) path = p.name + "/" + path;
            return path;
        }

        // Active objects whose hierarchy path is the given one, else whose path ends with it, else whose
        // name it is. Of several, "name: [label]" picks the one show prints with that label and "name#n" the
        // n-th as show lists them; else the first in creation order that takes the command, else the first.
        static GameObject Find(string target, Func<GameObject, bool> takes = null)
        {
            string pathOrName = Unquote(target), label = null;
            int index = 0, open = pathOrName.LastIndexOf(": [", StringComparison.Ordinal), hash = pathOrName.LastIndexOf('#');
            if (open > 0 && pathOrName.EndsWith("]"))
            {
                label = pathOrName.Substring(open + 3, pathOrName.Length - open - 4);
                pathOrName = pathOrName.Substring(0, open);
            }
            else if (hash > 0 && int.TryParse(pathOrName.Substring(hash + 1), NumberStyles.None, CultureInfo.InvariantCulture, out index) && index > 0)
                pathOrName = pathOrName.Substring(0, hash);
            pathOrName = Unquote(pathOrName);
            if (pathOrName.Length == 0) return null;
            var exact = new List<GameObject>();
            var byEnd = new List<GameObject>();
            var byName = new List<GameObject>();
            foreach (GameObject go in Registry.SceneObjects())
            {
                if (!go.activeInHierarchy) continue;
                string path = PathOf(go.transform);
                if (path == pathOrName) exact.Add(go);
                else if (path.EndsWith("/" + pathOrName, StringComparison.Ordinal)) byEnd.Add(go);
                else if (go.name == pathOrName) byName.Add(go);
            }
            List<GameObject> found = exact.Count > 0 ? exact : byEnd.Count > 0 ? byEnd : byName;
            if (label != null) found = found.FindAll(go => (Label(go.transform) ?? go.name) == label || Texts(go.transform).Contains(label));
            if (index > 0)
            {
                var order = new List<GameObject>(Registry.SceneObjects());
                found.Sort((a, b) => CompareKeys(HierarchyKey(a.transform, order), HierarchyKey(b.transform, order)));
                return index <= found.Count ? found[index - 1] : null;
            }
            if (takes != null)
                foreach (GameObject go in found)
                    if (takes(go)) return go;
            return found.Count > 0 ? found[0] : null;
        }

        static string Unquote(string s)
        {
            s = s.Trim();
            return s.Length >= 2 && s[0] == '"' && s[s.Length - 1] == '"' ? s.Substring(1, s.Length - 2) : s;
        }

        // The first object named on a command line (quoted when it holds spaces, with its ": [label]" or
        // "#n"), and in after what follows it.
        static string NextTarget(string line, out string after)
        {
            after = "";
            if (line.Length == 0) return line;
            int end = line.StartsWith("\"") ? line.IndexOf('"', 1) + 1 : line.IndexOf(' ');
            if (end <= 0) end = line.Length;
            string tail = line.Substring(end);
            if (tail.StartsWith(": [") || (line[end - 1] == ':' && tail.StartsWith(" [")))
                end = tail.IndexOf(']') < 0 ? line.Length : end + tail.IndexOf(']') + 1;
            else if (tail.StartsWith("#"))
                end = tail.IndexOf(' ') < 0 ? line.Length : end + tail.IndexOf(' ');
            after = line.Substring(end).Trim();
            return line.Substring(0, end);
        }

        // Where t stands in a walk of the hierarchy: its sibling index at each level, its root's creation.
        static List<int> HierarchyKey(Transform t, List<GameObject> order)
        {
            var key = new List<int>();
            for (; t.parent != null; t = t.parent) key.Insert(0, TransformTree.Siblings(t).IndexOf(t));
            key.Insert(0, order.IndexOf(t.gameObject));
            return key;
        }

        static int CompareKeys(List<int> a, List<int> b)
        {
            for (int i = 0; i < a.Count && i < b.Count; ++i)
                if (a[i] != b[i]) return a[i].CompareTo(b[i]);
            return a.Count.CompareTo(b.Count);
        }

        // Where an object is on the screen: a UI object's place, else its world place seen by the main camera.
        static Vector2 ScreenPoint(GameObject go)
        {
            Vector3 screen = go.transform.position;
            Canvas canvas = go.GetComponentInParent<Canvas>();
            if ((canvas == null || canvas.renderMode == RenderMode.WorldSpace) && Camera.main != null)
                screen = Camera.main.WorldToScreenPoint(go.transform.position);
            return new Vector2(screen.x, screen.y);
        }

        // The UI object at a screen point, as the engine's raycast finds it: of the graphics that take the
        // pointer in screen-space canvases, the one drawn in front (higher canvas order, then later in the
        // hierarchy); null over the world.
        static GameObject ObjectAt(Vector2 point)
        {
            GameObject front = null;
            int frontOrder = 0;
            List<int> frontKey = null;
            var order = new List<GameObject>(Registry.SceneObjects());
            foreach (Graphic g in Object.FindObjectsOfType<Graphic>())
            {
                if (!g.raycastTarget || !g.isActiveAndEnabled || g.rectTransform == null) continue;
                Canvas canvas = g.GetComponentInParent<Canvas>();
                if (canvas == null || canvas.rootCanvas.renderMode == RenderMode.WorldSpace) continue;
                if (EventSystem.IgnoresPointer(g.transform)) continue;
                if (!RectTransformUtility.RectangleContainsScreenPoint(g.rectTransform, point, null)) continue;
                int sorting = canvas.overrideSorting ? canvas.sortingOrder : canvas.rootCanvas.sortingOrder;
                List<int> key = HierarchyKey(g.transform, order);
                if (front != null && (sorting < frontOrder || (sorting == frontOrder && CompareKeys(key, frontKey) < 0))) continue;
                front = g.gameObject;
                frontOrder = sorting;
                frontKey = key;
            }
            return front;
        }

        // Where a command points: a screen point "x,y" and the UI object there, or an object (see Find)
        // that takes the command, at its place on the screen.
        static bool Aim(string target, Func<GameObject, bool> takes, out GameObject go, out Vector2 point)
        {
            string[] xy = target.Split(',');
            if (xy.Length == 2 && float.TryParse(xy[0], NumberStyles.Float, CultureInfo.InvariantCulture, out float x)
                && float.TryParse(xy[1], NumberStyles.Float, CultureInfo.InvariantCulture, out float y))
            {
                point = new Vector2(x, y);
                go = ObjectAt(point);
                return true;
            }
            go = Find(target, takes);
            point = go != null ? ScreenPoint(go) : Vector2.zero;
            if (go == null) Output.WriteLine("no active object named " + Unquote(target));
            return go != null;
        }

        // ---- commands ----

        static void Click(string target, PointerEventData.InputButton button = PointerEventData.InputButton.Left)
        {
            GameObject go = Find(target, o => ExecuteEvents.GetEventHandler<IPointerClickHandler>(o) != null || o.GetComponentInParent<Collider>() != null);
            target = Unquote(target);
            if (go == null && button != PointerEventData.InputButton.Left)
            {
                Output.WriteLine("no active object named " + target);
                return;
            }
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
            Vector2 screen = ScreenPoint(go);
            mousePosition = new Vector3(screen.x, screen.y, 0f);

            var data = new PointerEventData(EventSystem.current)
            {
                button = button,
                position = mousePosition,
                pointerPressRaycast = new RaycastResult { gameObject = go }
            };
            ExecuteEvents.ExecuteHierarchy(go, data, ExecuteEvents.pointerDownHandler);
            ExecuteEvents.ExecuteHierarchy(go, data, ExecuteEvents.pointerUpHandler);
            GameObject clicked = ExecuteEvents.ExecuteHierarchy(go, data, ExecuteEvents.pointerClickHandler);
            if (clicked != null)
            {
                Selectable selectable = clicked.GetComponent<Selectable>();
                if (selectable != null && EventSystem.current != null && button == PointerEventData.InputButton.Left)
                    EventSystem.current.SetSelectedGameObject(clicked);
                return;
            }
            // Not a UI control: an object with a collider gets the mouse messages, as the engine sends them
            // for the left button.
            Collider collider = go.GetComponentInParent<Collider>();
            if (collider != null && collider.enabled && button == PointerEventData.InputButton.Left)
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
            string field = NextTarget(rest, out string text);
            GameObject go = Find(field, o => o.GetComponentInChildren<InputField>() != null || o.GetComponentInChildren<TMP_InputField>() != null);
            field = Unquote(field);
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

        // hover <object or x,y>: the pointer moves there. The objects it leaves get pointer exit, those it
        // comes over pointer enter, as the engine sends them; the parents it stays over get neither.
        // Without a target the pointer leaves every object.
        static void Hover(string target)
        {
            GameObject go = null;
            Vector2 point = mousePosition;
            if (target.Length > 0 && !Aim(target, o => ExecuteEvents.GetEventHandler<IPointerEnterHandler>(o) != null, out go, out point)) return;
            mousePosition = new Vector3(point.x, point.y, 0f);
            var data = new PointerEventData(EventSystem.current) { position = point };
            var over = new List<GameObject>();
            for (Transform t = go != null ? go.transform : null; t != null; t = t.parent) over.Add(t.gameObject);
            foreach (GameObject left in hovered.ToArray())
                if (left != null && !over.Contains(left)) ExecuteEvents.Execute(left, data, ExecuteEvents.pointerExitHandler);
            foreach (GameObject entered in over)
                if (!hovered.Contains(entered)) ExecuteEvents.Execute(entered, data, ExecuteEvents.pointerEnterHandler);
            hovered.Clear();
            hovered.AddRange(over);
        }

        // drag <object> <object or x,y>: the press on the first object and the move to the second, or to the
        // screen point, where the pointer lets go. The engine's drag goes to the first object up from the
        // pressed one that takes drag moves; the drop to what is under the pointer, bubbling up; then the drag ends.
        static void Drag(string rest)
        {
            string source = NextTarget(rest, out string target);
            GameObject pressed = Find(source, o => ExecuteEvents.GetEventHandler<IDragHandler>(o) != null);
            if (pressed == null)
            {
                Output.WriteLine("no active object named " + Unquote(source));
                return;
            }
            GameObject dragged = ExecuteEvents.GetEventHandler<IDragHandler>(pressed);
            if (dragged == null || EventSystem.IgnoresPointer(pressed.transform))
            {
                Output.WriteLine(Unquote(source) + " cannot be dragged");
                return;
            }
            if (target.Length == 0)
            {
                Output.WriteLine("drag needs where to let go: an object or a screen point x,y");
                return;
            }
            if (!Aim(target, o => ExecuteEvents.GetEventHandler<IDropHandler>(o) != null, out GameObject over, out Vector2 point)) return;
            var data = new PointerEventData(EventSystem.current)
            {
                button = PointerEventData.InputButton.Left,
                position = ScreenPoint(pressed),
                pointerDrag = dragged,
                pointerPressRaycast = new RaycastResult { gameObject = pressed }
            };
            ExecuteEvents.Execute(dragged, data, ExecuteEvents.beginDragHandler);
            data.position = point;
            mousePosition = new Vector3(point.x, point.y, 0f);
            ExecuteEvents.Execute(dragged, data, ExecuteEvents.dragHandler);
            if (over != null) ExecuteEvents.ExecuteHierarchy(over, data, ExecuteEvents.dropHandler);
            ExecuteEvents.Execute(dragged, data, ExecuteEvents.endDragHandler);
        }

        // set <slider> <value>: the slider's handle moved to that value.
        static void Set(string rest)
        {
            string name = NextTarget(rest, out string text);
            GameObject go = Find(name, o => o.GetComponent<Slider>() != null);
            Slider slider = go != null ? go.GetComponent<Slider>() : null;
            if (slider == null || !slider.isActiveAndEnabled || !slider.IsInteractable())
                Output.WriteLine(Unquote(name) + " is not a slider that can be moved");
            else if (!float.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out float value))
                Output.WriteLine("set needs a number: " + text);
            else
                slider.value = value;
        }

        // choose <dropdown> <option>: the dropdown opened and the option of that text clicked.
        static void Choose(string rest)
        {
            string name = NextTarget(rest, out string text);
            GameObject go = Find(name, o => o.GetComponent<Dropdown>() != null);
            Dropdown dropdown = go != null ? go.GetComponent<Dropdown>() : null;
            if (dropdown == null || !dropdown.isActiveAndEnabled || !dropdown.IsInteractable())
            {
                Output.WriteLine(Unquote(name) + " is not a dropdown that can be opened");
                return;
            }
            int index = dropdown.options.FindIndex(o => o.text == text);
            if (index < 0) Output.WriteLine(Unquote(name) + " has no option " + text + " (" + string.Join(", ", dropdown.options.ConvertAll(o => o.text)) + ")");
            else dropdown.value = index;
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

        // The label of a control: its visible texts below it, in order ("1 | Ally | 90 / 100").
        static string Label(Transform t)
        {
            List<string> texts = Texts(t);
            return texts.Count > 0 ? string.Join(" | ", texts) : null;
        }

        static List<string> Texts(Transform t)
        {
            var texts = new List<string>();
            foreach (Graphic g in t.GetComponentsInChildren<Graphic>())
            {
                string s = g is Text text ? text.text : g is TMP_Text tmp ? tmp.text : null;
                if (Visible(g) && !string.IsNullOrWhiteSpace(s)) texts.Add(OneLine(s));
            }
            return texts;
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
            // A drawn texture (a map) shows by name with the part of it in view: x, y, width x height.
            RawImage raw = t.GetComponent<RawImage>();
            if (Visible(raw) && raw.texture != null)
                return "image " + t.name + ": " + raw.texture.name + " (" + string.Format(CultureInfo.InvariantCulture,
                    "{0:0.###}, {1:0.###}, {2:0.###} x {3:0.###}", raw.uvRect.x, raw.uvRect.y, raw.uvRect.width, raw.uvRect.height) + ")";
            Text text = t.GetComponent<Text>();
            if (Visible(text) && !string.IsNullOrWhiteSpace(text.text)) return "\"" + OneLine(text.text) + "\"";
            TMP_Text tmp = t.GetComponent<TMP_Text>();
            if (Visible(tmp) && !string.IsNullOrWhiteSpace(tmp.text)) return "\"" + OneLine(tmp.text) + "\"";
            return null;
        }

        static string Disabled(Selectable s) => s.IsInteractable() ? "" : " (not interactable)";
    }
}
