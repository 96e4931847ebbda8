using UnityEngine;

namespace quaviNix
{
    /// <summary>
    /// Revives dead pets and mounts for gold. The window takes a summonable item from the
    /// inventory; PlayerNpcRevive charges and restores it.
    /// </summary>
    [DisallowMultipleComponent]
    public class NpcRevive : NpcOffer
    {
        public override bool HasOffer(Player player)
        {
            return player != null;
        }

        public override string GetOfferName()
        {
            return "Revive";
        }

        public override void OnSelect(Player player)
        {
            if (UINpcDialogue.singleton != null) UINpcDialogue.singleton.panel.SetActive(false);
            if (UINpcRevive.singleton != null) UINpcRevive.singleton.panel.SetActive(true);
            if (UIInventory.singleton != null) UIInventory.singleton.ShowAnimated();
        }
    }
}
