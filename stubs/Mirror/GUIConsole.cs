// Replacement for the networking library's on-screen log console (GUIConsole): it keeps the
// latest log messages and draws them in a box while it is enabled (the game switches it on and off).
using System.Collections.Generic;
using UnityEngine;

namespace Mirror
{
    public class GUIConsole : MonoBehaviour
    {
        const int Kept = 12;

        readonly Queue<string> lines = new Queue<string>();

        void Awake()
        {
            Application.logMessageReceived += OnLog;
        }

        void OnDestroy()
        {
            Application.logMessageReceived -= OnLog;
        }

        void OnLog(string message, string stackTrace, LogType type)
        {
            lines.Enqueue(type == LogType.Log ? message : type + ": " + message);
            while (lines.Count > Kept) lines.Dequeue();
        }

        void OnGUI()
        {
            if (lines.Count == 0) return;
            GUI.Box(new Rect(0, Screen.height - 20 * (lines.Count + 1), Screen.width, 20 * (lines.Count + 1)), string.Join("\n", lines));
        }
    }
}
