// Replacement for the networking library's NetworkClient: connects through the active transport,
// hands incoming messages to the registered handlers, and takes the server's spawn messages. The
// server runs in this process, so a spawned object is the server's own object: the client marks
// it as its own (isClient, isOwned, isLocalPlayer) and runs the client callbacks on it.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;

namespace Mirror
{
    public static class NetworkClient
    {
        enum ConnectState { None, Connecting, Connected, Disconnecting }

        struct Handler
        {
            public Action<NetworkReader> invoke;
            public bool requireAuthentication;
        }

        static readonly Dictionary<ushort, Handler> handlers = new Dictionary<ushort, Handler>();
        static readonly Dictionary<uint, GameObject> prefabs = new Dictionary<uint, GameObject>();
        static ConnectState state;
        // Between ObjectSpawnStarted and ObjectSpawnFinished the start callbacks wait, so that
        // they see every object of the batch.
        static bool spawnBatch;
        static readonly List<NetworkIdentity> batched = new List<NetworkIdentity>();

        public static NetworkConnection connection { get; private set; }
        public static bool active => state == ConnectState.Connecting || state == ConnectState.Connected;
        public static bool isConnecting => state == ConnectState.Connecting;
        public static bool isConnected => state == ConnectState.Connected;
        public static bool ready { get; private set; }
        public static NetworkIdentity localPlayer { get; private set; }
        public static readonly Dictionary<uint, NetworkIdentity> spawned = new Dictionary<uint, NetworkIdentity>();

        public static Action OnConnectedEvent;
        public static Action OnDisconnectedEvent;
        public static Action<TransportError, string> OnErrorEvent;

        public static void Connect(string address)
        {
            RegisterHandler<ObjectSpawnStartedMessage>(_ => spawnBatch = true);
            RegisterHandler<ObjectSpawnFinishedMessage>(_ => OnSpawnFinished());
            RegisterHandler<SpawnMessage>(OnSpawn);
            RegisterHandler<ChangeOwnerMessage>(OnChangeOwner);
            RegisterHandler<ObjectDestroyMessage>(message => OnUnspawn(message.netId));
            RegisterHandler<ObjectHideMessage>(message => OnUnspawn(message.netId));

            Transport transport = Transport.active;
            transport.OnClientConnected = OnTransportConnected;
            transport.OnClientDataReceived = OnTransportData;
            transport.OnClientError = (error, reason) => OnErrorEvent?.Invoke(error, reason);
            transport.OnClientDisconnected = OnTransportDisconnected;

            state = ConnectState.Connecting;
            connection = new NetworkConnectionToServer(address);
            NetworkLoop.Ensure();
            transport.ClientConnect(address);
        }

        public static void Disconnect()
        {
            if (!active)
                return;
            state = ConnectState.Disconnecting;
            ready = false;
            Transport.active.ClientDisconnect();
        }

        // Forgets handlers, prefabs and spawned objects; the next Connect starts clean.
        public static void Shutdown()
        {
            ClearSpawned();
            handlers.Clear();
            prefabs.Clear();
            state = ConnectState.None;
            connection = null;
            ready = false;
            OnConnectedEvent = null;
            OnDisconnectedEvent = null;
            OnErrorEvent = null;
        }

        public static void RegisterHandler<T>(Action<T> handler, bool requireAuthentication = true)
            where T : struct, NetworkMessage
        {
            handlers[NetworkMessageId<T>.Id] = new Handler
            {
                invoke = reader => handler(reader.Read<T>()),
                requireAuthentication = requireAuthentication
            };
        }

        public static void Send<T>(T message, int channelId = Channels.Reliable) where T : struct, NetworkMessage
        {
            if (connection == null || !isConnected)
            {
                Debug.LogError("NetworkClient.Send: not connected, " + typeof(T).Name + " is dropped.");
                return;
            }
            connection.Send(message, channelId);
        }

