/*
 * Keeps Unity's developer console and Mirror's GUIConsole hidden unless the stored preference
 * turns them on. Install runs before the first scene loads, hooks the log callback and creates a
 * persistent Runner. Apply pushes the current preference to the console flag and to every
 * GUIConsole. Runner applies it again after each scene load and hides the developer console in
 * every LateUpdate while the preference is off.
 */
using Mirror;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace ElriTec
{
    /// <summary>
    /// Mirror and Unity runtime messages are indispensable for diagnosis, but
    /// exposing Mirror's source-origin console by default is not player-facing.
    /// The preference can keep full diagnostics visible for tests.
    /// </summary>
    public static class WTTechnicalMessages
    {
        public const string PrefsKey = "WT.TechnicalMessages";

        /// <summary>
        /// Read from PlayerPrefs on every access: a missing key means off, and only the stored
        /// value 1 means on.
        /// </summary>
        public static bool Enabled => PlayerPrefs.GetInt(PrefsKey, 0) == 1;

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        private static void Install()
        {
            // Removing the handler before adding it keeps it from being registered twice if
            // Install runs again.
            Application.logMessageReceived -= KeepHidden;
            Application.logMessageReceived += KeepHidden;

            GameObject go = new GameObject("WT Technical Messages");
            Object.DontDestroyOnLoad(go);
            go.AddComponent<Runner>();
            Apply();
        }

        public static void SetEnabled(bool value)
        {
            PlayerPrefs.SetInt(PrefsKey, value ? 1 : 0);
            // Save writes the preference out immediately instead of waiting for the normal flush
            // at quit.
            PlayerPrefs.Save();
            Apply();
        }

        public static void Apply()
        {
            Debug.developerConsoleVisible = Enabled;

            // Inactive consoles are included, so one that is activated later already has the right
            // enabled state.
            GUIConsole[] consoles = Object.FindObjectsByType<GUIConsole>(FindObjectsInactive.Include, FindObjectsSortMode.None);
            for (int i = 0; i < consoles.Length; ++i)
                if (consoles[i] != null)
                    consoles[i].enabled = Enabled;
        }

        private static void KeepHidden(string message, string stackTrace, LogType type)
        {
            // Runs on every log message, so an error logged while the preference is off cannot
            // leave the console showing.
            if (!Enabled)
                Debug.developerConsoleVisible = false;
        }

        private sealed class Runner : MonoBehaviour
        {
            private void OnEnable()
            {
                // Removing the handler before adding it avoids a double subscription when the
                // component is re-enabled.
                SceneManager.sceneLoaded -= OnSceneLoaded;
                SceneManager.sceneLoaded += OnSceneLoaded;
            }

            private void OnDisable()
            {
                SceneManager.sceneLoaded -= OnSceneLoaded;
            }

            private void OnSceneLoaded(Scene scene, LoadSceneMode mode)
            {
                Apply();
            }

            private void LateUpdate()
            {
                if (!Enabled && Debug.developerConsoleVisible)
                    Debug.developerConsoleVisible = false;
            }
        }
    }
}
