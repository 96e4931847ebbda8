using System;
using System.Globalization;
using kcp2k;
using Mirror;

namespace quaviNix
{
    /// <summary>
    /// The official server. Its address and port are settings of the machine, never written in the
    /// code: WT_PUBLIC_SERVER_ADDRESS makes this program a public client that connects only there,
    /// and WT_PUBLIC_SERVER_PORT, when set, is the port the public client connects to and a server
    /// listens on. With no address set the program picks its server from the manager's list.
    /// </summary>
    public static class WTPublicServer
    {
        public const string AddressVariable = "WT_PUBLIC_SERVER_ADDRESS";
        public const string PortVariable = "WT_PUBLIC_SERVER_PORT";

        public static string Address
        {
            get
            {
                string address = Environment.GetEnvironmentVariable(AddressVariable);
                return address == null ? "" : address.Trim();
            }
        }

        public static bool IsPublicClient => Address.Length > 0;

        /// <summary>
        /// False when no port is set. A set port that is not a number from 1 to 65535 is reported
        /// as malformed, so a public client refuses to connect rather than guess.
        /// </summary>
        static bool TryGetPort(out ushort port, out bool malformed)
        {
            port = 0;
            malformed = false;
            string text = Environment.GetEnvironmentVariable(PortVariable);
            if (string.IsNullOrWhiteSpace(text)) return false;
            if (!ushort.TryParse(text.Trim(), NumberStyles.None, CultureInfo.InvariantCulture, out port) || port == 0)
            {
                malformed = true;
                return false;
            }
            return true;
        }

        /// <summary>
        /// Points the manager at the official server when this is a public client. Returns false
        /// when it cannot: no manager, or a public client whose port setting is unusable. Any other
        /// client keeps the address chosen from the server list.
        /// </summary>
        public static bool PrepareClient(NetworkManager manager)
        {
            if (manager == null) return false;
            if (!IsPublicClient) return true;
            TryGetPort(out _, out bool malformed);
            if (malformed) return false;
            manager.networkAddress = Address;
            KcpTransport kcp = manager.transport as KcpTransport ?? manager.GetComponent<KcpTransport>();
            ApplyServerPort(kcp);
            return true;
        }

        public static void ApplyServerPort(KcpTransport kcp)
        {
            if (kcp != null && TryGetPort(out ushort port, out _))
                kcp.port = port;
        }
    }
}
