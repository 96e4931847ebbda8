// Replacement for the networking library's encryption transport (Mirror.Transports.Encryption):
// wraps an inner transport and encrypts every message. Handshake per connection (P-256 keys):
//   client -> server  Hello: the client's ephemeral public key
//   server -> client  Hello: the server's long-term public key and an ephemeral public key
//   client -> server  Finished (encrypted), server -> client Finished (encrypted)
// Both sides derive one AES-GCM key per direction with HKDF-SHA256 from two agreements (client
// ephemeral with server ephemeral, and with the server's long-term key), so only the holder of
// the long-term private key can finish the handshake; the client checks that key's fingerprint
// (lowercase hex SHA-256 of its SubjectPublicKeyInfo) before it answers. Data frames carry an
// 8-byte counter, which must arrive in order; nothing reaches the layer above before Finished.
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using UnityEngine;

namespace Mirror.Transports.Encryption
{
    public class EncryptionTransport : Transport
    {
        /// <summary>
        /// Only Off and List exist here. The library's enum also has Callback, which passes the
        /// server's key to a delegate that decides whether to trust it.
        /// </summary>
        public enum ValidationMode { Off, List }

        public Transport inner;

        public ValidationMode clientValidateServerPubKey;
        public string[] clientTrustedPubKeySignatures;

        public bool serverLoadKeyPairFromFile;
        public string serverKeypairPath = "./server-keys.json";

        const byte FrameHello = 1;
        const byte FrameFinished = 2;
        const byte FrameData = 3;
        const int CounterSize = 8;
        const int TagSize = 16;
        static readonly byte[] KeyInfo = Encoding.ASCII.GetBytes("in-process transport keys v1");

        // One side of one connection: the keys and counters once the hellos are exchanged.
        sealed class Session
        {
            public ECDiffieHellman ephemeral;
            public AesGcm sendKey;
            public AesGcm receiveKey;
            public ulong sendCounter;
            public ulong receiveCounter;
            public bool established;

            public void Dispose()
            {
                ephemeral?.Dispose();
                sendKey?.Dispose();
                receiveKey?.Dispose();
            }
        }

        ECDiffieHellman serverKey;
        byte[] serverPublicKey;
        readonly Dictionary<int, Session> serverSessions = new Dictionary<int, Session>();
        Session clientSession;

        // On the client: the handshake with the server is done. On the server: it is listening,
        // and every message it passes up arrived on a connection that finished the handshake.
        public bool IsEncrypted => (clientSession != null && clientSession.established) || ServerActive();

        // Takes over the inner transport's events (again at each start, in case it was used alone).
        void Hook()
        {
            inner.OnClientConnected = OnInnerClientConnected;
            inner.OnClientDataReceived = OnInnerClientData;
            inner.OnClientError = (error, reason) => OnClientError?.Invoke(error, reason);
            inner.OnClientDisconnected = OnInnerClientDisconnected;
            inner.OnServerConnected = id => serverSessions[id] = new Session();
            inner.OnServerDataReceived = OnInnerServerData;
            inner.OnServerDisconnected = OnInnerServerDisconnected;
        }

        // ---- frames ----

        static byte[] Nonce(ulong counter)
        {
            byte[] nonce = new byte[12];
            BitConverter.TryWriteBytes(new Span<byte>(nonce, 4, 8), counter);
            return nonce;
        }

        static byte[] Seal(Session session, byte kind, ArraySegment<byte> plain)
        {
            ulong counter = session.sendCounter++;
            byte[] frame = new byte[1 + CounterSize + TagSize + plain.Count];
            frame[0] = kind;
            BitConverter.TryWriteBytes(new Span<byte>(frame, 1, CounterSize), counter);
            session.sendKey.Encrypt(Nonce(counter), plain, new Span<byte>(frame, 1 + CounterSize + TagSize, plain.Count),
                new Span<byte>(frame, 1 + CounterSize, TagSize), new ReadOnlySpan<byte>(frame, 0, 1));
            return frame;
        }

