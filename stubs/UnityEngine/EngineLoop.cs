// Stand-in for the engine: the frame loop that the program runs, and the calls the start and the tests use
// to boot the game, run frames and reset the engine between runs.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public static class EngineLoop
    {
        static bool s_Booted;
        static bool s_QuitRequested;

        // Game time per frame; every frame takes exactly this step, so runs repeat.
        public static float FrameStep { get; set; } = 1f / 30f;

        public static bool Booted => s_Booted;
        public static bool QuitRequested => s_QuitRequested;

        // Hooks for other stand-ins (kept across Reset): after the frame's scene loads and Start calls,
        // before FixedUpdate; and after LateUpdate, before the end-of-frame work.
        public static event Action earlyUpdate;
        public static event Action lateUpdate;

        // Boots the game (its [RuntimeInitializeOnLoadMethod] methods, the first scene), then runs frames
        // and hands each console line to the console device until it answers false (`quit`), the game
        // quits, or input ends.
        public static int Run(TextReader input) => Run(input, null);

        public static int Run(TextReader input, string firstScene)
        {
            Boot(firstScene);
            Frame();
            string line;
            while (!s_QuitRequested && (line = input.ReadLine()) != null)
            {
                if (!ConsoleDevice.Execute(line))
                    break;
                Frame();
            }
            Shutdown();
            return 0;
        }

        // Starts the game as the engine does: the [RuntimeInitializeOnLoadMethod] methods of the game
        // assembly (the one named "Game" unless given) in the engine's order, around the first scene:
        // firstScene, else the first scene registered with SceneManager.RegisterScene. A booted engine is
        // reset first.
        public static void Boot(string firstScene = null, Assembly gameAssembly = null)
        {
            if (s_Booted) Reset();
            s_Booted = true;
            Dictionary<RuntimeInitializeLoadType, List<MethodInfo>> init = InitMethods(gameAssembly ?? FindGameAssembly());
            Scene scene = SceneManager.CreateFirst(firstScene ?? SceneManager.FirstRegisteredScene ?? "Main");
            CallInit(init, RuntimeInitializeLoadType.SubsystemRegistration);
            CallInit(init, RuntimeInitializeLoadType.AfterAssembliesLoaded);
            CallInit(init, RuntimeInitializeLoadType.BeforeSplashScreen);
            CallInit(init, RuntimeInitializeLoadType.BeforeSceneLoad);
            SceneManager.Build(scene, LoadSceneMode.Single);
            CallInit(init, RuntimeInitializeLoadType.AfterSceneLoad);
        }

        // One frame: time advances a step; pending scene loads; Start; FixedUpdate (as many fixed steps as
        // fit); Update; Invoke calls and coroutines; LateUpdate; end-of-frame coroutines; due Destroys.
        public static void Frame()
        {
            Time.Advance(FrameStep);
            ConsoleDevice.BeginFrame();
            SceneManager.RunPending();
            Lifecycle.RunStarts();
            Hook(earlyUpdate);
            int steps = 0;
            while (Time.s_FixedTime + Time.fixedDeltaTime <= Time.s_Time + 1e-5f && steps++ < 10)
            {
                Time.s_FixedTime += Time.fixedDeltaTime;
                Time.inFixedTimeStep = true;
                try
                {
                    Lifecycle.RunMessage(Messages.FixedUpdate);
                }
                finally
                {
                    Time.inFixedTimeStep = false;
                }
            }
            if (steps > 10) Time.s_FixedTime = Time.s_Time;
            Lifecycle.RunStarts();
            Lifecycle.RunMessage(Messages.Update);
            Coroutines.RunUpdate();
            Lifecycle.RunMessage(Messages.LateUpdate);
            Hook(lateUpdate);
            Coroutines.RunEndOfFrame();
            Lifecycle.RunDestroys();
            ConsoleDevice.EndFrame();
        }

        // Runs frames until that much game time has passed (at least one frame).
        public static void RunFor(float seconds)
        {
            int frames = Math.Max(1, (int)Math.Ceiling(seconds / FrameStep - 1e-4));
            for (int i = 0; i < frames; i++) Frame();
        }

        // Builds an asset (a prefab): game objects made inside build stay outside every scene and are never
        // sent messages; Instantiate makes live copies of them.
        public static T BuildPrefab<T>(Func<T> build)
        {
            Registry.AssetDepth++;
            try
            {
                return build();
            }
            finally
            {
                Registry.AssetDepth--;
            }
        }

        // The program's end: OnApplicationQuit, Application.quitting, then every object is destroyed
        // (OnDisable, OnDestroy) and the player preferences are written.
        public static void Shutdown()
        {
            Lifecycle.RunMessage(Messages.OnApplicationQuit);
            Application.RaiseQuitting();
            Lifecycle.Clear();
            PlayerPrefs.Flush();
            s_Booted = false;
        }

        // Back to a fresh engine: every object destroyed but the assets, scenes, time, coroutines, the random seed,
        // and the scene events cleared. Registered scene builders, resources and the hooks stay.
        public static void Reset()
        {
            Lifecycle.Clear();
            Coroutines.Clear();
            ConsoleDevice.Reset();
            SceneManager.Reset();
            Registry.Clear();
            Resources.Reset();
            Time.Reset();
            Random.InitState(Random.DefaultSeed);
            PlayerPrefs.Flush();
            Application.ClearQuitting();
            s_QuitRequested = false;
            s_Booted = false;
        }

        // For the console device: the root objects of every loaded scene, then of DontDestroyOnLoad.
        public static GameObject[] RootObjects()
        {
            List<GameObject> roots = new List<GameObject>();
            foreach (Scene scene in SceneManager.AllLoaded()) roots.AddRange(scene.GetRootGameObjects());
            return roots.ToArray();
        }

        internal static void RequestQuit() { s_QuitRequested = true; }

        static void Hook(Action hook)
        {
            if (hook == null) return;
            foreach (Action h in hook.GetInvocationList())
            {
                try { h(); }
                catch (Exception e) { Debug.LogException(e); }
            }
        }

        static Assembly FindGameAssembly()
        {
            foreach (Assembly a in AppDomain.CurrentDomain.GetAssemblies())
                if (a.GetName().Name == "Game") return a;
            try
            {
                return Assembly.Load(new AssemblyName("Game"));
            }
            catch (FileNotFoundException)
            {
                return null;
            }
        }

        static Dictionary<RuntimeInitializeLoadType, List<MethodInfo>> InitMethods(Assembly assembly)
        {
            Dictionary<RuntimeInitializeLoadType, List<MethodInfo>> result = new Dictionary<RuntimeInitializeLoadType, List<MethodInfo>>();
            if (assembly == null) return result;
            Type[] types;
            try
            {
                types = assembly.GetTypes();
            }
            catch (ReflectionTypeLoadException e)
            {
                types = e.Types.Where(t => t != null).ToArray();
            }
            const BindingFlags flags = BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
            foreach (Type t in types.OrderBy(t => t.MetadataToken))
            {
                if (t.IsGenericTypeDefinition) continue;
                foreach (MethodInfo m in t.GetMethods(flags).OrderBy(m => m.MetadataToken))
                {
                    RuntimeInitializeOnLoadMethodAttribute attr = m.GetCustomAttribute<RuntimeInitializeOnLoadMethodAttribute>();
                    if (attr == null || m.GetParameters().Length != 0 || m.IsGenericMethodDefinition) continue;
                    if (!result.TryGetValue(attr.loadType, out List<MethodInfo> list)) result[attr.loadType] = list = new List<MethodInfo>();
                    list.Add(m);
                }
            }
            return result;
        }

        static void CallInit(Dictionary<RuntimeInitializeLoadType, List<MethodInfo>> init, RuntimeInitializeLoadType phase)
        {
            if (!init.TryGetValue(phase, out List<MethodInfo> methods)) return;
            foreach (MethodInfo m in methods) Messages.Invoke(m, null, null);
        }
    }
}
