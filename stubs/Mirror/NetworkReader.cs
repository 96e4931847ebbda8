// Replacement for the networking library's NetworkReader and its per-type Reader<T> slots: reads
// back exactly what NetworkWriter wrote, and fails loudly when a message is shorter than its layout.
using System;
using System.IO;
using System.Text;
using UnityEngine;

namespace Mirror
{
    // One slot per type, filled by GeneratedNetworkCode.InitReadWriters.
    public static class Reader<T>
    {
        public static Func<NetworkReader, T> read;
    }

    public class NetworkReader
    {
        // Arrays longer than this are taken as a corrupt count rather than allocated.
        const int MaxArrayLength = 1 << 20;

        static readonly UTF8Encoding encoding = new UTF8Encoding(false, true);

        readonly ArraySegment<byte> data;
        public int Position;

        public NetworkReader(ArraySegment<byte> segment)
        {
            data = segment;
        }

        public int Remaining => data.Count - Position;

        void Need(int count)
        {
            if (count < 0 || Remaining < count)
                throw new EndOfStreamException("Message ended after " + Position + " of its bytes while " + count + " more were expected.");
        }

        public ArraySegment<byte> ReadBytesSegment(int count)
        {
            Need(count);
            ArraySegment<byte> result = new ArraySegment<byte>(data.Array, data.Offset + Position, count);
            Position += count;
            return result;
        }

        public T Read<T>()
        {
            Func<NetworkReader, T> read = Reader<T>.read;
            if (read == null)
                throw new InvalidOperationException("No reader for " + typeof(T) + ": GeneratedNetworkCode.InitReadWriters has not run or does not cover it.");
            return read(this);
        }

        public T[] ReadArray<T>()
        {
            int length = ReadInt();
            if (length < 0)
                return null;
            if (length > MaxArrayLength || length > Remaining)
                throw new EndOfStreamException("Array of " + length + " elements does not fit the " + Remaining + " bytes left.");
            T[] result = new T[length];
            for (int i = 0; i < length; ++i)
                result[i] = Read<T>();
            return result;
        }

        public byte ReadByte()
        {
            Need(1);
            return data.Array[data.Offset + Position++];
        }

        public sbyte ReadSByte() => (sbyte)ReadByte();
        public bool ReadBool() => ReadByte() != 0;
        public char ReadChar() => (char)ReadUShort();

        public ushort ReadUShort()
        {
            Need(2);
            int at = data.Offset + Position;
            Position += 2;
            return (ushort)(data.Array[at] | data.Array[at + 1] << 8);
        }

        public short ReadShort() => (short)ReadUShort();

        public uint ReadUInt()
        {
            Need(4);
            int at = data.Offset + Position;
            Position += 4;
            return (uint)(data.Array[at] | data.Array[at + 1] << 8 | data.Array[at + 2] << 16 | data.Array[at + 3] << 24);
        }

        public int ReadInt() => (int)ReadUInt();

        public ulong ReadULong()
        {
            ulong low = ReadUInt();
            ulong high = ReadUInt();
            return low | high << 32;
        }

        public long ReadLong() => (long)ReadULong();
        public float ReadFloat() => BitConverter.UInt32BitsToSingle(ReadUInt());
        public double ReadDouble() => BitConverter.UInt64BitsToDouble(ReadULong());

        public decimal ReadDecimal()
        {
            int[] bits = new int[4];
            for (int i = 0; i < 4; ++i)
                bits[i] = ReadInt();
            return new decimal(bits);
        }

        public string ReadString()
        {
            ushort size = ReadUShort();
            if (size == 0)
                return null;
            ArraySegment<byte> bytes = ReadBytesSegment(size - 1);
            return encoding.GetString(bytes.Array, bytes.Offset, bytes.Count);
        }