        // Null when the frame is forged, replayed or out of order.
        static byte[] Open(Session session, ArraySegment<byte> frame)
        {
            if (frame.Count < 1 + CounterSize + TagSize)
                return null;
            ReadOnlySpan<byte> bytes = frame.AsSpan();
            ulong counter = BitConverter.ToUInt64(bytes.Slice(1, CounterSize));
            if (counter != session.receiveCounter)
                return null;
            byte[] plain = new byte[frame.Count - 1 - CounterSize - TagSize];
            try
            {
                session.receiveKey.Decrypt(Nonce(counter), bytes.Slice(1 + CounterSize + TagSize), bytes.Slice(1 + CounterSize, TagSize), plain, bytes.Slice(0, 1));
            }
            catch (CryptographicException)
            {
                return null;
            }
            session.receiveCounter++;
            return plain;
        }

        static byte[] Agree(ECDiffieHellman own, byte[] peerPublicKey)
        {
            using (ECDiffieHellman peer = ECDiffieHellman.Create())
            {
                peer.ImportSubjectPublicKeyInfo(peerPublicKey, out _);
                return own.DeriveRawSecretAgreement(peer.PublicKey);
            }
        }

        // Keys from both agreements, bound to all three public keys; the first goes client to server.
        static void DeriveKeys(Session session, bool isClient, byte[] ephemeralAgreement, byte[] longTermAgreement,
            byte[] clientEphemeral, byte[] serverEphemeral, byte[] serverLongTerm)
        {
            byte[] secret = new byte[ephemeralAgreement.Length + longTermAgreement.Length];
            Buffer.BlockCopy(ephemeralAgreement, 0, secret, 0, ephemeralAgreement.Length);
            Buffer.BlockCopy(longTermAgreement, 0, secret, ephemeralAgreement.Length, longTermAgreement.Length);
            byte[] transcript;
            using (IncrementalHash hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256))
            {
                hash.AppendData(clientEphemeral);
                hash.AppendData(serverEphemeral);
                hash.AppendData(serverLongTerm);
                transcript = hash.GetHashAndReset();
            }
            byte[] keys = HKDF.DeriveKey(HashAlgorithmName.SHA256, secret, 64, transcript, KeyInfo);
            AesGcm clientToServer = new AesGcm(new ReadOnlySpan<byte>(keys, 0, 32), TagSize);
            AesGcm serverToClient = new AesGcm(new ReadOnlySpan<byte>(keys, 32, 32), TagSize);
            session.sendKey = isClient ? clientToServer : serverToClient;
            session.receiveKey = isClient ? serverToClient : clientToServer;
            CryptographicOperations.ZeroMemory(secret);
            CryptographicOperations.ZeroMemory(keys);
        }

        public static string Fingerprint(byte[] publicKey)
        {
            return Convert.ToHexString(SHA256.HashData(publicKey)).ToLowerInvariant();
        }

        // ---- client ----

        public override bool ClientConnected() => clientSession != null && clientSession.established;

        public override void ClientConnect(string address)
        {
            Hook();
            clientSession?.Dispose();
            clientSession = null;
            inner.ClientConnect(address);
        }

        void OnInnerClientConnected()
        {
            clientSession = new Session { ephemeral = ECDiffieHellman.Create(ECCurve.NamedCurves.nistP256) };
            byte[] publicKey = clientSession.ephemeral.PublicKey.ExportSubjectPublicKeyInfo();
            byte[] frame = new byte[1 + publicKey.Length];
            frame[0] = FrameHello;
            Buffer.BlockCopy(publicKey, 0, frame, 1, publicKey.Length);
            inner.ClientSend(new ArraySegment<byte>(frame), Channels.Reliable);
        }

        bool TrustServerKey(byte[] serverLongTerm)
        {
            if (clientValidateServerPubKey == ValidationMode.Off)
                return true;
            string fingerprint = Fingerprint(serverLongTerm);
            if (clientTrustedPubKeySignatures != null)
            {
                foreach (string trusted in clientTrustedPubKeySignatures)
                {
                    if (!string.IsNullOrEmpty(trusted) && string.Equals(trusted.Trim(), fingerprint, StringComparison.OrdinalIgnoreCase))
                        return true;
                }
            }
            Debug.LogError("EncryptionTransport: the server's key " + fingerprint + " is not among the trusted keys; disconnecting.");
            return false;
        }

