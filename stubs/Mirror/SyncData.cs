// Replacement for the networking library's transform and prediction snapshots (SyncData,
// PredictedSyncData) and the serializers that GeneratedNetworkCode routes them to.
using UnityEngine;

namespace Mirror
{
    /// <summary>
    /// Every field goes out on each write. Mirror's SyncData also carries a change mask and sends
    /// only the changed parts.
    /// </summary>
    public struct SyncData
    {
        public Vector3 position;
        public Quaternion quatRotation;
        public Vector3 scale;
    }

    public static class SyncDataReaderWriter
    {
        public static void WriteSyncData(NetworkWriter writer, SyncData value)
        {
            writer.WriteVector3(value.position);
            writer.WriteQuaternion(value.quatRotation);
            writer.WriteVector3(value.scale);
        }

        public static SyncData ReadSyncData(NetworkReader reader)
        {
            return new SyncData
            {
                position = reader.ReadVector3(),
                quatRotation = reader.ReadQuaternion(),
                scale = reader.ReadVector3()
            };
        }
    }

    public struct PredictedSyncData
    {
        public float deltaTime;
        public Vector3 position;
        public Quaternion rotation;
        public Vector3 velocity;
        public Vector3 angularVelocity;
    }

    public static class PredictedSyncDataReadWrite
    {
        public static void WritePredictedSyncData(NetworkWriter writer, PredictedSyncData value)
        {
            writer.WriteFloat(value.deltaTime);
            writer.WriteVector3(value.position);
            writer.WriteQuaternion(value.rotation);
            writer.WriteVector3(value.velocity);
            writer.WriteVector3(value.angularVelocity);
        }

        public static PredictedSyncData ReadPredictedSyncData(NetworkReader reader)
        {
            return new PredictedSyncData
            {
                deltaTime = reader.ReadFloat(),
                position = reader.ReadVector3(),
                rotation = reader.ReadQuaternion(),
                velocity = reader.ReadVector3(),
                angularVelocity = reader.ReadVector3()
            };
        }
    }
}
