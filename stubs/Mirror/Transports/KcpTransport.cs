// Replacement for the kcp2k UDP transport (kcp2k.KcpTransport): same name and port, but the
// "network" is this process. A server listens on its port; a client connecting to that port
// (whatever the host part of the address) reaches it, and with nothing listening there the
// attempt times out after `timeout` milliseconds, as a UDP client hears nothing. Every message
// is copied and queued, and handed over at the receiver's next early update, in order.
using System;
using System.Collections.Generic;
using Mirror;
using UnityEngine;

namespace kcp2k
{
    public class KcpTransport : Transport
    {
        public ushort port = 7777;
        // Milliseconds a client waits for an answer before it gives up.
        public int timeout = 10000;

        enum EventKind { Connected, Data, Disconnected, Error }

        struct Event
        {
            public EventKind kind;
            public int connectionId;
            public byte[] data;
            public int channelId;
            public string reason;
        }

        enum ClientState { Disconnected, Connecting, Connected }

        // Servers listening in this process, by port.
        static readonly Dictionary<ushort, KcpTransport> listening = new Dictionary<ushort, KcpTransport>();

        // Server side: the client transports connected to it, by connection id.
        bool serverActive;
        ushort serverPort;
        int nextConnectionId = 1;
        readonly Dictionary<int, KcpTransport> peers = new Dictionary<int, KcpTransport>();
        readonly Queue<Event> serverInbox = new Queue<Event>();

        // Client side.
        ClientState clientState;
        KcpTransport server;
        int connectionIdOnServer;
        readonly Queue<Event> clientInbox = new Queue<Event>();
        // When the unanswered connection attempt gives up.
        float connectTimeoutAt = float.NegativeInfinity;

        static byte[] Copy(ArraySegment<byte> segment)
        {
            byte[] data = new byte[segment.Count];
            Array.Copy(segment.Array, segment.Offset, data, 0, segment.Count);
            return data;
        }

        public override bool ClientConnected() => clientState == ClientState.Connected;

        public override void ClientConnect(string address)
        {
            if (clientState != ClientState.Disconnected)
            {
                Debug.LogWarning("KcpTransport: client is already connecting or connected.");
                return;
            }
            clientState = ClientState.Connecting;
            clientInbox.Clear();
            if (listening.TryGetValue(port, out KcpTransport target) && target.serverActive)
            {
                server = target;
                connectionIdOnServer = target.nextConnectionId++;
                target.peers[connectionIdOnServer] = this;
                target.serverInbox.Enqueue(new Event { kind = EventKind.Connected, connectionId = connectionIdOnServer });
                clientInbox.Enqueue(new Event { kind = EventKind.Connected });
            }
            else
            {
                clientInbox.Enqueue(new Event { kind = EventKind.Error, reason = "Connection to " + address + ":" + port + " timed out: no server is listening there." });
                clientInbox.Enqueue(new Event { kind = EventKind.Disconnected });
                connectTimeoutAt = Time.unscaledTime + timeout / 1000f;
            }
        }

        public override void ClientSend(ArraySegment<byte> segment, int channelId)
        {
            if (clientState != ClientState.Connected || server == null)
            {
                Debug.LogWarning("KcpTransport: client send while not connected is dropped.");
                return;
            }
            // channelId rides along but changes nothing here: unreliable messages are neither
            // dropped nor reordered, while kcp2k's unreliable channel goes over plain UDP, where a
            // message may be lost.
            server.serverInbox.Enqueue(new Event { kind = EventKind.Data, connectionId = connectionIdOnServer, data = Copy(segment), channelId = channelId });
        }

        public override void ClientDisconnect()
        {
            if (clientState == ClientState.Disconnected)
                return;
            if (server != null && server.peers.TryGetValue(connectionIdOnServer, out KcpTransport peer) && peer == this)
                server.serverInbox.Enqueue(new Event { kind = EventKind.Disconnected, connectionId = connectionIdOnServer });
            server = null;
            clientState = ClientState.Disconnected;
            clientInbox.Clear();
            connectTimeoutAt = float.NegativeInfinity;
            OnClientDisconnected?.Invoke();
        }

