/*
 * Connects macros to the skill bar: after the first scene loads, four delegates on PlayerSkillbar
 * are set so that references with the macro prefix are recognised, run through WTMacroExecutor,
 * assigned by dropping a dragged macro, and drawn with the macro's icon and tooltip.
 */
using UnityEngine;

namespace ElriTec
{
    public static class WTMacroActionBar
    {
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        static void Install()
        {
            quaviNix.PlayerSkillbar.isCustomSlotReference = IsMacroReference;
            quaviNix.PlayerSkillbar.activateCustomSlot = Activate;
            quaviNix.PlayerSkillbar.assignCustomSlotFromDrag = AssignFromDrag;
            quaviNix.PlayerSkillbar.presentCustomSlot = Present;
        }

        static bool IsMacroReference(string reference) => WTMacroReferences.IsMacro(reference);

        /// <summary>
        /// Returns true whenever the id parses, whether or not Execute finds or runs anything.
        /// </summary>
        static bool Activate(string reference)
        {
            if (!WTMacroReferences.TryGetId(reference, out string id)) return false;
            WTMacroExecutor.Execute(id);
            return true;
        }

        /// <summary>
        /// A drop writes only the reference string into the slot; an out-of-range index, an empty
        /// DragId or a macro that fails WTMacroStore.CanDrag leaves the slot unchanged.
        /// </summary>
        static void AssignFromDrag(int slotIndex)
        {
            var player = quaviNix.Player.localPlayer;
            if (player == null || player.skillbar == null ||
                slotIndex < 0 || slotIndex >= player.skillbar.slots.Length)
                return;
            if (string.IsNullOrEmpty(WTMacroExecutor.DragId)) return;
            var macro = WTMacroStore.GetById(WTMacroExecutor.DragId);
            if (!WTMacroStore.CanDrag(macro)) return;
            player.skillbar.slots[slotIndex].reference = WTMacroReferences.FromId(WTMacroExecutor.DragId);
        }

        /// <summary>
        /// Tooltip text is rebuilt only while it is visible; the cooldown and amount overlays are
        /// hidden and the cooldown fill is reset, so nothing left from a skill or item previously
        /// in the slot shows.
        /// </summary>
        static bool Present(quaviNix.Player player, quaviNix.UISkillbarSlot slot, string reference)
        {
            if (!WTMacroReferences.TryGetId(reference, out string id)) return false;
            var def = WTMacroStore.GetById(id);
            if (def == null) return false;

            slot.tooltip.enabled = true;
            if (slot.tooltip.IsVisible())
                slot.tooltip.text = WTMacroExecutor.ToolTip(def);
            slot.dragAndDropable.dragable = true;
            slot.image.color = Color.white;
            slot.image.sprite = WTMacroExecutor.ResolveIcon(def);
            slot.cooldownOverlay.SetActive(false);
            slot.cooldownCircle.fillAmount = 0f;
            slot.amountOverlay.SetActive(false);
            return true;
        }
    }
}
