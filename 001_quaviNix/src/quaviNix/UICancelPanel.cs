using System;
using UnityEngine;

namespace quaviNix {
    /// <summary>
    /// Optional shared Escape participant for a related window and its
    /// corner-close affordance. Configuration happens when the window opens;
    /// closed windows add no per-frame polling.
    /// </summary>
    [DisallowMultipleComponent]
    public class UICancelPanel : MonoBehaviour {
        public Action onTransitionEscape;

        void OnEnable() { UICancelRouter.Register(HandleEscape); }
        void OnDisable() { UICancelRouter.Unregister(HandleEscape); }

        /// <summary>
        /// Returning true consumes Escape. A window with a transition is closed with its animation,
        /// or handed to onTransitionEscape when that is set. Any other window is deactivated at
        /// once.
        /// </summary>
        bool HandleEscape() {
            if (!gameObject.activeInHierarchy) return false;
            WTWindowTransition transition = GetComponent<WTWindowTransition>();
            if (transition != null && (transition.IsOpen || transition.IsClosing || transition.IsTransitioning)) {
                if (onTransitionEscape != null) onTransitionEscape();
                else transition.HideAnimated();
                return true;
            }
            gameObject.SetActive(false);
            return true;
        }
    }
}