        void OnInnerClientData(ArraySegment<byte> frame, int channelId)
        {
            Session session = clientSession;
            if (session == null || frame.Count == 0)
            {
                FailClient("a message before the handshake began");
                return;
            }
            byte kind = frame.Array[frame.Offset];
            if (kind == FrameHello && session.sendKey == null)
            {
                try
                {
                    BinaryReader reader = new BinaryReader(new MemoryStream(frame.Array, frame.Offset + 1, frame.Count - 1));
                    byte[] serverLongTerm = reader.ReadBytes(reader.ReadUInt16());
                    byte[] serverEphemeral = reader.ReadBytes(reader.ReadUInt16());
                    if (!TrustServerKey(serverLongTerm))
                    {
                        OnClientError?.Invoke(TransportError.Refused, "untrusted server key");
                        inner.ClientDisconnect();
                        return;
                    }
                    byte[] clientEphemeral = session.ephemeral.PublicKey.ExportSubjectPublicKeyInfo();
                    DeriveKeys(session, true, Agree(session.ephemeral, serverEphemeral), Agree(session.ephemeral, serverLongTerm),
                        clientEphemeral, serverEphemeral, serverLongTerm);
                }
                catch (Exception e) when (e is CryptographicException || e is EndOfStreamException)
                {
                    FailClient("a malformed server hello");
                    return;
                }
                inner.ClientSend(new ArraySegment<byte>(Seal(session, FrameFinished, default)), Channels.Reliable);
                return;
            }
            if (session.sendKey == null || kind != (session.established ? FrameData : FrameFinished))
            {
                FailClient("an unexpected handshake step");
                return;
            }
            byte[] plain = Open(session, frame);
            if (plain == null)
            {
                FailClient("a message that failed to decrypt");
                return;
            }
            if (!session.established)
            {
                session.established = true;
                OnClientConnected?.Invoke();
                return;
            }
            OnClientDataReceived?.Invoke(new ArraySegment<byte>(plain), channelId);
        }

        void FailClient(string what)
        {
            Debug.LogError("EncryptionTransport: the server sent " + what + "; disconnecting.");
            OnClientError?.Invoke(TransportError.InvalidReceive, what);
            inner.ClientDisconnect();
        }

        void OnInnerClientDisconnected()
        {
            clientSession?.Dispose();
            clientSession = null;
            OnClientDisconnected?.Invoke();
        }

        public override void ClientSend(ArraySegment<byte> segment, int channelId)
        {
            if (!ClientConnected())
            {
                Debug.LogWarning("EncryptionTransport: client send before the handshake is dropped.");
                return;
            }
            inner.ClientSend(new ArraySegment<byte>(Seal(clientSession, FrameData, segment)), channelId);
        }

        public override void ClientDisconnect()
        {
            if (inner != null)
                inner.ClientDisconnect();
        }

        public override void ClientEarlyUpdate()
        {
            if (inner != null)
                inner.ClientEarlyUpdate();
        }

        // ---- server ----

        public override bool ServerActive() => inner != null && inner.ServerActive();

        public override void ServerStart()
        {
            Hook();
            LoadOrCreateServerKey();
            inner.ServerStart();
        }

        // From serverKeypairPath when asked to (created there on first start), else new every start.
        void LoadOrCreateServerKey()
        {
            serverKey?.Dispose();
            serverKey = ECDiffieHellman.Create(ECCurve.NamedCurves.nistP256);
            if (serverLoadKeyPairFromFile && File.Exists(serverKeypairPath))
            {
                using (JsonDocument json = JsonDocument.Parse(File.ReadAllText(serverKeypairPath)))
                    serverKey.ImportPkcs8PrivateKey(Convert.FromBase64String(json.RootElement.GetProperty("privateKey").GetString()), out _);
                serverPublicKey = serverKey.PublicKey.ExportSubjectPublicKeyInfo();
                return;
            }
            serverPublicKey = serverKey.PublicKey.ExportSubjectPublicKeyInfo();
            if (!serverLoadKeyPairFromFile)
                return;
            string folder = Path.GetDirectoryName(Path.GetFullPath(serverKeypairPath));
            Directory.CreateDirectory(folder);
            string text = "{\n  \"publicKey\": \"" + Convert.ToBase64String(serverPublicKey) + "\",\n  \"privateKey\": \""
                + Convert.ToBase64String(serverKey.ExportPkcs8PrivateKey()) + "\"\n}\n";
            File.WriteAllText(serverKeypairPath, text);
            Debug.Log("EncryptionTransport: created the server key pair at " + serverKeypairPath + "; fingerprint " + Fingerprint(serverPublicKey));
        }

