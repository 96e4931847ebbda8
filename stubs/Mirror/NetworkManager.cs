// Replacement for the networking library's NetworkManager: the one component that starts and stops
// server, client or both (host), wires the transport and the authenticator, and turns the network
// events into the overridable callbacks. Connect, authenticate, then OnClientConnect (which by
// default makes the client ready and asks for a player) and OnServerAddPlayer.
using System.Collections.Generic;
using UnityEngine;

namespace Mirror
{
    public enum NetworkManagerMode { Offline, ServerOnly, ClientOnly, Host }

    public class NetworkManager : MonoBehaviour
    {
        public bool dontDestroyOnLoad = true;
        public string networkAddress = "localhost";
        public int maxConnections = 100;
        public Transport transport;
        public NetworkAuthenticator authenticator;
        public GameObject playerPrefab;
        // Whether a client asks for a player as soon as it is connected.
        public bool autoCreatePlayer = true;
        public List<GameObject> spawnPrefabs = new List<GameObject>();

        public static NetworkManager singleton { get; internal set; }
        public static List<Transform> startPositions = new List<Transform>();
        static int startPositionIndex;

        public NetworkManagerMode mode { get; private set; }
        public bool isNetworkActive => NetworkServer.active || NetworkClient.active;

        public virtual void Awake()
        {
            InitializeSingleton();
        }

        // A second manager gives way to the first.
        bool InitializeSingleton()
        {
            // Here a duplicate is destroyed whatever dontDestroyOnLoad says. In Mirror the
            // duplicate is destroyed only when dontDestroyOnLoad is set; otherwise the newer
            // manager simply becomes the singleton.
            if (singleton != null && singleton != this)
            {
                Debug.LogWarning("Only one NetworkManager can exist; destroying the duplicate on " + name + ".");
                Destroy(gameObject);
                return false;
            }
            singleton = this;
            if (dontDestroyOnLoad)
                DontDestroyOnLoad(gameObject);
            return true;
        }

        // The transport may have been swapped (e.g. wrapped in encryption) since Awake.
        bool UseTransport()
        {
            if (transport == null)
            {
                Debug.LogError("NetworkManager: no transport, so nothing can start.");
                return false;
            }
            Transport.active = transport;
            return true;
        }

        // ---- start and stop ----

        public void StartServer()
        {
            if (NetworkServer.active)
            {
                Debug.LogWarning("NetworkManager: the server is already running.");
                return;
            }
            mode = NetworkManagerMode.ServerOnly;
            if (!SetupServer())
            {
                mode = NetworkManagerMode.Offline;
                return;
            }
            OnStartServer();
            NetworkServer.SpawnObjects();
        }

        public void StartClient()
        {
            if (NetworkClient.active)
            {
                Debug.LogWarning("NetworkManager: the client is already running.");
                return;
            }
            // A client started beside a running server makes this process a host.
            mode = NetworkServer.active ? NetworkManagerMode.Host : NetworkManagerMode.ClientOnly;
            if (!SetupClient())
            {
                mode = NetworkServer.active ? NetworkManagerMode.ServerOnly : NetworkManagerMode.Offline;
                return;
            }
            NetworkClient.Connect(networkAddress);
            OnStartClient();
        }

        public void StartHost()
        {
            if (NetworkServer.active || NetworkClient.active)
            {
                Debug.LogWarning("NetworkManager: server or client is already running.");
                return;
            }
            mode = NetworkManagerMode.Host;
            if (!SetupServer())
            {
                mode = NetworkManagerMode.Offline;
                return;
            }
            OnStartServer();
            NetworkServer.SpawnObjects();
            OnStartHost();
            SetupClient();
            // The host's own client connects through the transport to networkAddress, like any
            // remote client. In Mirror the host's client instead uses NetworkClient.ConnectHost,
            // an in-memory local connection that never goes through the transport.
            NetworkClient.Connect(networkAddress);
            OnStartClient();
        }

        public void StopHost()
        {
            OnStopHost();
            StopClient();
            StopServer();
        }

        public void StopServer()
        {
            if (!NetworkServer.active)
                return;
            if (authenticator != null)
            {
                authenticator.OnServerAuthenticated.RemoveListener(OnServerAuthenticated);
                authenticator.OnStopServer();
            }
            OnStopServer();
            NetworkServer.Shutdown();
            mode = NetworkClient.active ? NetworkManagerMode.ClientOnly : NetworkManagerMode.Offline;
            startPositionIndex = 0;
        }

        public void StopClient()
        {
            if (mode == NetworkManagerMode.Offline || mode == NetworkManagerMode.ServerOnly)
                return;
            // The mode changes first, so the disconnect callback below finds the client stopped.
            mode = mode == NetworkManagerMode.Host ? NetworkManagerMode.ServerOnly : NetworkManagerMode.Offline;
            if (authenticator != null)
            {
                authenticator.OnClientAuthenticated.RemoveListener(OnClientAuthenticated);
                authenticator.OnStopClient();
            }
            OnStopClient();
            NetworkClient.Disconnect();
            NetworkClient.Shutdown();
        }

        bool SetupServer()
        {
            if (!InitializeSingleton() || !UseTransport())
                return false;
            NetworkServer.OnConnectedEvent -= OnServerConnectInternal;
            NetworkServer.OnConnectedEvent += OnServerConnectInternal;
            NetworkServer.OnDisconnectedEvent -= OnServerDisconnect;
            NetworkServer.OnDisconnectedEvent += OnServerDisconnect;
            if (authenticator != null)
            {
                authenticator.OnStartServer();
                authenticator.OnServerAuthenticated.RemoveListener(OnServerAuthenticated);
                authenticator.OnServerAuthenticated.AddListener(OnServerAuthenticated);
            }
            NetworkServer.RegisterHandler<ReadyMessage>((conn, message) => OnServerReady(conn));
            NetworkServer.RegisterHandler<AddPlayerMessage>(OnServerAddPlayerInternal);
            NetworkServer.Listen(maxConnections);
            if (!NetworkServer.active)
            {
                NetworkServer.Shutdown();
                return false;
            }
            return true;
        }

