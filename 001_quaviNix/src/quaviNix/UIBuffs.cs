/*
 * Each frame, mirrors the local player's buff list into slots under a panel. With no local player
 * the panel is hidden; otherwise the panel's children are balanced to the buff count and each
 * slot's icon, tooltip text and duration bar are refreshed from its buff.
 */
using UnityEngine;
using UnityEngine.UI;

namespace quaviNix
{
    public class UIBuffSlot : MonoBehaviour
    {
        public Image image;
        public UIShowToolTip tooltip;
        public Slider slider;
    }

    public class UIBuffs : MonoBehaviour
    {
        public GameObject panel;
        public UIBuffSlot slotPrefab;

        void Update()
        {
            Player player = Player.localPlayer;
            if (player)
            {
                panel.SetActive(true);

                // instantiate/destroy enough slots
                UIUtils.BalancePrefabs(slotPrefab.gameObject, player.skills.buffs.Count, panel.transform);

                // refresh all buffs
                for (int i = 0; i < player.skills.buffs.Count; ++i)
                {
                    Buff buff = player.skills.buffs[i];
                    // Pairs buff i with child i, so the panel's children must be the balanced
                    // slots in order.
                    UIBuffSlot slot = panel.transform.GetChild(i).GetComponent<UIBuffSlot>();

                    slot.image.color = Color.white;
                    slot.image.sprite = buff.image;

                    // tooltip
                    if (slot.tooltip.IsVisible())
                        slot.tooltip.text = buff.ToolTip();

                    // duration bar
                    slot.slider.maxValue = buff.buffTime;
                    // The slider spans 0 to buffTime, so the bar shrinks as the remaining time
                    // falls.
                    slot.slider.value = buff.BuffTimeRemaining();
                }
            }
            // otherwise hide it
            else panel.SetActive(false);
        }
    }
}