        public byte[] ReadBytesAndSize()
        {
            ArraySegment<byte> segment = ReadArraySegmentAndSize();
            if (segment.Array == null)
                return null;
            byte[] result = new byte[segment.Count];
            Array.Copy(segment.Array, segment.Offset, result, 0, segment.Count);
            return result;
        }

        // The segment points into this message's bytes.
        public ArraySegment<byte> ReadArraySegmentAndSize()
        {
            uint size = ReadUInt();
            if (size == 0)
                return default;
            return ReadBytesSegment(checked((int)(size - 1)));
        }

        public Vector2 ReadVector2() => new Vector2(ReadFloat(), ReadFloat());
        public Vector3 ReadVector3() => new Vector3(ReadFloat(), ReadFloat(), ReadFloat());
        public Vector4 ReadVector4() => new Vector4(ReadFloat(), ReadFloat(), ReadFloat(), ReadFloat());
        public Vector2Int ReadVector2Int() => new Vector2Int(ReadInt(), ReadInt());
        public Vector3Int ReadVector3Int() => new Vector3Int(ReadInt(), ReadInt(), ReadInt());
        public Color ReadColor() => new Color(ReadFloat(), ReadFloat(), ReadFloat(), ReadFloat());
        public Color32 ReadColor32() => new Color32(ReadByte(), ReadByte(), ReadByte(), ReadByte());
        public Quaternion ReadQuaternion() => new Quaternion(ReadFloat(), ReadFloat(), ReadFloat(), ReadFloat());
        public Rect ReadRect() => new Rect(ReadFloat(), ReadFloat(), ReadFloat(), ReadFloat());
        public Plane ReadPlane() => new Plane(ReadVector3(), ReadFloat());
        public Ray ReadRay() => new Ray(ReadVector3(), ReadVector3());
        public LayerMask ReadLayerMask() => new LayerMask { value = ReadInt() };

        public Matrix4x4 ReadMatrix4x4()
        {
            Matrix4x4 result = new Matrix4x4();
            for (int i = 0; i < 16; ++i)
                result[i] = ReadFloat();
            return result;
        }

        public Guid ReadGuid()
        {
            ArraySegment<byte> bytes = ReadBytesSegment(16);
            return new Guid(new ReadOnlySpan<byte>(bytes.Array, bytes.Offset, 16));
        }

        public Uri ReadUri()
        {
            string text = ReadString();
            return string.IsNullOrEmpty(text) ? null : new Uri(text);
        }

        /// <summary>
        /// This stub reads a DateTime as the 64-bit ToBinary value. Mirror's reader reads a double
        /// and converts it with DateTime.FromOADate.
        /// </summary>
        public DateTime ReadDateTime() => DateTime.FromBinary(ReadLong());

        // A netId this side does not know (not spawned here, or already gone) reads as null.
        public NetworkIdentity ReadNetworkIdentity()
        {
            uint netId = ReadUInt();
            return netId == 0 ? null : NetworkIdentity.Find(netId);
        }

        public NetworkBehaviour ReadNetworkBehaviour()
        {
            uint netId = ReadUInt();
            if (netId == 0)
                return null;
            byte index = ReadByte();
            NetworkIdentity identity = NetworkIdentity.Find(netId);
            if (identity == null)
                return null;
            NetworkBehaviour[] behaviours = identity.NetworkBehaviours;
            return index < behaviours.Length ? behaviours[index] : null;
        }

        public NetworkBehaviourSyncVar ReadNetworkBehaviourSyncVar()
        {
            uint netId = ReadUInt();
            byte index = netId == 0 ? (byte)0 : ReadByte();
            return new NetworkBehaviourSyncVar(netId, index);
        }

        public Transform ReadTransform()
        {
            NetworkIdentity identity = ReadNetworkIdentity();
            return identity == null ? null : identity.transform;
        }

        public GameObject ReadGameObject()
        {
            NetworkIdentity identity = ReadNetworkIdentity();
            return identity == null ? null : identity.gameObject;
        }

