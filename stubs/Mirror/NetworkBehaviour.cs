// Replacement for the networking library's NetworkBehaviour: the base of the game's networked
// components, with their identity's state, the start/stop callbacks, and the members the weaver's
// generated code (and the game's hand-written copy of it) calls.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Mirror
{
    public enum SyncMode { Observers, Owner }

    public enum SyncDirection { ServerToClient, ClientToServer }

    public abstract class NetworkBehaviour : MonoBehaviour
    {
        public SyncDirection syncDirection = SyncDirection.ServerToClient;
        public SyncMode syncMode = SyncMode.Observers;
        // Seconds between two updates of this behaviour's state to observers.
        public float syncInterval;

        // One bit per SyncVar changed since the last frame's end.
        protected ulong syncVarDirtyBits { get; private set; }

        // Values of the hooked SyncVars as last seen (see SyncVarHooks).
        internal object[] hookSnapshot;

        NetworkIdentity identity;

        public NetworkIdentity netIdentity
        {
            get
            {
                if (identity == null)
                {
                    identity = GetComponent<NetworkIdentity>();
                    if (identity == null)
                        identity = GetComponentInParent<NetworkIdentity>(true);
                }
                return identity;
            }
        }

        public uint netId => netIdentity != null ? netIdentity.netId : 0;
        public bool isServer => netIdentity != null && netIdentity.isServer;
        public bool isClient => netIdentity != null && netIdentity.isClient;
        public bool isLocalPlayer => netIdentity != null && netIdentity.isLocalPlayer;
        public bool isOwned => netIdentity != null && netIdentity.isOwned;
        public NetworkConnectionToClient connectionToClient => netIdentity != null ? netIdentity.connectionToClient : null;
        public NetworkConnection connectionToServer => netIdentity != null ? netIdentity.connectionToServer : null;

        // This behaviour's place among its identity's behaviours.
        public byte ComponentIndex => (byte)Array.IndexOf(netIdentity.NetworkBehaviours, this);

        public virtual void OnStartServer() { }
        public virtual void OnStopServer() { }
        public virtual void OnStartClient() { }
        public virtual void OnStopClient() { }
        public virtual void OnStartLocalPlayer() { }
        public virtual void OnStopLocalPlayer() { }
        public virtual void OnStartAuthority() { }
        public virtual void OnStopAuthority() { }

        // Without a weaver every behaviour counts as processed.
        public virtual bool Weaved() => true;

        // The weaver's overrides write and read the SyncVar fields; a behaviour without one has none.
        public virtual void SerializeSyncVars(NetworkWriter writer, bool forceAll) { }
        public virtual void DeserializeSyncVars(NetworkReader reader, bool initialState) { }

        // Inspector edits keep the interval non-negative.
        protected virtual void OnValidate()
        {
            if (syncInterval < 0)
                syncInterval = 0;
        }

        public void SetSyncVarDirtyBit(ulong dirtyBit)
        {
            syncVarDirtyBits |= dirtyBit;
        }

        internal void ClearDirtyBits()
        {
            syncVarDirtyBits = 0;
        }

        // What the weaver's property setter does: store and mark dirty. The change callback is the
        // field's [SyncVar] hook, which SyncVarHooks calls at the end of the frame.
        public void GeneratedSyncVarSetter<T>(T value, ref T field, ulong dirtyBit, Action<T, T> OnChanged)
        {
            if (EqualityComparer<T>.Default.Equals(value, field))
                return;
            field = value;
            SetSyncVarDirtyBit(dirtyBit);
        }

        // What the weaver's deserializer does with each received value.
        public void GeneratedSyncVarDeserialize<T>(ref T field, Action<T, T> OnChanged, T value)
        {
            T oldValue = field;
            field = value;
            if (OnChanged != null && !EqualityComparer<T>.Default.Equals(oldValue, value))
                OnChanged(oldValue, value);
        }
    }
}
