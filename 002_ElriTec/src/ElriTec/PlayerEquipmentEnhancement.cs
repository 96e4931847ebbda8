/*
 * Runs a server-side equipment enhancement attempt for one player. The owning client calls
 * CmdAttemptEnhancement, which runs TryAttemptEnhancement on the server. That method first
 * re-checks the slot against the client's expected item, then uses TryGetAttemptDetails and
 * HasRequiredResources to derive the target, chance and cost. Only after that does it spend gold,
 * materials and the charm, roll the result and apply either the success level or the
 * LevelAfterFailure level. Finally it writes the item back, records audit entries and bumps
 * attemptResultSequence. The three SyncVars are the only result state clients see, and Reject
 * fills them too.
 */
using System.Collections.Generic;
using Mirror;
using UnityEngine;
using quaviNix;

namespace ElriTec
{
    [DisallowMultipleComponent]
    [RequireComponent(typeof(Player))]
    public class PlayerEquipmentEnhancement : NetworkBehaviour
    {
        [Header("Components")]
        public Player player;

        [Header("Rules")]
        [Tooltip("Optional explicit reference. When empty the shared Resources rules asset is used.")]
        public EquipmentEnhancementRules rules;

        [SyncVar] public EnhancementOutcome lastOutcome;
        [SyncVar] public string lastAttemptMessage;
        /// <summary>
        /// Incremented once per rejected request and once per completed attempt, so every result
        /// changes it even when the outcome and message repeat.
        /// </summary>
        [SyncVar] public uint attemptResultSequence;

        void Reset()
        {
            player = GetComponent<Player>();
        }

        void Awake()
        {
            if (player == null)
                player = GetComponent<Player>();

            if (rules == null)
                rules = EquipmentEnhancementRules.Load();
        }

        /// <summary>
        /// Loads the shared asset on first use when no rules are assigned, and caches it in the
        /// serialized field.
        /// </summary>
        EquipmentEnhancementRules Rules
        {
            get { return rules != null ? rules : (rules = EquipmentEnhancementRules.Load()); }
        }

        /// <summary>
        /// Only targets 7, 8 and 9 count; a target of +10 or above falls outside this range.
        /// </summary>
        public static bool IsCatastrophicTarget(int targetLevel)
        {
            return targetLevel >= 7 && targetLevel <= 9;
        }

        /// <summary>
        /// Worked cases: current 2 (target 3) stays at 2; current 5 (target 6) drops to 4; current
        /// 7 (target 8) drops to 0, or to 6 with a safeguard; current 9 (target 10) stays at 9.
        /// </summary>
        public static int LevelAfterFailure(int currentLevel, bool safeguardSelected)
        {
            int targetLevel = currentLevel + 1;

            // Targets up to +3 keep the current level; +4..+6 lose one level on failure.
            // Targets +7..+9 reset to +0 unless a safeguard limits the loss to one level.
            if (targetLevel <= 3)
                return Mathf.Max(0, currentLevel);

            // The safeguard flag only matters for targets 7..9; for other targets it is ignored
            // here.
            if (targetLevel <= 6 || (safeguardSelected && IsCatastrophicTarget(targetLevel)))
                return Mathf.Max(0, currentLevel - 1);

            if (IsCatastrophicTarget(targetLevel))
                return 0;

            return Mathf.Max(0, currentLevel);
        }

        /// <summary>
        /// For targets up to +9, the branches follow the same level bands as LevelAfterFailure.
        /// </summary>
        public static string DescribeFailure(int targetLevel, bool safeguardSelected)
        {
            if (targetLevel <= 3)
                return "Failure: item remains at its current enhancement.";

            if (targetLevel <= 6)
                return "Failure: item loses 1 enhancement level.";

            if (!safeguardSelected)
                return "Failure: item resets to +0.";

            return "Failure: Safeguard prevents the reset; item loses 1 enhancement level.";
        }

