// Replacement for the networking library's hooks into the engine's frame: a hidden object that
// survives scene loads and, each frame, lets the transport deliver what arrived (Update) and at
// the frame's end calls the changed SyncVars' hooks and clears the dirty bits (LateUpdate).
using UnityEngine;

namespace Mirror
{
    internal sealed class NetworkLoop : MonoBehaviour
    {
        static NetworkLoop instance;

        internal static void Ensure()
        {
            if (instance != null)
                return;
            GameObject go = new GameObject("Network Loop");
            go.hideFlags = HideFlags.HideAndDontSave;
            DontDestroyOnLoad(go);
            instance = go.AddComponent<NetworkLoop>();
        }

        void Update()
        {
            NetworkServer.NetworkEarlyUpdate();
            NetworkClient.NetworkEarlyUpdate();
        }

        void LateUpdate()
        {
            SyncVarHooks.Detect();
            NetworkServer.NetworkLateUpdate();
        }
    }
}
