// Replacement for the networking library's NetworkIdentity: gives a GameObject its network id and
// carries its server/client/owner state. Server and client share this process, so one object is
// both the server's and the client's copy: the server sets isServer when it spawns it, the client
// sets isClient (and isOwned / isLocalPlayer) when the spawn message reaches it.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Mirror
{
    public sealed class NetworkIdentity : MonoBehaviour
    {
        // Set by the editor for objects saved in a scene; only carried in spawn messages here.
        public ulong sceneId;
        // Set for prefabs (as the editor does); spawn messages and the client's prefab table use it.
        public uint assetId;

        public uint netId { get; internal set; }
        public bool isServer { get; internal set; }
        public bool isClient { get; internal set; }
        public bool isLocalPlayer { get; internal set; }
        public bool isOwned { get; internal set; }
        // On the server: the client that owns this object, if any.
        public NetworkConnectionToClient connectionToClient { get; internal set; }
        // On the client: the link to the server, for objects this client owns.
        public NetworkConnection connectionToServer { get; internal set; }

        // Runtime state, made fresh at each spawn so that copies of a spawned object start clean.
        internal Dictionary<int, NetworkConnectionToClient> observers;
        internal bool sceneObject;
        internal bool clientStarted;
        internal bool authorityStarted;
        internal bool localPlayerStarted;
        NetworkBehaviour[] behaviours;

        // The behaviours on this object and its children that belong to it, in a fixed order
        // (their index travels in messages); looked up again at each spawn.
        public NetworkBehaviour[] NetworkBehaviours
        {
            get
            {
                if (behaviours == null)
                {
                    List<NetworkBehaviour> own = new List<NetworkBehaviour>();
                    foreach (NetworkBehaviour behaviour in GetComponentsInChildren<NetworkBehaviour>(true))
                    {
                        if (behaviour.netIdentity == this)
                            own.Add(behaviour);
                    }
                    behaviours = own.ToArray();
                }
                return behaviours;
            }
        }

        // The spawned object with this id, as this process knows it.
        internal static NetworkIdentity Find(uint netId)
        {
            if (NetworkServer.spawned.TryGetValue(netId, out NetworkIdentity identity) && identity != null)
                return identity;
            if (NetworkClient.spawned.TryGetValue(netId, out identity) && identity != null)
                return identity;
            return null;
        }

        // Destroyed by the engine (Object.Destroy, a scene unloading) rather than through
        // NetworkServer.Destroy: server and client let go of it too.
        void OnDestroy()
        {
            if (NetworkServer.IsSpawned(this))
                NetworkServer.DestroyObject(this, false);
            else if (isClient)
                NetworkClient.RemoveSpawned(this);
        }

        internal void ResetState()
        {
            netId = 0;
            isServer = false;
            isClient = false;
            isLocalPlayer = false;
            isOwned = false;
            connectionToClient = null;
            connectionToServer = null;
            observers = new Dictionary<int, NetworkConnectionToClient>();
            clientStarted = false;
            authorityStarted = false;
            localPlayerStarted = false;
            behaviours = null;
        }

        // Each behaviour's callback runs even when an earlier one throws, as the engine would.
        void ForEachBehaviour(Action<NetworkBehaviour> callback, string what)
        {
            foreach (NetworkBehaviour behaviour in NetworkBehaviours)
            {
                try
                {
                    callback(behaviour);
                }
                catch (Exception e)
                {
                    Debug.LogError(what + " of " + behaviour.GetType().Name + " on " + name + " failed: " + e);
                }
            }
        }

        internal void OnStartServer() => ForEachBehaviour(b => b.OnStartServer(), "OnStartServer");
        internal void OnStopServer() => ForEachBehaviour(b => b.OnStopServer(), "OnStopServer");
        internal void OnStartClient() => ForEachBehaviour(b => b.OnStartClient(), "OnStartClient");
        internal void OnStopClient() => ForEachBehaviour(b => b.OnStopClient(), "OnStopClient");
        internal void OnStartAuthority() => ForEachBehaviour(b => b.OnStartAuthority(), "OnStartAuthority");
        internal void OnStopAuthority() => ForEachBehaviour(b => b.OnStopAuthority(), "OnStopAuthority");
        internal void OnStartLocalPlayer() => ForEachBehaviour(b => b.OnStartLocalPlayer(), "OnStartLocalPlayer");
        internal void OnStopLocalPlayer() => ForEachBehaviour(b => b.OnStopLocalPlayer(), "OnStopLocalPlayer");
    }
}