        /// <summary>
        /// Every out value is set before any check, so each early return leaves defined outputs. On
        /// success, failure holds the text describing what a failed roll would do. Example: base 40
        /// with a charm bonus of 15 gives 55; base 95 plus 10 is clamped to 100.
        /// </summary>
        public bool TryGetAttemptDetails(Item item, bool useCharm, bool useSafeguard, out int targetLevel, out int baseSuccessPercent, out int finalSuccessPercent, out EnhancementAttemptCost cost, out string failure)
        {
            targetLevel = 0;
            baseSuccessPercent = 0;
            finalSuccessPercent = 0;
            cost = new EnhancementAttemptCost();
            failure = "This item cannot be enhanced.";

            EquipmentItem equipment = item.data as EquipmentItem;
            if (equipment == null)
                return false;

            // Example: an item at +9 with a cap of 9 targets +10 and is rejected.
            targetLevel = item.UpgradeLevel + 1;
            if (targetLevel > equipment.MaxUpgradeLevel)
            {
                failure = "This item's Grade enhancement cap has been reached.";
                return false;
            }

            EquipmentEnhancementRules activeRules = Rules;
            if (activeRules == null ||
                !activeRules.TryGetSuccessPercent(targetLevel, out baseSuccessPercent) ||
                !activeRules.TryGetCost(equipment.division, targetLevel, out cost))
            {
                failure = "Enhancement rules are not configured for this target level.";
                return false;
            }

            // A material cost is accepted only when the stone's generation equals the division's
            // required generation; a division mapping to 0 rejects every material-costing attempt.
            int requiredGeneration = EquipmentEnhancementRules.RequiredGenerationForDivision(equipment.division);
            if (cost.materialAmount > 0 && cost.material != null)
            {
                if (requiredGeneration == 0 || cost.material.enhancementGeneration != requiredGeneration)
                {
                    failure = "This Enhancement Stone cannot be used on this item.";
                    return false;
                }
            }

            // Asking for a safeguard outside +7..+9 rejects the request instead of silently
            // ignoring the flag.
            if (useSafeguard && !IsCatastrophicTarget(targetLevel))
            {
                failure = "Safeguards can only protect attempts to +7, +8, or +9.";
                return false;
            }

            if (useCharm && activeRules.enhancementCharm == null)
            {
                failure = "Enhancement Charm is not configured.";
                return false;
            }

            if (useSafeguard && activeRules.enhancementSafeguard == null)
            {
                failure = "Enhancement Safeguard is not configured.";
                return false;
            }

            finalSuccessPercent = Mathf.Clamp(baseSuccessPercent + (useCharm ? activeRules.charmBonusPercentagePoints : 0), 0, 100);
            failure = DescribeFailure(targetLevel, useSafeguard);
            return true;
        }

        /// <summary>
        /// requiresAuthority limits this to the owning client; expectedItem is that client's view
        /// of the slot, which is compared on the server.
        /// </summary>
        [Command(requiresAuthority = true)]
        public void CmdAttemptEnhancement(bool equipped, int itemIndex, Item expectedItem, bool useCharm, bool useSafeguard)
        {
            TryAttemptEnhancement(equipped, itemIndex, expectedItem, useCharm, useSafeguard);
        }

