using Mirror;
using UnityEngine;

namespace quaviNix
{
    /// <summary>
    /// Summon-only item. CanUse rejects it while any pet is active, so Use never has to unsummon.
    /// </summary>
    [CreateAssetMenu(menuName="quaviNix Item/Pet", order=999)]
    public class PetItem : SummonableItem
    {
        public override bool CanUse(Player player, int inventoryIndex) =>
            base.CanUse(player, inventoryIndex) && player.petControl.NetworkactivePet == null;

        // usage
        public override void Use(Player player, int inventoryIndex)
        {
            base.Use(player, inventoryIndex);

            // always summon, never unsummon --> cannot be used if already summoned
            ItemSlot slot = player.inventory.slots[inventoryIndex];
            // The pet appears at petDestination instead of the player's own position.
            GameObject go = Instantiate(summonPrefab.gameObject, player.petControl.petDestination, Quaternion.identity);
            Pet pet = go.GetComponent<Pet>();
            pet.name = summonPrefab.name;
            pet.Networkowner = player;

            // save item's summon data in character (so it's saved / loaded too)
            pet.level.Networkcurrent       = slot.item.summonedLevel;
            pet.experience.current = slot.item.summonedExperience;
            pet.health.current     = slot.item.summonedHealth;

            // spawn with authority so he can control the entity
            NetworkServer.Spawn(go, player.connectionToClient);

            // set active pet
            player.petControl.NetworkactivePet = pet;

            // save pet's netid to the item for easier item / pet relationship
            slot.item.summoned = go.GetComponent<NetworkIdentity>();
            // Writes the slot back with the pet's network identity.
            player.inventory.slots[inventoryIndex] = slot;
        }
    }
}
