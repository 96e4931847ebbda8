// Replacement for the networking library's NetworkAuthenticator: the base of the game's login
// handshake. NetworkManager calls OnServerAuthenticate when a client connects and
// OnClientAuthenticate once the client is connected; the handshake ends with OnServerAuthenticated
// (server) and OnClientAuthenticated (client), after which NetworkManager marks the connection
// authenticated and calls OnServerConnect / OnClientConnect.
using System;
using UnityEngine;
using UnityEngine.Events;

namespace Mirror
{
    [Serializable]
    public class UnityEventNetworkConnection : UnityEvent<NetworkConnectionToClient> { }

    public abstract class NetworkAuthenticator : MonoBehaviour
    {
        public UnityEventNetworkConnection OnServerAuthenticated = new UnityEventNetworkConnection();
        public UnityEvent OnClientAuthenticated = new UnityEvent();

        // Register server handlers here (before the server listens).
        public virtual void OnStartServer() { }
        public virtual void OnStopServer() { }
        public abstract void OnServerAuthenticate(NetworkConnectionToClient conn);

        // Register client handlers here (before the client connects).
        public virtual void OnStartClient() { }
        public virtual void OnStopClient() { }
        public abstract void OnClientAuthenticate();

        protected void ServerAccept(NetworkConnectionToClient conn)
        {
            OnServerAuthenticated.Invoke(conn);
        }

        protected void ServerReject(NetworkConnectionToClient conn)
        {
            conn.Disconnect();
        }

        protected void ClientAccept()
        {
            OnClientAuthenticated.Invoke();
        }

        protected void ClientReject()
        {
            if (NetworkClient.connection != null)
                NetworkClient.connection.isAuthenticated = false;
            NetworkClient.Disconnect();
        }
    }
}
