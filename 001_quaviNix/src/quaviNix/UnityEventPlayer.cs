/*
 * Serializable UnityEvent with a Player argument, so Player listeners can be assigned in the
 * Inspector.
 */
using UnityEngine.Events;

namespace quaviNix {
    [System.Serializable] public class UnityEventPlayer : UnityEvent<Player> {}
}