        // Server-side execution entrypoint, called by the Command above.
        [Server]
        public bool TryAttemptEnhancement(bool equipped, int itemIndex, Item expectedItem, bool useCharm, bool useSafeguard)
        {
            // Each rejection returns false through Reject, which also publishes the reason to the
            // SyncVars.
            if (player == null)
                return Reject("Enhancement request is not valid.");

            ItemContainer container = equipped ? player.equipment : player.inventory;
            // Inventory permission is checked on player.inventory even when the equipment
            // container is the target.
            if (container == null || !player.inventory.InventoryOperationsAllowed() || itemIndex < 0 || itemIndex >= container.slots.Count)
                return Reject("Enhancement request is not valid.");

            ItemSlot slot = container.slots[itemIndex];
            // The stack must hold exactly one item that still equals the client's expected item;
            // this catches the slot changing between request and execution.
            if (slot.amount != 1 || !slot.item.Equals(expectedItem))
                return Reject("The selected item changed before enhancement.");

            Item item = slot.item;
            int targetLevel;
            int basePercent;
            int finalPercent;
            EnhancementAttemptCost cost;
            string failure;
            if (!TryGetAttemptDetails(item, useCharm, useSafeguard, out targetLevel, out basePercent, out finalPercent, out cost, out failure))
                return Reject(failure);

            // All checks finish before anything is spent, so a rejection never consumes resources.
            if (!HasRequiredResources(cost, useCharm, useSafeguard, out failure))
                return Reject(failure);

            // Identity is ensured before the before-level is read, so the audit records carry an
            // instance id.
            WTItemIdentity.Ensure(ref item);
            int before = item.UpgradeLevel;
            // One correlation id ties together the gold delta, the material consumption notes and
            // both audit records of this attempt.
            string correlation = WTEconomyAudit.NewCorrelation();

            // Resources are consumed at the server authority before the RNG result is applied.
            ConsumeBaseCost(cost, correlation, item.name);
            // The charm is spent whatever the roll gives; the safeguard is removed only on a
            // failure at targets 7..9.
            if (useCharm)
                player.inventory.Remove(new Item(Rules.enhancementCharm), 1);

            if (RollSuccess(finalPercent))
            {
                item.upgradeLevel = targetLevel;
                item.NormalizeProgression();
                lastOutcome = EnhancementOutcome.Success;
                lastAttemptMessage = "Enhancement succeeded: " + item.displayName + " is now +" + item.UpgradeLevel + ".";
            }
            else
            {
                bool safeguardApplies = IsCatastrophicTarget(targetLevel) && useSafeguard;
                if (safeguardApplies)
                    player.inventory.Remove(new Item(Rules.enhancementSafeguard), 1);

                // Outcome order: unchanged level, then safeguarded, then a catastrophic drop to 0,
                // then a plain downgrade. Example: current 6 (target 7) without a safeguard gives
                // 0 and ResetToZero; with one it gives 5 and SafeguardedDowngrade.
                int newLevel = LevelAfterFailure(item.UpgradeLevel, safeguardApplies);
                if (newLevel == item.UpgradeLevel)
                    lastOutcome = EnhancementOutcome.RetainedLevel;
                else if (safeguardApplies)
                    lastOutcome = EnhancementOutcome.SafeguardedDowngrade;
                else if (newLevel == 0 && IsCatastrophicTarget(targetLevel))
                    lastOutcome = EnhancementOutcome.ResetToZero;
                else
                    lastOutcome = EnhancementOutcome.Downgraded;

                item.upgradeLevel = newLevel;
                item.NormalizeProgression();
                lastAttemptMessage = lastOutcome == EnhancementOutcome.RetainedLevel ?
                    "Enhancement failed. The item remains +" + item.UpgradeLevel + "." :
                    (safeguardApplies ?
                        "Enhancement failed. Safeguard prevented the reset; item is now +" + item.UpgradeLevel + "." :
                        (lastOutcome == EnhancementOutcome.ResetToZero ? "Enhancement failed. Item reset to +0." : "Enhancement failed. Item is now +" + item.UpgradeLevel + "."));
            }

            // The modified item is stored back through the slot into the container; without this
            // the new level is not kept.
            slot.item = item;
            container.slots[itemIndex] = slot;
            // Passes the safeguard as consumed only for SafeguardedDowngrade, which is the case
            // where it was removed above.
            RecordEnhancementAudit(item, before, targetLevel, cost, useCharm, useSafeguard && lastOutcome == EnhancementOutcome.SafeguardedDowngrade, correlation, equipped);
            // Bumped last, after the outcome and message are already set.
            attemptResultSequence++;
            return true;
        }

        // Records the finished attempt: one economy audit record with the
        // before/after/rule detail, plus one item lifecycle entry.
        [Server]
        void RecordEnhancementAudit(Item item, int enhancementBefore, int targetLevel, EnhancementAttemptCost cost, bool useCharm, bool safeguardConsumed, string correlation, bool equipped)
        {
            // Builds a list such as "Stone x3, Charm x1"; the safeguard is listed only when it was
            // actually consumed.
            string materials = cost.material != null && cost.materialAmount > 0 ?
                cost.material.name + " x" + cost.materialAmount : "";
            if (useCharm && Rules.enhancementCharm != null)
                materials = (materials.Length == 0 ? "" : materials + ", ") + Rules.enhancementCharm.name + " x1";
            if (safeguardConsumed && Rules.enhancementSafeguard != null)
                materials = (materials.Length == 0 ? "" : materials + ", ") + Rules.enhancementSafeguard.name + " x1";

            WTEconomyAudit.RecordEnhancement(new WTEnhancementAuditEvent
            {
                character = player.name,
                account = player.account,
                itemInstanceId = item.itemInstanceId,
                templateHash = item.hash,
                templateName = item.name,
                enhancementBefore = enhancementBefore,
                enhancementAfter = item.UpgradeLevel,
                outcome = lastOutcome.ToString(),
                goldCost = cost.goldFee,
                materials = materials,
                ruleTier = targetLevel,
                epic = WTItemLifecycle.IsEpic(item),
                correlationId = correlation
            });

            // Same source and destination container, amount 1 to 1; the detail reads like "5->6
            // Success".
            WTItemLifecycle.Note(item, WTItemAuditReason.EnhancementAttempt,
                player.name, player.name, 1, 1,
                equipped ? "Equipment" : "Inventory",
                equipped ? "Equipment" : "Inventory",
                enhancementBefore + "->" + item.UpgradeLevel + " " + lastOutcome,
                correlation);
        }

