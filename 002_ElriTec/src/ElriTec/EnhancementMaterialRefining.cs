/*
 * Server-side refining turns a set number of one enhancement material into one unit of the next
 * tier. Recipes and amounts come from a rules asset loaded from Resources. The same asset holds
 * success percentages by target level, attempt costs per division with a separate Division 8
 * table, and optional charm and safeguard items. TryRefine loads the asset on each call, resolves
 * the recipe, checks the material count and free space, then removes and adds. Lookups index
 * arrays by target level minus one and return false instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Mirror;
using quaviNix;
using UnityEngine;

namespace ElriTec
{
    /// <summary>
    /// Server-only material refining for the enhancement materials.
    /// Inventory.Remove/Add are authoritative; the client route
    /// must never create or remove materials directly.
    /// </summary>
    public static class EnhancementMaterialRefining
    {
        [Server]
        public static bool TryRefine(Inventory inventory,
                                     EnhancementRefiningRecipe recipe,
                                     out string failure)
        {
            EquipmentEnhancementRules rules = EquipmentEnhancementRules.Load();
            // The asset is loaded on every call; if it is missing, Load returns null and the
            // caller gets the same not-configured message as for an unknown recipe or an
            // unassigned item slot.
            if (!NetworkServer.active || inventory == null || rules == null
                || !rules.TryGetRefiningRecipe(recipe, out ScriptableItem sourceAsset,
                                               out ScriptableItem resultAsset,
                                               out int sourceAmount))
            {
                failure = "Material refining is not configured.";
                return false;
            }

            var source = new Item(sourceAsset);
            var result = new Item(resultAsset);
            // With the default refiningInputAmount of 4, a player holding three slivers stops
            // here.
            if (inventory.Count(source) < sourceAmount)
            {
                failure = "Not enough refining material.";
                return false;
            }
            if (!inventory.CanAdd(result, 1))
            {
                failure = "Not enough inventory space for the refined material.";
                return false;
            }
            // Both checks above run before any change, so a shortfall or a full inventory leaves
            // the inventory untouched; failure is set on every false path and is null on success.
            if (!inventory.Remove(source, sourceAmount) || !inventory.Add(result, 1))
            {
                failure = "Material refining could not be completed.";
                return false;
            }
            failure = null;
            return true;
        }
    }

    [CreateAssetMenu(
        fileName = "EquipmentEnhancementRules",
        menuName = "Wandering Tales/Equipment Enhancement Rules",
        order = 900)]
    public class EquipmentEnhancementRules : ScriptableObject
    {
        /// <summary>
        /// Resources.Load takes this path relative to a Resources folder, without a file extension.
        /// </summary>
        public const string ResourcePath = "Items/Equipment/Enhancement/EquipmentEnhancementRules";

        [Header("Success chance by target level")]
        [Tooltip("Index 0 is the attempt from +0 to +1; index 8 is +8 to +9.")]
        [Range(0, 100)]
        public int[] successPercentByTarget = { 100, 90, 80, 70, 60, 50, 35, 20, 10 };

        [Header("Division 1-7 gold costs")]
        [Tooltip("Per-division gold-only costs. The legacy shared array remains a safe fallback for old data.")]
        public EnhancementDivisionCostTable[] divisionCostsByDivision;

        [Header("Configured costs by target level")]
        [Tooltip("Index 0 is the attempt from +0 to +1. Leave amounts at zero until economy values are approved.")]
        public EnhancementAttemptCost[] costsByTarget = new EnhancementAttemptCost[9];

        [Header("Division 8 costs by target level")]
        [Tooltip("Index 0 is +0 to +1. Approved D8 gold and material costs are paid on every attempt.")]
        public EnhancementAttemptCost[] d8CostsByTarget = new EnhancementAttemptCost[9];

        [Header("D8 enhancement materials")]
        public ScriptableItem coreSliver;
        public ScriptableItem minorCoreShard;
        public ScriptableItem majorCoreShard;
        public ScriptableItem monsterCore;

        [Min(1)]
        public int refiningInputAmount = 4;

        [Header("Optional attempt modifiers")]
        [Tooltip("Consumed on every selected attempt. Adds five percentage points, never a multiplier.")]
        public ScriptableItem enhancementCharm;
        [Range(0, 100)]
        public int charmBonusPercentagePoints = 5;

        [Tooltip("Only consumed when it protects a failed catastrophic attempt.")]
        public ScriptableItem enhancementSafeguard;

        public bool TryGetSuccessPercent(int targetLevel, out int percent)
        {
            // With the default table, targetLevel 1 reads index 0 and gives 100; targetLevel 10 is
            // past the nine entries, so the method returns false with percent 0. Asset values
            // outside 0 to 100 are clamped.
            int index = targetLevel - 1;
            if (successPercentByTarget == null || index < 0
                || index >= successPercentByTarget.Length)
            {
                percent = 0;
                return false;
            }
            percent = Mathf.Clamp(successPercentByTarget[index], 0, 100);
            return true;
        }

        public bool TryGetCost(int division,
                               int targetLevel,
                               out EnhancementAttemptCost cost)
        {
            int index = targetLevel - 1;
            // Division 8 reads d8CostsByTarget, and every other division searches the per-division
            // tables. A division below 1 fails even when a matching table exists.
            EnhancementAttemptCost[] costs = division == 8
                ? d8CostsByTarget
                : FindDivisionCosts(division);

            if (division < 1 || costs == null || index < 0 || index >= costs.Length)
            {
                cost = default;
                return false;
            }

            cost = costs[index];
            // Negative gold or material amounts authored in the asset come back as zero.
            cost.goldFee = Math.Max(0L, cost.goldFee);
            cost.materialAmount = Mathf.Max(0, cost.materialAmount);
            return true;
        }


        public static int RequiredGenerationForDivision(int division)
        {
            // Only Division 8 requires generation 1; every other division requires 0.
            if (division != 8)
                return 0;

            return 1;
        }

        
        private EnhancementAttemptCost[] FindDivisionCosts(int division)
        {
            if (divisionCostsByDivision == null)
                return null;

            // The first table with a matching division wins, and later tables for the same
            // division are never read.
            foreach (EnhancementDivisionCostTable table in divisionCostsByDivision)
            {
                if (table.division == division)
                    return table.costsByTarget;
            }

            return null;
        }

        public bool TryGetRefiningRecipe(EnhancementRefiningRecipe recipe,
                                         out ScriptableItem input,
                                         out ScriptableItem output,
                                         out int inputAmount)
        {
            // inputAmount is assigned before the switch, so it holds a value even when the method
            // returns false; a configured value below 1 is raised to 1.
            inputAmount = Mathf.Max(1, refiningInputAmount);
            switch (recipe)
            {
                case EnhancementRefiningRecipe.SliverToMinorShard:
                    input = coreSliver; output = minorCoreShard;
                    break;
                case EnhancementRefiningRecipe.MinorToMajorShard:
                    input = minorCoreShard; output = majorCoreShard;
                    break;
                case EnhancementRefiningRecipe.MajorShardToMonsterCore:
                    input = majorCoreShard; output = monsterCore;
                    break;
                default: input = null; output = null; return false;
            }
            // An unassigned input or output slot makes the recipe unusable even though the enum
            // value is known.
            return input != null && output != null;
        }

        public static EquipmentEnhancementRules Load()
        {
            return Resources.Load<EquipmentEnhancementRules>(ResourcePath);
        }
    }
}
