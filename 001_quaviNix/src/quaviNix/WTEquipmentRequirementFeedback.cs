using UnityEngine;

namespace quaviNix
{
    /// <summary>
    /// Tints an item icon the player cannot use: below the item's level, or equipment the
    /// player's class or specialization may not wear.
    /// </summary>
    public static class WTEquipmentRequirementFeedback
    {
        public static readonly Color UnmetColor = new Color(1f, 0.35f, 0.35f, 1f);

        public static Color OverrideIcon(Player player, Item item, Color current)
        {
            if (player == null || !(item.data is UsableItem usable)) return current;
            bool unmet = player.level.current < usable.minLevel ||
                         (usable is EquipmentItem equipment && !equipment.CanEquipByIdentity(player));
            return unmet ? UnmetColor : current;
        }
    }
}
