/*
 * Holds the per-slot UI references that UISkillbar fills each frame, plus a hover component that
 * reports pointer enter and exit for its configured slot index through PlayerSkillbar's static
 * callback.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace quaviNix
{
    // slot prefab
    public class UISkillbarSlot : MonoBehaviour
    {
        public UIShowToolTip tooltip;
        public UIDragAndDropable dragAndDropable;
        public Image image;
        public Button button;

        // cooldown overlay (clock style) (optional)
        public GameObject cooldownOverlay;
        public Text cooldownText;
        public Image cooldownCircle;

        // amount overlay (optional)
        public GameObject amountOverlay;
        public Text amountText;

        // hotkey label
        public Text hotkeyText;
    }

    /// <summary>
    /// Raises actionSlotHoverChanged with true on enter and false on exit; nothing is raised while
    /// no handler is set.
    /// </summary>
    public sealed class ActionSlotBindingHover : MonoBehaviour,
        IPointerEnterHandler, IPointerExitHandler
    {
        /// <summary>
        /// Set by Configure; stays 0 until the first call.
        /// </summary>
        private int backingSlotIndex;

        public void Configure(int value)
        {
            backingSlotIndex = value;
        }

        public void OnPointerEnter(PointerEventData eventData)
        {
            PlayerSkillbar.actionSlotHoverChanged?.Invoke(
                backingSlotIndex, true);
        }

        public void OnPointerExit(PointerEventData eventData)
        {
            PlayerSkillbar.actionSlotHoverChanged?.Invoke(
                backingSlotIndex, false);
        }
    }
}
