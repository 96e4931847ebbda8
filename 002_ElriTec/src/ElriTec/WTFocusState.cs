/*
 * Remembers one focused Player or Monster, other than the local player, by its network id, with
 * its NetworkIdentity cached as a shortcut. TrySet checks the candidate and stores both values
 * together. Resolve reuses the cached identity while it still carries the stored id, and otherwise
 * looks the id up in NetworkClient.spawned. If the lookup fails, or the object is no longer a
 * Player or Monster, it clears the focus. Clear resets both fields, so zero always means no focus.
 */
using UnityEngine;
using Mirror;
using quaviNix;

namespace ElriTec
{
    // Derived cache for an external Focus unit. netId is only a session-local
    // cache, resolved again when that character is spawned on this client.
    public sealed class WTFocusState
    {
        uint netId;
        NetworkIdentity cachedIdentity;

        public bool HasFocus => netId != 0;
        public uint NetId => netId;

        public bool TrySet(quaviNix.Entity entity, quaviNix.Player localPlayer)
        {
            // A rejected entity leaves any earlier focus in place.
            if (!IsValidFocusEntity(entity, localPlayer)) return false;
            netId = entity.netIdentity.netId;
            cachedIdentity = entity.netIdentity;
            return true;
        }

        internal static bool IsValidFocusEntity(
            quaviNix.Entity entity, quaviNix.Player localPlayer)
        {
            // A netId of 0 is rejected because 0 is the value that marks "no focus".
            return localPlayer != null && entity != null && entity != localPlayer &&
                (entity is quaviNix.Player || entity is quaviNix.Monster) &&
                entity.netIdentity != null && entity.netIdentity.netId != 0;
        }

        public void Clear()
        {
            netId = 0;
            cachedIdentity = null;
        }

        public quaviNix.Entity Resolve()
        {
            if (netId == 0) return null;
            NetworkIdentity identity = cachedIdentity;
            // A destroyed Unity object compares equal to null, so a despawned cache falls through
            // to the dictionary lookup.
            if (identity == null || identity.netId != netId)
            {
                if (!NetworkClient.spawned.TryGetValue(netId, out identity) || identity == null)
                {
                    Clear();
                    return null;
                }
                cachedIdentity = identity;
            }
            quaviNix.Entity entity = identity.GetComponent<quaviNix.Entity>();
            // The type is checked again on every resolve, so an identity whose Entity component is
            // gone or of another kind clears the focus.
            if (entity == null || (!(entity is quaviNix.Player) && !(entity is quaviNix.Monster)))
            {
                Clear();
                return null;
            }
            return entity;
        }
    }
}
