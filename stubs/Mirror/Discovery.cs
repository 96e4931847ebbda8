// Replacement for the networking library's LAN discovery messages (Mirror.Discovery); only their
// layouts are used, by GeneratedNetworkCode.
using System;

namespace Mirror.Discovery
{
    public struct ServerRequest : NetworkMessage { }

    public struct ServerResponse : NetworkMessage
    {
        public Uri uri;
        public long serverId;
    }
}
