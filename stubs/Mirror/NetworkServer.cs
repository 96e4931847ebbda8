// Replacement for the networking library's NetworkServer: listens on the active transport, keeps
// the client connections, hands incoming messages to the registered handlers, and spawns objects
// to ready clients. Every ready client observes every spawned object (no interest management).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;

namespace Mirror
{
    public static class NetworkServer
    {
        struct Handler
        {
            public Action<NetworkConnectionToClient, NetworkReader> invoke;
            public bool requireAuthentication;
        }

        static readonly Dictionary<ushort, Handler> handlers = new Dictionary<ushort, Handler>();
        static uint nextNetId = 1;
        static int maxConnections;

        public static bool active { get; private set; }
        public static readonly Dictionary<int, NetworkConnectionToClient> connections = new Dictionary<int, NetworkConnectionToClient>();
        public static readonly Dictionary<uint, NetworkIdentity> spawned = new Dictionary<uint, NetworkIdentity>();

        public static Action<NetworkConnectionToClient> OnConnectedEvent;
        public static Action<NetworkConnectionToClient> OnDisconnectedEvent;

        public static void Listen(int maxConns)
        {
            maxConnections = maxConns;
            Transport transport = Transport.active;
            transport.OnServerConnected = OnTransportConnected;
            transport.OnServerDataReceived = OnTransportData;
            transport.OnServerDisconnected = OnTransportDisconnected;
            transport.ServerStart();
            // Mirror's server sets active to true once it has started the transport. This stub
            // asks the transport's ServerActive instead, so a transport that fails to start leaves
            // the server inactive and no network loop is ensured.
            active = transport.ServerActive();
            if (active)
                NetworkLoop.Ensure();
        }

        // Disconnects everyone (each disconnect runs its callbacks), stops listening, destroys the
        // objects it spawned and resets the scene's objects, and forgets its handlers.
        public static void Shutdown()
        {
            if (active)
            {
                DisconnectAll();
                Transport.active?.ServerStop();
            }
            active = false;
            foreach (NetworkIdentity identity in spawned.Values.ToList())
            {
                if (identity == null)
                    continue;
                DestroyObject(identity, !identity.sceneObject);
            }
            spawned.Clear();
            connections.Clear();
            handlers.Clear();
            OnConnectedEvent = null;
            OnDisconnectedEvent = null;
        }

        public static void RegisterHandler<T>(Action<NetworkConnectionToClient, T> handler, bool requireAuthentication = true)
            where T : struct, NetworkMessage
        {
            // Mirror logs a warning when a handler replaces one already registered for the same
            // message id. This stub overwrites the earlier handler without a word.
            handlers[NetworkMessageId<T>.Id] = new Handler
            {
                invoke = (conn, reader) => handler(conn, reader.Read<T>()),
                requireAuthentication = requireAuthentication
            };
        }

        public static void SendToAll<T>(T message, int channelId = Channels.Reliable, bool sendToReadyOnly = false)
            where T : struct, NetworkMessage
        {
            // Mirror's SendToAll logs a warning and sends nothing while the server is inactive.
            // This stub has no such check and sends to whatever connections are in the table.
            foreach (NetworkConnectionToClient conn in connections.Values.ToList())
            {
                if (!sendToReadyOnly || conn.isReady)
                    conn.Send(message, channelId);
            }
        }

        public static void DisconnectAll()
        {
            foreach (NetworkConnectionToClient conn in connections.Values.ToList())
                conn.Disconnect();
        }

        // ---- transport events ----

        static void OnTransportConnected(int connectionId)
        {
            if (connections.ContainsKey(connectionId) || connections.Count >= maxConnections)
            {
                Transport.active.ServerDisconnect(connectionId);
                return;
            }
            NetworkConnectionToClient conn = new NetworkConnectionToClient(connectionId, Transport.active.ServerGetClientAddress(connectionId));
            connections[connectionId] = conn;
            OnConnectedEvent?.Invoke(conn);
        }

        static void OnTransportData(int connectionId, ArraySegment<byte> data, int channelId)
        {
            if (!connections.TryGetValue(connectionId, out NetworkConnectionToClient conn))
                return;
            NetworkReader reader = new NetworkReader(data);
            ushort id;
            try
            {
                id = reader.ReadUShort();
            }
            catch (EndOfStreamException)
            {
                Debug.LogWarning("NetworkServer: " + conn + " sent a message without an id; disconnecting it.");
                conn.Disconnect();
                return;
            }
            if (!handlers.TryGetValue(id, out Handler handler))
            {
                // Mirror counts a message with no handler as a failure to unpack it and
                // disconnects the sender. This stub only logs and keeps the connection open.
                Debug.LogWarning("NetworkServer: no handler for message id " + id + " from " + conn + ".");
                return;
            }
            if (handler.requireAuthentication && !conn.isAuthenticated)
            {
                Debug.LogWarning("NetworkServer: " + conn + " sent a message that needs authentication before it authenticated; disconnecting it.");
                conn.Disconnect();
                return;
            }
            try
            {
                handler.invoke(conn, reader);
            }
            catch (EndOfStreamException e)
            {
                Debug.LogWarning("NetworkServer: " + conn + " sent a malformed message (" + e.Message + "); disconnecting it.");
                conn.Disconnect();
            }
            catch (Exception e)
            {
                // Mirror's handler wrapper disconnects a connection whose handler throws. Here
                // only a truncated read (EndOfStreamException) disconnects; any other exception is
                // logged and the connection stays.
                Debug.LogError("NetworkServer: handler for message id " + id + " failed: " + e);
            }
        }

