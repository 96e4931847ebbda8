using ElriTec;
using UnityEngine;

namespace quaviNix
{
    /// <summary>
    /// Merchant service: the items for sale and, optionally, repairs. Prices come from
    /// EquipmentVendorValue through RacialAbilityRules; PlayerNpcTrading runs the purchases.
    /// </summary>
    [DisallowMultipleComponent]
    public class NpcTrading : NpcOffer
    {
        [Tooltip("Items for sale, in shop order. Buy requests refer to them by index.")]
        public ScriptableItem[] saleItems = new ScriptableItem[0];

        [Header("Repair")]
        public bool offersRepair;
        [Tooltip("Gold (in bronze) per missing durability point.")]
        public int repairCostPerDurabilityPoint = 1;

        public override bool HasOffer(Player player)
        {
            return (saleItems != null && saleItems.Length > 0) || offersRepair;
        }

        public override string GetOfferName()
        {
            return WTLocalization.Get("ui.trade");
        }

        public override void OnSelect(Player player)
        {
            Npc npc = GetComponent<Npc>();
            if (UINpcDialogue.singleton != null) UINpcDialogue.singleton.panel.SetActive(false);
            if (UINpcTrading.singleton == null) return;
            // The vendor presentation opens first; the plain trading window only if it declines.
            if (!WTNpcTradingPresentation.TryOpenFor(player, npc))
                UINpcTrading.singleton.ShowAnimated(player, npc);
            if (UIInventory.singleton != null) UIInventory.singleton.ShowAnimated();
        }
    }
}
