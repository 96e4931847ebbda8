// Stand-in for the engine: scenes. A scene is a name (and a path); loading one runs the builder that the
// start registered for that name (or builds nothing), then sends Awake/OnEnable to what it built and fires
// sceneLoaded. Asynchronous loads and unloads happen at the start of the next frame.
using System;
using System.Collections.Generic;
using System.IO;

namespace UnityEngine.SceneManagement
{
    public enum LoadSceneMode { Single = 0, Additive = 1 }

    // The engine's scene handle: an opaque number.
    public struct SceneHandle : IEquatable<SceneHandle>
    {
        readonly int m_Value;
        SceneHandle(int value) { m_Value = value; }

        public static implicit operator int(SceneHandle h) => h.m_Value;
        public static explicit operator SceneHandle(int value) => new SceneHandle(value);
        public static bool operator ==(SceneHandle a, SceneHandle b) => a.m_Value == b.m_Value;
        public static bool operator !=(SceneHandle a, SceneHandle b) => a.m_Value != b.m_Value;
        public bool Equals(SceneHandle o) => m_Value == o.m_Value;
        public override bool Equals(object o) => o is SceneHandle h && Equals(h);
        public override int GetHashCode() => m_Value;
        public override string ToString() => m_Value.ToString();
    }

    internal sealed class SceneData
    {
        internal int handle;
        internal string name;
        internal string path;
        internal bool isLoaded;
        internal bool unloading;
        internal readonly List<Transform> roots = new List<Transform>();
    }

    public struct Scene : IEquatable<Scene>
    {
        readonly SceneData m_Data;

        internal Scene(SceneData data) { m_Data = data; }
        internal SceneData data => m_Data;

        public SceneHandle handle => (SceneHandle)(m_Data?.handle ?? 0);
        public string name => m_Data?.name;
        public string path => m_Data?.path;
        public bool isLoaded => m_Data != null && m_Data.isLoaded;

        public bool IsValid() => m_Data != null && (m_Data.isLoaded || m_Data.unloading);

        public GameObject[] GetRootGameObjects()
        {
            List<GameObject> list = new List<GameObject>();
            GetRootGameObjects(list);
            return list.ToArray();
        }

        /// <summary>
        /// A default Scene with no data gives an empty list here, and an unloaded scene is still
        /// read. Unity throws ArgumentException when asked for the roots of a scene that is not
        /// loaded.
        /// </summary>
        public void GetRootGameObjects(List<GameObject> rootGameObjects)
        {
            rootGameObjects.Clear();
            if (m_Data == null) return;
            foreach (Transform t in m_Data.roots)
                if (!t.m_Destroyed) rootGameObjects.Add(t.m_GameObject);
        }

        public static bool operator ==(Scene a, Scene b) => a.m_Data == b.m_Data;
        public static bool operator !=(Scene a, Scene b) => a.m_Data != b.m_Data;
        public bool Equals(Scene o) => m_Data == o.m_Data;
        public override bool Equals(object o) => o is Scene s && Equals(s);
        public override int GetHashCode() => m_Data?.handle ?? 0;
    }

    public static class SceneManager
    {
        sealed class Builder
        {
            public string name;
            public string path;
            public Action build;
        }

        sealed class PendingOp
        {
            public AsyncOperation op;
            public string load;
            public LoadSceneMode mode;
            public SceneData unload;
        }

        static readonly List<Builder> s_Builders = new List<Builder>();
        static readonly List<SceneData> s_Loaded = new List<SceneData>();
        static readonly List<PendingOp> s_Pending = new List<PendingOp>();
        static SceneData s_Active;
        static SceneData s_DontDestroy;
        static SceneData s_Building;
        static int s_NextHandle;

        public static event Action<Scene, LoadSceneMode> sceneLoaded;
        public static event Action<Scene> sceneUnloaded;
        public static event Action<Scene, Scene> activeSceneChanged;

        // ---- for the start: the scene builders ----

        // Registers the code that builds a scene. nameOrPath is a scene name ("Frontend") or a path
        // ("Assets/Scenes/Frontend.unity"); either way the scene is found by its name. The first scene
        // registered is the one the program starts with. Registering a name again replaces its builder.
        public static void RegisterScene(string nameOrPath, Action build)
        {
            string name = NameOf(nameOrPath);
            Builder b = FindBuilder(name);
            if (b == null)
            {
                b = new Builder { name = name };
                s_Builders.Add(b);
            }
            b.path = nameOrPath.Contains("/") ? nameOrPath : b.path ?? nameOrPath;
            b.build = build;
        }

