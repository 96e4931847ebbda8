using System;
using Mirror;

namespace quaviNix
{
    /// <summary>
    /// Optional hook that resolves the netId of an explicit target to send with a skill cast.
    /// </summary>
    public static class WTMouseoverCastTarget
    {
        public static Func<Player, Skill, uint> ResolveNetId;

        public static bool TryResolve(Player player, Skill skill, out uint netId)
        {
            // With no resolver or a resolver returning 0 the result is 0, which means no explicit
            // target.
            netId = ResolveNetId?.Invoke(player, skill) ?? 0;
            return netId != 0;
        }

        /// <summary>
        /// netId 0 is the "no target" sentinel.
        /// </summary>
        public static bool HasExplicitCastTarget(uint netId) => netId != 0;
    }
}
