// Replacement for the networking library's Transport base: the byte pipe under NetworkServer and
// NetworkClient, with the events they listen to. The transports here run inside this process.
using System;
using UnityEngine;

namespace Mirror
{
    public static class Channels
    {
        public const int Reliable = 0;
    }

    public enum TransportError : byte { Refused, InvalidReceive, Unexpected }

    public abstract class Transport : MonoBehaviour
    {
        // The transport NetworkServer and NetworkClient use; set by NetworkManager on start.
        public static Transport active;

        // Segments handed to these are only valid during the call.
        public Action OnClientConnected;
        public Action<ArraySegment<byte>, int> OnClientDataReceived;
        public Action<TransportError, string> OnClientError;
        public Action OnClientDisconnected;

        public Action<int> OnServerConnected;
        public Action<int, ArraySegment<byte>, int> OnServerDataReceived;
        public Action<int> OnServerDisconnected;

        public abstract bool ClientConnected();
        public abstract void ClientConnect(string address);
        public abstract void ClientSend(ArraySegment<byte> segment, int channelId);
        // Raises OnClientDisconnected before it returns.
        public abstract void ClientDisconnect();

        public abstract bool ServerActive();
        public abstract void ServerStart();
        public abstract void ServerSend(int connectionId, ArraySegment<byte> segment, int channelId);
        // Raises OnServerDisconnected before it returns.
        public abstract void ServerDisconnect(int connectionId);
        public abstract string ServerGetClientAddress(int connectionId);
        public abstract void ServerStop();

        // Called once a frame before the game's updates: delivers what arrived since the last call.
        public abstract void ClientEarlyUpdate();
        public abstract void ServerEarlyUpdate();
    }
}
