/*
 * Converts each of the network message and payload types listed here to and from the byte streams
 * of Mirror's NetworkWriter and NetworkReader. Every type has a Write method that emits its fields
 * in a fixed order and a Read method that consumes them in exactly that order to build a new
 * value. Nested types are handled by calling the inner type's own Read or Write, going from a
 * character preview down to its item slots, their items, and finally enums sent as integers.
 * InitReadWriters, run by Unity before the first scene loads, stores a delegate for each built-in
 * and custom type in the static Writer<T>.write and Reader<T>.read slots. Generic helpers such as
 * ReadArray<T> and WriteArray look up their per-element code in those slots, which are the only
 * shared state; the methods themselves keep no data between calls.
 */
using System;
using UnityEngine;

namespace Mirror
{
    /// <summary>
    /// A stateless static container. Nothing here is instantiated, and every method takes the
    /// reader or writer it works on as its first argument.
    /// </summary>
    [System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Auto, CharSet = System.Runtime.InteropServices.CharSet.Auto)]
    public static class GeneratedNetworkCode
    {
        /// <summary>
        /// TimeSnapshotMessage has no serialized fields here. The reader is left untouched and a
        /// default value is returned, so receiving one conveys only that it was sent.
        /// </summary>
        public static Mirror.TimeSnapshotMessage ReadTimeSnapshotMessage(NetworkReader reader)
        {
            return new Mirror.TimeSnapshotMessage
            {
            };
        }
        
        /// <summary>
        /// Writes zero bytes. ReadTimeSnapshotMessage must likewise consume none, or every value
        /// after it in the same stream would be read from the wrong offset.
        /// </summary>
        public static void WriteTimeSnapshotMessage(NetworkWriter writer, Mirror.TimeSnapshotMessage value)
        {
        }
        
        /// <summary>
        /// ReadyMessage also round-trips as an empty body. Adding a field later means adding it at
        /// the same position both here and in WriteReadyMessage.
        /// </summary>
        public static Mirror.ReadyMessage ReadReadyMessage(NetworkReader reader)
        {
            return new Mirror.ReadyMessage
            {
            };
        }
        
        /// <summary>
        /// Emits nothing, which keeps it in step with ReadReadyMessage, since that method reads
        /// nothing.
        /// </summary>
        public static void WriteReadyMessage(NetworkWriter writer, Mirror.ReadyMessage value)
        {
        }
        
        /// <summary>
        /// Another bodiless message. Because no bytes are read, the returned value always has
        /// default field values.
        /// </summary>
        public static Mirror.NotReadyMessage ReadNotReadyMessage(NetworkReader reader)
        {
            return new Mirror.NotReadyMessage
            {
            };
        }
        
        /// <summary>
        /// Writes nothing, matching ReadNotReadyMessage.
        /// </summary>
        public static void WriteNotReadyMessage(NetworkWriter writer, Mirror.NotReadyMessage value)
        {
        }
        
        /// <summary>
        /// Reads no fields, so an AddPlayerMessage always arrives with default contents, because
        /// WriteAddPlayerMessage sends no fields.
        /// </summary>
        public static Mirror.AddPlayerMessage ReadAddPlayerMessage(NetworkReader reader)
        {
            return new Mirror.AddPlayerMessage
            {
            };
        }
        
        /// <summary>
        /// Empty body, kept symmetric with ReadAddPlayerMessage.
        /// </summary>
        public static void WriteAddPlayerMessage(NetworkWriter writer, Mirror.AddPlayerMessage value)
        {
        }
        
        /// <summary>
        /// Reads a string, one byte for the operation, then a bool, in the same order
        /// WriteSceneMessage writes them.
        /// </summary>
        public static Mirror.SceneMessage ReadSceneMessage(NetworkReader reader)
        {
            // C# evaluates object-initializer assignments in source order, which is what makes the
            // field order in this initializer the order in which bytes are consumed from the
            // stream.
            return new Mirror.SceneMessage
            {
                sceneName = reader.ReadString(),
                sceneOperation = ReadSceneOperation(reader),
                customHandling = reader.ReadBool()
            };
        }
        
        /// <summary>
        /// Reads a single byte and casts it to the enum without checking that it names a declared
        /// member. For example, a byte of 7 yields (SceneOperation)7 whether or not such a member
        /// exists.
        /// </summary>
        public static Mirror.SceneOperation ReadSceneOperation(NetworkReader reader)
        {
            return (Mirror.SceneOperation)reader.ReadByte();
        }
        
        /// <summary>
        /// The field order must match ReadSceneMessage exactly: the scene name, then the operation,
        /// then the custom-handling flag.
        /// </summary>
        public static void WriteSceneMessage(NetworkWriter writer, Mirror.SceneMessage value)
        {
            writer.WriteString(value.sceneName);
            // The operation goes through WriteSceneOperation instead of an inline cast, so the
            // one-byte encoding is defined in a single place shared with the
            // Writer<SceneOperation> slot.
            WriteSceneOperation(writer, value.sceneOperation);
            writer.WriteBool(value.customHandling);
        }
        
        /// <summary>
        /// Sends the enum as one byte. The (byte) cast keeps only the low eight bits, so only
        /// underlying values from 0 to 255 come back unchanged through ReadSceneOperation.
        /// </summary>
        public static void WriteSceneOperation(NetworkWriter writer, Mirror.SceneOperation value)
        {
            writer.WriteByte((byte)value);
        }
        
        /// <summary>
        /// Reads the target's netId as a uint, the component index as a single byte, a 16-bit
        /// function hash, and finally a size-prefixed payload segment. Because the index is a byte,
        /// only components 0 to 255 can be addressed.
        /// </summary>
        public static Mirror.CommandMessage ReadCommandMessage(NetworkReader reader)
        {
            // The payload is read last, and its size prefix tells the reader exactly how many
            // bytes belong to it. The payload's contents are not inspected here.
            return new Mirror.CommandMessage
            {
                netId = reader.ReadUInt(),
                componentIndex = reader.ReadByte(),
                functionHash = reader.ReadUShort(),
                payload = reader.ReadArraySegmentAndSize()
            };
        }
        
        /// <summary>
        /// Writes the four CommandMessage fields in the same order that ReadCommandMessage reads
        /// them.
        /// </summary>
        public static void WriteCommandMessage(NetworkWriter writer, Mirror.CommandMessage value)
        {
            // netId is written as a uint and componentIndex as a byte. Changing either width would
            // require the same change in ReadCommandMessage.
            writer.WriteUInt(value.netId);
            writer.WriteByte(value.componentIndex);
            writer.WriteUShort(value.functionHash);
            // The payload is written together with its size, so the reading side can recover its
            // length without knowing anything about its contents.
            writer.WriteArraySegmentAndSize(value.payload);
        }
        
        /// <summary>
        /// Uses the same layout as CommandMessage: netId, component byte, function hash, then a
        /// sized payload. Because the two are separate types, each has its own Reader and Writer
        /// slot in InitReadWriters.
        /// </summary>
        public static Mirror.RpcMessage ReadRpcMessage(NetworkReader reader)
        {
            return new Mirror.RpcMessage
            {
                netId = reader.ReadUInt(),
                componentIndex = reader.ReadByte(),
                functionHash = reader.ReadUShort(),
                payload = reader.ReadArraySegmentAndSize()
            };
        }
        
        /// <summary>
        /// Field order matches ReadRpcMessage. It also happens to match WriteCommandMessage, but
        /// the two methods are independent, so editing one does not change the other.
        /// </summary>
        public static void WriteRpcMessage(NetworkWriter writer, Mirror.RpcMessage value)
        {
            writer.WriteUInt(value.netId);
            writer.WriteByte(value.componentIndex);
            writer.WriteUShort(value.functionHash);
            // The sized payload closes the message, just as it does in WriteCommandMessage.
            writer.WriteArraySegmentAndSize(value.payload);
        }
        
        /// <summary>
        /// Reads nine fields in order: netId, isLocalPlayer, isOwner, a 64-bit sceneId, a 32-bit
        /// assetId, position, rotation, scale, and a sized payload.
        /// </summary>
        public static Mirror.SpawnMessage ReadSpawnMessage(NetworkReader reader)
        {
            // The two bools come directly after netId. If isLocalPlayer and isOwner were ever
            // swapped on one side, nothing would fail at runtime, because both are bools, but
            // their meanings would be silently exchanged on the other side.
            return new Mirror.SpawnMessage
            {
                netId = reader.ReadUInt(),
                isLocalPlayer = reader.ReadBool(),
                isOwner = reader.ReadBool(),
                sceneId = reader.ReadULong(),
                assetId = reader.ReadUInt(),
                position = reader.ReadVector3(),
                rotation = reader.ReadQuaternion(),
                scale = reader.ReadVector3(),
                payload = reader.ReadArraySegmentAndSize()
            };
        }
        
        /// <summary>
        /// Writes the fields in exactly the order ReadSpawnMessage reads them. Every field uses a
        /// fixed-type writer, so a reordering would not be detected when the message is read.
        /// </summary>
        public static void WriteSpawnMessage(NetworkWriter writer, Mirror.SpawnMessage value)
        {
            writer.WriteUInt(value.netId);
            writer.WriteBool(value.isLocalPlayer);
            writer.WriteBool(value.isOwner);
            // sceneId goes out as a ulong and assetId as a uint. Widening or narrowing either one
            // requires the matching change in ReadSpawnMessage.
            writer.WriteULong(value.sceneId);
            writer.WriteUInt(value.assetId);
            // The transform is sent as a Vector3 position, a Quaternion rotation, then a Vector3
            // scale. This is the same order the reader expects.
            writer.WriteVector3(value.position);
            writer.WriteQuaternion(value.rotation);
            writer.WriteVector3(value.scale);
            // The sized payload is the final field of a spawn message.
            writer.WriteArraySegmentAndSize(value.payload);
        }
        
        /// <summary>
        /// Reads netId, then isOwner, then isLocalPlayer. This is the reverse of the two flags'
        /// order in SpawnMessage, so code for one layout cannot be reused for the other.
        /// </summary>
        public static Mirror.ChangeOwnerMessage ReadChangeOwnerMessage(NetworkReader reader)
        {
            return new Mirror.ChangeOwnerMessage
            {
                netId = reader.ReadUInt(),
                isOwner = reader.ReadBool(),
                isLocalPlayer = reader.ReadBool()
            };
        }
        
        /// <summary>
        /// Writes isOwner before isLocalPlayer, which is what ReadChangeOwnerMessage expects.
        /// </summary>
        public static void WriteChangeOwnerMessage(NetworkWriter writer, Mirror.ChangeOwnerMessage value)
        {
            writer.WriteUInt(value.netId);
            writer.WriteBool(value.isOwner);
            writer.WriteBool(value.isLocalPlayer);
        }
        
        /// <summary>
        /// ObjectSpawnStartedMessage has no fields here. Together with ObjectSpawnFinishedMessage
        /// below, it carries meaning only through its type.
        /// </summary>
        public static Mirror.ObjectSpawnStartedMessage ReadObjectSpawnStartedMessage(NetworkReader reader)
        {
            return new Mirror.ObjectSpawnStartedMessage
            {
            };
        }
        
        /// <summary>
        /// Writes nothing, matching ReadObjectSpawnStartedMessage.
        /// </summary>
        public static void WriteObjectSpawnStartedMessage(NetworkWriter writer, Mirror.ObjectSpawnStartedMessage value)
        {
        }
        
        /// <summary>
        /// Also bodiless, so it returns a default value without touching the reader.
        /// </summary>
        public static Mirror.ObjectSpawnFinishedMessage ReadObjectSpawnFinishedMessage(NetworkReader reader)
        {
            return new Mirror.ObjectSpawnFinishedMessage
            {
            };
        }
        
        /// <summary>
        /// Empty body, symmetric with ReadObjectSpawnFinishedMessage.
        /// </summary>
        public static void WriteObjectSpawnFinishedMessage(NetworkWriter writer, Mirror.ObjectSpawnFinishedMessage value)
        {
        }
        
        /// <summary>
        /// Only the netId is sent, so the receiver has nothing but that number to identify the
        /// object by.
        /// </summary>
        public static Mirror.ObjectDestroyMessage ReadObjectDestroyMessage(NetworkReader reader)
        {
            return new Mirror.ObjectDestroyMessage
            {
                netId = reader.ReadUInt()
            };
        }
        
        /// <summary>
        /// A single uint, as ReadObjectDestroyMessage expects.
        /// </summary>
        public static void WriteObjectDestroyMessage(NetworkWriter writer, Mirror.ObjectDestroyMessage value)
        {
            writer.WriteUInt(value.netId);
        }
        
        /// <summary>
        /// Has the same one-field layout as ObjectDestroyMessage: a netId read as a uint.
        /// </summary>
        public static Mirror.ObjectHideMessage ReadObjectHideMessage(NetworkReader reader)
        {
            return new Mirror.ObjectHideMessage
            {
                netId = reader.ReadUInt()
            };
        }
        
        /// <summary>
        /// Writes only the netId, matching ReadObjectHideMessage.
        /// </summary>
        public static void WriteObjectHideMessage(NetworkWriter writer, Mirror.ObjectHideMessage value)
        {
            writer.WriteUInt(value.netId);
        }
        
        /// <summary>
        /// Reads a netId followed by a sized payload. The payload bytes are passed through without
        /// being parsed here.
        /// </summary>
        public static Mirror.EntityStateMessage ReadEntityStateMessage(NetworkReader reader)
        {
            return new Mirror.EntityStateMessage
            {
                netId = reader.ReadUInt(),
                payload = reader.ReadArraySegmentAndSize()
            };
        }
        
        /// <summary>
        /// Writes netId first, then the sized payload. ReadEntityStateMessage relies on that order.
        /// </summary>
        public static void WriteEntityStateMessage(NetworkWriter writer, Mirror.EntityStateMessage value)
        {
            writer.WriteUInt(value.netId);
            writer.WriteArraySegmentAndSize(value.payload);
        }
        
        /// <summary>
        /// Reads two doubles: localTime, then predictedTimeAdjusted.
        /// </summary>
        public static Mirror.NetworkPingMessage ReadNetworkPingMessage(NetworkReader reader)
        {
            return new Mirror.NetworkPingMessage
            {
                localTime = reader.ReadDouble(),
                predictedTimeAdjusted = reader.ReadDouble()
            };
        }
        
        /// <summary>
        /// Both fields are doubles, so swapping their order would not raise an error. Each side
        /// would simply read the other's value, which is why the order must stay aligned with
        /// ReadNetworkPingMessage.
        /// </summary>
        public static void WriteNetworkPingMessage(NetworkWriter writer, Mirror.NetworkPingMessage value)
        {
            writer.WriteDouble(value.localTime);
            writer.WriteDouble(value.predictedTimeAdjusted);
        }
        
        /// <summary>
        /// Reads three doubles: localTime first, then the unadjusted prediction error, then the
        /// adjusted one.
        /// </summary>
        public static Mirror.NetworkPongMessage ReadNetworkPongMessage(NetworkReader reader)
        {
            return new Mirror.NetworkPongMessage
            {
                localTime = reader.ReadDouble(),
                predictionErrorUnadjusted = reader.ReadDouble(),
                predictionErrorAdjusted = reader.ReadDouble()
            };
        }
        
        /// <summary>
        /// All three fields share one type, so a mix-up with ReadNetworkPongMessage would go
        /// undetected. Keep localTime, then the unadjusted error, then the adjusted error.
        /// </summary>
        public static void WriteNetworkPongMessage(NetworkWriter writer, Mirror.NetworkPongMessage value)
        {
            writer.WriteDouble(value.localTime);
            writer.WriteDouble(value.predictionErrorUnadjusted);
            writer.WriteDouble(value.predictionErrorAdjusted);
        }
        
        /// <summary>
        /// The whole message is a single array of character previews. Decoding it descends through
        /// the preview, item slot, item and enum readers.
        /// </summary>
        public static global::quaviNix.CharactersAvailableMsg ReadCharactersAvailableMsg(NetworkReader reader)
        {
            return new global::quaviNix.CharactersAvailableMsg
            {
                // The array is read through ReadArray, which decodes each element through
                // Reader<CharacterPreview>.read. That slot therefore has to be filled by
                // InitReadWriters before any such message is read.
                characters = ReadCharacterPreviewArray(reader)
            };
        }
        
        /// <summary>
        /// Delegates to Mirror's generic ReadArray. The length prefix and the treatment of null or
        /// empty arrays are handled by that method, while each element is produced by
        /// ReadCharacterPreview via the registered delegate.
        /// </summary>
        public static global::quaviNix.CharactersAvailableMsg.CharacterPreview[] ReadCharacterPreviewArray(NetworkReader reader)
        {
            return reader.ReadArray<global::quaviNix.CharactersAvailableMsg.CharacterPreview>();
        }
        
        /// <summary>
        /// Decodes one preview: level, name, className and the game-master flag, then an equipment
        /// array, then eleven appearance values. Ten of these are ints, and bodyScale, the seventh,
        /// is a float.
        /// </summary>
        public static global::quaviNix.CharactersAvailableMsg.CharacterPreview ReadCharacterPreview(NetworkReader reader)
        {
            return new global::quaviNix.CharactersAvailableMsg.CharacterPreview
            {
                // equipment sits in the middle of the field list. The appearance fields can
                // therefore only be read after the whole equipment array has been consumed,
                // including every item's nested fields.
                level = reader.ReadInt(),
                name = reader.ReadString(),
                className = reader.ReadString(),
                isGameMaster = reader.ReadBool(),
                equipment = ReadItemSlotArray(reader),
                gender = reader.ReadInt(),
                skinToneIndex = reader.ReadInt(),
                hairStyleIndex = reader.ReadInt(),
                facialHairIndex = reader.ReadInt(),
                hairColorIndex = reader.ReadInt(),
                eyeColorIndex = reader.ReadInt(),
                bodyScale = reader.ReadFloat(),
                race = reader.ReadInt(),
                demonSkinIndex = reader.ReadInt(),
                hornStyleIndex = reader.ReadInt(),
                hornLayout = reader.ReadInt()
            };
        }
        
        /// <summary>
        /// Follows the same generic-array pattern as ReadCharacterPreviewArray, with each element
        /// decoded by ReadItemSlot through Reader&lt;ItemSlot&gt;.read.
        /// </summary>
        public static global::quaviNix.ItemSlot[] ReadItemSlotArray(NetworkReader reader)
        {
            return reader.ReadArray<global::quaviNix.ItemSlot>();
        }
        
        /// <summary>
        /// An item slot is a complete Item followed by its amount.
        /// </summary>
        public static global::quaviNix.ItemSlot ReadItemSlot(NetworkReader reader)
        {
            return new global::quaviNix.ItemSlot
            {
                // item must be read before amount because WriteItemSlot writes it first. Item ends
                // in a variable-length string, so where amount starts in the stream depends on
                // that string's length.
                item = ReadItem(reader),
                amount = reader.ReadInt()
            };
        }
        
        /// <summary>
        /// Reads the 21 fields of an Item in the order that WriteItem writes them.
        /// </summary>
        public static global::quaviNix.Item ReadItem(NetworkReader reader)
        {
            return new global::quaviNix.Item
            {
                // summoned is read as a NetworkIdentity reference rather than as inline data, and
                // ReadNetworkIdentity decides what it resolves to on the receiving side.
                // summonedExperience is the only long among the numeric fields, so it must stay
                // paired with WriteLong.
                hash = reader.ReadInt(),
                durability = reader.ReadInt(),
                summoned = reader.ReadNetworkIdentity(),
                summonedHealth = reader.ReadInt(),
                summonedLevel = reader.ReadInt(),
                summonedExperience = reader.ReadLong(),
                upgradeLevel = reader.ReadInt(),
                enchantmentHash = reader.ReadInt(),
                statProfileHash = reader.ReadInt(),
                secondaryStat1 = ReadEquipmentSecondaryStatType(reader),
                secondaryStat1RerollCount = reader.ReadInt(),
                secondaryStat2 = ReadEquipmentSecondaryStatType(reader),
                secondaryStat2RerollCount = reader.ReadInt(),
                secondaryStat3 = ReadEquipmentSecondaryStatType(reader),
                secondaryStat3RerollCount = reader.ReadInt(),
                secondaryRerollMode = ReadEquipmentSecondaryRerollMode(reader),
                secondaryRerollActionsUsed = reader.ReadInt(),
                secondaryFullReforgeCount = reader.ReadInt(),
                isBound = reader.ReadBool(),
                starterGift = reader.ReadBool(),
                itemInstanceId = reader.ReadString()
            };
        }
        
        /// <summary>
        /// Casts from int without a range check. For example, an int of 42 becomes
        /// (EquipmentSecondaryStatType)42 whether or not such a member is declared.
        /// </summary>
        public static global::quaviNix.EquipmentSecondaryStatType ReadEquipmentSecondaryStatType(NetworkReader reader)
        {
            return (global::quaviNix.EquipmentSecondaryStatType)reader.ReadInt();
        }
        
        /// <summary>
        /// Uses the same int-based encoding as the secondary stat type, with the same lack of a
        /// range check.
        /// </summary>
        public static global::quaviNix.EquipmentSecondaryRerollMode ReadEquipmentSecondaryRerollMode(NetworkReader reader)
        {
            return (global::quaviNix.EquipmentSecondaryRerollMode)reader.ReadInt();
        }
        
        /// <summary>
        /// Writes only the character array, since the message has no other serialized field.
        /// </summary>
        public static void WriteCharactersAvailableMsg(NetworkWriter writer, global::quaviNix.CharactersAvailableMsg value)
        {
            WriteCharacterPreviewArray(writer, value.characters);
        }
        
        /// <summary>
        /// Uses Mirror's WriteArray, which writes the elements through
        /// Writer&lt;CharacterPreview&gt;.write, so that delegate must already be registered.
        /// </summary>
        public static void WriteCharacterPreviewArray(NetworkWriter writer, global::quaviNix.CharactersAvailableMsg.CharacterPreview[] value)
        {
            writer.WriteArray(value);
        }
        
        /// <summary>
        /// The counterpart of ReadCharacterPreview. Every write here matches a read there at the
        /// same position and with the same type.
        /// </summary>
        public static void WriteCharacterPreview(NetworkWriter writer, global::quaviNix.CharactersAvailableMsg.CharacterPreview value)
        {
            writer.WriteInt(value.level);
            writer.WriteString(value.name);
            writer.WriteString(value.className);
            writer.WriteBool(value.isGameMaster);
            // Each equipment slot is written in full, nested item included, before the appearance
            // fields follow.
            WriteItemSlotArray(writer, value.equipment);
            // gender comes right after equipment here. In CharacterCreateMsg, by contrast, gender
            // is placed before the game-master flag.
            writer.WriteInt(value.gender);
            writer.WriteInt(value.skinToneIndex);
            writer.WriteInt(value.hairStyleIndex);
            writer.WriteInt(value.facialHairIndex);
            writer.WriteInt(value.hairColorIndex);
            writer.WriteInt(value.eyeColorIndex);
            // bodyScale is the only float among the appearance values. It has to stay between
            // eyeColorIndex and race, or every later field would be misread.
            writer.WriteFloat(value.bodyScale);
            writer.WriteInt(value.race);
            writer.WriteInt(value.demonSkinIndex);
            writer.WriteInt(value.hornStyleIndex);
            // hornLayout is the last field of a preview, so the next array element starts
            // immediately after it.
            writer.WriteInt(value.hornLayout);
        }
        
        /// <summary>
        /// Writes the slots through WriteArray, with each element emitted by WriteItemSlot via
        /// Writer&lt;ItemSlot&gt;.write.
        /// </summary>
        public static void WriteItemSlotArray(NetworkWriter writer, global::quaviNix.ItemSlot[] value)
        {
            writer.WriteArray(value);
        }
        
        /// <summary>
        /// Writes the item first and then the amount, as ReadItemSlot expects.
        /// </summary>
        public static void WriteItemSlot(NetworkWriter writer, global::quaviNix.ItemSlot value)
        {
            WriteItem(writer, value.item);
            writer.WriteInt(value.amount);
        }
        
        /// <summary>
        /// Writes the 21 Item fields in ReadItem's order.
        /// </summary>
        public static void WriteItem(NetworkWriter writer, global::quaviNix.Item value)
        {
            writer.WriteInt(value.hash);
            writer.WriteInt(value.durability);
            // The summoned object is written as a network identity reference through
            // WriteNetworkIdentity, not as its contents.
            writer.WriteNetworkIdentity(value.summoned);
            writer.WriteInt(value.summonedHealth);
            writer.WriteInt(value.summonedLevel);
            // summonedExperience goes out as a long, matching the ReadLong call in ReadItem.
            writer.WriteLong(value.summonedExperience);
            writer.WriteInt(value.upgradeLevel);
            writer.WriteInt(value.enchantmentHash);
            writer.WriteInt(value.statProfileHash);
            // Each secondary stat is followed directly by its own reroll count, so the three pairs
            // interleave as stat1, count1, stat2, count2, stat3, count3.
            WriteEquipmentSecondaryStatType(writer, value.secondaryStat1);
            writer.WriteInt(value.secondaryStat1RerollCount);
            WriteEquipmentSecondaryStatType(writer, value.secondaryStat2);
            writer.WriteInt(value.secondaryStat2RerollCount);
            WriteEquipmentSecondaryStatType(writer, value.secondaryStat3);
            writer.WriteInt(value.secondaryStat3RerollCount);
            // The reroll mode uses the same int encoding as the stats. It is followed by the
            // actions-used count and the full-reforge count.
            WriteEquipmentSecondaryRerollMode(writer, value.secondaryRerollMode);
            writer.WriteInt(value.secondaryRerollActionsUsed);
            writer.WriteInt(value.secondaryFullReforgeCount);
            // The two bools, isBound and starterGift, come just before the final string.
            writer.WriteBool(value.isBound);
            writer.WriteBool(value.starterGift);
            // itemInstanceId is the last field. A new Item field must be added at the same
            // position in both WriteItem and ReadItem.
            writer.WriteString(value.itemInstanceId);
        }
        
        /// <summary>
        /// Sends the enum's underlying value as an int, which round-trips with
        /// ReadEquipmentSecondaryStatType.
        /// </summary>
        public static void WriteEquipmentSecondaryStatType(NetworkWriter writer, global::quaviNix.EquipmentSecondaryStatType value)
        {
            writer.WriteInt((int)value);
        }
        
        /// <summary>
        /// Same int encoding as the stat type, read back by ReadEquipmentSecondaryRerollMode.
        /// </summary>
        public static void WriteEquipmentSecondaryRerollMode(NetworkWriter writer, global::quaviNix.EquipmentSecondaryRerollMode value)
        {
            writer.WriteInt((int)value);
        }
        
        /// <summary>
        /// Reads three strings in order: account, password, version.
        /// </summary>
        public static global::quaviNix.LoginMsg ReadLoginMsg(NetworkReader reader)
        {
            return new global::quaviNix.LoginMsg
            {
                account = reader.ReadString(),
                password = reader.ReadString(),
                version = reader.ReadString()
            };
        }
        
        /// <summary>
        /// The three strings go out in the same order that ReadLoginMsg reads them.
        /// </summary>
        public static void WriteLoginMsg(NetworkWriter writer, global::quaviNix.LoginMsg value)
        {
            writer.WriteString(value.account);
            writer.WriteString(value.password);
            writer.WriteString(value.version);
        }
        
        /// <summary>
        /// Reads account, then version. Unlike LoginMsg, there is no password string between them.
        /// </summary>
        public static global::quaviNix.LoginHelloMsg ReadLoginHelloMsg(NetworkReader reader)
        {
            return new global::quaviNix.LoginHelloMsg
            {
                account = reader.ReadString(),
                version = reader.ReadString()
            };
        }
        
        /// <summary>
        /// Writes two strings, matching ReadLoginHelloMsg.
        /// </summary>
        public static void WriteLoginHelloMsg(NetworkWriter writer, global::quaviNix.LoginHelloMsg value)
        {
            writer.WriteString(value.account);
            writer.WriteString(value.version);
        }
        
        /// <summary>
        /// The challenge message holds only the nonce string.
        /// </summary>
        public static global::quaviNix.LoginChallengeMsg ReadLoginChallengeMsg(NetworkReader reader)
        {
            return new global::quaviNix.LoginChallengeMsg
            {
                nonce = reader.ReadString()
            };
        }
        
        /// <summary>
        /// A single string, matching ReadLoginChallengeMsg.
        /// </summary>
        public static void WriteLoginChallengeMsg(NetworkWriter writer, global::quaviNix.LoginChallengeMsg value)
        {
            writer.WriteString(value.nonce);
        }
        
        /// <summary>
        /// Reads account, password, confirmPassword, an int passwordLength, email and version.
        /// passwordLength travels as its own int, separate from the password string.
        /// </summary>
        public static global::quaviNix.RegisterMsg ReadRegisterMsg(NetworkReader reader)
        {
            return new global::quaviNix.RegisterMsg
            {
                account = reader.ReadString(),
                password = reader.ReadString(),
                confirmPassword = reader.ReadString(),
                passwordLength = reader.ReadInt(),
                email = reader.ReadString(),
                version = reader.ReadString()
            };
        }
        
        /// <summary>
        /// Field order matches ReadRegisterMsg. The single int sits fourth, between confirmPassword
        /// and email, and moving it would shift every string after it.
        /// </summary>
        public static void WriteRegisterMsg(NetworkWriter writer, global::quaviNix.RegisterMsg value)
        {
            writer.WriteString(value.account);
            writer.WriteString(value.password);
            writer.WriteString(value.confirmPassword);
            writer.WriteInt(value.passwordLength);
            writer.WriteString(value.email);
            writer.WriteString(value.version);
        }
        
        /// <summary>
        /// Reads the success flag first, then account, then a text string.
        /// </summary>
        public static global::quaviNix.RegistrationResultMsg ReadRegistrationResultMsg(NetworkReader reader)
        {
            return new global::quaviNix.RegistrationResultMsg
            {
                success = reader.ReadBool(),
                account = reader.ReadString(),
                text = reader.ReadString()
            };
        }
        
        /// <summary>
        /// Writes the bool, then the two strings, as ReadRegistrationResultMsg expects.
        /// </summary>
        public static void WriteRegistrationResultMsg(NetworkWriter writer, global::quaviNix.RegistrationResultMsg value)
        {
            writer.WriteBool(value.success);
            writer.WriteString(value.account);
            writer.WriteString(value.text);
        }
        
        /// <summary>
        /// Reads name, classIndex, baseClass, gender and the gameMaster flag. Then come
        /// skinToneIndex through hornLayout, in the same order used in a character preview, and
        /// finally specialization.
        /// </summary>
        public static global::quaviNix.CharacterCreateMsg ReadCharacterCreateMsg(NetworkReader reader)
        {
            return new global::quaviNix.CharacterCreateMsg
            {
                name = reader.ReadString(),
                classIndex = reader.ReadInt(),
                baseClass = reader.ReadInt(),
                gender = reader.ReadInt(),
                gameMaster = reader.ReadBool(),
                skinToneIndex = reader.ReadInt(),
                hairStyleIndex = reader.ReadInt(),
                facialHairIndex = reader.ReadInt(),
                hairColorIndex = reader.ReadInt(),
                eyeColorIndex = reader.ReadInt(),
                bodyScale = reader.ReadFloat(),
                race = reader.ReadInt(),
                demonSkinIndex = reader.ReadInt(),
                hornStyleIndex = reader.ReadInt(),
                hornLayout = reader.ReadInt(),
                specialization = reader.ReadInt()
            };
        }
        
        /// <summary>
        /// Same order as ReadCharacterCreateMsg. bodyScale is the only float here, just as in a
        /// preview.
        /// </summary>
        public static void WriteCharacterCreateMsg(NetworkWriter writer, global::quaviNix.CharacterCreateMsg value)
        {
            writer.WriteString(value.name);
            writer.WriteInt(value.classIndex);
            writer.WriteInt(value.baseClass);
            writer.WriteInt(value.gender);
            writer.WriteBool(value.gameMaster);
            writer.WriteInt(value.skinToneIndex);
            writer.WriteInt(value.hairStyleIndex);
            writer.WriteInt(value.facialHairIndex);
            writer.WriteInt(value.hairColorIndex);
            writer.WriteInt(value.eyeColorIndex);
            writer.WriteFloat(value.bodyScale);
            writer.WriteInt(value.race);
            writer.WriteInt(value.demonSkinIndex);
            writer.WriteInt(value.hornStyleIndex);
            writer.WriteInt(value.hornLayout);
            // specialization is written last. It has no counterpart in CharacterPreview.
            writer.WriteInt(value.specialization);
        }
        
        /// <summary>
        /// Reads a single int index.
        /// </summary>
        public static global::quaviNix.CharacterSelectMsg ReadCharacterSelectMsg(NetworkReader reader)
        {
            return new global::quaviNix.CharacterSelectMsg
            {
                index = reader.ReadInt()
            };
        }
        
        /// <summary>
        /// Writes the index, matching ReadCharacterSelectMsg.
        /// </summary>
        public static void WriteCharacterSelectMsg(NetworkWriter writer, global::quaviNix.CharacterSelectMsg value)
        {
            writer.WriteInt(value.index);
        }
        
        /// <summary>
        /// Has the same one-int layout as CharacterSelectMsg, so the two are told apart only by
        /// their type.
        /// </summary>
        public static global::quaviNix.CharacterDeleteMsg ReadCharacterDeleteMsg(NetworkReader reader)
        {
            return new global::quaviNix.CharacterDeleteMsg
            {
                index = reader.ReadInt()
            };
        }
        
        /// <summary>
        /// Writes the index, matching ReadCharacterDeleteMsg.
        /// </summary>
        public static void WriteCharacterDeleteMsg(NetworkWriter writer, global::quaviNix.CharacterDeleteMsg value)
        {
            writer.WriteInt(value.index);
        }
        
        /// <summary>
        /// Reads the text string, then the causesDisconnect flag.
        /// </summary>
        public static global::quaviNix.ErrorMsg ReadErrorMsg(NetworkReader reader)
        {
            return new global::quaviNix.ErrorMsg
            {
                text = reader.ReadString(),
                causesDisconnect = reader.ReadBool()
            };
        }
        
        /// <summary>
        /// Writes the string before the bool, as ReadErrorMsg expects.
        /// </summary>
        public static void WriteErrorMsg(NetworkWriter writer, global::quaviNix.ErrorMsg value)
        {
            writer.WriteString(value.text);
            writer.WriteBool(value.causesDisconnect);
        }
        
        /// <summary>
        /// LoginSuccessMsg has no fields here, so a default value is returned.
        /// </summary>
        public static global::quaviNix.LoginSuccessMsg ReadLoginSuccessMsg(NetworkReader reader)
        {
            return new global::quaviNix.LoginSuccessMsg
            {
            };
        }
        
        /// <summary>
        /// Writes nothing, matching ReadLoginSuccessMsg.
        /// </summary>
        public static void WriteLoginSuccessMsg(NetworkWriter writer, global::quaviNix.LoginSuccessMsg value)
        {
        }
        
        /// <summary>
        /// ServerRequest is bodiless, so the reader is not advanced.
        /// </summary>
        public static global::Mirror.Discovery.ServerRequest ReadServerRequest(NetworkReader reader)
        {
            return new global::Mirror.Discovery.ServerRequest
            {
            };
        }
        
        /// <summary>
        /// Empty body, symmetric with ReadServerRequest.
        /// </summary>
        public static void WriteServerRequest(NetworkWriter writer, global::Mirror.Discovery.ServerRequest value)
        {
        }
        
        /// <summary>
        /// Reads the uri via ReadUri, then serverId as a long.
        /// </summary>
        public static global::Mirror.Discovery.ServerResponse ReadServerResponse(NetworkReader reader)
        {
            return new global::Mirror.Discovery.ServerResponse
            {
                uri = reader.ReadUri(),
                serverId = reader.ReadLong()
            };
        }
        
        /// <summary>
        /// Writes the uri before the id, matching ReadServerResponse.
        /// </summary>
        public static void WriteServerResponse(NetworkWriter writer, global::Mirror.Discovery.ServerResponse value)
        {
            writer.WriteUri(value.uri);
            writer.WriteLong(value.serverId);
        }
        
        /// <summary>
        /// Written as the enum's underlying int. Both sides have to agree on the enum's numbering,
        /// because no member names are sent.
        /// </summary>
        public static void WriteEnhancementOutcome(NetworkWriter writer, global::ElriTec.EnhancementOutcome value)
        {
            writer.WriteInt((int)value);
        }
        
        /// <summary>
        /// Casts the int back without a range check, so an unrecognised number still produces an
        /// EnhancementOutcome value.
        /// </summary>
        public static global::ElriTec.EnhancementOutcome ReadEnhancementOutcome(NetworkReader reader)
        {
            return (global::ElriTec.EnhancementOutcome)reader.ReadInt();
        }
        
        /// <summary>
        /// Reads unlocked, bagItemName and isBound in that order.
        /// </summary>
        public static global::ElriTec.BagSlot ReadBagSlot(NetworkReader reader)
        {
            return new global::ElriTec.BagSlot
            {
                unlocked = reader.ReadBool(),
                bagItemName = reader.ReadString(),
                isBound = reader.ReadBool()
            };
        }
        
        /// <summary>
        /// Writes the bool, the string and the bool, as ReadBagSlot expects.
        /// </summary>
        public static void WriteBagSlot(NetworkWriter writer, global::ElriTec.BagSlot value)
        {
            writer.WriteBool(value.unlocked);
            writer.WriteString(value.bagItemName);
            writer.WriteBool(value.isBound);
        }
        
        /// <summary>
        /// Sends the tier as its underlying int value.
        /// </summary>
        public static void WriteMonsterSpawnRewardTier(NetworkWriter writer, global::quaviNix.MonsterSpawnRewardTier value)
        {
            writer.WriteInt((int)value);
        }
        
        /// <summary>
        /// Casts the int back to the tier enum without checking that it names a declared member.
        /// </summary>
        public static global::quaviNix.MonsterSpawnRewardTier ReadMonsterSpawnRewardTier(NetworkReader reader)
        {
            return (global::quaviNix.MonsterSpawnRewardTier)reader.ReadInt();
        }
        
        /// <summary>
        /// Fills the static Writer&lt;T&gt;.write and Reader&lt;T&gt;.read slots for the
        /// primitives, Unity types, Mirror types and the custom types in this class. The
        /// BeforeSceneLoad attribute makes Unity call it at startup before the first scene loads,
        /// so the delegates exist before any scene object sends or receives. Assignment order does
        /// not matter, because the delegates are only invoked later. Calling it again simply
        /// replaces each slot with an equivalent delegate.
        /// </summary>
        [UnityEngine.RuntimeInitializeOnLoadMethodAttribute(UnityEngine.RuntimeInitializeLoadType.BeforeSceneLoad)]
        public static void InitReadWriters()
        {
            // The primitive writers come first. Each nullable variant forwards to its own
            // ...Nullable writer method rather than to the plain one.
            Writer<byte>.write = delegate(NetworkWriter writer, byte value) { writer.WriteByte(value); };
            Writer<byte?>.write = delegate(NetworkWriter writer, byte? value) { writer.WriteByteNullable(value); };
            Writer<sbyte>.write = delegate(NetworkWriter writer, sbyte value) { writer.WriteSByte(value); };
            Writer<sbyte?>.write = delegate(NetworkWriter writer, sbyte? value) { writer.WriteSByteNullable(value); };
            Writer<char>.write = delegate(NetworkWriter writer, char value) { writer.WriteChar(value); };
            Writer<char?>.write = delegate(NetworkWriter writer, char? value) { writer.WriteCharNullable(value); };
            Writer<bool>.write = delegate(NetworkWriter writer, bool value) { writer.WriteBool(value); };
            Writer<bool?>.write = delegate(NetworkWriter writer, bool? value) { writer.WriteBoolNullable(value); };
            Writer<short>.write = delegate(NetworkWriter writer, short value) { writer.WriteShort(value); };
            Writer<short?>.write = delegate(NetworkWriter writer, short? value) { writer.WriteShortNullable(value); };
            Writer<ushort>.write = delegate(NetworkWriter writer, ushort value) { writer.WriteUShort(value); };
            Writer<ushort?>.write = delegate(NetworkWriter writer, ushort? value) { writer.WriteUShortNullable(value); };
            Writer<int>.write = delegate(NetworkWriter writer, int value) { writer.WriteInt(value); };
            Writer<int?>.write = delegate(NetworkWriter writer, int? value) { writer.WriteIntNullable(value); };
            Writer<uint>.write = delegate(NetworkWriter writer, uint value) { writer.WriteUInt(value); };
            Writer<uint?>.write = delegate(NetworkWriter writer, uint? value) { writer.WriteUIntNullable(value); };
            Writer<long>.write = delegate(NetworkWriter writer, long value) { writer.WriteLong(value); };
            Writer<long?>.write = delegate(NetworkWriter writer, long? value) { writer.WriteLongNullable(value); };
            Writer<ulong>.write = delegate(NetworkWriter writer, ulong value) { writer.WriteULong(value); };
            Writer<ulong?>.write = delegate(NetworkWriter writer, ulong? value) { writer.WriteULongNullable(value); };
            Writer<float>.write = delegate(NetworkWriter writer, float value) { writer.WriteFloat(value); };
            Writer<float?>.write = delegate(NetworkWriter writer, float? value) { writer.WriteFloatNullable(value); };
            Writer<double>.write = delegate(NetworkWriter writer, double value) { writer.WriteDouble(value); };
            Writer<double?>.write = delegate(NetworkWriter writer, double? value) { writer.WriteDoubleNullable(value); };
            Writer<decimal>.write = delegate(NetworkWriter writer, decimal value) { writer.WriteDecimal(value); };
            Writer<decimal?>.write = delegate(NetworkWriter writer, decimal? value) { writer.WriteDecimalNullable(value); };
            Writer<string>.write = delegate(NetworkWriter writer, string value) { writer.WriteString(value); };
            // byte[] and ArraySegment<byte> both use size-prefixed writers, so a receiver can tell
            // where the bytes end.
            Writer<byte[]>.write = delegate(NetworkWriter writer, byte[] value) { writer.WriteBytesAndSize(value); };
            Writer<System.ArraySegment<byte>>.write = delegate(NetworkWriter writer, System.ArraySegment<byte> value) { writer.WriteArraySegmentAndSize(value); };
            // Unity vector, color, geometry and matrix types follow, each with a nullable
            // counterpart.
            Writer<UnityEngine.Vector2>.write = delegate(NetworkWriter writer, UnityEngine.Vector2 value) { writer.WriteVector2(value); };
            Writer<UnityEngine.Vector2?>.write = delegate(NetworkWriter writer, UnityEngine.Vector2? value) { writer.WriteVector2Nullable(value); };
            Writer<UnityEngine.Vector3>.write = delegate(NetworkWriter writer, UnityEngine.Vector3 value) { writer.WriteVector3(value); };
            Writer<UnityEngine.Vector3?>.write = delegate(NetworkWriter writer, UnityEngine.Vector3? value) { writer.WriteVector3Nullable(value); };
            Writer<UnityEngine.Vector4>.write = delegate(NetworkWriter writer, UnityEngine.Vector4 value) { writer.WriteVector4(value); };
            Writer<UnityEngine.Vector4?>.write = delegate(NetworkWriter writer, UnityEngine.Vector4? value) { writer.WriteVector4Nullable(value); };
            Writer<UnityEngine.Vector2Int>.write = delegate(NetworkWriter writer, UnityEngine.Vector2Int value) { writer.WriteVector2Int(value); };
            Writer<UnityEngine.Vector2Int?>.write = delegate(NetworkWriter writer, UnityEngine.Vector2Int? value) { writer.WriteVector2IntNullable(value); };
            Writer<UnityEngine.Vector3Int>.write = delegate(NetworkWriter writer, UnityEngine.Vector3Int value) { writer.WriteVector3Int(value); };
            Writer<UnityEngine.Vector3Int?>.write = delegate(NetworkWriter writer, UnityEngine.Vector3Int? value) { writer.WriteVector3IntNullable(value); };
            Writer<UnityEngine.Color>.write = delegate(NetworkWriter writer, UnityEngine.Color value) { writer.WriteColor(value); };
            Writer<UnityEngine.Color?>.write = delegate(NetworkWriter writer, UnityEngine.Color? value) { writer.WriteColorNullable(value); };
            Writer<UnityEngine.Color32>.write = delegate(NetworkWriter writer, UnityEngine.Color32 value) { writer.WriteColor32(value); };
            Writer<UnityEngine.Color32?>.write = delegate(NetworkWriter writer, UnityEngine.Color32? value) { writer.WriteColor32Nullable(value); };
            Writer<UnityEngine.Quaternion>.write = delegate(NetworkWriter writer, UnityEngine.Quaternion value) { writer.WriteQuaternion(value); };
            Writer<UnityEngine.Quaternion?>.write = delegate(NetworkWriter writer, UnityEngine.Quaternion? value) { writer.WriteQuaternionNullable(value); };
            Writer<UnityEngine.Rect>.write = delegate(NetworkWriter writer, UnityEngine.Rect value) { writer.WriteRect(value); };
            Writer<UnityEngine.Rect?>.write = delegate(NetworkWriter writer, UnityEngine.Rect? value) { writer.WriteRectNullable(value); };
            Writer<UnityEngine.Plane>.write = delegate(NetworkWriter writer, UnityEngine.Plane value) { writer.WritePlane(value); };
            Writer<UnityEngine.Plane?>.write = delegate(NetworkWriter writer, UnityEngine.Plane? value) { writer.WritePlaneNullable(value); };
            Writer<UnityEngine.Ray>.write = delegate(NetworkWriter writer, UnityEngine.Ray value) { writer.WriteRay(value); };
            Writer<UnityEngine.Ray?>.write = delegate(NetworkWriter writer, UnityEngine.Ray? value) { writer.WriteRayNullable(value); };
            Writer<UnityEngine.LayerMask>.write = delegate(NetworkWriter writer, UnityEngine.LayerMask value) { writer.WriteLayerMask(value); };
            Writer<UnityEngine.LayerMask?>.write = delegate(NetworkWriter writer, UnityEngine.LayerMask? value) { writer.WriteLayerMaskNullable(value); };
            Writer<UnityEngine.Matrix4x4>.write = delegate(NetworkWriter writer, UnityEngine.Matrix4x4 value) { writer.WriteMatrix4x4(value); };
            Writer<UnityEngine.Matrix4x4?>.write = delegate(NetworkWriter writer, UnityEngine.Matrix4x4? value) { writer.WriteMatrix4x4Nullable(value); };
            // Guid and its nullable form use dedicated writer methods.
            Writer<System.Guid>.write = delegate(NetworkWriter writer, System.Guid value) { writer.WriteGuid(value); };
            Writer<System.Guid?>.write = delegate(NetworkWriter writer, System.Guid? value) { writer.WriteGuidNullable(value); };
            // Object references such as NetworkIdentity, NetworkBehaviour, Transform and
            // GameObject are written through dedicated methods rather than field by field.
            Writer<NetworkIdentity>.write = delegate(NetworkWriter writer, NetworkIdentity value) { writer.WriteNetworkIdentity(value); };
            Writer<NetworkBehaviour>.write = delegate(NetworkWriter writer, NetworkBehaviour value) { writer.WriteNetworkBehaviour(value); };
            Writer<UnityEngine.Transform>.write = delegate(NetworkWriter writer, UnityEngine.Transform value) { writer.WriteTransform(value); };
            Writer<UnityEngine.GameObject>.write = delegate(NetworkWriter writer, UnityEngine.GameObject value) { writer.WriteGameObject(value); };
            // The Uri, texture, sprite and DateTime writers precede the message types.
            Writer<System.Uri>.write = delegate(NetworkWriter writer, System.Uri value) { writer.WriteUri(value); };
            Writer<UnityEngine.Texture2D>.write = delegate(NetworkWriter writer, UnityEngine.Texture2D value) { writer.WriteTexture2D(value); };
            Writer<UnityEngine.Sprite>.write = delegate(NetworkWriter writer, UnityEngine.Sprite value) { writer.WriteSprite(value); };
            Writer<System.DateTime>.write = delegate(NetworkWriter writer, System.DateTime value) { writer.WriteDateTime(value); };
            Writer<System.DateTime?>.write = delegate(NetworkWriter writer, System.DateTime? value) { writer.WriteDateTimeNullable(value); };
            // From here on, each slot forwards to one of this class's own Write methods. These
            // registrations are what let WriteArray find the element writers for CharacterPreview
            // and ItemSlot.
            Writer<Mirror.TimeSnapshotMessage>.write = delegate(NetworkWriter writer, Mirror.TimeSnapshotMessage value) { WriteTimeSnapshotMessage(writer, value); };
            Writer<Mirror.ReadyMessage>.write = delegate(NetworkWriter writer, Mirror.ReadyMessage value) { WriteReadyMessage(writer, value); };
            Writer<Mirror.NotReadyMessage>.write = delegate(NetworkWriter writer, Mirror.NotReadyMessage value) { WriteNotReadyMessage(writer, value); };
            Writer<Mirror.AddPlayerMessage>.write = delegate(NetworkWriter writer, Mirror.AddPlayerMessage value) { WriteAddPlayerMessage(writer, value); };
            Writer<Mirror.SceneMessage>.write = delegate(NetworkWriter writer, Mirror.SceneMessage value) { WriteSceneMessage(writer, value); };
            Writer<Mirror.SceneOperation>.write = delegate(NetworkWriter writer, Mirror.SceneOperation value) { WriteSceneOperation(writer, value); };
            Writer<Mirror.CommandMessage>.write = delegate(NetworkWriter writer, Mirror.CommandMessage value) { WriteCommandMessage(writer, value); };
            Writer<Mirror.RpcMessage>.write = delegate(NetworkWriter writer, Mirror.RpcMessage value) { WriteRpcMessage(writer, value); };
            Writer<Mirror.SpawnMessage>.write = delegate(NetworkWriter writer, Mirror.SpawnMessage value) { WriteSpawnMessage(writer, value); };
            Writer<Mirror.ChangeOwnerMessage>.write = delegate(NetworkWriter writer, Mirror.ChangeOwnerMessage value) { WriteChangeOwnerMessage(writer, value); };
            Writer<Mirror.ObjectSpawnStartedMessage>.write = delegate(NetworkWriter writer, Mirror.ObjectSpawnStartedMessage value) { WriteObjectSpawnStartedMessage(writer, value); };
            Writer<Mirror.ObjectSpawnFinishedMessage>.write = delegate(NetworkWriter writer, Mirror.ObjectSpawnFinishedMessage value) { WriteObjectSpawnFinishedMessage(writer, value); };
            Writer<Mirror.ObjectDestroyMessage>.write = delegate(NetworkWriter writer, Mirror.ObjectDestroyMessage value) { WriteObjectDestroyMessage(writer, value); };
            Writer<Mirror.ObjectHideMessage>.write = delegate(NetworkWriter writer, Mirror.ObjectHideMessage value) { WriteObjectHideMessage(writer, value); };
            Writer<Mirror.EntityStateMessage>.write = delegate(NetworkWriter writer, Mirror.EntityStateMessage value) { WriteEntityStateMessage(writer, value); };
            Writer<Mirror.NetworkPingMessage>.write = delegate(NetworkWriter writer, Mirror.NetworkPingMessage value) { WriteNetworkPingMessage(writer, value); };
            Writer<Mirror.NetworkPongMessage>.write = delegate(NetworkWriter writer, Mirror.NetworkPongMessage value) { WriteNetworkPongMessage(writer, value); };
            Writer<global::quaviNix.CharactersAvailableMsg>.write = delegate(NetworkWriter writer, global::quaviNix.CharactersAvailableMsg value) { WriteCharactersAvailableMsg(writer, value); };
            // The array types also get their own slots, so a whole array can be written wherever a
            // generic Writer<T> lookup is used.
            Writer<global::quaviNix.CharactersAvailableMsg.CharacterPreview[]>.write = delegate(NetworkWriter writer, global::quaviNix.CharactersAvailableMsg.CharacterPreview[] value) { WriteCharacterPreviewArray(writer, value); };
            Writer<global::quaviNix.CharactersAvailableMsg.CharacterPreview>.write = delegate(NetworkWriter writer, global::quaviNix.CharactersAvailableMsg.CharacterPreview value) { WriteCharacterPreview(writer, value); };
            Writer<global::quaviNix.ItemSlot[]>.write = delegate(NetworkWriter writer, global::quaviNix.ItemSlot[] value) { WriteItemSlotArray(writer, value); };
            Writer<global::quaviNix.ItemSlot>.write = delegate(NetworkWriter writer, global::quaviNix.ItemSlot value) { WriteItemSlot(writer, value); };
            Writer<global::quaviNix.Item>.write = delegate(NetworkWriter writer, global::quaviNix.Item value) { WriteItem(writer, value); };
            Writer<global::quaviNix.EquipmentSecondaryStatType>.write = delegate(NetworkWriter writer, global::quaviNix.EquipmentSecondaryStatType value) { WriteEquipmentSecondaryStatType(writer, value); };
            Writer<global::quaviNix.EquipmentSecondaryRerollMode>.write = delegate(NetworkWriter writer, global::quaviNix.EquipmentSecondaryRerollMode value) { WriteEquipmentSecondaryRerollMode(writer, value); };
            Writer<global::quaviNix.LoginMsg>.write = delegate(NetworkWriter writer, global::quaviNix.LoginMsg value) { WriteLoginMsg(writer, value); };
            Writer<global::quaviNix.LoginHelloMsg>.write = delegate(NetworkWriter writer, global::quaviNix.LoginHelloMsg value) { WriteLoginHelloMsg(writer, value); };
            Writer<global::quaviNix.LoginChallengeMsg>.write = delegate(NetworkWriter writer, global::quaviNix.LoginChallengeMsg value) { WriteLoginChallengeMsg(writer, value); };
            Writer<global::quaviNix.RegisterMsg>.write = delegate(NetworkWriter writer, global::quaviNix.RegisterMsg value) { WriteRegisterMsg(writer, value); };
            Writer<global::quaviNix.RegistrationResultMsg>.write = delegate(NetworkWriter writer, global::quaviNix.RegistrationResultMsg value) { WriteRegistrationResultMsg(writer, value); };
            Writer<global::quaviNix.CharacterCreateMsg>.write = delegate(NetworkWriter writer, global::quaviNix.CharacterCreateMsg value) { WriteCharacterCreateMsg(writer, value); };
            Writer<global::quaviNix.CharacterSelectMsg>.write = delegate(NetworkWriter writer, global::quaviNix.CharacterSelectMsg value) { WriteCharacterSelectMsg(writer, value); };
            Writer<global::quaviNix.CharacterDeleteMsg>.write = delegate(NetworkWriter writer, global::quaviNix.CharacterDeleteMsg value) { WriteCharacterDeleteMsg(writer, value); };
            Writer<global::quaviNix.ErrorMsg>.write = delegate(NetworkWriter writer, global::quaviNix.ErrorMsg value) { WriteErrorMsg(writer, value); };
            Writer<global::quaviNix.LoginSuccessMsg>.write = delegate(NetworkWriter writer, global::quaviNix.LoginSuccessMsg value) { WriteLoginSuccessMsg(writer, value); };
            // SyncData and PredictedSyncData forward to methods on SyncDataReaderWriter and
            // PredictedSyncDataReadWrite instead of to methods in this class.
            Writer<Mirror.SyncData>.write = delegate(NetworkWriter writer, Mirror.SyncData value) { Mirror.SyncDataReaderWriter.WriteSyncData(writer,value); };
            Writer<Mirror.PredictedSyncData>.write = delegate(NetworkWriter writer, Mirror.PredictedSyncData value) { Mirror.PredictedSyncDataReadWrite.WritePredictedSyncData(writer,value); };
            Writer<global::Mirror.Discovery.ServerRequest>.write = delegate(NetworkWriter writer, global::Mirror.Discovery.ServerRequest value) { WriteServerRequest(writer, value); };
            Writer<global::Mirror.Discovery.ServerResponse>.write = delegate(NetworkWriter writer, global::Mirror.Discovery.ServerResponse value) { WriteServerResponse(writer, value); };
            Writer<global::ElriTec.EnhancementOutcome>.write = delegate(NetworkWriter writer, global::ElriTec.EnhancementOutcome value) { WriteEnhancementOutcome(writer, value); };
            Writer<global::ElriTec.BagSlot>.write = delegate(NetworkWriter writer, global::ElriTec.BagSlot value) { WriteBagSlot(writer, value); };
            // This is the last writer registration. The reader slots below follow the same
            // sequence.
            Writer<global::quaviNix.MonsterSpawnRewardTier>.write = delegate(NetworkWriter writer, global::quaviNix.MonsterSpawnRewardTier value) { WriteMonsterSpawnRewardTier(writer, value); };
            // Each reader lambda calls the read counterpart of a writer registered above. A type's
            // pair of delegates must agree on layout for values to round-trip.
            Reader<byte>.read = reader => reader.ReadByte();
            Reader<byte?>.read = reader => reader.ReadByteNullable();
            Reader<sbyte>.read = reader => reader.ReadSByte();
            Reader<sbyte?>.read = reader => reader.ReadSByteNullable();
            Reader<char>.read = reader => reader.ReadChar();
            Reader<char?>.read = reader => reader.ReadCharNullable();
            Reader<bool>.read = reader => reader.ReadBool();
            Reader<bool?>.read = reader => reader.ReadBoolNullable();
            Reader<short>.read = reader => reader.ReadShort();
            Reader<short?>.read = reader => reader.ReadShortNullable();
            Reader<ushort>.read = reader => reader.ReadUShort();
            Reader<ushort?>.read = reader => reader.ReadUShortNullable();
            Reader<int>.read = reader => reader.ReadInt();
            Reader<int?>.read = reader => reader.ReadIntNullable();
            Reader<uint>.read = reader => reader.ReadUInt();
            Reader<uint?>.read = reader => reader.ReadUIntNullable();
            Reader<long>.read = reader => reader.ReadLong();
            Reader<long?>.read = reader => reader.ReadLongNullable();
            Reader<ulong>.read = reader => reader.ReadULong();
            Reader<ulong?>.read = reader => reader.ReadULongNullable();
            Reader<float>.read = reader => reader.ReadFloat();
            Reader<float?>.read = reader => reader.ReadFloatNullable();
            Reader<double>.read = reader => reader.ReadDouble();
            Reader<double?>.read = reader => reader.ReadDoubleNullable();
            Reader<decimal>.read = reader => reader.ReadDecimal();
            Reader<decimal?>.read = reader => reader.ReadDecimalNullable();
            Reader<string>.read = reader => reader.ReadString();
            // byte[] and ArraySegment<byte> use the size-prefixed readers, which match the
            // size-prefixed writers above.
            Reader<byte[]>.read = reader => reader.ReadBytesAndSize();
            Reader<System.ArraySegment<byte>>.read = reader => reader.ReadArraySegmentAndSize();
            Reader<UnityEngine.Vector2>.read = reader => reader.ReadVector2();
            Reader<UnityEngine.Vector2?>.read = reader => reader.ReadVector2Nullable();
            Reader<UnityEngine.Vector3>.read = reader => reader.ReadVector3();
            Reader<UnityEngine.Vector3?>.read = reader => reader.ReadVector3Nullable();
            Reader<UnityEngine.Vector4>.read = reader => reader.ReadVector4();
            Reader<UnityEngine.Vector4?>.read = reader => reader.ReadVector4Nullable();
            Reader<UnityEngine.Vector2Int>.read = reader => reader.ReadVector2Int();
            Reader<UnityEngine.Vector2Int?>.read = reader => reader.ReadVector2IntNullable();
            Reader<UnityEngine.Vector3Int>.read = reader => reader.ReadVector3Int();
            Reader<UnityEngine.Vector3Int?>.read = reader => reader.ReadVector3IntNullable();
            Reader<UnityEngine.Color>.read = reader => reader.ReadColor();
            Reader<UnityEngine.Color?>.read = reader => reader.ReadColorNullable();
            Reader<UnityEngine.Color32>.read = reader => reader.ReadColor32();
            Reader<UnityEngine.Color32?>.read = reader => reader.ReadColor32Nullable();
            Reader<UnityEngine.Quaternion>.read = reader => reader.ReadQuaternion();
            Reader<UnityEngine.Quaternion?>.read = reader => reader.ReadQuaternionNullable();
            Reader<UnityEngine.Rect>.read = reader => reader.ReadRect();
            Reader<UnityEngine.Rect?>.read = reader => reader.ReadRectNullable();
            Reader<UnityEngine.Plane>.read = reader => reader.ReadPlane();
            Reader<UnityEngine.Plane?>.read = reader => reader.ReadPlaneNullable();
            Reader<UnityEngine.Ray>.read = reader => reader.ReadRay();
            Reader<UnityEngine.Ray?>.read = reader => reader.ReadRayNullable();
            Reader<UnityEngine.LayerMask>.read = reader => reader.ReadLayerMask();
            Reader<UnityEngine.LayerMask?>.read = reader => reader.ReadLayerMaskNullable();
            Reader<UnityEngine.Matrix4x4>.read = reader => reader.ReadMatrix4x4();
            Reader<UnityEngine.Matrix4x4?>.read = reader => reader.ReadMatrix4x4Nullable();
            Reader<System.Guid>.read = reader => reader.ReadGuid();
            Reader<System.Guid?>.read = reader => reader.ReadGuidNullable();
            // Object references are resolved through dedicated reader methods, mirroring their
            // writers.
            Reader<NetworkIdentity>.read = reader => reader.ReadNetworkIdentity();
            Reader<NetworkBehaviour>.read = reader => reader.ReadNetworkBehaviour();
            Reader<NetworkBehaviourSyncVar>.read = reader => reader.ReadNetworkBehaviourSyncVar();
            Reader<UnityEngine.Transform>.read = reader => reader.ReadTransform();
            Reader<UnityEngine.GameObject>.read = reader => reader.ReadGameObject();
            Reader<System.Uri>.read = reader => reader.ReadUri();
            Reader<UnityEngine.Texture2D>.read = reader => reader.ReadTexture2D();
            Reader<UnityEngine.Sprite>.read = reader => reader.ReadSprite();
            Reader<System.DateTime>.read = reader => reader.ReadDateTime();
            Reader<System.DateTime?>.read = reader => reader.ReadDateTimeNullable();
            // These are the custom message readers. The CharacterPreview, ItemSlot and Item
            // entries among them are what ReadArray relies on when decoding the arrays inside
            // CharactersAvailableMsg.
            Reader<Mirror.TimeSnapshotMessage>.read = reader => ReadTimeSnapshotMessage(reader);
            Reader<Mirror.ReadyMessage>.read = reader => ReadReadyMessage(reader);
            Reader<Mirror.NotReadyMessage>.read = reader => ReadNotReadyMessage(reader);
            Reader<Mirror.AddPlayerMessage>.read = reader => ReadAddPlayerMessage(reader);
            Reader<Mirror.SceneMessage>.read = reader => ReadSceneMessage(reader);
            Reader<Mirror.SceneOperation>.read = reader => ReadSceneOperation(reader);
            Reader<Mirror.CommandMessage>.read = reader => ReadCommandMessage(reader);
            Reader<Mirror.RpcMessage>.read = reader => ReadRpcMessage(reader);
            Reader<Mirror.SpawnMessage>.read = reader => ReadSpawnMessage(reader);
            Reader<Mirror.ChangeOwnerMessage>.read = reader => ReadChangeOwnerMessage(reader);
            Reader<Mirror.ObjectSpawnStartedMessage>.read = reader => ReadObjectSpawnStartedMessage(reader);
            Reader<Mirror.ObjectSpawnFinishedMessage>.read = reader => ReadObjectSpawnFinishedMessage(reader);
            Reader<Mirror.ObjectDestroyMessage>.read = reader => ReadObjectDestroyMessage(reader);
            Reader<Mirror.ObjectHideMessage>.read = reader => ReadObjectHideMessage(reader);
            Reader<Mirror.EntityStateMessage>.read = reader => ReadEntityStateMessage(reader);
            Reader<Mirror.NetworkPingMessage>.read = reader => ReadNetworkPingMessage(reader);
            Reader<Mirror.NetworkPongMessage>.read = reader => ReadNetworkPongMessage(reader);
            // The character-list chain goes from the message, to the preview array, to the
            // preview, to the slot array, to the slot, to the item, to the enums. Every link needs
            // its slot filled.
            Reader<global::quaviNix.CharactersAvailableMsg>.read = reader => ReadCharactersAvailableMsg(reader);
            Reader<global::quaviNix.CharactersAvailableMsg.CharacterPreview[]>.read = reader => ReadCharacterPreviewArray(reader);
            Reader<global::quaviNix.CharactersAvailableMsg.CharacterPreview>.read = reader => ReadCharacterPreview(reader);
            Reader<global::quaviNix.ItemSlot[]>.read = reader => ReadItemSlotArray(reader);
            Reader<global::quaviNix.ItemSlot>.read = reader => ReadItemSlot(reader);
            Reader<global::quaviNix.Item>.read = reader => ReadItem(reader);
            Reader<global::quaviNix.EquipmentSecondaryStatType>.read = reader => ReadEquipmentSecondaryStatType(reader);
            Reader<global::quaviNix.EquipmentSecondaryRerollMode>.read = reader => ReadEquipmentSecondaryRerollMode(reader);
            Reader<global::quaviNix.LoginMsg>.read = reader => ReadLoginMsg(reader);
            Reader<global::quaviNix.LoginHelloMsg>.read = reader => ReadLoginHelloMsg(reader);
            Reader<global::quaviNix.LoginChallengeMsg>.read = reader => ReadLoginChallengeMsg(reader);
            Reader<global::quaviNix.RegisterMsg>.read = reader => ReadRegisterMsg(reader);
            Reader<global::quaviNix.RegistrationResultMsg>.read = reader => ReadRegistrationResultMsg(reader);
            Reader<global::quaviNix.CharacterCreateMsg>.read = reader => ReadCharacterCreateMsg(reader);
            Reader<global::quaviNix.CharacterSelectMsg>.read = reader => ReadCharacterSelectMsg(reader);
            Reader<global::quaviNix.CharacterDeleteMsg>.read = reader => ReadCharacterDeleteMsg(reader);
            Reader<global::quaviNix.ErrorMsg>.read = reader => ReadErrorMsg(reader);
            Reader<global::quaviNix.LoginSuccessMsg>.read = reader => ReadLoginSuccessMsg(reader);
            // The sync-data readers forward to the same helper classes as their writers.
            Reader<Mirror.SyncData>.read = reader => Mirror.SyncDataReaderWriter.ReadSyncData(reader);
            Reader<Mirror.PredictedSyncData>.read = reader => Mirror.PredictedSyncDataReadWrite.ReadPredictedSyncData(reader);
            Reader<global::Mirror.Discovery.ServerRequest>.read = reader => ReadServerRequest(reader);
            Reader<global::Mirror.Discovery.ServerResponse>.read = reader => ReadServerResponse(reader);
            Reader<global::ElriTec.EnhancementOutcome>.read = reader => ReadEnhancementOutcome(reader);
            Reader<global::ElriTec.BagSlot>.read = reader => ReadBagSlot(reader);
            // This is the last registration. A new serializable type needs a slot here as well as
            // one in the writer block.
            Reader<global::quaviNix.MonsterSpawnRewardTier>.read = reader => ReadMonsterSpawnRewardTier(reader);
        }
    }
}
