// Replacement for the networking library's NetworkWriter and its per-type Writer<T> slots: turns
// values into the bytes that travel through the transport. Layout: little-endian fixed widths,
// strings and byte arrays with a length prefix, nullable values behind a presence flag.
using System;
using System.Text;
using UnityEngine;

namespace Mirror
{
    // One slot per type, filled by GeneratedNetworkCode.InitReadWriters.
    public static class Writer<T>
    {
        public static Action<NetworkWriter, T> write;
    }

    public class NetworkWriter
    {
        // Longest string the peers accept, in bytes once encoded.
        public const int MaxStringLength = 1024 * 32;

        static readonly UTF8Encoding encoding = new UTF8Encoding(false, true);

        byte[] buffer = new byte[256];
        public int Position;

        public void Reset() => Position = 0;

        public ArraySegment<byte> ToArraySegment() => new ArraySegment<byte>(buffer, 0, Position);

        public byte[] ToArray()
        {
            byte[] data = new byte[Position];
            Array.Copy(buffer, data, Position);
            return data;
        }

        void EnsureCapacity(int extra)
        {
            if (Position + extra <= buffer.Length) return;
            Array.Resize(ref buffer, Math.Max(buffer.Length * 2, Position + extra));
        }

        public void WriteBytes(byte[] data, int offset, int count)
        {
            EnsureCapacity(count);
            Array.Copy(data, offset, buffer, Position, count);
            Position += count;
        }

        // Any type whose slot is filled (messages, game structs, arrays of them).
        public void Write<T>(T value)
        {
            Action<NetworkWriter, T> write = Writer<T>.write;
            // Mirror logs an error and writes nothing when a type has no writer. This stub throws
            // InvalidOperationException, which reaches the caller of Write.
            if (write == null)
                throw new InvalidOperationException("No writer for " + typeof(T) + ": GeneratedNetworkCode.InitReadWriters has not run or does not cover it.");
            write(this, value);
        }

        // Count first (-1 for null), then each element through its slot.
        public void WriteArray<T>(T[] array)
        {
            if (array == null)
            {
                WriteInt(-1);
                return;
            }
            WriteInt(array.Length);
            for (int i = 0; i < array.Length; ++i)
                Write(array[i]);
        }

        public void WriteByte(byte value)
        {
            EnsureCapacity(1);
            buffer[Position++] = value;
        }

        public void WriteSByte(sbyte value) => WriteByte((byte)value);
        public void WriteBool(bool value) => WriteByte(value ? (byte)1 : (byte)0);
        public void WriteChar(char value) => WriteUShort(value);

        public void WriteUShort(ushort value)
        {
            WriteByte((byte)value);
            WriteByte((byte)(value >> 8));
        }

        public void WriteShort(short value) => WriteUShort((ushort)value);

        public void WriteUInt(uint value)
        {
            EnsureCapacity(4);
            buffer[Position++] = (byte)value;
            buffer[Position++] = (byte)(value >> 8);
            buffer[Position++] = (byte)(value >> 16);
            buffer[Position++] = (byte)(value >> 24);
        }

        public void WriteInt(int value) => WriteUInt((uint)value);

        public void WriteULong(ulong value)
        {
            WriteUInt((uint)value);
            WriteUInt((uint)(value >> 32));
        }

        public void WriteLong(long value) => WriteULong((ulong)value);
        public void WriteFloat(float value) => WriteUInt(BitConverter.SingleToUInt32Bits(value));
        public void WriteDouble(double value) => WriteULong(BitConverter.DoubleToUInt64Bits(value));

        public void WriteDecimal(decimal value)
        {
            int[] bits = decimal.GetBits(value);
            for (int i = 0; i < 4; ++i)
                WriteInt(bits[i]);
        }

        // Length + 1 first, so 0 stands for null.
        public void WriteString(string value)
        {
            if (value == null)
            {
                WriteUShort(0);
                return;
            }
            byte[] bytes = encoding.GetBytes(value);
            if (bytes.Length > MaxStringLength)
                throw new InvalidOperationException("String of " + bytes.Length + " bytes is longer than " + MaxStringLength + ".");
            WriteUShort((ushort)(bytes.Length + 1));
            WriteBytes(bytes, 0, bytes.Length);
        }