        // The first scene registered, or null when none is.
        public static string FirstRegisteredScene => s_Builders.Count > 0 ? s_Builders[0].name : null;

        public static void ClearRegisteredScenes() { s_Builders.Clear(); }

        // ---- the engine's API ----

        public static int sceneCount => s_Loaded.Count;

        public static Scene GetActiveScene() => new Scene(s_Active);

        public static bool SetActiveScene(Scene scene)
        {
            SceneData data = scene.data;
            if (data == null || !data.isLoaded || data == s_DontDestroy) return false;
            SetActive(data);
            return true;
        }

        public static Scene GetSceneAt(int index) => new Scene(s_Loaded[index]);

        public static Scene GetSceneByName(string name)
        {
            foreach (SceneData s in s_Loaded)
                if (s.name == name || s.path == name) return new Scene(s);
            return new Scene();
        }

        public static Scene GetSceneByPath(string scenePath)
        {
            foreach (SceneData s in s_Loaded)
                if (s.path == scenePath) return new Scene(s);
            string name = NameOf(scenePath);
            // This fallback lets a path such as "Assets/Scenes/Frontend.unity" find a scene that
            // was loaded under a bare name. Unity's GetSceneByPath matches only the scene's asset
            // path.
            foreach (SceneData s in s_Loaded)
                if (s.name == name && !s.path.Contains("/")) return new Scene(s);
            return new Scene();
        }

        public static void LoadScene(string sceneName) => LoadScene(sceneName, LoadSceneMode.Single);

        // The engine finishes a synchronous load at the start of the next frame as well.
        public static void LoadScene(string sceneName, LoadSceneMode mode) => LoadSceneAsync(sceneName, mode);

        public static AsyncOperation LoadSceneAsync(string sceneName) => LoadSceneAsync(sceneName, LoadSceneMode.Single);

        /// <summary>
        /// Any name loads here. An unknown scene becomes an empty scene, with a warning only when
        /// some builder is registered. For a scene not in the build settings, Unity logs an error
        /// and returns null.
        /// </summary>
        public static AsyncOperation LoadSceneAsync(string sceneName, LoadSceneMode mode)
        {
            PendingOp p = new PendingOp { op = new AsyncOperation(), load = sceneName, mode = mode };
            s_Pending.Add(p);
            return p.op;
        }

        public static AsyncOperation UnloadSceneAsync(string sceneName) => UnloadSceneAsync(GetSceneByName(sceneName));

        public static AsyncOperation UnloadSceneAsync(Scene scene)
        {
            SceneData data = scene.data;
            // Unloading the only loaded scene is accepted here and leaves no scene loaded. Unity
            // refuses to unload the last loaded scene and logs an error.
            if (data == null || !data.isLoaded || data == s_DontDestroy) return null;
            PendingOp p = new PendingOp { op = new AsyncOperation(), unload = data };
            s_Pending.Add(p);
            return p.op;
        }

        public static void MoveGameObjectToScene(GameObject go, Scene scene)
        {
            SceneData data = scene.data;
            // A null game object, an invalid scene or an unloaded scene makes this return
            // silently. Unity throws ArgumentException in those cases.
            if (go == null || data == null || !data.isLoaded) return;
            if (go.m_Transform.m_Parent != null)
            {
                Debug.LogError("Gameobject is not a root in a scene");
                return;
            }
            TransformTree.Detach(go.m_Transform);
            TransformTree.SetSceneOf(go.m_Transform, data, false);
            data.roots.Add(go.m_Transform);
        }

        // ---- inside the stand-in ----

        // Where a new game object goes: the scene being built, else the active scene.
        internal static SceneData TargetScene()
        {
            if (s_Building != null) return s_Building;
            if (s_Active == null) SetActive(NewScene("Untitled", "Untitled"));
            return s_Active;
        }

        internal static void MoveToDontDestroyOnLoad(GameObject go)
        {
            if (s_DontDestroy == null) s_DontDestroy = new SceneData { handle = -1, name = "DontDestroyOnLoad", path = "", isLoaded = true };
            if (go.m_Scene == s_DontDestroy) return;
            TransformTree.Detach(go.m_Transform);
            TransformTree.SetSceneOf(go.m_Transform, s_DontDestroy, false);
            s_DontDestroy.roots.Add(go.m_Transform);
        }

        // Loads a scene now (pending loads at a frame's start).
        internal static Scene LoadNow(string nameOrPath, LoadSceneMode mode)
        {
            if (mode == LoadSceneMode.Single)
                foreach (SceneData old in s_Loaded.ToArray()) UnloadNow(old);
            SceneData scene = Create(nameOrPath);
            if (mode == LoadSceneMode.Single || s_Active == null) SetActive(scene);
            Build(scene, mode);
            return new Scene(scene);
        }

