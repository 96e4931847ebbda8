using System;
using UnityEngine;

namespace quaviNix
{
    /// <summary>
    /// Marks what the local player selected: the current target, a clicked loot bag, or a
    /// character preview in the lobby. A registered presenter may draw the mark itself; otherwise
    /// the indicator prefab is placed under the selection.
    /// </summary>
    [DisallowMultipleComponent]
    public class PlayerIndicator : MonoBehaviour
    {
        public GameObject indicatorPrefab;
        [HideInInspector] public GameObject indicator;

        // Returns true when a presenter took over showing the mark on the target.
        public static event Func<PlayerIndicator, Transform, bool> PresentOnTarget;
        public static event Action<PlayerIndicator> ClearPresentedTarget;

        Transform current;

        public void SetViaParent(Transform parent)
        {
            if (parent == null) return;
            current = parent;
            if (Presented(parent))
            {
                // The presenter's mark replaces the prefab one.
                if (indicator != null) Destroy(indicator);
                return;
            }
            if (indicatorPrefab == null) return;
            if (indicator == null) indicator = Instantiate(indicatorPrefab);
            indicator.transform.SetParent(parent, true);
            indicator.transform.position = parent.position;
        }

        public void Clear()
        {
            current = null;
            ClearPresentedTarget?.Invoke(this);
            if (indicator != null) Destroy(indicator);
        }

        bool Presented(Transform target)
        {
            if (PresentOnTarget == null) return false;
            bool handled = false;
            foreach (Func<PlayerIndicator, Transform, bool> presenter in PresentOnTarget.GetInvocationList())
                handled |= presenter(this, target);
            return handled;
        }

        // The local player's mark follows his target. A mark on something that is not an entity
        // (a clicked loot bag) stays until that thing is gone.
        void LateUpdate()
        {
            Player player = GetComponent<Player>();
            if (player == null || !player.isLocalPlayer) return;

            if (player.target != null && player.target != player)
            {
                if (current != player.target.transform) SetViaParent(player.target.transform);
            }
            else if (current != null && current.GetComponent<Entity>() != null)
            {
                Clear();
            }
        }
    }
}
