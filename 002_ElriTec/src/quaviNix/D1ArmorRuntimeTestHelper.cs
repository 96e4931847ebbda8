using Mirror;
using UnityEngine;

namespace quaviNix
{
    /// <summary>
    /// Temporary runtime bridge for playtesting imported server D1 armour.
    ///
    /// It does not equip anything. It grants the selected item assets when
    /// missing, so the normal inventory and equipment commands remain in charge
    /// of wearing them. This keeps the test path compatible with quaviNix rules.
    /// </summary>
    [DisallowMultipleComponent]
    public class D1ArmorRuntimeTestHelper : NetworkBehaviour
    {
        [Header("Temporary Armour Runtime Test")]
        public EquipmentItem[] d1Items;
        public EquipmentItem[] d2Items;
        public EquipmentItem[] d3Items;
        [Tooltip("Shows the temporary armour grant overlay for a local development client.")]
        public bool showDevOverlay;

        /// <summary>
        /// Returns true when an equal item sits in any non-empty inventory or equipment slot.
        /// Equality is whatever Item.Equals decides.
        /// </summary>
        bool PlayerAlreadyHasItem(Player player, Item item)
        {
            // Check bag items and already equipped items. This stops the test
            // button adding a second copy on every press.
            foreach (ItemSlot slot in player.inventory.slots)
                if (slot.amount > 0 && slot.item.Equals(item)) return true;

            foreach (ItemSlot slot in player.equipment.slots)
                if (slot.amount > 0 && slot.item.Equals(item)) return true;

            return false;
        }

        /// <summary>
        /// Only items the player neither carries nor wears are added. Null entries are logged, and
        /// items that fail to fit are not counted.
        /// </summary>
        [Server]
        int GrantMissingTestItems(Player player, EquipmentItem[] tierItems)
        {
            int granted = 0;

            for (int i = 0; i < tierItems.Length; ++i)
            {
                EquipmentItem data = tierItems[i];
                if (data == null)
                {
                    Debug.LogWarning("Armour runtime test helper has a missing item reference.", this);
                    continue;
                }

                Item item = new Item(data);
                if (PlayerAlreadyHasItem(player, item)) continue;
                if (!player.inventory.Add(item, 1)) continue;

                ++granted;
            }

            return granted;
        }

        /// <summary>
        /// With requiresAuthority off, any client can call this, so the player is resolved from the
        /// sending connection rather than from this object.
        /// </summary>
        [Command(requiresAuthority = false)]
        void CmdGrantArmourTier(int tier, NetworkConnectionToClient sender = null)
        {
            // Test grants are only served by editor or development builds.
            if (!Debug.isDebugBuild) return;
            // A connection without a spawned player identity has no one to grant to.
            if (sender?.identity == null) return;
            Player player = sender.identity.GetComponent<Player>();
            if (player == null) return;

            // Only tiers 1 to 3 map to lists. Any other value gives null and the command does
            // nothing.
            EquipmentItem[] tierItems = tier == 1 ? d1Items
                                      : tier == 2 ? d2Items
                                      : tier == 3 ? d3Items
                                      : null;
            if (tierItems == null) return;

            int granted = GrantMissingTestItems(player, tierItems);
            Debug.Log($"DEV D{tier} armour test: granted {granted} missing item(s) to {player.name}.", this);
        }

        void OnGUI()
        {
            // Buttons need an active client with a spawned local player, because the server looks
            // up the player from the sender's identity.
            if (!showDevOverlay || !isClient || !NetworkClient.active || NetworkClient.localPlayer == null) return;

            if (GUI.Button(new Rect(12, 12, 290, 30), "DEV: Grant D1 Light + Medium + Heavy"))
                CmdGrantArmourTier(1);

            if (GUI.Button(new Rect(12, 46, 290, 30), "DEV: Grant D2 Light + Medium + Heavy"))
                CmdGrantArmourTier(2);

            if (GUI.Button(new Rect(12, 80, 290, 30), "DEV: Grant D3 Light + Medium + Heavy"))
                CmdGrantArmourTier(3);
        }
    }
}