        bool SetupClient()
        {
            if (!InitializeSingleton() || !UseTransport())
                return false;
            NetworkClient.OnConnectedEvent = OnClientConnectInternal;
            NetworkClient.OnDisconnectedEvent = OnClientDisconnect;
            NetworkClient.OnErrorEvent = OnClientError;
            if (authenticator != null)
            {
                authenticator.OnStartClient();
                authenticator.OnClientAuthenticated.RemoveListener(OnClientAuthenticated);
                authenticator.OnClientAuthenticated.AddListener(OnClientAuthenticated);
            }
            if (playerPrefab != null && playerPrefab.GetComponent<NetworkIdentity>() != null)
                NetworkClient.RegisterPrefab(playerPrefab);
            foreach (GameObject prefab in spawnPrefabs)
            {
                if (prefab != null && prefab.GetComponent<NetworkIdentity>() != null)
                    NetworkClient.RegisterPrefab(prefab);
            }
            return true;
        }

        // ---- the network's events ----

        void OnServerConnectInternal(NetworkConnectionToClient conn)
        {
            if (authenticator != null)
                authenticator.OnServerAuthenticate(conn);
            else
                OnServerAuthenticated(conn);
        }

        void OnServerAuthenticated(NetworkConnectionToClient conn)
        {
            conn.isAuthenticated = true;
            OnServerConnect(conn);
        }

        void OnServerAddPlayerInternal(NetworkConnectionToClient conn, AddPlayerMessage message)
        {
            if (conn.identity != null)
            {
                Debug.LogError("NetworkManager: " + conn + " asked for a player but already has one.");
                return;
            }
            OnServerAddPlayer(conn);
        }

        void OnClientConnectInternal()
        {
            if (authenticator != null)
                authenticator.OnClientAuthenticate();
            else
                OnClientAuthenticated();
        }

        void OnClientAuthenticated()
        {
            if (NetworkClient.connection != null)
                NetworkClient.connection.isAuthenticated = true;
            OnClientConnect();
        }

        // ---- overridable callbacks ----

        public virtual void OnStartServer() { }
        public virtual void OnStopServer() { }
        public virtual void OnStartClient() { }
        public virtual void OnStopClient() { }
        public virtual void OnStartHost() { }
        public virtual void OnStopHost() { }

        // A client connected and authenticated.
        public virtual void OnServerConnect(NetworkConnectionToClient conn) { }

        // By default the client's player and everything it owns leave with it.
        public virtual void OnServerDisconnect(NetworkConnectionToClient conn)
        {
            NetworkServer.DestroyPlayerForConnection(conn);
        }

        public virtual void OnServerReady(NetworkConnectionToClient conn)
        {
            NetworkServer.SetClientReady(conn);
        }

        public virtual void OnServerAddPlayer(NetworkConnectionToClient conn)
        {
            if (playerPrefab == null)
            {
                Debug.LogError("NetworkManager: no playerPrefab to add for " + conn + ".");
                return;
            }
            Transform start = GetStartPosition();
            GameObject player = start != null
                ? Instantiate(playerPrefab, start.position, start.rotation)
                : Instantiate(playerPrefab);
            player.name = playerPrefab.name + " [connId=" + conn.connectionId + "]";
            NetworkServer.AddPlayerForConnection(conn, player);
        }

        // Connected and authenticated.
        public virtual void OnClientConnect()
        {
            if (!NetworkClient.ready)
                NetworkClient.Ready();
            if (autoCreatePlayer)
                NetworkClient.AddPlayer();
        }

        // The connection ended or never came about (refused); by default the client stops.
        public virtual void OnClientDisconnect()
        {
            if (mode == NetworkManagerMode.Offline || mode == NetworkManagerMode.ServerOnly)
                return;
            StopClient();
        }

        public virtual void OnClientError(TransportError error, string reason)
        {
            Debug.LogWarning("NetworkManager: client error " + error + ": " + reason);
        }

        public virtual void OnApplicationQuit()
        {
            if (NetworkClient.active)
                StopClient();
            if (NetworkServer.active)
                StopServer();
        }

        // The manager going away (the engine reset, the program's end) ends what it started.
        public virtual void OnDestroy()
        {
            if (!ReferenceEquals(singleton, this))
                return;
            if (NetworkClient.active)
                StopClient();
            if (NetworkServer.active)
                StopServer();
            singleton = null;
        }

        // ---- start positions ----

        public static void RegisterStartPosition(Transform start)
        {
            startPositions.Add(start);
        }

        public static void UnRegisterStartPosition(Transform start)
        {
            startPositions.Remove(start);
        }

        // The registered start positions in turn.
        public Transform GetStartPosition()
        {
            startPositions.RemoveAll(t => t == null);
            if (startPositions.Count == 0)
                return null;
            // Start positions are always taken round-robin here, so with three registered,
            // successive players get indexes 0, 1, 2, 0. Mirror chooses by its playerSpawnMethod
            // setting, whose default is Random.
            Transform start = startPositions[startPositionIndex % startPositions.Count];
            startPositionIndex = (startPositionIndex + 1) % startPositions.Count;
            return start;
        }
    }
}
