/*
 * Carries a clan name from the server to every client observing this object. The server stores it
 * through SetPublicClanName, which marks dirty bit 1. SerializeSyncVars and DeserializeSyncVars
 * then write and read the value in matching order: a full snapshot sends only the string, while a
 * delta update sends the dirty mask first and the string only if bit 1 is set.
 */
using System.Runtime.InteropServices;
using Controller2k;
using Mirror;
using UnityEngine;
using quaviNix;
namespace ElriTec
{
    [DisallowMultipleComponent]
    public class WTClanPublicIdentity : NetworkBehaviour
    {
        [SyncVar, HideInInspector]
        public string publicClanName = "";
        public void SetPublicClanName(string value)
        {
            // Null is stored as an empty string, so clients never receive a null name.
            NetworkpublicClanName = value ?? "";
        }
        void Awake()
        {
            // Only observers of this object receive updates, and only the server's value is sent;
            // clients do not push changes back.
            syncMode = SyncMode.Observers;
            syncDirection = SyncDirection.ServerToClient;
        }
        public override bool Weaved()
        {
            return true;
        }
        public string NetworkpublicClanName
        {
            get
            {
                return publicClanName;
            }
            [param: In]
            set
            {
                // Bit 1 is this field's dirty flag and is tested again in both serialize methods.
                // The empty lambda means no hook runs when the value changes.
                GeneratedSyncVarSetter(value, ref publicClanName, 1uL, (string value2 , string newValue) => { });
            }
        }
        public override void SerializeSyncVars(NetworkWriter writer, bool forceAll)
        {
            base.SerializeSyncVars(writer, forceAll);
            if (forceAll)
            {
                writer.WriteString(publicClanName);
                return;
            }
            // Delta updates write the dirty mask before any values so the reader knows which
            // fields follow; this class checks only bit 1.
            writer.WriteULong(syncVarDirtyBits);
            if ((syncVarDirtyBits & 1uL) != 0uL)
            {
                writer.WriteString(publicClanName);
            }
        }
        public override void DeserializeSyncVars(NetworkReader reader, bool initialState)
        {
            base.DeserializeSyncVars(reader, initialState);
            if (initialState)
            {
                GeneratedSyncVarDeserialize(ref publicClanName, (string value , string newValue) => { }, reader.ReadString());
                return;
            }
            // Must read exactly what the delta branch wrote: the mask first, then the string only
            // when bit 1 is set. Reading in any other order would misalign every field that
            // follows.
            long networkBehaviourDirtyBits = (long)reader.ReadULong();
            if ((networkBehaviourDirtyBits & 1L) != 0L)
            {
                GeneratedSyncVarDeserialize(ref publicClanName, (string value , string newValue) => { }, reader.ReadString());
            }
        }
    }
}
