/*
 * Wraps the network manager's KCP transport inside Mirror's EncryptionTransport and makes that
 * wrapper the manager's active transport. The client is pinned to the single server key
 * fingerprint read from a Resources text asset. The server loads its key pair from a file, and an
 * environment variable can override the file's path. AuthenticationMayCarryPassword later reads
 * this configuration back to decide whether a connection meets the pinning rules.
 */
using System;
using System.IO;
using kcp2k;
using Mirror;
using Mirror.Transports.Encryption;
using UnityEngine;

namespace quaviNix
{
    public static class WTKcpEncryption
    {
        public const string PublicKeyResource = "Security/WTServerPublicKey";

        public static bool TryInstall(NetworkManager manager)
        {
            if (manager == null)
                return false;

            string fingerprint = LoadFingerprint();
            // The manager's assigned transport is preferred; a KcpTransport component on the same
            // object is the fallback.
            KcpTransport kcp = manager.transport as KcpTransport
                ?? manager.GetComponent<KcpTransport>();
            EncryptionTransport encryption = manager.GetComponent<EncryptionTransport>();
            // An existing EncryptionTransport is reused, so a second call does not add another
            // component.
            if (encryption == null)
                encryption = manager.gameObject.AddComponent<EncryptionTransport>();

            if (kcp == null)
            {
                Debug.LogError("WT encryption: KCP transport is missing. Refusing to start without it.");
                // Clearing the transport leaves the manager with nothing to start on, instead of
                // an unencrypted KCP link.
                manager.transport = null;
                return false;
            }
            // Setup still continues with an empty fingerprint in the trusted list, and
            // AuthenticationMayCarryPassword then rejects it.
            if (string.IsNullOrEmpty(fingerprint))
                Debug.LogError("WT encryption: pinned server fingerprint is missing. The client will refuse to connect.");

            encryption.inner = kcp;
            encryption.clientValidateServerPubKey = EncryptionTransport.ValidationMode.List;
            encryption.clientTrustedPubKeySignatures = new[] { fingerprint };
            encryption.serverLoadKeyPairFromFile = true;
            encryption.serverKeypairPath = ServerKeyPath();
            WTPublicServer.ApplyServerPort(kcp);
            // Swapped in only after the wrapper, its inner transport and the server port are all
            // configured.
            manager.transport = encryption;
            return true;
        }

        public static string LoadFingerprint()
        {
            TextAsset fingerprint = Resources.Load<TextAsset>(PublicKeyResource);
            // Trim drops surrounding whitespace, such as a trailing newline in the asset; a
            // missing asset gives an empty string.
            return fingerprint == null ? "" : fingerprint.text.Trim();
        }

        // Client helper only: true when the connection is encrypted and pinned
        // to a non-empty list of trusted server key fingerprints.
        public static bool AuthenticationMayCarryPassword(Transport transport)
        {
            EncryptionTransport encryption = transport as EncryptionTransport;
            if (encryption == null || !encryption.IsEncrypted)
                return false;
            if (encryption.clientValidateServerPubKey != EncryptionTransport.ValidationMode.List)
                return false;
            string[] trusted = encryption.clientTrustedPubKeySignatures;
            if (trusted == null || trusted.Length == 0)
                return false;
            // A single empty entry, as left by a missing fingerprint asset, fails the whole check.
            for (int i = 0; i < trusted.Length; ++i)
            {
                if (string.IsNullOrEmpty(trusted[i]))
                    return false;
            }
            return true;
        }

        public static string ServerKeyPath()
        {
            string overridePath = Environment.GetEnvironmentVariable("WT_SERVER_KEY_PATH");
            if (!string.IsNullOrEmpty(overridePath))
                return overridePath;

            // The default is ServerKeys/server-keys.json in the folder above Application.dataPath.
            string parent = Path.GetFullPath(Path.Combine(Application.dataPath, ".."));
            return Path.Combine(parent, "ServerKeys", "server-keys.json");
        }
    }
}