        public Texture2D ReadTexture2D()
        {
            int width = ReadInt();
            if (width < 0)
                return null;
            int height = ReadInt();
            // Only the size and a name are read back here, so the texture gets no pixels from the
            // message. Mirror's reader also reads the pixels as a Color32 array and applies them
            // to the texture.
            return new Texture2D(width, height) { name = ReadString() };
        }

        public Sprite ReadSprite()
        {
            if (!ReadBool())
                return null;
            Texture2D texture = ReadTexture2D();
            Rect rect = ReadRect();
            float pixelsPerUnit = ReadFloat();
            // The pivot is fixed at the centre and pixelsPerUnit comes from the message. Mirror's
            // reader reads the pivot from the message instead.
            return Sprite.Create(texture, rect, new Vector2(0.5f, 0.5f), pixelsPerUnit);
        }

        public byte? ReadByteNullable() => ReadBool() ? ReadByte() : (byte?)null;
        public sbyte? ReadSByteNullable() => ReadBool() ? ReadSByte() : (sbyte?)null;
        public char? ReadCharNullable() => ReadBool() ? ReadChar() : (char?)null;
        public bool? ReadBoolNullable() => ReadBool() ? ReadBool() : (bool?)null;
        public short? ReadShortNullable() => ReadBool() ? ReadShort() : (short?)null;
        public ushort? ReadUShortNullable() => ReadBool() ? ReadUShort() : (ushort?)null;
        public int? ReadIntNullable() => ReadBool() ? ReadInt() : (int?)null;
        public uint? ReadUIntNullable() => ReadBool() ? ReadUInt() : (uint?)null;
        public long? ReadLongNullable() => ReadBool() ? ReadLong() : (long?)null;
        public ulong? ReadULongNullable() => ReadBool() ? ReadULong() : (ulong?)null;
        public float? ReadFloatNullable() => ReadBool() ? ReadFloat() : (float?)null;
        public double? ReadDoubleNullable() => ReadBool() ? ReadDouble() : (double?)null;
        public decimal? ReadDecimalNullable() => ReadBool() ? ReadDecimal() : (decimal?)null;
        public Vector2? ReadVector2Nullable() => ReadBool() ? ReadVector2() : (Vector2?)null;
        public Vector3? ReadVector3Nullable() => ReadBool() ? ReadVector3() : (Vector3?)null;
        public Vector4? ReadVector4Nullable() => ReadBool() ? ReadVector4() : (Vector4?)null;
        public Vector2Int? ReadVector2IntNullable() => ReadBool() ? ReadVector2Int() : (Vector2Int?)null;
        public Vector3Int? ReadVector3IntNullable() => ReadBool() ? ReadVector3Int() : (Vector3Int?)null;
        public Color? ReadColorNullable() => ReadBool() ? ReadColor() : (Color?)null;
        public Color32? ReadColor32Nullable() => ReadBool() ? ReadColor32() : (Color32?)null;
        public Quaternion? ReadQuaternionNullable() => ReadBool() ? ReadQuaternion() : (Quaternion?)null;
        public Rect? ReadRectNullable() => ReadBool() ? ReadRect() : (Rect?)null;
        public Plane? ReadPlaneNullable() => ReadBool() ? ReadPlane() : (Plane?)null;
        public Ray? ReadRayNullable() => ReadBool() ? ReadRay() : (Ray?)null;
        public LayerMask? ReadLayerMaskNullable() => ReadBool() ? ReadLayerMask() : (LayerMask?)null;
        public Matrix4x4? ReadMatrix4x4Nullable() => ReadBool() ? ReadMatrix4x4() : (Matrix4x4?)null;
        public Guid? ReadGuidNullable() => ReadBool() ? ReadGuid() : (Guid?)null;
        public DateTime? ReadDateTimeNullable() => ReadBool() ? ReadDateTime() : (DateTime?)null;
    }
}
