using Mirror;
using UnityEngine;

namespace quaviNix
{
    /// <summary>
    /// Keeps the object's name the same on clients as on the server. Player lookups go by name,
    /// so a client must not see the "(Clone)" name of a freshly spawned prefab.
    /// </summary>
    [DisallowMultipleComponent]
    public class NetworkName : NetworkBehaviour
    {
        [SyncVar(hook = nameof(OnNameChanged))] string syncedName = "";

        public override void OnStartServer()
        {
            base.OnStartServer();
            syncedName = name;
        }

        public override void OnStartClient()
        {
            base.OnStartClient();
            if (!string.IsNullOrEmpty(syncedName)) name = syncedName;
        }

        // A rename on the server, e.g. after loading a character, is picked up here.
        [ServerCallback]
        void Update()
        {
            if (syncedName != name) syncedName = name;
        }

        void OnNameChanged(string oldName, string newName)
        {
            if (!string.IsNullOrEmpty(newName)) name = newName;
        }
    }
}
