// Stand-in for the engine: Resources, reading the game's data folder `Resources/` at the repository root
// (or where WT_RESOURCES_PATH points). A text file is a TextAsset; a JSON file {"type": "<full class name>",
// ...fields...} is an asset of that class (asset references written "@<resource path>"); an asset's name is
// its file name. The start can register objects it builds in code (prefabs) under a resource path; a
// reference to such a path read before it was registered is filled in when it is.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.Json;

namespace UnityEngine
{
    public class TextAsset : Object
    {
        readonly byte[] m_Bytes;

        public TextAsset() : this("") { }
        public TextAsset(string text) { m_Bytes = System.Text.Encoding.UTF8.GetBytes(text ?? ""); }
        internal TextAsset(byte[] bytes) { m_Bytes = bytes; }

        public string text => System.Text.Encoding.UTF8.GetString(m_Bytes);
        public byte[] bytes => m_Bytes;
        public override string ToString() => text;
    }

    public static class Resources
    {
        static readonly Dictionary<string, Object> s_Registered = new Dictionary<string, Object>(StringComparer.Ordinal);
        static readonly Dictionary<string, Object> s_Loaded = new Dictionary<string, Object>(StringComparer.Ordinal);
        static readonly HashSet<Object> s_LoadedSet = new HashSet<Object>();
        static readonly Dictionary<string, Type> s_Types = new Dictionary<string, Type>(StringComparer.Ordinal);
        static string s_Root;

        // The data folder: WT_RESOURCES_PATH, else `Resources` beside Game.sln, found upwards from the current
        // directory or the program's folder.
        public static string RootPath
        {
            get
            {
                if (s_Root != null) return s_Root;
                string env = Environment.GetEnvironmentVariable("WT_RESOURCES_PATH");
                if (!string.IsNullOrEmpty(env)) return s_Root = Path.GetFullPath(env);
                foreach (string start in new[] { Directory.GetCurrentDirectory(), AppContext.BaseDirectory })
                    for (DirectoryInfo d = new DirectoryInfo(start); d != null; d = d.Parent)
                        if (File.Exists(Path.Combine(d.FullName, "Game.sln"))) return s_Root = Path.Combine(d.FullName, "Resources");
                return s_Root = Path.Combine(Directory.GetCurrentDirectory(), "Resources");
            }
        }

        // For the start: an object built in code (a prefab, a placeholder) answers Load at that path.
        public static void Register(string path, Object asset)
        {
            path = Normalize(path);
            s_Registered[path] = asset;
            // Assets read before this path was answered get their references now.
            if (s_Waiting.TryGetValue(path, out List<KeyValuePair<Object, string>> waiting))
            {
                s_Waiting.Remove(path);
                foreach (KeyValuePair<Object, string> entry in waiting)
                    if (Object.IsAlive(entry.Key)) Fill(entry.Key, entry.Value);
            }
        }

        // Assets whose "@path" references named a path nothing answered yet (e.g. a prefab the start
        // registers after the data was read), by that path.
        static readonly Dictionary<string, List<KeyValuePair<Object, string>>> s_Waiting = new Dictionary<string, List<KeyValuePair<Object, string>>>(StringComparer.Ordinal);
        static KeyValuePair<Object, string> s_Filling;

        internal static void NoteUnanswered(string path)
        {
            if (s_Filling.Key == null) return;
            path = Normalize(path);
            if (!s_Waiting.TryGetValue(path, out List<KeyValuePair<Object, string>> waiting))
                s_Waiting[path] = waiting = new List<KeyValuePair<Object, string>>();
            if (!waiting.Exists(e => ReferenceEquals(e.Key, s_Filling.Key))) waiting.Add(s_Filling);
        }

        public static T Load<T>(string path) where T : Object => (T)Load(path, typeof(T));

        public static Object Load(string path) => Load(path, typeof(Object));