        // Tells the server this client wants the world's objects.
        public static bool Ready()
        {
            if (ready)
            {
                Debug.LogError("NetworkClient.Ready: already ready.");
                return false;
            }
            if (connection == null)
            {
                Debug.LogError("NetworkClient.Ready: no connection.");
                return false;
            }
            ready = true;
            connection.isReady = true;
            connection.Send(new ReadyMessage());
            return true;
        }

        public static void AddPlayer()
        {
            if (!ready)
            {
                Debug.LogError("NetworkClient.AddPlayer: the client is not ready.");
                return;
            }
            connection.Send(new AddPlayerMessage());
        }

        public static void RegisterPrefab(GameObject prefab)
        {
            NetworkIdentity identity = prefab != null ? prefab.GetComponent<NetworkIdentity>() : null;
            if (identity == null || identity.assetId == 0)
            {
                Debug.LogError("NetworkClient.RegisterPrefab: " + (prefab != null ? prefab.name : "null") + " has no NetworkIdentity with an assetId.");
                return;
            }
            prefabs[identity.assetId] = prefab;
        }

        public static bool GetPrefab(uint assetId, out GameObject prefab)
        {
            return prefabs.TryGetValue(assetId, out prefab) && prefab != null;
        }

        // ---- transport events ----

        static void OnTransportConnected()
        {
            if (state != ConnectState.Connecting)
                return;
            state = ConnectState.Connected;
            OnConnectedEvent?.Invoke();
        }

        static void OnTransportData(ArraySegment<byte> data, int channelId)
        {
            if (!isConnected)
                return;
            // Each received segment is read as one message, id first and then body. Mirror's
            // client instead unbatches segments that carry a timestamp and can hold several
            // messages.
            NetworkReader reader = new NetworkReader(data);
            ushort id;
            try
            {
                id = reader.ReadUShort();
            }
            catch (EndOfStreamException)
            {
                Debug.LogWarning("NetworkClient: the server sent a message without an id; disconnecting.");
                Disconnect();
                return;
            }
            if (!handlers.TryGetValue(id, out Handler handler))
            {
                Debug.LogWarning("NetworkClient: no handler for message id " + id + ".");
                return;
            }
            if (handler.requireAuthentication && !connection.isAuthenticated)
            {
                Debug.LogWarning("NetworkClient: a message that needs authentication arrived before it; disconnecting.");
                Disconnect();
                return;
            }
            try
            {
                handler.invoke(reader);
            }
            catch (EndOfStreamException e)
            {
                Debug.LogWarning("NetworkClient: the server sent a malformed message (" + e.Message + "); disconnecting.");
                Disconnect();
            }
            catch (Exception e)
            {
                Debug.LogError("NetworkClient: handler for message id " + id + " failed: " + e);
            }
        }

        static void OnTransportDisconnected()
        {
            if (state == ConnectState.None)
                return;
            ClearSpawned();
            state = ConnectState.None;
            ready = false;
            if (connection != null)
                connection.isReady = false;
            connection = null;
            OnDisconnectedEvent?.Invoke();
        }

        // ---- spawned objects ----

        static void OnSpawn(SpawnMessage message)
        {
            // Unlike Mirror's client, which instantiates the registered prefab or enables the
            // scene object and applies the message's position, rotation, scale and payload, this
            // stub only looks the netId up among the server's objects in this process and reuses
            // that object. It ignores assetId, sceneId, transform and payload, and warns if the
            // server has no such object.
            if (!NetworkServer.spawned.TryGetValue(message.netId, out NetworkIdentity identity) || identity == null)
            {
                Debug.LogWarning("NetworkClient: spawn of netId " + message.netId + ", which the server in this process does not have.");
                return;
            }
            bool known = spawned.ContainsKey(message.netId);
            spawned[message.netId] = identity;
            identity.isClient = true;
            identity.isOwned = message.isOwner;
            identity.connectionToServer = message.isOwner ? connection : null;
            if (message.isLocalPlayer)
            {
                identity.isLocalPlayer = true;
                localPlayer = identity;
            }
            if (!known)
                SyncVarHooks.Snapshot(identity);
            if (spawnBatch)
                batched.Add(identity);
            else
                InvokeStartCallbacks(identity);
        }