        // The program's first scene: made loaded and active before the BeforeSceneLoad methods run
        // (what they create lands in it), then built.
        internal static Scene CreateFirst(string nameOrPath)
        {
            SceneData scene = Create(nameOrPath);
            SetActive(scene);
            return new Scene(scene);
        }

        internal static void Build(Scene s, LoadSceneMode mode) => Build(s.data, mode);

        static SceneData Create(string nameOrPath)
        {
            string name = NameOf(nameOrPath);
            Builder b = FindBuilder(name);
            return NewScene(name, nameOrPath.Contains("/") ? nameOrPath : b?.path ?? nameOrPath);
        }

        static void Build(SceneData scene, LoadSceneMode mode)
        {
            Builder b = FindBuilder(scene.name);
            if (b == null && s_Builders.Count > 0) Debug.LogWarning("Scene '" + scene.name + "' has no builder registered; it loads empty.");
            SceneData outer = s_Building;
            s_Building = scene;
            Lifecycle.Suspend();
            try
            {
                b?.build?.Invoke();
            }
            catch (Exception e)
            {
                Debug.LogException(e);
            }
            finally
            {
                s_Building = outer;
                Lifecycle.Resume();
            }
            Action<Scene, LoadSceneMode> handler = sceneLoaded;
            if (handler != null)
                foreach (Action<Scene, LoadSceneMode> h in handler.GetInvocationList())
                    Safe(() => h(new Scene(scene), mode));
        }

        internal static void UnloadNow(SceneData scene)
        {
            if (!scene.isLoaded) return;
            scene.unloading = true;
            foreach (Transform root in scene.roots.ToArray())
            {
                GameObject go = root.m_GameObject;
                if ((go.hideFlags & HideFlags.DontSave) == HideFlags.DontSave) MoveToDontDestroyOnLoad(go);
                else Lifecycle.DestroyNow(go);
            }
            scene.roots.Clear();
            scene.isLoaded = false;
            s_Loaded.Remove(scene);
            if (s_Active == scene) SetActive(s_Loaded.Count > 0 ? s_Loaded[0] : null);
            Action<Scene> handler = sceneUnloaded;
            if (handler != null)
                foreach (Action<Scene> h in handler.GetInvocationList())
                    Safe(() => h(new Scene(scene)));
            scene.unloading = false;
        }

        // At a frame's start: the loads and unloads asked for since the last frame.
        internal static void RunPending()
        {
            foreach (PendingOp p in s_Pending.ToArray())
            {
                s_Pending.Remove(p);
                if (p.unload != null) UnloadNow(p.unload);
                else LoadNow(p.load, p.mode);
                p.op.Complete();
            }
        }

        internal static IEnumerable<Scene> AllLoaded()
        {
            foreach (SceneData s in s_Loaded.ToArray()) yield return new Scene(s);
            if (s_DontDestroy != null) yield return new Scene(s_DontDestroy);
        }

        internal static void Reset()
        {
            s_Loaded.Clear();
            s_Pending.Clear();
            s_Active = null;
            s_DontDestroy = null;
            s_Building = null;
            sceneLoaded = null;
            sceneUnloaded = null;
            activeSceneChanged = null;
        }

        static SceneData NewScene(string name, string path)
        {
            SceneData s = new SceneData { handle = ++s_NextHandle, name = name, path = path, isLoaded = true };
            s_Loaded.Add(s);
            return s;
        }

        static void SetActive(SceneData scene)
        {
            if (s_Active == scene) return;
            SceneData previous = s_Active;
            s_Active = scene;
            Action<Scene, Scene> handler = activeSceneChanged;
            if (handler != null && scene != null)
                foreach (Action<Scene, Scene> h in handler.GetInvocationList())
                    Safe(() => h(new Scene(previous), new Scene(scene)));
        }

        static Builder FindBuilder(string name)
        {
            foreach (Builder b in s_Builders)
                if (b.name == name) return b;
            return null;
        }

        static string NameOf(string nameOrPath)
        {
            string file = nameOrPath.Replace('\\', '/');
            int slash = file.LastIndexOf('/');
            if (slash >= 0) file = file.Substring(slash + 1);
            return file.EndsWith(".unity", StringComparison.OrdinalIgnoreCase) ? file.Substring(0, file.Length - 6) : file;
        }

        static void Safe(Action a)
        {
            try { a(); }
            catch (Exception e) { Debug.LogException(e); }
        }
    }
}
