using System;
using ElriTec;
using Mirror;
using UnityEngine;

namespace quaviNix
{
    /// <summary>
    /// Crafting by recipe. A request starts the CRAFTING state for the recipe's crafting time;
    /// when it ends, the ingredients are consumed and the result is made with the recipe's
    /// probability. A started craft always runs to its end.
    /// </summary>
    [DisallowMultipleComponent]
    public class PlayerCrafting : NetworkBehaviour, IWTFastTravelActivityBlocker
    {
        [Header("Components")]
        public Player player;

        [SyncVar, HideInInspector] public double endTime;

        // Outcome of the last craft, as the owning client learns it.
        [HideInInspector] public CraftingState craftingState = CraftingState.None;

        // Set by a valid request; the state machine reads and clears it to enter CRAFTING.
        [NonSerialized] public bool requestPending;
        ScriptableRecipe currentRecipe;

        void Awake()
        {
            if (player == null) player = GetComponent<Player>();
        }

        public bool BlocksFastTravel => player != null && player.state == "CRAFTING";

        [Command]
        public void CmdCraft(string recipeName)
        {
            if (player.state != "IDLE" && player.state != "MOVING") return;
            if (!ScriptableRecipe.All.TryGetValue(recipeName ?? "", out ScriptableRecipe recipe) || recipe.result == null) return;
            if (!recipe.CanCraftWith(player.inventory) || !player.inventory.CanAdd(new Item(recipe.result), 1)) return;

            currentRecipe = recipe;
            endTime = NetworkTime.time + recipe.craftingTime;
            requestPending = true;
            TargetCraftingState(CraftingState.InProgress);
        }

        // Called by the state machine once the crafting time is over.
        [Server]
        public void Craft()
        {
            ScriptableRecipe recipe = currentRecipe;
            currentRecipe = null;
            // The inventory may have changed while crafting, so everything is checked again.
            if (recipe == null || !recipe.CanCraftWith(player.inventory) ||
                !player.inventory.CanAdd(new Item(recipe.result), 1))
            {
                TargetCraftingState(CraftingState.Failed);
                return;
            }

            foreach (ScriptableItemAndAmount ingredient in recipe.ingredients)
            {
                Item used = new Item(ingredient.item);
                player.inventory.Remove(used, ingredient.amount);
                WTItemLifecycle.Note(used, WTItemAuditReason.Consumed, player.name, "", ingredient.amount, 0,
                    WTItemLocations.Inventory, WTItemLocations.Destroyed, recipe.name);
            }

            if (UnityEngine.Random.value <= recipe.probability)
            {
                Item result = new Item(recipe.result);
                player.inventory.Add(result, 1);
                WTItemLifecycle.Note(result, WTItemAuditReason.Created, "", player.name, 0, 1,
                    WTItemLocations.None, WTItemLocations.Inventory, recipe.name);
                TargetCraftingState(CraftingState.Success);
            }
            else TargetCraftingState(CraftingState.Failed);
        }

        [TargetRpc]
        void TargetCraftingState(CraftingState value)
        {
            craftingState = value;
        }
    }
}