        public static Object Load(string path, Type systemTypeInstance)
        {
            path = Normalize(path);
            if (s_Registered.TryGetValue(path, out Object registered) && Object.IsAlive(registered))
            {
                if (systemTypeInstance.IsInstanceOfType(registered)) return registered;
                // A prefab answers a component-typed load with its component, as in the engine.
                if (registered is GameObject prefab && typeof(Component).IsAssignableFrom(systemTypeInstance))
                {
                    Component c = prefab.GetComponent(systemTypeInstance);
                    if (c != null) return c;
                }
            }
            foreach (string file in FilesFor(path))
            {
                Object asset = LoadFile(file, systemTypeInstance);
                if (asset != null) return asset;
            }
            return null;
        }

        public static T[] LoadAll<T>(string path) where T : Object
        {
            string folder = Normalize(path);
            List<KeyValuePair<string, T>> found = new List<KeyValuePair<string, T>>();
            foreach (KeyValuePair<string, Object> r in s_Registered)
                if (Object.IsAlive(r.Value) && r.Value is T t && InFolder(r.Key, folder)) found.Add(new KeyValuePair<string, T>(r.Key, t));
            string dir = Path.Combine(RootPath, folder);
            if (Directory.Exists(dir))
            {
                foreach (string file in Directory.GetFiles(dir, "*", SearchOption.AllDirectories).OrderBy(f => f, StringComparer.Ordinal))
                {
                    if (file.EndsWith(".meta", StringComparison.Ordinal)) continue;
                    if (LoadFile(file, typeof(T)) is T t) found.Add(new KeyValuePair<string, T>(file, t));
                }
            }
            return found.Select(kv => kv.Value).Distinct().ToArray();
        }

        // The engine's built-in resources (its default font): a named blank object of the asked type.
        public static T GetBuiltinResource<T>(string path) where T : Object
        {
            string key = "builtin:" + typeof(T).FullName + ":" + path;
            if (s_Loaded.TryGetValue(key, out Object o) && Object.IsAlive(o)) return (T)o;
            T asset = (T)EngineSerializer.New(typeof(T));
            asset.name = Path.GetFileNameWithoutExtension(path);
            s_Loaded[key] = asset;
            s_LoadedSet.Add(asset);
            return asset;
        }

        // Everything loaded, including assets and inactive objects.
        public static T[] FindObjectsOfTypeAll<T>() where T : Object =>
            Registry.FindAll(typeof(T), true, true).Cast<T>().ToArray();

        // Assets (read from the data folder, or prefabs the start registered) outlive a reset.
        internal static void Reset()
        {
            foreach (string path in s_Registered.Where(r => !Object.IsAlive(r.Value)).Select(r => r.Key).ToList())
                s_Registered.Remove(path);
        }

        internal static bool IsLoadedAsset(Object o) => s_LoadedSet.Contains(o);

        static string Normalize(string path) => (path ?? "").Replace('\\', '/').Trim('/');

        static bool InFolder(string path, string folder) => folder.Length == 0 || path.StartsWith(folder + "/", StringComparison.Ordinal);

        static IEnumerable<string> FilesFor(string path)
        {
            string full = Path.Combine(RootPath, path);
            string dir = Path.GetDirectoryName(full);
            string name = Path.GetFileName(full);
            if (!Directory.Exists(dir)) return Array.Empty<string>();
            return Directory.GetFiles(dir, name + ".*")
                .Where(f => Path.GetFileNameWithoutExtension(f) == name && !f.EndsWith(".meta", StringComparison.Ordinal))
                .OrderBy(f => f.EndsWith(".json", StringComparison.Ordinal) ? 0 : 1).ThenBy(f => f, StringComparer.Ordinal);
        }

        // One asset per file and kind (text, or the JSON's class); the same instance on every load.
        static Object LoadFile(string file, Type wanted)
        {
            bool json = file.EndsWith(".json", StringComparison.OrdinalIgnoreCase);
            string typeName = json ? JsonTypeOf(file) : null;
            if (typeName == null || wanted == typeof(TextAsset))
            {
                if (!wanted.IsAssignableFrom(typeof(TextAsset))) return Placeholder(file, wanted);
                return Cached(file + "|text", () => new TextAsset(File.ReadAllBytes(file)), file);
            }
            Type type = FindType(typeName);
            if (type == null)
            {
                Debug.LogError("Resources: " + file + " names an unknown type '" + typeName + "'.");
                return null;
            }
            if (!wanted.IsAssignableFrom(type)) return null;
            return Cached(file, () => LoadJsonAsset(file, type), file);
        }

