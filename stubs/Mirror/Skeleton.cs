// Replacement for the networking library: first skeleton of its surface. The replacement's owner
// replaces this file with the working library (see README).
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Mirror
{
    [AttributeUsage(AttributeTargets.Field)]
    public sealed class SyncVarAttribute : PropertyAttribute { public string hook; }
    [AttributeUsage(AttributeTargets.Method)]
    public sealed class CommandAttribute : Attribute { public bool requiresAuthority = true; public int channel; }
    [AttributeUsage(AttributeTargets.Method)]
    public sealed class ClientRpcAttribute : Attribute { public bool includeOwner = true; public int channel; }
    [AttributeUsage(AttributeTargets.Method)]
    public sealed class TargetRpcAttribute : Attribute { public int channel; }
    [AttributeUsage(AttributeTargets.Method)]
    public sealed class ServerAttribute : Attribute { }
    [AttributeUsage(AttributeTargets.Method)]
    public sealed class ClientAttribute : Attribute { }
    [AttributeUsage(AttributeTargets.Method)]
    public sealed class ServerCallbackAttribute : Attribute { }
    [AttributeUsage(AttributeTargets.Method)]
    public sealed class ClientCallbackAttribute : Attribute { }

    public interface NetworkMessage { }

    public abstract class NetworkConnection
    {
        public int connectionId;
        public bool isAuthenticated;
        public object authenticationData;
        public NetworkIdentity identity;
        public abstract string address { get; }
        public abstract void Send<T>(T message, int channelId = 0) where T : struct, NetworkMessage;
        public abstract void Disconnect();
    }

    public class NetworkConnectionToClient : NetworkConnection
    {
        public override string address => throw new NotImplementedException();
        public override void Send<T>(T message, int channelId = 0) => throw new NotImplementedException();
        public override void Disconnect() => throw new NotImplementedException();
    }

    public sealed class NetworkIdentity : MonoBehaviour
    {
        public uint netId;
        public bool isServer;
        public bool isClient;
        public bool isLocalPlayer;
        public bool isOwned;
        public NetworkConnectionToClient connectionToClient;
        public static readonly Dictionary<uint, NetworkIdentity> spawned = new Dictionary<uint, NetworkIdentity>();
    }

    public enum SyncMode { Observers, Owner }

    public abstract class NetworkBehaviour : MonoBehaviour
    {
        public SyncMode syncMode;
        public float syncInterval;
        public NetworkIdentity netIdentity => throw new NotImplementedException();
        public uint netId => throw new NotImplementedException();
        public bool isServer => throw new NotImplementedException();
        public bool isClient => throw new NotImplementedException();
        public bool isLocalPlayer => throw new NotImplementedException();
        public bool isServerOnly => throw new NotImplementedException();
        public bool isClientOnly => throw new NotImplementedException();
        public bool isOwned => throw new NotImplementedException();
        public NetworkConnectionToClient connectionToClient => throw new NotImplementedException();
        public NetworkConnection connectionToServer => throw new NotImplementedException();
        public virtual void OnStartServer() { }
        public virtual void OnStopServer() { }
        public virtual void OnStartClient() { }
        public virtual void OnStopClient() { }
        public virtual void OnStartLocalPlayer() { }
        public virtual void OnStopLocalPlayer() { }
        public virtual void OnStartAuthority() { }
        public virtual void OnStopAuthority() { }
        public virtual bool Weaved() => true;
    }

    public class SyncList<T> : List<T> { }
    public class SyncDictionary<TKey, TValue> : Dictionary<TKey, TValue> { }
}