        public override void ClientEarlyUpdate()
        {
            if (Time.unscaledTime < connectTimeoutAt) return;
            connectTimeoutAt = float.NegativeInfinity;
            while (clientInbox.Count > 0)
            {
                Event e = clientInbox.Dequeue();
                switch (e.kind)
                {
                    case EventKind.Connected:
                        clientState = ClientState.Connected;
                        OnClientConnected?.Invoke();
                        break;
                    case EventKind.Data:
                        OnClientDataReceived?.Invoke(new ArraySegment<byte>(e.data), e.channelId);
                        break;
                    case EventKind.Error:
                        // The only error ever queued, the timed-out connect, is raised as
                        // TransportError.Refused; kcp2k raises a timeout as
                        // TransportError.Timeout.
                        OnClientError?.Invoke(TransportError.Refused, e.reason);
                        break;
                    case EventKind.Disconnected:
                        server = null;
                        clientState = ClientState.Disconnected;
                        clientInbox.Clear();
                        OnClientDisconnected?.Invoke();
                        break;
                }
            }
        }

        public override bool ServerActive() => serverActive;

        public override void ServerStart()
        {
            if (serverActive)
                return;
            if (listening.TryGetValue(port, out KcpTransport other) && other != this && other.serverActive)
            {
                Debug.LogError("KcpTransport: port " + port + " is already in use by another server.");
                return;
            }
            listening[port] = this;
            serverPort = port;
            serverActive = true;
        }

        public override void ServerSend(int connectionId, ArraySegment<byte> segment, int channelId)
        {
            if (peers.TryGetValue(connectionId, out KcpTransport client) && client.server == this && client.connectionIdOnServer == connectionId)
                client.clientInbox.Enqueue(new Event { kind = EventKind.Data, data = Copy(segment), channelId = channelId });
        }

        public override void ServerDisconnect(int connectionId)
        {
            if (!peers.TryGetValue(connectionId, out KcpTransport client))
                return;
            peers.Remove(connectionId);
            if (client.server == this && client.connectionIdOnServer == connectionId)
                client.clientInbox.Enqueue(new Event { kind = EventKind.Disconnected });
            OnServerDisconnected?.Invoke(connectionId);
        }

        // The client is in this process.
        public override string ServerGetClientAddress(int connectionId) => "127.0.0.1";

        public override void ServerEarlyUpdate()
        {
            while (serverInbox.Count > 0)
            {
                Event e = serverInbox.Dequeue();
                // Events of a connection the server already dropped are stale.
                if (!peers.ContainsKey(e.connectionId))
                    continue;
                switch (e.kind)
                {
                    case EventKind.Connected:
                        OnServerConnected?.Invoke(e.connectionId);
                        break;
                    case EventKind.Data:
                        OnServerDataReceived?.Invoke(e.connectionId, new ArraySegment<byte>(e.data), e.channelId);
                        break;
                    case EventKind.Disconnected:
                        peers.Remove(e.connectionId);
                        OnServerDisconnected?.Invoke(e.connectionId);
                        break;
                }
            }
        }

        public override void ServerStop()
        {
            if (!serverActive)
                return;
            foreach (KeyValuePair<int, KcpTransport> peer in peers)
            {
                if (peer.Value.server == this && peer.Value.connectionIdOnServer == peer.Key)
                    peer.Value.clientInbox.Enqueue(new Event { kind = EventKind.Disconnected });
            }
            peers.Clear();
            serverInbox.Clear();
            if (listening.TryGetValue(serverPort, out KcpTransport registered) && registered == this)
                listening.Remove(serverPort);
            serverActive = false;
        }
    }
}
