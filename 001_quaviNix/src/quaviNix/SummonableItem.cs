using UnityEngine;

namespace quaviNix
{
    /// <summary>
    /// Item that carries a pet or mount. The summon's health, level and experience live on the
    /// Item so they survive unsummoning and saving; a summon at 0 health needs a revive first.
    /// </summary>
    public abstract class SummonableItem : UsableItem
    {
        [Header("Summonable")]
        public Summonable summonPrefab;
        // Bronze the revive NPC charges.
        [Min(0)] public long revivePrice = 10;

        public override bool CanUse(Player player, int inventoryIndex)
        {
            return base.CanUse(player, inventoryIndex) &&
                   summonPrefab != null &&
                   player.inventory.slots[inventoryIndex].item.summonedHealth > 0;
        }
    }
}
