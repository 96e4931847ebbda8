using System;
using Mirror;
using UnityEngine;

namespace quaviNix
{
    /// <summary>
    /// Tab targeting: selects the nearest attackable entity around the local player, the next
    /// nearest on every further press.
    /// </summary>
    [RequireComponent(typeof(Player))]
    [DisallowMultipleComponent]
    public class PlayerTabTargeting : NetworkBehaviour
    {
        [Header("Components")]
        public Player player;

        [Header("Targeting")]
        public KeyCode key = KeyCode.Tab;
        [Tooltip("Only entities within this distance are considered.")]
        public float range = 30;

        // Keybinding settings replace the default key while they are active.
        public static Func<bool> targetNearestOverride;

        [ClientCallback]
        void Update()
        {
            if (!isLocalPlayer) return;
            bool pressed = targetNearestOverride != null ? targetNearestOverride() : Input.GetKeyDown(key);
            if (pressed && !UIUtils.AnyInputActive())
                TargetNearest();
        }

        // The nearest attackable entity that is farther than the current target, so repeated
        // presses walk outwards; after the farthest one it starts with the nearest again.
        [Client]
        void TargetNearest()
        {
            Entity current = player.DisplayedTarget;
            float currentDistance = current != null ? Vector3.Distance(transform.position, current.transform.position) : -1;
            Entity nearest = null, nextFarther = null;
            float nearestDistance = float.MaxValue, nextDistance = float.MaxValue;
            foreach (Entity candidate in FindObjectsByType<Entity>(FindObjectsInactive.Exclude))
            {
                if (candidate == player || candidate == current || !player.CanAttack(candidate)) continue;
                float distance = Vector3.Distance(transform.position, candidate.transform.position);
                if (distance > range) continue;
                if (distance < nearestDistance) { nearest = candidate; nearestDistance = distance; }
                if (distance >= currentDistance && distance < nextDistance) { nextFarther = candidate; nextDistance = distance; }
            }
            Entity chosen = nextFarther != null ? nextFarther : nearest;
            if (chosen != null)
                player.CmdSetTarget(chosen.netIdentity);
        }
    }
}