        static void OnTransportDisconnected(int connectionId)
        {
            if (!connections.TryGetValue(connectionId, out NetworkConnectionToClient conn))
                return;
            connections.Remove(connectionId);
            conn.isReady = false;
            foreach (NetworkIdentity identity in conn.observing)
            {
                if (identity != null)
                    identity.observers?.Remove(connectionId);
            }
            conn.observing.Clear();
            // Mirror calls DestroyPlayerForConnection when no OnDisconnectedEvent is subscribed.
            // This stub does nothing further in that case, so the player and the objects the
            // connection owns stay spawned.
            OnDisconnectedEvent?.Invoke(conn);
        }

        // ---- spawning ----

        internal static bool IsSpawned(NetworkIdentity identity)
        {
            return identity.netId != 0 && spawned.TryGetValue(identity.netId, out NetworkIdentity known) && ReferenceEquals(known, identity);
        }

        public static void Spawn(GameObject obj, NetworkConnectionToClient ownerConnection = null)
        {
            if (!active)
            {
                Debug.LogError("NetworkServer.Spawn: the server is not active, so " + (obj != null ? obj.name : "null") + " cannot be spawned.");
                return;
            }
            NetworkIdentity identity = obj != null ? obj.GetComponent<NetworkIdentity>() : null;
            if (identity == null)
            {
                Debug.LogError("NetworkServer.Spawn: " + (obj != null ? obj.name : "null") + " has no NetworkIdentity.");
                return;
            }
            if (IsSpawned(identity))
            {
                Debug.LogWarning("NetworkServer.Spawn: " + obj.name + " is already spawned.");
                return;
            }
            bool sceneObject = identity.sceneObject;
            identity.ResetState();
            identity.sceneObject = sceneObject;
            identity.netId = nextNetId++;
            identity.isServer = true;
            if (ownerConnection != null)
            {
                identity.connectionToClient = ownerConnection;
                ownerConnection.owned.Add(identity);
            }
            spawned[identity.netId] = identity;
            identity.OnStartServer();
            RebuildObservers(identity, true);
        }

        // The networked objects of the loaded scenes (prefabs are not in a scene), spawned when the
        // server starts; they are reset rather than destroyed when it stops.
        public static void SpawnObjects()
        {
            if (!active)
                return;
            // Mirror searches inactive objects as well, activates scene objects and spawns only
            // those with a scene id. This call finds only active objects, so a disabled scene
            // object is not spawned. It also marks every active identity that is not yet spawned
            // as a scene object, whatever its scene id.
            foreach (NetworkIdentity identity in UnityEngine.Object.FindObjectsOfType<NetworkIdentity>())
            {
                if (IsSpawned(identity))
                    continue;
                identity.sceneObject = true;
                Spawn(identity.gameObject);
            }
        }

        // Without interest management every ready connection observes every object.
        public static void RebuildObservers(NetworkIdentity identity, bool initialize)
        {
            if (identity == null || !IsSpawned(identity))
                return;
            foreach (NetworkConnectionToClient conn in connections.Values.ToList())
            {
                if (conn.isReady && !identity.observers.ContainsKey(conn.connectionId))
                    AddObserver(identity, conn);
            }
        }

        static void AddObserver(NetworkIdentity identity, NetworkConnectionToClient conn)
        {
            identity.observers[conn.connectionId] = conn;
            conn.observing.Add(identity);
            SendSpawnMessage(identity, conn);
        }

        static void SendSpawnMessage(NetworkIdentity identity, NetworkConnectionToClient conn)
        {
            Transform transform = identity.transform;
            conn.Send(new SpawnMessage
            {
                netId = identity.netId,
                isLocalPlayer = conn.identity == identity,
                isOwner = identity.connectionToClient == conn,
                sceneId = identity.sceneId,
                assetId = identity.assetId,
                position = transform.localPosition,
                rotation = transform.localRotation,
                scale = transform.localScale
            });
        }

        public static void SetClientReady(NetworkConnectionToClient conn)
        {
            conn.isReady = true;
            conn.Send(new ObjectSpawnStartedMessage());
            foreach (NetworkIdentity identity in spawned.Values.OrderBy(i => i.netId).ToList())
            {
                if (identity != null && !identity.observers.ContainsKey(conn.connectionId))
                    AddObserver(identity, conn);
            }
            conn.Send(new ObjectSpawnFinishedMessage());
        }