        // Art without a file the engine could read (images, sounds, models): a blank stand-in of the asked type.
        static Object Placeholder(string file, Type wanted)
        {
            if (wanted.IsAbstract || wanted == typeof(Object) || typeof(Component).IsAssignableFrom(wanted) || wanted == typeof(GameObject)) return null;
            if (typeof(ScriptableObject).IsAssignableFrom(wanted)) return null;
            return Cached(file + "|" + wanted.FullName, () => (Object)EngineSerializer.New(wanted), file);
        }

        static Object Cached(string key, Func<Object> make, string file)
        {
            if (s_Loaded.TryGetValue(key, out Object o) && Object.IsAlive(o)) return o;
            o = make();
            if (o == null) return null;
            o.name = Path.GetFileNameWithoutExtension(file);
            s_Loaded[key] = o;
            s_LoadedSet.Add(o);
            Finish(o, file);
            return o;
        }

        static readonly Dictionary<string, string> s_JsonTypes = new Dictionary<string, string>(StringComparer.Ordinal);

        // The "type" of a JSON asset file (null for plain JSON text), read once per file.
        static string JsonTypeOf(string file)
        {
            if (!s_JsonTypes.TryGetValue(file, out string type)) s_JsonTypes[file] = type = ReadJsonType(file);
            return type;
        }

        static string ReadJsonType(string file)
        {
            try
            {
                using (JsonDocument doc = JsonDocument.Parse(File.ReadAllText(file)))
                    return doc.RootElement.ValueKind == JsonValueKind.Object && doc.RootElement.TryGetProperty("type", out JsonElement t) && t.ValueKind == JsonValueKind.String
                        ? t.GetString() : null;
            }
            catch (JsonException e)
            {
                Debug.LogError("Resources: " + file + " is not valid JSON: " + e.Message);
                return null;
            }
        }

        static readonly Dictionary<Object, string> s_Unfilled = new Dictionary<Object, string>(ReferenceEqualityComparer.Instance);

        // The asset is cached before its fields are read, so references between assets (even circular) resolve.
        static Object LoadJsonAsset(string file, Type type)
        {
            Object asset = typeof(ScriptableObject).IsAssignableFrom(type)
                ? ScriptableObject.CreateUnawake(type)
                : (Object)EngineSerializer.New(type);
            if (asset != null) s_Unfilled[asset] = file;
            return asset;
        }

        static void Finish(Object asset, string file)
        {
            if (!s_Unfilled.Remove(asset)) return;
            Fill(asset, file);
            if (asset is ScriptableObject so) Messages.AwakeAsset(so);
        }

        static void Fill(Object asset, string file)
        {
            KeyValuePair<Object, string> outer = s_Filling;
            s_Filling = new KeyValuePair<Object, string>(asset, file);
            try
            {
                using (JsonDocument doc = JsonDocument.Parse(File.ReadAllText(file)))
                    EngineSerializer.FromJson(doc.RootElement, asset);
            }
            catch (Exception e) when (e is JsonException || e is InvalidOperationException || e is FormatException || e is ArgumentException)
            {
                Debug.LogError("Resources: " + file + ": " + e.Message);
            }
            finally { s_Filling = outer; }
        }

        static Type FindType(string fullName)
        {
            if (s_Types.TryGetValue(fullName, out Type t)) return t;
            foreach (Assembly a in AppDomain.CurrentDomain.GetAssemblies().OrderBy(a => a.GetName().Name == "Game" ? 0 : 1))
            {
                t = a.GetType(fullName);
                if (t != null) break;
            }
            s_Types[fullName] = t;
            return t;
        }
    }
}
