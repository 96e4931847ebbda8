#if UNITY_EDITOR || ELRITEC_ACCOUNT_TOOLS
using UnityEngine;

namespace quaviNix
{
    /// <summary>
    /// In-world NPC service that opens the equipment enhancement window
    /// beside the inventory and character sheet.
    /// </summary>
    public sealed class NpcEnchanterEnhancementOffer : NpcOffer
    {
        public override bool HasOffer(Player player) => player != null;

        public override string GetOfferName()
        {
            return ElriTec.WTLocalization.Get("ui.enhance_equipment");
        }

        public override void OnSelect(Player player)
        {
            if (UINpcDialogue.singleton != null && UINpcDialogue.singleton.panel != null)
                UINpcDialogue.singleton.panel.SetActive(false);
            if (player == null || UIInventory.singleton == null || UIInventory.singleton.panel == null) return;

            var inventoryUI = UIInventory.singleton;
            inventoryUI.ShowAnimated();

            // Open the character sheet beside the inventory so equipped items
            // are visible while enhancing.
            var characterUI = UnityEngine.Object.FindAnyObjectByType<UICharacterInfo>();
            if (characterUI != null && characterUI.panel != null)
                characterUI.panel.SetActive(true);

            var enhancementUI = inventoryUI.GetComponent<ElriTec.UIEquipmentEnhancementWindow>();
            if (enhancementUI == null)
                enhancementUI = inventoryUI.gameObject.AddComponent<ElriTec.UIEquipmentEnhancementWindow>();
            enhancementUI.Initialize(inventoryUI);
            enhancementUI.Show();
        }
    }
}
#endif
