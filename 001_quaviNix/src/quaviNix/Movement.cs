using Mirror;
using UnityEngine;

namespace quaviNix
{
    /// <summary>
    /// How an entity moves: by navigation agent (monsters, npcs) or character controller
    /// (players). Entities only talk to this interface.
    /// </summary>
    public abstract class Movement : NetworkBehaviour
    {
        public abstract Vector3 GetVelocity();

        // currently moving (walking, pathing, being displaced)
        public abstract bool IsMoving();

        // turns around the y axis only, so it never tilts
        public abstract void LookAtY(Vector3 position);

        // stops any movement in progress
        public abstract void Reset();

        // instantly moves to the destination (respawn, teleports, blinks)
        public abstract void Warp(Vector3 destination);

        // whether this movement can walk to a destination by itself
        public abstract bool CanNavigate();

        public abstract void Navigate(Vector3 destination, float stoppingDistance);

        // a position an entity may stand on
        public abstract bool IsValidSpawnPoint(Vector3 position);

        // the closest position to the destination that can be reached
        public abstract Vector3 NearestValidDestination(Vector3 destination);

        // whether to face the target while casting
        public abstract bool DoCombatLookAt();
    }
}
