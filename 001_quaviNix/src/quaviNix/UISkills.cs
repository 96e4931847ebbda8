using System;
using UnityEngine;
using UnityEngine.UI;

namespace quaviNix
{
    public class UISkills : MonoBehaviour
    {
        /// <summary>
        /// When set, this replaces the hotKey check for opening the skill book.
        /// </summary>
        public static Func<bool> skillbookHotkeyOverride;
        public KeyCode hotKey = KeyCode.R;
        public GameObject panel;
        public UISkillSlot slotPrefab;
        public Transform content;
        public Text skillExperienceText;
        WTWindowTransition transition;

        void Awake()
        {
            EnsureTransition();
        }

        /// <summary>
        /// Finds or adds the transition on the panel only once. It starts from the panel's current
        /// state so it matches what is on screen. With no panel, transition stays null and callers
        /// toggle the panel directly.
        /// </summary>
        void EnsureTransition()
        {
            if (panel == null)
                return;

            if (transition == null)
            {
                transition = panel.GetComponent<WTWindowTransition>();
                if (transition == null)
                    transition = panel.AddComponent<WTWindowTransition>();

                transition.InitializeFromCurrentState();
            }
        }

        public void ToggleAnimated()
        {
            EnsureTransition();

            // With no transition, the panel's active state is flipped directly.
            if (transition == null)
            {
                if (panel != null)
                    panel.SetActive(!panel.activeSelf);

                return;
            }

            // Closing goes through HideAnimated so the no-transition fallback stays in one place.
            if (transition.IsOpen)
                HideAnimated();
            else
                transition.ShowAnimated();
        }

        public void HideAnimated()
        {
            EnsureTransition();

            if (transition != null)
                transition.HideAnimated();
            else if (panel != null)
                panel.SetActive(false);
        }

        /// <summary>
        /// Used when there is no local player, so the book closes at once without animating.
        /// </summary>
        void HideImmediate()
        {
            EnsureTransition();

            if (transition != null)
                transition.HideImmediate();
            else if (panel != null)
                panel.SetActive(false);
        }

        void Update()
        {
            // only update the skill book if the player is around
            // -> this way we don't need to clean it up in Reset
            //    which will be called at odd times because the UI
            //    will be reparented arbitrarily between prefab(!)
            //    and loaded player.
            if (Player.localPlayer)
            {
                // hotkey (not while typing in chat etc.)
                bool toggle = skillbookHotkeyOverride != null
                    ? skillbookHotkeyOverride()
                    : Input.GetKeyDown(hotKey);

                // Ignored while an input field has focus, so typing the key in chat doesn't toggle
                // the book.
                if (toggle && !UIUtils.AnyInputActive())
                    ToggleAnimated();
            }
            else HideImmediate();
        }
    }
}
