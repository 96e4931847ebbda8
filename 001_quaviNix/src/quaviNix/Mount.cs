using Mirror;
using UnityEngine;

namespace quaviNix
{
    /// <summary>
    /// A ridden summon. It stays under its owner, who moves it; its health decides whether the
    /// owner is mounted, and its speed replaces the owner's while it lives.
    /// </summary>
    public class Mount : Summonable
    {
        [Server]
        protected override string UpdateServer()
        {
            // The owner logged out or was removed: the mount goes with him.
            if (EventOwnerDisappeared())
            {
                NetworkServer.Destroy(gameObject);
                return "DEAD";
            }
            if (state == "DEAD" || EventDied())
            {
                if (EventDeathTimeElapsed())
                {
                    if (owner.mountControl.activeMount == this) owner.mountControl.activeMount = null;
                    NetworkServer.Destroy(gameObject);
                }
                return "DEAD";
            }
            FollowOwner();
            return owner.state == "MOVING" ? "MOVING" : "IDLE";
        }

        [Client]
        protected override void UpdateClient()
        {
            // Clients place it under the rider too, so it never lags a frame behind him.
            if (owner != null && state != "DEAD") FollowOwner();
        }

        void FollowOwner()
        {
            transform.position = owner.transform.position;
            transform.rotation = owner.transform.rotation;
        }

        // Mounts carry, they never fight.
        public override bool CanAttack(Entity entity)
        {
            return false;
        }
    }
}
