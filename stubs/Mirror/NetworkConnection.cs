// Replacement for the networking library's connections: NetworkConnection (one end of a link),
// NetworkConnectionToClient (the server's view of a client) and NetworkConnectionToServer (the
// client's link). Send packs the message (id, then body through its Writer<T> slot) and hands the
// bytes to the active transport.
using System;
using System.Collections.Generic;

namespace Mirror
{
    public abstract class NetworkConnection
    {
        public readonly int connectionId;
        public bool isAuthenticated;
        // Whatever the authenticator wants to keep about this connection.
        public object authenticationData;
        // Ready connections receive spawned objects.
        public bool isReady;
        // The player object, once one is added.
        public NetworkIdentity identity { get; internal set; }

        protected NetworkConnection(int connectionId)
        {
            this.connectionId = connectionId;
        }

        public abstract string address { get; }

        public void Send<T>(T message, int channelId = Channels.Reliable) where T : struct, NetworkMessage
        {
            NetworkWriter writer = new NetworkWriter();
            NetworkMessages.Pack(message, writer);
            SendBytes(writer.ToArraySegment(), channelId);
        }

        protected abstract void SendBytes(ArraySegment<byte> segment, int channelId);

        public abstract void Disconnect();

        public override string ToString() => "connection(" + connectionId + ")";
    }

    public class NetworkConnectionToClient : NetworkConnection
    {
        readonly string clientAddress;

        // Objects this client has authority over.
        public readonly HashSet<NetworkIdentity> owned = new HashSet<NetworkIdentity>();
        // Objects this client currently sees.
        internal readonly HashSet<NetworkIdentity> observing = new HashSet<NetworkIdentity>();

        public NetworkConnectionToClient(int connectionId, string clientAddress) : base(connectionId)
        {
            this.clientAddress = clientAddress;
        }

        public override string address => clientAddress;

        protected override void SendBytes(ArraySegment<byte> segment, int channelId)
        {
            if (Transport.active != null)
                Transport.active.ServerSend(connectionId, segment, channelId);
        }

        public override void Disconnect()
        {
            isReady = false;
            if (Transport.active != null)
                Transport.active.ServerDisconnect(connectionId);
        }
    }

    public class NetworkConnectionToServer : NetworkConnection
    {
        readonly string serverAddress;

        public NetworkConnectionToServer(string serverAddress) : base(0)
        {
            this.serverAddress = serverAddress;
        }

        public override string address => serverAddress;

        protected override void SendBytes(ArraySegment<byte> segment, int channelId)
        {
            if (Transport.active != null)
                Transport.active.ClientSend(segment, channelId);
        }

        public override void Disconnect() => NetworkClient.Disconnect();
    }
}