        static void OnSpawnFinished()
        {
            spawnBatch = false;
            foreach (NetworkIdentity identity in batched.OrderBy(i => i.netId).ToList())
            {
                if (identity != null && identity.isClient)
                    InvokeStartCallbacks(identity);
            }
            batched.Clear();
        }

        static void OnChangeOwner(ChangeOwnerMessage message)
        {
            if (!spawned.TryGetValue(message.netId, out NetworkIdentity identity) || identity == null)
                return;
            identity.isOwned = message.isOwner;
            identity.connectionToServer = message.isOwner ? connection : null;
            if (message.isLocalPlayer)
            {
                identity.isLocalPlayer = true;
                localPlayer = identity;
            }
            else if (identity.isLocalPlayer)
            {
                identity.isLocalPlayer = false;
                if (localPlayer == identity)
                    localPlayer = null;
            }
            InvokeStartCallbacks(identity);
        }

        // Runs the callbacks for what changed since the last call: started on the client, gained
        // or lost authority, became or stopped being the local player.
        static void InvokeStartCallbacks(NetworkIdentity identity)
        {
            if (!identity.clientStarted)
            {
                identity.clientStarted = true;
                identity.OnStartClient();
            }
            if (identity.isOwned != identity.authorityStarted)
            {
                identity.authorityStarted = identity.isOwned;
                if (identity.isOwned)
                    identity.OnStartAuthority();
                else
                    identity.OnStopAuthority();
            }
            if (identity.isLocalPlayer != identity.localPlayerStarted)
            {
                identity.localPlayerStarted = identity.isLocalPlayer;
                if (identity.isLocalPlayer)
                    identity.OnStartLocalPlayer();
                else
                    identity.OnStopLocalPlayer();
            }
        }

        static void OnUnspawn(uint netId)
        {
            // Destroy and hide messages both only clear the client's side here: the object stays
            // in place with its client flags reset. Mirror's client destroys a spawned object or
            // disables a scene object.
            if (spawned.TryGetValue(netId, out NetworkIdentity identity))
            {
                if (identity != null)
                    RemoveSpawned(identity);
                else
                    spawned.Remove(netId);
            }
        }

        // The client lets go of an object: its stop callbacks run and it is the server's alone again.
        internal static void RemoveSpawned(NetworkIdentity identity)
        {
            spawned.Remove(identity.netId);
            batched.Remove(identity);
            if (localPlayer == identity)
                localPlayer = null;
            if (identity.localPlayerStarted)
                identity.OnStopLocalPlayer();
            if (identity.authorityStarted)
                identity.OnStopAuthority();
            if (identity.clientStarted)
                identity.OnStopClient();
            identity.isClient = false;
            identity.isOwned = false;
            identity.isLocalPlayer = false;
            identity.connectionToServer = null;
            identity.clientStarted = false;
            identity.authorityStarted = false;
            identity.localPlayerStarted = false;
            foreach (NetworkBehaviour behaviour in identity.NetworkBehaviours)
            {
                if (behaviour != null)
                    behaviour.hookSnapshot = null;
            }
        }

        static void ClearSpawned()
        {
            foreach (NetworkIdentity identity in spawned.Values.ToList())
            {
                if (identity != null)
                    RemoveSpawned(identity);
            }
            spawned.Clear();
            batched.Clear();
            spawnBatch = false;
            localPlayer = null;
        }

        internal static void NetworkEarlyUpdate()
        {
            if (active && Transport.active != null)
                Transport.active.ClientEarlyUpdate();
        }
    }
}