        void OnInnerServerData(int connectionId, ArraySegment<byte> frame, int channelId)
        {
            if (!serverSessions.TryGetValue(connectionId, out Session session) || frame.Count == 0)
                return;
            byte kind = frame.Array[frame.Offset];
            if (kind == FrameHello && session.ephemeral == null)
            {
                byte[] clientEphemeral = new byte[frame.Count - 1];
                Buffer.BlockCopy(frame.Array, frame.Offset + 1, clientEphemeral, 0, clientEphemeral.Length);
                session.ephemeral = ECDiffieHellman.Create(ECCurve.NamedCurves.nistP256);
                byte[] serverEphemeral = session.ephemeral.PublicKey.ExportSubjectPublicKeyInfo();
                try
                {
                    DeriveKeys(session, false, Agree(session.ephemeral, clientEphemeral), Agree(serverKey, clientEphemeral),
                        clientEphemeral, serverEphemeral, serverPublicKey);
                }
                catch (CryptographicException)
                {
                    FailServer(connectionId, "a malformed client hello");
                    return;
                }
                MemoryStream hello = new MemoryStream();
                BinaryWriter writer = new BinaryWriter(hello);
                writer.Write(FrameHello);
                writer.Write((ushort)serverPublicKey.Length);
                writer.Write(serverPublicKey);
                writer.Write((ushort)serverEphemeral.Length);
                writer.Write(serverEphemeral);
                inner.ServerSend(connectionId, new ArraySegment<byte>(hello.ToArray()), Channels.Reliable);
                return;
            }
            if (session.receiveKey == null || kind != (session.established ? FrameData : FrameFinished))
            {
                FailServer(connectionId, "an unexpected handshake step");
                return;
            }
            byte[] plain = Open(session, frame);
            if (plain == null)
            {
                FailServer(connectionId, "a message that failed to decrypt");
                return;
            }
            if (!session.established)
            {
                session.established = true;
                inner.ServerSend(connectionId, new ArraySegment<byte>(Seal(session, FrameFinished, default)), Channels.Reliable);
                OnServerConnected?.Invoke(connectionId);
                return;
            }
            OnServerDataReceived?.Invoke(connectionId, new ArraySegment<byte>(plain), channelId);
        }

        void FailServer(int connectionId, string what)
        {
            Debug.LogWarning("EncryptionTransport: connection " + connectionId + " sent " + what + "; disconnecting it.");
            inner.ServerDisconnect(connectionId);
        }

        // Only connections the layer above was told about are reported as gone.
        void OnInnerServerDisconnected(int connectionId)
        {
            if (!serverSessions.TryGetValue(connectionId, out Session session))
                return;
            serverSessions.Remove(connectionId);
            session.Dispose();
            if (session.established)
                OnServerDisconnected?.Invoke(connectionId);
        }

        public override void ServerSend(int connectionId, ArraySegment<byte> segment, int channelId)
        {
            if (serverSessions.TryGetValue(connectionId, out Session session) && session.established)
                inner.ServerSend(connectionId, new ArraySegment<byte>(Seal(session, FrameData, segment)), channelId);
        }

        public override void ServerDisconnect(int connectionId)
        {
            inner.ServerDisconnect(connectionId);
        }

        public override string ServerGetClientAddress(int connectionId) => inner.ServerGetClientAddress(connectionId);

        public override void ServerStop()
        {
            if (inner != null)
                inner.ServerStop();
            foreach (Session session in serverSessions.Values)
                session.Dispose();
            serverSessions.Clear();
        }

        public override void ServerEarlyUpdate()
        {
            if (inner != null)
                inner.ServerEarlyUpdate();
        }
    }
}