        /// <summary>
        /// Checks run in the order gold, material, charm, safeguard, and the first shortfall wins.
        /// A safeguard must be held to attempt even though it is removed only on failure.
        /// </summary>
        [Server]
        bool HasRequiredResources(EnhancementAttemptCost cost, bool useCharm, bool useSafeguard, out string failure)
        {
            if (player.gold < cost.goldFee)
            {
                failure = "Not enough gold for this enhancement attempt.";
                return false;
            }

            if (cost.materialAmount > 0)
            {
                if (cost.material == null || player.inventory.Count(new Item(cost.material)) < cost.materialAmount)
                {
                    failure = "Required enhancement material is missing.";
                    return false;
                }
            }

            if (useCharm && player.inventory.Count(new Item(Rules.enhancementCharm)) < 1)
            {
                failure = "Enhancement Charm is missing.";
                return false;
            }

            if (useSafeguard && player.inventory.Count(new Item(Rules.enhancementSafeguard)) < 1)
            {
                failure = "Enhancement Safeguard is missing.";
                return false;
            }

            failure = null;
            return true;
        }

        [Server]
        void ConsumeBaseCost(EnhancementAttemptCost cost, string correlation, string itemName)
        {
            // Gold is deducted through a negative delta that carries the same reason and
            // correlation id as the rest of the attempt.
            if (cost.goldFee > 0)
                WTPlayerGold.ApplyDelta(player, -cost.goldFee, WTGoldReason.EnhancementCost, itemName, correlation);

            if (cost.materialAmount > 0 && cost.material != null)
            {
                // Stamp each matching material stack's identity and record
                // the amount spent from it before the materials are removed.
                Item materialTemplate = new Item(cost.material);
                int remaining = cost.materialAmount;
                // Walks the inventory in slot order to note what each stack gives. Example: a cost
                // of 5 against stacks of 3 and 4 notes 3→0 as Destroyed and 4→2 as still in
                // Inventory.
                for (int i = 0; i < player.inventory.slots.Count && remaining > 0; ++i)
                {
                    ItemSlot slot = player.inventory.slots[i];
                    if (slot.amount <= 0 || !slot.item.Equals(materialTemplate))
                        continue;

                    Item material = slot.item;
                    WTItemIdentity.Ensure(ref material);
                    slot.item = material;
                    player.inventory.slots[i] = slot;

                    int spent = Mathf.Min(remaining, slot.amount);
                    WTItemLifecycle.Note(material, WTItemAuditReason.Consumed, player.name, "",
                        slot.amount, slot.amount - spent, "Inventory",
                        slot.amount - spent > 0 ? "Inventory" : "Destroyed",
                        "enhancement", correlation);
                    remaining -= spent;
                }

                // Still let the container make its own final decision.
                player.inventory.Remove(materialTemplate, cost.materialAmount);
            }
        }

        /// <summary>
        /// Random.Range with ints excludes 100, so the roll is 0..99. A chance of 55 succeeds on 55
        /// of the 100 values; 0 never succeeds and 100 always does.
        /// </summary>
        [Server]
        bool RollSuccess(int chancePercent)
        {
            return Random.Range(0, 100) < chancePercent;
        }

        /// <summary>
        /// Returns false so callers can return the result directly.
        /// </summary>
        [Server]
        bool Reject(string message)
        {
            lastOutcome = EnhancementOutcome.Rejected;
            lastAttemptMessage = message;
            attemptResultSequence++;
            return false;
        }
    }
}
