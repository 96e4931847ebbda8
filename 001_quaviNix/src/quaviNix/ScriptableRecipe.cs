/*
 * Describes a crafting recipe and finds recipes by asset name. CanCraftWith checks an inventory
 * against the ingredient list, and All loads every recipe under Resources once and keeps them in a
 * static dictionary.
 */
using System.Collections.Generic;
using UnityEngine;

namespace quaviNix
{
    /// <summary>
    /// A crafting recipe: the ingredients it consumes, the item it makes, how long it takes and
    /// how likely it succeeds. Recipes are found by asset name.
    /// </summary>
    [CreateAssetMenu(menuName = "quaviNix Recipe", order = 999)]
    public class ScriptableRecipe : ScriptableObject
    {
        public ScriptableItemAndAmount[] ingredients = new ScriptableItemAndAmount[0];
        public ScriptableItem result;
        [Min(0)] public float craftingTime = 1;
        [Range(0, 1)] public float probability = 1;

        public bool CanCraftWith(PlayerInventory inventory)
        {
            // Fails on the first ingredient that has no item or fewer counted units than required;
            // an empty ingredient list passes.
            foreach (ScriptableItemAndAmount ingredient in ingredients)
                if (ingredient.item == null || inventory.Count(new Item(ingredient.item)) < ingredient.amount)
                    return false;
            return true;
        }

        static Dictionary<string, ScriptableRecipe> cache;
        public static Dictionary<string, ScriptableRecipe> All
        {
            get
            {
                // Filled on first access only; for duplicate names the first loaded recipe is kept
                // and the rest are logged as errors.
                if (cache == null)
                {
                    cache = new Dictionary<string, ScriptableRecipe>();
                    foreach (ScriptableRecipe recipe in Resources.LoadAll<ScriptableRecipe>(""))
                    {
                        if (cache.ContainsKey(recipe.name))
                            Debug.LogError("Duplicate recipe name " + recipe.name + ": only the first one is used.");
                        else
                            cache[recipe.name] = recipe;
                    }
                }
                return cache;
            }
        }
    }
}