        // Count + 1 first, so 0 stands for null.
        public void WriteBytesAndSize(byte[] data)
        {
            if (data == null)
            {
                WriteUInt(0);
                return;
            }
            WriteUInt((uint)data.Length + 1);
            WriteBytes(data, 0, data.Length);
        }

        public void WriteArraySegmentAndSize(ArraySegment<byte> segment)
        {
            if (segment.Array == null)
            {
                WriteUInt(0);
                return;
            }
            WriteUInt((uint)segment.Count + 1);
            WriteBytes(segment.Array, segment.Offset, segment.Count);
        }

        public void WriteVector2(Vector2 value) { WriteFloat(value.x); WriteFloat(value.y); }
        public void WriteVector3(Vector3 value) { WriteFloat(value.x); WriteFloat(value.y); WriteFloat(value.z); }
        public void WriteVector4(Vector4 value) { WriteFloat(value.x); WriteFloat(value.y); WriteFloat(value.z); WriteFloat(value.w); }
        public void WriteVector2Int(Vector2Int value) { WriteInt(value.x); WriteInt(value.y); }
        public void WriteVector3Int(Vector3Int value) { WriteInt(value.x); WriteInt(value.y); WriteInt(value.z); }
        public void WriteColor(Color value) { WriteFloat(value.r); WriteFloat(value.g); WriteFloat(value.b); WriteFloat(value.a); }
        public void WriteColor32(Color32 value) { WriteByte(value.r); WriteByte(value.g); WriteByte(value.b); WriteByte(value.a); }
        public void WriteQuaternion(Quaternion value) { WriteFloat(value.x); WriteFloat(value.y); WriteFloat(value.z); WriteFloat(value.w); }
        public void WriteRect(Rect value) { WriteFloat(value.x); WriteFloat(value.y); WriteFloat(value.width); WriteFloat(value.height); }
        public void WritePlane(Plane value) { WriteVector3(value.normal); WriteFloat(value.distance); }
        public void WriteRay(Ray value) { WriteVector3(value.origin); WriteVector3(value.direction); }
        public void WriteLayerMask(LayerMask value) { WriteInt(value.value); }

        public void WriteMatrix4x4(Matrix4x4 value)
        {
            for (int i = 0; i < 16; ++i)
                WriteFloat(value[i]);
        }

        public void WriteGuid(Guid value)
        {
            byte[] bytes = value.ToByteArray();
            WriteBytes(bytes, 0, bytes.Length);
        }

        public void WriteUri(Uri value) => WriteString(value?.ToString());
        /// <summary>
        /// Mirror writes a DateTime as the double from ToOADate. This stub writes the 64-bit value
        /// from ToBinary, so the two byte layouts differ even though both take eight bytes.
        /// </summary>
        public void WriteDateTime(DateTime value) => WriteLong(value.ToBinary());

        // Networked objects travel as references: the netId (0 for none), resolved by the receiver.
        public void WriteNetworkIdentity(NetworkIdentity value)
        {
            WriteUInt(value == null ? 0u : value.netId);
        }

        public void WriteNetworkBehaviour(NetworkBehaviour value)
        {
            if (value == null || value.netIdentity == null)
            {
                WriteUInt(0);
                return;
            }
            // Mirror logs a warning and writes only the 0 when the behaviour's object has no netId
            // yet. This stub writes the component index after the netId even when that netId is 0.
            WriteUInt(value.netId);
            WriteByte(value.ComponentIndex);
        }

        public void WriteTransform(Transform value)
        {
            WriteNetworkIdentity(value == null ? null : value.GetComponent<NetworkIdentity>());
        }

        public void WriteGameObject(GameObject value)
        {
            WriteNetworkIdentity(value == null ? null : value.GetComponent<NetworkIdentity>());
        }

        // A texture travels as its name and size (width -1 for null): the engine stand-in keeps
        // pixels but does not hand them out, and no message of the game carries one.
        public void WriteTexture2D(Texture2D value)
        {
            if (value == null)
            {
                WriteInt(-1);
                return;
            }
            // Mirror writes the pixels after the width and height. This stub writes the texture's
            // name in their place.
            WriteInt(value.width);
            WriteInt(value.height);
            WriteString(value.name);
        }

