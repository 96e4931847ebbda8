/*
 * A consumable item that, on use, spawns each configured monster the given number of times around
 * the player on the server. It then removes one scroll from the used stack and records the
 * consumption with the before and after amounts.
 */
using System;
using UnityEngine;
using Mirror;

namespace quaviNix {

	[CreateAssetMenu(menuName="quaviNix Item/Monster Scroll", order=999)]
    public class MonsterScrollItem : UsableItem
    {
        [Header("Spawn")]
        public SpawnInfo[] spawns;

        public override void Use(Player player, int inventoryIndex)
        {
            base.Use(player, inventoryIndex);

            // spawn monsters
            foreach (SpawnInfo spawn in spawns)
            {
                // Entries without a monster are skipped, and an amount of zero or less spawns
                // nothing.
                if (spawn.monster != null)
                {
                    for (int i = 0; i < spawn.amount; ++i)
                    {
                        // randomize position based on distance multiplier
                        Vector2 pos = UnityEngine.Random.insideUnitCircle * spawn.distanceMultiplier;
                        // insideUnitCircle gives a point within radius 1. Scaled by
                        // distanceMultiplier and laid on the X/Z plane, it places each monster
                        // within that radius of the player, at the player's height.
                        Vector3 position = player.transform.position + new Vector3(pos.x, 0, pos.y);

                        // spawn
                        GameObject go = Instantiate(spawn.monster.gameObject, position, Quaternion.identity);
                        // Naming the instance after the prefab avoids the clone suffix that
                        // Instantiate adds.
                        go.name = spawn.monster.name;
                        NetworkServer.Spawn(go);
                    }
                }
            }

            // decrease amount
            ItemSlot slot = player.inventory.slots[inventoryIndex];
            int amountBefore = slot.amount;
            Item identifiedScroll = slot.item;
            // Identity is ensured before the stack shrinks, so the audit note refers to the same
            // item value that is stored back in the slot.
            ElriTec.WTItemIdentity.Ensure(ref identifiedScroll);
            slot.item = identifiedScroll;
            slot.DecreaseAmount(1);
            player.inventory.slots[inventoryIndex] = slot;
            // The destination is Destroyed when this use emptied the stack.
            ElriTec.WTItemLifecycle.Note(
                identifiedScroll,
                ElriTec.WTItemAuditReason.Consumed,
                player.name,
                player.name,
                amountBefore,
                slot.amount,
                "Inventory",
                slot.amount > 0 ? "Inventory" : "Destroyed"
            );
        }

        [Serializable]
        public struct SpawnInfo
        {
            public Monster monster;
            public int amount;
            public float distanceMultiplier;
        }
    }
}