        public static bool AddPlayerForConnection(NetworkConnectionToClient conn, GameObject player)
        {
            NetworkIdentity identity = player != null ? player.GetComponent<NetworkIdentity>() : null;
            if (identity == null)
            {
                Debug.LogError("AddPlayerForConnection: the player object has no NetworkIdentity.");
                return false;
            }
            if (conn.identity != null)
            {
                Debug.LogWarning("AddPlayerForConnection: " + conn + " already has a player.");
                return false;
            }
            conn.identity = identity;
            if (!conn.isReady)
                SetClientReady(conn);
            Respawn(identity, conn);
            return true;
        }

        public static bool ReplacePlayerForConnection(NetworkConnectionToClient conn, GameObject player, bool keepAuthority = false)
        {
            NetworkIdentity identity = player != null ? player.GetComponent<NetworkIdentity>() : null;
            if (identity == null)
            {
                Debug.LogError("ReplacePlayerForConnection: the player object has no NetworkIdentity.");
                return false;
            }
            if (identity.connectionToClient != null && identity.connectionToClient != conn)
            {
                Debug.LogError("ReplacePlayerForConnection: " + player.name + " is owned by another connection.");
                return false;
            }
            NetworkIdentity previous = conn.identity;
            conn.identity = identity;
            if (previous != null && previous != identity && IsSpawned(previous))
            {
                conn.Send(new ChangeOwnerMessage { netId = previous.netId, isOwner = keepAuthority, isLocalPlayer = false });
                if (!keepAuthority)
                {
                    previous.connectionToClient = null;
                    conn.owned.Remove(previous);
                }
            }
            Respawn(identity, conn);
            return true;
        }

        // Spawns a new player object, or tells its client again about one already spawned (now
        // with its new role).
        static void Respawn(NetworkIdentity identity, NetworkConnectionToClient conn)
        {
            if (!IsSpawned(identity))
            {
                Spawn(identity.gameObject, conn);
                return;
            }
            identity.connectionToClient = conn;
            conn.owned.Add(identity);
            if (identity.observers.ContainsKey(conn.connectionId))
                SendSpawnMessage(identity, conn);
            else if (conn.isReady)
                AddObserver(identity, conn);
        }

        // The connection's player and everything it owns.
        public static void DestroyPlayerForConnection(NetworkConnectionToClient conn)
        {
            foreach (NetworkIdentity owned in conn.owned.ToList())
            {
                if (owned != null)
                    DestroyObject(owned, true);
            }
            conn.owned.Clear();
            if (conn.identity != null)
                DestroyObject(conn.identity, true);
            conn.identity = null;
        }

        public static void Destroy(GameObject obj)
        {
            if (obj == null)
                return;
            if (!active)
            {
                Debug.LogWarning("NetworkServer.Destroy: the server is not active, so " + obj.name + " is left in place.");
                return;
            }
            NetworkIdentity identity = obj.GetComponent<NetworkIdentity>();
            if (identity != null)
                DestroyObject(identity, true);
            else
                UnityEngine.Object.Destroy(obj);
        }

        // Takes the object off the network but keeps it.
        public static void UnSpawn(GameObject obj)
        {
            NetworkIdentity identity = obj != null ? obj.GetComponent<NetworkIdentity>() : null;
            if (identity != null)
                DestroyObject(identity, false);
        }

        internal static void DestroyObject(NetworkIdentity identity, bool destroy)
        {
            if (IsSpawned(identity))
            {
                spawned.Remove(identity.netId);
                foreach (NetworkConnectionToClient observer in identity.observers.Values)
                {
                    observer.observing.Remove(identity);
                    observer.Send(new ObjectDestroyMessage { netId = identity.netId });
                }
                // The client in this process shares the object: it lets go of it now.
                if (identity.isClient)
                    NetworkClient.RemoveSpawned(identity);
                NetworkConnectionToClient owner = identity.connectionToClient;
                if (owner != null)
                {
                    owner.owned.Remove(identity);
                    if (owner.identity == identity)
                        owner.identity = null;
                }
                identity.OnStopServer();
                bool sceneObject = identity.sceneObject;
                identity.ResetState();
                identity.sceneObject = sceneObject;
            }
            if (destroy)
                UnityEngine.Object.Destroy(identity.gameObject);
        }

        internal static void NetworkEarlyUpdate()
        {
            if (active && Transport.active != null)
                Transport.active.ServerEarlyUpdate();
        }

        // Dirty bits last one frame: the frame's changes are out once it ends.
        internal static void NetworkLateUpdate()
        {
            // Mirror's late update first serializes dirty components to their observers, then
            // calls the transport's ServerLateUpdate. This stub does neither: it sends no state
            // and only clears the dirty bits, even while the server is inactive.
            foreach (NetworkIdentity identity in spawned.Values)
            {
                if (identity == null)
                    continue;
                foreach (NetworkBehaviour behaviour in identity.NetworkBehaviours)
                {
                    if (behaviour != null)
                        behaviour.ClearDirtyBits();
                }
            }
        }
    }
}
