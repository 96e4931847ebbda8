/*
 * Hides the panel when there is no target or when the player targets itself; otherwise it fills
 * name, level and health. If a status row and a slot prefab are assigned, the status list is
 * rebuilt every frame. CollectStatuses refills the reused statuses list, then one slot per entry
 * is kept under buffsContent and each slot shows its icon and remaining time.
 */
using System.Collections.Generic;
using Mirror;
using UnityEngine;
using UnityEngine.UI;

namespace quaviNix
{
    /// <summary>
    /// The selected target: name, level, health and its statuses (what the player's own systems
    /// report about it first, then its buffs), at most maxTargetStatusIcons of them.
    /// </summary>
    public class UITarget : MonoBehaviour
    {
        public GameObject panel;
        public Text nameText;
        public Text levelText;
        public Slider healthSlider;
        public Transform buffsContent;
        public UIBuffSlot buffSlotPrefab;
        public int maxTargetStatusIcons = 8;

        readonly List<TargetStatusDisplay> statuses = new List<TargetStatusDisplay>();

        void Update()
        {
            Player player = Player.localPlayer;
            Entity target = player != null ? player.target : null;
            if (target == null || target == player)
            {
                panel.SetActive(false);
                return;
            }
            panel.SetActive(true);

            nameText.text = target.name;
            if (levelText != null) levelText.text = target.level.current.ToString();
            healthSlider.value = target.health.Percent();

            if (buffsContent == null || buffSlotPrefab == null) return;
            CollectStatuses(player, target);
            UIUtils.BalancePrefabs(buffSlotPrefab.gameObject, statuses.Count, buffsContent);
            for (int i = 0; i < statuses.Count; ++i)
            {
                TargetStatusDisplay status = statuses[i];
                UIBuffSlot slot = buffsContent.GetChild(i).GetComponent<UIBuffSlot>();
                slot.image.color = Color.white;
                slot.image.sprite = status.image;
                if (slot.tooltip.IsVisible())
                    slot.tooltip.text = status.isBuff ? status.buff.ToolTip() : status.toolTip;
                slot.slider.maxValue = status.duration;
                // The bar counts down from duration to zero on the network clock: with timeEnd 105
                // and time 100 it shows 5 of the duration, and after the end it stays at 0.
                slot.slider.value = Mathf.Max(0f, (float)(status.timeEnd - NetworkTime.time));
            }
        }

        void CollectStatuses(Player player, Entity target)
        {
            statuses.Clear();
            // A negative maxTargetStatusIcons is treated as 0, which leaves the row empty.
            int maximum = Mathf.Max(0, maxTargetStatusIcons);
            // Providers are asked in component order and only while there is room, so their
            // entries come before any buff and later providers are skipped once the list is full.
            foreach (MonoBehaviour behaviour in player.GetComponents<MonoBehaviour>())
                if (behaviour is ITargetStatusProvider provider && statuses.Count < maximum)
                    provider.CollectTargetStatuses(target, statuses, maximum);
            // A provider may add past the maximum it was given, and the excess is cut here: with 8
            // allowed and 10 collected, the last 2 are dropped and no buff is added.
            if (statuses.Count > maximum) statuses.RemoveRange(maximum, statuses.Count - maximum);
            if (target.skills == null) return;
            for (int i = 0; i < target.skills.buffs.Count && statuses.Count < maximum; ++i)
            {
                Buff buff = target.skills.buffs[i];
                // Only buffs with time left are listed, and they are added in their list order
                // until the row is full.
                if (buff.BuffTimeRemaining() > 0) statuses.Add(new TargetStatusDisplay(buff));
            }
        }
    }
}
