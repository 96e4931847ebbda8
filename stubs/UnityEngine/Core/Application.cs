// Stand-in for the engine: the application (its folders, version, platform, quitting, log event).
// dataPath and persistentDataPath are folders under a root that WT_APP_ROOT moves
// (default: "AppData" under the current directory).
using System;
using System.IO;

namespace UnityEngine
{
    public enum RuntimePlatform
    {
        OSXPlayer = 1, WindowsPlayer = 2, LinuxPlayer = 13, WebGLPlayer = 17
    }

    public enum SystemLanguage
    {
        English = 10, Polish = 27, Unknown = 42
    }

    public static class Application
    {
        public delegate void LogCallback(string condition, string stackTrace, LogType type);

        public static event LogCallback logMessageReceived;
        public static event Action quitting;

        public static bool isPlaying => true;
        // The program builds the editor's scenes and plays them as its play mode does.
        public static bool isEditor => true;
        // As the engine: true when the program was started with -batchmode.
        public static bool isBatchMode => Array.IndexOf(Environment.GetCommandLineArgs(), "-batchmode") >= 0;
        public static string version => "1.0";
        public static int targetFrameRate { get; set; } = -1;

        public static RuntimePlatform platform =>
            OperatingSystem.IsWindows() ? RuntimePlatform.WindowsPlayer :
            OperatingSystem.IsMacOS() ? RuntimePlatform.OSXPlayer : RuntimePlatform.LinuxPlayer;

        public static SystemLanguage systemLanguage =>
            System.Globalization.CultureInfo.CurrentUICulture.TwoLetterISOLanguageName == "pl" ? SystemLanguage.Polish : SystemLanguage.English;

        public static string dataPath => Folder("Data");
        public static string persistentDataPath => Folder("Persistent");

        // Ends the program's frame loop after the current frame.
        public static void Quit() { EngineLoop.RequestQuit(); }

        static string Folder(string name)
        {
            string root = Environment.GetEnvironmentVariable("WT_APP_ROOT");
            if (string.IsNullOrEmpty(root)) root = Path.Combine(Directory.GetCurrentDirectory(), "AppData");
            string path = Path.Combine(Path.GetFullPath(root), name);
            Directory.CreateDirectory(path);
            return path;
        }

        internal static void RaiseLog(string condition, string stackTrace, LogType type)
        {
            LogCallback handler = logMessageReceived;
            if (handler == null) return;
            try { handler(condition, stackTrace, type); }
            catch (Exception e) { Console.Error.WriteLine("Exception in a log handler: " + e); }
        }

        internal static void RaiseQuitting()
        {
            try { quitting?.Invoke(); }
            catch (Exception e) { Debug.LogException(e); }
        }

        internal static void ClearQuitting() { quitting = null; }
    }
}
