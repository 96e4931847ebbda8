// Replacement for the networking library's hooks into the engine's frame. Once per frame, before
// the game's FixedUpdate and Update, the transport delivers what arrived since the last frame; after
// LateUpdate the changed SyncVars' hooks run and the dirty bits are cleared.
using UnityEngine;

namespace Mirror
{
    internal static class NetworkLoop
    {
        static bool hooked;

        internal static void Ensure()
        {
            if (hooked)
                return;
            hooked = true;
            EngineLoop.earlyUpdate += EarlyUpdate;
            EngineLoop.lateUpdate += LateUpdate;
        }

        static void EarlyUpdate()
        {
            NetworkServer.NetworkEarlyUpdate();
            NetworkClient.NetworkEarlyUpdate();
        }

        static void LateUpdate()
        {
            SyncVarHooks.Detect();
            NetworkServer.NetworkLateUpdate();
        }
    }
}
