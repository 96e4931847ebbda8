using Mirror;
using UnityEngine;

namespace quaviNix
{
    /// <summary>
    /// Toggle item: it summons a mount when none is active and destroys the active one otherwise.
    /// </summary>
    [CreateAssetMenu(menuName="quaviNix Item/Mount", order=999)]
    public class MountItem : SummonableItem
    {
        /// <summary>
        /// Only the item whose summoned identity matches the active mount may be used while a mount
        /// is out, so another mount item cannot dismiss it.
        /// </summary>
        public override bool CanUse(Player player, int inventoryIndex)
        {
            Item item = player.inventory.slots[inventoryIndex].item;
            return base.CanUse(player, inventoryIndex) &&
                   (player.mountControl.NetworkactiveMount == null || player.mountControl.NetworkactiveMount.netIdentity == item.summoned);
        }

        // usage
        public override void Use(Player player, int inventoryIndex)
        {
            base.Use(player, inventoryIndex);

            // summon if none summoned yet. otherwise unsummon.
            if (player.mountControl.NetworkactiveMount == null)
            {
                ItemSlot slot = player.inventory.slots[inventoryIndex];

                // instantiate, set name (avoid "(clone)"), set owner.
                GameObject go = Instantiate(summonPrefab.gameObject, player.transform.position, player.transform.rotation);
                Mount mount = go.GetComponent<Mount>();
                mount.name = summonPrefab.name;
                // Owner is set before spawning, so the mount is linked to the player when it
                // appears.
                mount.Networkowner = player;

                // save item's summon data in character (so it's saved / loaded too)
                mount.health.current = slot.item.summonedHealth;

                // spawn with client authority so he can control the entity.
                NetworkServer.Spawn(go, player.connectionToClient);

                // set active mount in player
                player.mountControl.NetworkactiveMount = mount;

                // save monster's netid to the item for easier item / monster relationship
                slot.item.summoned = go.GetComponent<NetworkIdentity>();
                // Writes the slot back with the new summoned identity.
                player.inventory.slots[inventoryIndex] = slot;
            }
            else
            {
                // The unsummon path leaves the inventory slot untouched.
                NetworkServer.Destroy(player.mountControl.NetworkactiveMount.gameObject);
            }
        }
    }
}
