using Mirror;
using UnityEngine;

namespace quaviNix
{
    /// <summary>
    /// The player's active mount. A living mount carries the player: it lends its speed and
    /// blocks skill casting until it is dismissed with its item again.
    /// </summary>
    [DisallowMultipleComponent]
    public class PlayerMountControl : NetworkBehaviour
    {
        [SyncVar, HideInInspector] public Mount activeMount;

        public Mount NetworkactiveMount
        {
            get { return activeMount; }
            set { activeMount = value; }
        }

        public bool IsMounted()
        {
            return activeMount != null && activeMount.health.current > 0;
        }
    }
}