        // The stand-in's sprite has no pivot; it is made again around its centre.
        public void WriteSprite(Sprite value)
        {
            if (value == null)
            {
                // Mirror marks a null sprite by writing a null texture and sends the sprite's rect
                // and pivot. This stub writes a leading presence flag, then the texture rect and
                // pixels per unit.
                WriteBool(false);
                return;
            }
            WriteBool(true);
            WriteTexture2D(value.texture);
            WriteRect(value.textureRect);
            WriteFloat(value.pixelsPerUnit);
        }

        public void WriteByteNullable(byte? value) { WriteBool(value.HasValue); if (value.HasValue) WriteByte(value.Value); }
        public void WriteSByteNullable(sbyte? value) { WriteBool(value.HasValue); if (value.HasValue) WriteSByte(value.Value); }
        public void WriteCharNullable(char? value) { WriteBool(value.HasValue); if (value.HasValue) WriteChar(value.Value); }
        public void WriteBoolNullable(bool? value) { WriteBool(value.HasValue); if (value.HasValue) WriteBool(value.Value); }
        public void WriteShortNullable(short? value) { WriteBool(value.HasValue); if (value.HasValue) WriteShort(value.Value); }
        public void WriteUShortNullable(ushort? value) { WriteBool(value.HasValue); if (value.HasValue) WriteUShort(value.Value); }
        public void WriteIntNullable(int? value) { WriteBool(value.HasValue); if (value.HasValue) WriteInt(value.Value); }
        public void WriteUIntNullable(uint? value) { WriteBool(value.HasValue); if (value.HasValue) WriteUInt(value.Value); }
        public void WriteLongNullable(long? value) { WriteBool(value.HasValue); if (value.HasValue) WriteLong(value.Value); }
        public void WriteULongNullable(ulong? value) { WriteBool(value.HasValue); if (value.HasValue) WriteULong(value.Value); }
        public void WriteFloatNullable(float? value) { WriteBool(value.HasValue); if (value.HasValue) WriteFloat(value.Value); }
        public void WriteDoubleNullable(double? value) { WriteBool(value.HasValue); if (value.HasValue) WriteDouble(value.Value); }
        public void WriteDecimalNullable(decimal? value) { WriteBool(value.HasValue); if (value.HasValue) WriteDecimal(value.Value); }
        public void WriteVector2Nullable(Vector2? value) { WriteBool(value.HasValue); if (value.HasValue) WriteVector2(value.Value); }
        public void WriteVector3Nullable(Vector3? value) { WriteBool(value.HasValue); if (value.HasValue) WriteVector3(value.Value); }
        public void WriteVector4Nullable(Vector4? value) { WriteBool(value.HasValue); if (value.HasValue) WriteVector4(value.Value); }
        public void WriteVector2IntNullable(Vector2Int? value) { WriteBool(value.HasValue); if (value.HasValue) WriteVector2Int(value.Value); }
        public void WriteVector3IntNullable(Vector3Int? value) { WriteBool(value.HasValue); if (value.HasValue) WriteVector3Int(value.Value); }
        public void WriteColorNullable(Color? value) { WriteBool(value.HasValue); if (value.HasValue) WriteColor(value.Value); }
        public void WriteColor32Nullable(Color32? value) { WriteBool(value.HasValue); if (value.HasValue) WriteColor32(value.Value); }
        public void WriteQuaternionNullable(Quaternion? value) { WriteBool(value.HasValue); if (value.HasValue) WriteQuaternion(value.Value); }
        public void WriteRectNullable(Rect? value) { WriteBool(value.HasValue); if (value.HasValue) WriteRect(value.Value); }
        public void WritePlaneNullable(Plane? value) { WriteBool(value.HasValue); if (value.HasValue) WritePlane(value.Value); }
        public void WriteRayNullable(Ray? value) { WriteBool(value.HasValue); if (value.HasValue) WriteRay(value.Value); }
        public void WriteLayerMaskNullable(LayerMask? value) { WriteBool(value.HasValue); if (value.HasValue) WriteLayerMask(value.Value); }
        public void WriteMatrix4x4Nullable(Matrix4x4? value) { WriteBool(value.HasValue); if (value.HasValue) WriteMatrix4x4(value.Value); }
        public void WriteGuidNullable(Guid? value) { WriteBool(value.HasValue); if (value.HasValue) WriteGuid(value.Value); }
        public void WriteDateTimeNullable(DateTime? value) { WriteBool(value.HasValue); if (value.HasValue) WriteDateTime(value.Value); }
    }
}
