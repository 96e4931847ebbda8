// Replacement for the networking library's NetworkTime: the shared clock. Server and client run in
// this process, so the client's estimate of the server's time is the local clock itself.
using UnityEngine;

namespace Mirror
{
    public static class NetworkTime
    {
        // Seconds since start, unaffected by the time scale.
        public static double time => Time.unscaledTime;
    }
}
