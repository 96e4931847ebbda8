using System.Text;
using UnityEngine;

namespace quaviNix
{
    /// <summary>
    /// An item the player can use from the inventory. Items of one cooldown category share one
    /// cooldown, so two kinds of health potion cannot be chained.
    /// </summary>
    public abstract class UsableItem : ScriptableItem
    {
        [Header("Usage")]
        [Min(1)] public int minLevel = 1;

        [Header("Cooldown")]
        [Min(0)] public float cooldown;
        [Tooltip("Items with the same category share one cooldown. Empty uses the item's own name.")]
        [SerializeField] string _cooldownCategory = "";

        public string cooldownCategory =>
            string.IsNullOrWhiteSpace(_cooldownCategory) ? name : _cooldownCategory;

        // Level and cooldown are checked on the client before asking and again on the server.
        public virtual bool CanUse(Player player, int inventoryIndex)
        {
            return player.level.current >= minLevel &&
                   player.GetItemCooldown(cooldownCategory) == 0;
        }

        // Server only. Subclasses do their effect after base.Use has started the cooldown.
        public virtual void Use(Player player, int inventoryIndex)
        {
            if (cooldown > 0)
                player.SetItemCooldown(cooldownCategory, cooldown);
        }

        // Client feedback when CanUse refused. Only the owner is told; the base reasons are level
        // and cooldown.
        public virtual void OnUseRejected(Player player, int inventoryIndex)
        {
            if (player == null || !player.isLocalPlayer || player.chat == null) return;
            player.chat.AddMsgInfo(player.level.current < minLevel
                ? "Requires level " + minLevel + "."
                : "That item is not ready yet.");
        }

        public override string ToolTip(bool includeSellPrice)
        {
            StringBuilder tip = new StringBuilder(base.ToolTip(includeSellPrice));
            if (minLevel > 1) tip.Append("\nRequires level ").Append(minLevel);
            if (cooldown > 0) tip.Append("\nCooldown: ").Append(cooldown.ToString("0.#")).Append("s");
            return tip.ToString();
        }
    }
}
