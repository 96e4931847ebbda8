/*
 * Chooses overworld monster drops from a shared asset that holds drop chances, division weights,
 * rarity weights, level-gated potion lists and an equipment catalogue, and adds a per-monster
 * component that links to that asset. A monster level first maps to a native division through the
 * Helmet row of the unlock table. The previous, native, next and next-plus-two divisions around it
 * form four buckets. Equipment selection weighs the buckets that still hold level-legal items,
 * then picks a slot uniformly, a grade by rarity weight and an item uniformly, drawing every
 * random number from the caller's randomRange delegate. The component side refuses a second kill
 * reward for the same death time and keeps older per-prefab loot fields beside the profile
 * reference.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace quaviNix
{
    [CreateAssetMenu(fileName = "WT_Overworld_Normal", menuName = "Wandering Tales/Rewards/Monster Loot Profile")]
    public sealed class WTMonsterLootProfile : ScriptableObject
    {
        public const string OverworldNormalResourcePath = "Loot/Profiles/WT_Overworld_Normal";

        /// <summary>
        /// Each chance is a 0..1 probability kept for callers; no method in this class rolls
        /// against these fields.
        /// </summary>
        [Header("Drop Chances")]
        [Range(0f, 1f)] public float equipmentDropChance = 0.07f;
        [Range(0f, 1f)] public float goldDropChance = 0.75f;
        [Range(0f, 1f)] public float healthPotionDropChance = 0.10f;
        [Range(0f, 1f)] public float manaPotionDropChance = 0.10f;
        [Range(0f, 1f)] public float rejuvenationPotionDropChance = 0.05f;

        /// <summary>
        /// The four weights are relative, not percentages: the defaults happen to sum to 100, but
        /// each roll divides by the total of only those buckets that survive filtering.
        /// </summary>
        [Header("Division Weights")]
        [Tooltip("Normal overworld default. A future Elite/Champion/Giant classification can pass different weights into TrySelectEquipment without replacing this default.")]
        [Min(0)] public float previousDivisionWeight = 67f;
        [Min(0)] public float nativeDivisionWeight   = 25f;
        [Min(0)] public float nextDivisionWeight     =  7f;
        [Min(0)] public float nextPlusTwoDivisionWeight = 1f;

        /// <summary>
        /// Builds a new struct from the inspector fields on every access, so an edit takes effect
        /// on the next call.
        /// </summary>
        public WTDivisionWeights NormalWeights => new WTDivisionWeights(
            previousDivisionWeight, nativeDivisionWeight, nextDivisionWeight, nextPlusTwoDivisionWeight);

        public WTDivisionWeights GetEffectiveWeights(int monsterLevel)
        {
            return GetEffectiveWeights(monsterLevel, NormalWeights);
        }

        public WTDivisionWeights GetEffectiveWeights(int monsterLevel, WTDivisionWeights weights)
        {
            // Only previous is read; it is 0 exactly when the native division is 1, and then the
            // previous weight is added to native, so the defaults 67/25/7/1 become 0/92/7/1.
            GetRelativeDivisions(monsterLevel, out int previous, out int native, out _, out _);
            // D1 has no previous item and must not spend its probability on an impossible bucket.
            return previous < 1
                ? new WTDivisionWeights(0f, weights.previous + weights.native, weights.next, weights.nextPlusTwo)
                : weights;
        }

        /// <summary>
        /// Relative grade weights used by TryPickFromPool; only grades present in the chosen slot's
        /// pool compete, and Epic is left out for division 8.
        /// </summary>
        [Header("Rarity Weights")]
        [Min(0)] public float standardWeight = 96.05f;
        [Min(0)] public float rareWeight     =  3.00f;
        [Min(0)] public float epicWeight     =  0.95f;

        /// <summary>
        /// Array order does not matter, because GetHighestEligiblePotion scans every entry for the
        /// highest minLevel not above the monster level.
        /// </summary>
        [Header("Canonical Potions")]
        [Tooltip("Sorted by their actual required level at selection time. Empty slots are ignored.")]
        public ScriptableItem[] healthPotions = Array.Empty<ScriptableItem>();
        [Tooltip("Sorted by their actual required level at selection time. Empty slots are ignored.")]
        public ScriptableItem[] manaPotions = Array.Empty<ScriptableItem>();
        [Tooltip("Sorted by their actual required level at selection time. Empty slots are ignored.")]
        public ScriptableItem[] rejuvenationPotions = Array.Empty<ScriptableItem>();

        /// <summary>
        /// Every equipment query filters this array on the fly; an entry needs a division from 1 to
        /// 8 and a recognised slot to be chosen, and null entries are skipped.
        /// </summary>
        [Header("Authored Equipment Catalogue")]
        [Tooltip("Project-owned, image-backed equipment authored under Resources/Items/Equipment. This keeps stock quaviNix test items and unfinished placeholders out of WT drops.")]
        public EquipmentItem[] equipmentCatalog = Array.Empty<EquipmentItem>();

        /// <summary>
        /// No method in this class reads these entries; they are held for callers.
        /// </summary>
        [Header("Additional Item Drops")]
        [Tooltip("Independent normal item rolls gated by monster level. Used for progression drops such as Bags without changing equipment or consumable rates.")]
        public WTMonsterItemDrop[] additionalItemDrops = Array.Empty<WTMonsterItemDrop>();

        /// <summary>
        /// Uses only the Helmet row of the approved table and ignores authored item levels; e.g.
        /// level 15 reaches 3 and 13 but not 23, giving division 3, while any level below 3 stays
        /// at 1.
        /// </summary>
        public int GetProgressionDivision(int monsterLevel)
        {
            var result = 1;
            for (var division = 2; division <= 8; ++division)
                if (monsterLevel >= GetApprovedUnlockLevel(WTEquipmentLootSlot.Helmet, division))
                    result = division;
            return result;
        }

        /// <summary>
        /// Plain offsets with no clamping: at native 1 previous is 0, and at native 8 next and
        /// nextPlusTwo are 9 and 10; GetBucketItems returns an empty list for any division outside
        /// 1..8.
        /// </summary>
        public void GetRelativeDivisions(int monsterLevel, out int previous, out int native, out int next, out int nextPlusTwo)
        {
            native = GetProgressionDivision(monsterLevel);
            previous = native - 1;
            next = native + 1;
            nextPlusTwo = native + 2;
        }

        /// <summary>
        /// Any bucket value not matched above falls to the default branch and resolves as
        /// nextPlusTwo.
        /// </summary>
        public int GetBucketDivision(int monsterLevel, WTDivisionBucket bucket)
        {
            GetRelativeDivisions(monsterLevel, out int previous, out int native, out int next, out int nextPlusTwo);
            switch (bucket)
            {
                case WTDivisionBucket.Previous: return previous;
                case WTDivisionBucket.Native: return native;
                case WTDivisionBucket.Next: return next;
                default: return nextPlusTwo;
            }
        }

        /// <summary>
        /// Keeps items of the bucket's division whose own minLevel the monster meets, so a bucket
        /// can be empty even when its division is in range.
        /// </summary>
        public List<EquipmentItem> GetBucketItems(int monsterLevel, WTDivisionBucket bucket)
        {
            int division = GetBucketDivision(monsterLevel, bucket);
            var result = new List<EquipmentItem>();
            if (division < 1 || division > 8) return result;
            foreach (var item in equipmentCatalog)
            {
                if (!IsDropReady(item) || item.division != division || item.minLevel > monsterLevel ||
                    !TryGetSlot(item, out WTEquipmentLootSlot slot)) continue;
                // For native buckets above division 1 the slot must also appear in
                // NativeCadenceSlots; division 1 and the other buckets skip this check.
                if (bucket == WTDivisionBucket.Native && division > 1 && !IsNativeCadenceSlot(slot)) continue;
                result.Add(item);
            }
            return result;
        }

        /// <summary>
        /// Lists, in cadence order, each slot that has a native-bucket item at this level; the
        /// break stops at the first match so each slot appears once.
        /// </summary>
        public List<WTEquipmentLootSlot> GetNativeSlots(int monsterLevel)
        {
            var result = new List<WTEquipmentLootSlot>();
            foreach (var slot in NativeCadenceSlots)
                foreach (var item in GetBucketItems(monsterLevel, WTDivisionBucket.Native))
                    if (TryGetSlot(item, out WTEquipmentLootSlot itemSlot) && itemSlot == slot)
                    {
                        result.Add(slot); break;
                    }
            return result;
        }

        /// <summary>
        /// Per-slot native division: the highest division from 2 to 8 whose unlock level the
        /// monster meets, else 1. Every division is tested, so a later one whose unlock is met wins
        /// even if an earlier one's is not. E.g. a Chest D3 Standard item with minLevel 20 moves
        /// that unlock from 16 to 20.
        /// </summary>
        public int GetNativeDivision(WTEquipmentLootSlot slot, int monsterLevel)
        {
            var native = 1;
            for (var division = 2; division <= 8; ++division)
            {
                // An authored unlock takes precedence over the approved fallback.
                var unlock = GetAuthoredNativeUnlockLevel(slot, division);
                // GetAuthoredNativeUnlockLevel returns 1 when no Standard item of this slot and
                // division has a minLevel above 1, which sends the lookup to the table.
                if (unlock <= 1) unlock = GetApprovedUnlockLevel(slot, division);
                if (monsterLevel >= unlock) native = division;
            }
            return native;
        }

        /// <summary>
        /// Checks only for any drop-ready item per slot, regardless of division or monster level.
        /// </summary>
        public List<WTEquipmentLootSlot> GetAvailableSlots()
        {
            var available = new List<WTEquipmentLootSlot>();
            foreach (var slot in SlotOrder)
                if (HasAnyEligibleItem(slot)) available.Add(slot);
            return available;
        }

        public List<WTDivisionWeight> GetDivisionDistribution(WTEquipmentLootSlot slot, int monsterLevel)
        {
            return GetDivisionDistribution(slot, monsterLevel, NormalWeights);
        }

        /// <summary>
        /// Each bucket adds its absolute division and effective weight only when the weight is
        /// positive and the bucket holds an item for this slot, so the list has zero to four
        /// entries and its weights are not normalised.
        /// </summary>
        public List<WTDivisionWeight> GetDivisionDistribution(WTEquipmentLootSlot slot, int monsterLevel, WTDivisionWeights weights)
        {
            var effective = GetEffectiveWeights(monsterLevel, weights);
            var output = new List<WTDivisionWeight>(4);
            AddConfiguredWeight(output, slot, monsterLevel, WTDivisionBucket.Previous, effective.previous);
            AddConfiguredWeight(output, slot, monsterLevel, WTDivisionBucket.Native, effective.native);
            AddConfiguredWeight(output, slot, monsterLevel, WTDivisionBucket.Next, effective.next);
            AddConfiguredWeight(output, slot, monsterLevel, WTDivisionBucket.NextPlusTwo, effective.nextPlusTwo);
            return output;
        }

        /// <summary>
        /// True reads the health array, false the mana array; rejuvenation has its own method.
        /// </summary>
        public ScriptableItem GetHighestEligiblePotion(bool health, int monsterLevel, ScriptableItem fallback)
        {
            return GetHighestEligiblePotion(health ? healthPotions : manaPotions, monsterLevel, fallback);
        }

        public ScriptableItem GetHighestEligibleRejuvenation(int monsterLevel, ScriptableItem fallback)
        {
            return GetHighestEligiblePotion(rejuvenationPotions, monsterLevel, fallback);
        }

        /// <summary>
        /// Keeps the PotionItem with the highest minLevel not above the monster level. Null and
        /// non-potion entries are skipped. On an equal minLevel the later entry wins, because only
        /// a strictly lower value is rejected. E.g. minLevels 1, 10 and 20 at level 15 give the 10
        /// potion.
        /// </summary>
        public ScriptableItem GetHighestEligiblePotion(ScriptableItem[] source, int monsterLevel, ScriptableItem fallback)
        {
            ScriptableItem best = null;
            var bestDivision = int.MinValue;
            // A null array behaves like an empty one and leads straight to the fallback.
            if (source == null) source = Array.Empty<ScriptableItem>();
            foreach (var item in source)
            {
                if (!(item is PotionItem potion) || potion.minLevel > monsterLevel ||
                    potion.minLevel < bestDivision) continue;
                best = potion;
                bestDivision = potion.minLevel;
            }
            if (best != null) return best;
            // The fallback must pass the same level check and be a PotionItem; otherwise the
            // result is null.
            return fallback is PotionItem fallbackPotion && fallbackPotion.minLevel <= monsterLevel ? fallbackPotion : null;
        }

        public bool TrySelectEquipment(int monsterLevel, Func<int, int, int> randomRange, out EquipmentItem result)
        {
            return TrySelectEquipment(monsterLevel, NormalWeights, randomRange, out result);
        }

        /// <summary>
        /// Two rolls decide the drop: a weighted bucket, then TryPickFromPool over that bucket's
        /// items. randomRange gets (0, count) and its result indexes lists, so it must return
        /// values from the first argument up to but excluding the second.
        /// </summary>
        public bool TrySelectEquipment(
            int monsterLevel,
            WTDivisionWeights weights,
            Func<int, int, int> randomRange,
            out EquipmentItem result)
        {
            result = null;
            if (randomRange == null || !TrySelectBucket(monsterLevel, weights, randomRange, out WTDivisionBucket bucket))
                return false;
            var eligible = GetBucketItems(monsterLevel, bucket);
            return TryPickFromPool(eligible, randomRange, out result);
        }

        /// <summary>
        /// Forces the slot: it rolls a division only among buckets holding this slot, at the normal
        /// weights. It maps that division back to its bucket and narrows the bucket to this slot,
        /// so TryPickFromPool has just one slot to choose.
        /// </summary>
        public bool TrySelectEquipmentForSlot(
            WTEquipmentLootSlot slot,
            int monsterLevel,
            Func<int, int, int> randomRange,
            out EquipmentItem result)
        {
            result = null;
            if (randomRange == null || !HasAnyEligibleItem(slot)) return false;
            var distribution = GetDivisionDistribution(slot, monsterLevel);
            // Empty when all of this slot's items lie outside the four buckets or above the
            // monster level, even though HasAnyEligibleItem passed.
            if (distribution.Count == 0) return false;
            var division = SelectWeightedDivision(distribution, randomRange);
            // The four bucket divisions are distinct, so mapping back recovers the bucket that won
            // the roll.
            var bucket = BucketForDivision(monsterLevel, division);
            var eligible = GetBucketItems(monsterLevel, bucket)
                .FindAll(item => TryGetSlot(item, out WTEquipmentLootSlot itemSlot) && itemSlot == slot);
            return TryPickFromPool(eligible, randomRange, out result);
        }

        /// <summary>
        /// Readiness means only non-null with a division from 1 to 8; callers check minLevel and
        /// slot separately.
        /// </summary>
        static bool IsDropReady(EquipmentItem item)
        {
            return item != null && item.division >= 1 && item.division <= 8;
        }

        /// <summary>
        /// A weapon type is tested before the secondary check, and both before the category string,
        /// which must match one of the listed names exactly. On failure Helmet only fills the out
        /// parameter, and callers skip such items. Category is read without a null check.
        /// </summary>
        static bool TryGetSlot(EquipmentItem item, out WTEquipmentLootSlot slot)
        {
            if (item is WeaponItem) { slot = WTEquipmentLootSlot.Weapon; return true; }
            if (SecondaryEquipment.IsSecondaryItem(item)) { slot = WTEquipmentLootSlot.Secondary; return true; }
            switch (item.category)
            {
                case "Head":
                case "Helmet": slot = WTEquipmentLootSlot.Helmet; return true;
                case "Feet":
                case "Boots": slot = WTEquipmentLootSlot.Boots; return true;
                case "Hands":
                case "Gloves": slot = WTEquipmentLootSlot.Gloves; return true;
                case "Legs":
                case "Pants": slot = WTEquipmentLootSlot.Pants; return true;
                case "Shoulders": slot = WTEquipmentLootSlot.Shoulders; return true;
                case "Chest": slot = WTEquipmentLootSlot.Chest; return true;
            }
            slot = WTEquipmentLootSlot.Helmet;
            return false;
        }

        /// <summary>
        /// Ignores division, minLevel and grade, so true does not mean a drop is possible at a
        /// given level.
        /// </summary>
        bool HasAnyEligibleItem(WTEquipmentLootSlot slot)
        {
            foreach (var item in equipmentCatalog)
                if (IsDropReady(item) && TryGetSlot(item, out WTEquipmentLootSlot itemSlot) && itemSlot == slot)
                    return true;
            return false;
        }

        /// <summary>
        /// Unlike GetBucketItems this ignores minLevel; a null grade admits any grade.
        /// </summary>
        List<EquipmentItem> GetEligibleItems(WTEquipmentLootSlot slot, int division, EquipmentGrade? grade)
        {
            var output = new List<EquipmentItem>();
            foreach (var item in equipmentCatalog)
            {
                if (!IsDropReady(item) || item.division != division ||
                    !TryGetSlot(item, out WTEquipmentLootSlot itemSlot) || itemSlot != slot) continue;
                if (grade.HasValue && item.grade != grade.Value) continue;
                // D8 Epic items are excluded.
                if (division == 8 && item.grade == EquipmentGrade.Epic) continue;
                output.Add(item);
            }
            return output;
        }

        /// <summary>
        /// Smallest minLevel above 1 among Standard items of this slot and division, e.g. minLevels
        /// 1, 12 and 9 give 9. Items at level 1 are ignored, and 1 is returned when nothing
        /// qualifies.
        /// </summary>
        int GetAuthoredNativeUnlockLevel(WTEquipmentLootSlot slot, int division)
        {
            var eligible = GetEligibleItems(slot, division, EquipmentGrade.Standard);
            var minLevel = int.MaxValue;
            foreach (var item in eligible)
                if (item.minLevel > 1) minLevel = Mathf.Min(minLevel, item.minLevel);
            return minLevel == int.MaxValue ? 1 : minLevel;
        }

        /// <summary>
        /// Division is clamped to 1..8 before indexing, so 0 reads the first column and 12 the
        /// last. E.g. Pants at division 4 gives 25. Slots without a row unlock at 1.
        /// </summary>
        static int GetApprovedUnlockLevel(WTEquipmentLootSlot slot, int division)
        {
            var index = Mathf.Clamp(division, 1, 8) - 1;
            switch (slot)
            {
                case WTEquipmentLootSlot.Helmet:
                    return new[] { 1, 3, 13, 23, 33, 41, 47, 53 }[index];
                case WTEquipmentLootSlot.Boots:
                case WTEquipmentLootSlot.Gloves:
                    return new[] { 1, 4, 14, 24, 34, 42, 48, 54 }[index];
                case WTEquipmentLootSlot.Pants:
                case WTEquipmentLootSlot.Shoulders:
                    return new[] { 1, 5, 15, 25, 35, 43, 49, 55 }[index];
                case WTEquipmentLootSlot.Chest:
                    return new[] { 1, 6, 16, 26, 36, 44, 50, 56 }[index];
                case WTEquipmentLootSlot.Secondary:
                    return new[] { 1, 7, 17, 27, 37, 45, 51, 57 }[index];
                case WTEquipmentLootSlot.Weapon:
                    return new[] { 1, 8, 18, 28, 38, 46, 52, 58 }[index];
                default:
                    return 1;
            }
        }

        /// <summary>
        /// The stored division is the bucket's absolute number, which the roll later maps back
        /// through BucketForDivision.
        /// </summary>
        void AddConfiguredWeight(List<WTDivisionWeight> output, WTEquipmentLootSlot slot, int monsterLevel,
            WTDivisionBucket bucket, float weight)
        {
            if (weight <= 0f) return;
            var division = GetBucketDivision(monsterLevel, bucket);
            var items = GetBucketItems(monsterLevel, bucket);
            if (!items.Exists(item => TryGetSlot(item, out WTEquipmentLootSlot itemSlot) && itemSlot == slot))
                return;
            output.Add(new WTDivisionWeight { division = division, weight = weight });
        }

        /// <summary>
        /// Like GetDivisionDistribution but across all slots: a bucket counts if it has positive
        /// weight and any item. With none left, bucket is a placeholder Previous and the result is
        /// false.
        /// </summary>
        bool TrySelectBucket(
            int monsterLevel,
            WTDivisionWeights weights,
            Func<int, int, int> randomRange,
            out WTDivisionBucket bucket)
        {
            var effective = GetEffectiveWeights(monsterLevel, weights);
            var output = new List<WTDivisionWeight>(4);
            AddBucketWeight(output, monsterLevel, WTDivisionBucket.Previous, effective.previous);
            AddBucketWeight(output, monsterLevel, WTDivisionBucket.Native, effective.native);
            AddBucketWeight(output, monsterLevel, WTDivisionBucket.Next, effective.next);
            AddBucketWeight(output, monsterLevel, WTDivisionBucket.NextPlusTwo, effective.nextPlusTwo);
            if (output.Count == 0)
            {
                bucket = WTDivisionBucket.Previous;
                return false;
            }
            var division = SelectWeightedDivision(output, randomRange);
            bucket = BucketForDivision(monsterLevel, division);
            return true;
        }

        /// <summary>
        /// The item list is built here only to test emptiness; TrySelectEquipment rebuilds it after
        /// the roll.
        /// </summary>
        void AddBucketWeight(List<WTDivisionWeight> output, int monsterLevel, WTDivisionBucket bucket, float weight)
        {
            if (weight <= 0f || GetBucketItems(monsterLevel, bucket).Count == 0) return;
            output.Add(new WTDivisionWeight { division = GetBucketDivision(monsterLevel, bucket), weight = weight });
        }

        /// <summary>
        /// A division that matches none of the three offsets, native included, maps to Native.
        /// </summary>
        WTDivisionBucket BucketForDivision(int monsterLevel, int division)
        {
            GetRelativeDivisions(monsterLevel, out int previous, out int native, out int next, out int nextPlusTwo);
            if (division == previous) return WTDivisionBucket.Previous;
            if (division == next) return WTDivisionBucket.Next;
            if (division == nextPlusTwo) return WTDivisionBucket.NextPlusTwo;
            return WTDivisionBucket.Native;
        }

        bool TryPickFromPool(
            List<EquipmentItem> eligible,
            Func<int, int, int> randomRange,
            out EquipmentItem result)
        {
            result = null;
            if (eligible == null || eligible.Count == 0) return false;

            // Pick a slot among those with eligible items, then a grade, then an item.
            var availableSlots = new List<WTEquipmentLootSlot>();
            foreach (var slot in SlotOrder)
                if (eligible.Exists(item => TryGetSlot(item, out WTEquipmentLootSlot itemSlot) && itemSlot == slot))
                    availableSlots.Add(slot);
            if (availableSlots.Count == 0) return false;
            // Slots are equally likely whatever their item counts: with five helmets and one
            // weapon eligible, each slot is picked half the time.
            var selectedSlot = availableSlots[randomRange(0, availableSlots.Count)];
            var slotPool = eligible.FindAll(item => TryGetSlot(item, out WTEquipmentLootSlot itemSlot) && itemSlot == selectedSlot);
            // A pool built from one bucket shares that bucket's division, so the first item's
            // division stands for the whole pool when deciding whether Epic may roll.
            var division = slotPool[0].division;

            var gradeWeights = new List<WeightedGrade>(3);
            AddGradeIfEligible(gradeWeights, EquipmentGrade.Standard, standardWeight, slotPool);
            AddGradeIfEligible(gradeWeights, EquipmentGrade.Rare, rareWeight, slotPool);
            // D8 never rolls Epic.
            if (division < 8) AddGradeIfEligible(gradeWeights, EquipmentGrade.Epic, epicWeight, slotPool);
            // Empty when every grade present has zero weight, or when a division 8 pool holds only
            // Epic items.
            if (gradeWeights.Count == 0) return false;

            var grade = SelectWeightedGrade(gradeWeights, randomRange);
            var finalPool = slotPool.FindAll(item => item.grade == grade);
            if (finalPool.Count == 0) return false;
            // Items within the chosen grade are equally likely.
            result = finalPool[randomRange(0, finalPool.Count)];
            return true;
        }

        /// <summary>
        /// This order fixes list order and so which entry each random index lands on; reordering
        /// changes outcomes for the same random sequence.
        /// </summary>
        static readonly WTEquipmentLootSlot[] SlotOrder = new[]
        {
            WTEquipmentLootSlot.Helmet, WTEquipmentLootSlot.Boots, WTEquipmentLootSlot.Gloves,
            WTEquipmentLootSlot.Pants, WTEquipmentLootSlot.Shoulders, WTEquipmentLootSlot.Chest,
            WTEquipmentLootSlot.Secondary, WTEquipmentLootSlot.Weapon
        };

        /// <summary>
        /// Slots allowed in native buckets above division 1, in the order GetNativeSlots reports
        /// them.
        /// </summary>
        static readonly WTEquipmentLootSlot[] NativeCadenceSlots = new[]
        {
            WTEquipmentLootSlot.Helmet, WTEquipmentLootSlot.Boots, WTEquipmentLootSlot.Gloves,
            WTEquipmentLootSlot.Pants, WTEquipmentLootSlot.Shoulders, WTEquipmentLootSlot.Chest,
            WTEquipmentLootSlot.Secondary, WTEquipmentLootSlot.Weapon
        };

        static bool IsNativeCadenceSlot(WTEquipmentLootSlot slot)
        {
            foreach (var authoredSlot in NativeCadenceSlots)
                if (authoredSlot == slot) return true;
            return false;
        }

        static void AddGradeIfEligible(List<WeightedGrade> output, EquipmentGrade grade, float weight, List<EquipmentItem> items)
        {
            if (weight <= 0f || !items.Exists(item => item.grade == grade)) return;
            output.Add(new WeightedGrade { grade = grade, weight = weight });
        }

        /// <summary>
        /// Weights become integer tickets at 1000 per unit, rounded, with at least one each, so a
        /// tiny positive weight still has a chance. E.g. 67, 25, 7 and 1 give 100000 tickets; a
        /// roll of 80000 passes Previous's 67000 and lands in Native's 25000.
        /// </summary>
        static int SelectWeightedDivision(List<WTDivisionWeight> values, Func<int, int, int> randomRange)
        {
            var total = 0;
            foreach (var value in values) total += Mathf.Max(1, Mathf.RoundToInt(value.weight * 1000f));
            var roll = randomRange(0, total);
            foreach (var value in values)
            {
                var weight = Mathf.Max(1, Mathf.RoundToInt(value.weight * 1000f));
                if (roll < weight) return value.division;
                roll -= weight;
            }
            // Reached only if randomRange returns the total or more; the last entry absorbs such a
            // roll.
            return values[values.Count - 1].division;
        }

        /// <summary>
        /// Same ticket scheme: the defaults 96.05, 3.00 and 0.95 give 96050, 3000 and 950. A roll
        /// of 97000 leaves 950 after Standard, which is under 3000, so Rare.
        /// </summary>
        static EquipmentGrade SelectWeightedGrade(List<WeightedGrade> values, Func<int, int, int> randomRange)
        {
            var total = 0;
            foreach (var value in values) total += Mathf.Max(1, Mathf.RoundToInt(value.weight * 1000f));
            var roll = randomRange(0, total);
            foreach (var value in values)
            {
                var weight = Mathf.Max(1, Mathf.RoundToInt(value.weight * 1000f));
                if (roll < weight) return value.grade;
                roll -= weight;
            }
            return values[values.Count - 1].grade;
        }

        /// <summary>
        /// Relative weights for the four buckets; Sum is their plain total.
        /// </summary>
        public struct WTDivisionWeights
        {
            public float previous;
            public float native;
            public float next;
            public float nextPlusTwo;

            public WTDivisionWeights(float previous, float native, float next, float nextPlusTwo)
            {
                this.previous = previous; this.native = native; this.next = next; this.nextPlusTwo = nextPlusTwo;
            }

            public float Sum => previous + native + next + nextPlusTwo;
        }

        /// <summary>
        /// Positions relative to the native division; GetBucketDivision turns them into absolute
        /// division numbers.
        /// </summary>
        public enum WTDivisionBucket
        {
            Previous = 0,
            Native = 1,
            Next = 2,
            NextPlusTwo = 3
        }

        /// <summary>
        /// An absolute division paired with its relative weight, as consumed by
        /// SelectWeightedDivision.
        /// </summary>
        public struct WTDivisionWeight
        {
            public int division;
            public float weight;
        }

        struct WeightedGrade
        {
            public EquipmentGrade grade;
            public float weight;
        }
    }

    /// <summary>
    /// Per-monster reward data: XP and grade settings, a link to the shared loot profile and older
    /// per-prefab loot fields. DisallowMultipleComponent keeps one per GameObject.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class WTMonsterRewardMetadata : MonoBehaviour
    {
        [Min(0)] public long manualXP;
        public MonsterRewardGrade grade;
        [Tooltip("Legacy F-S core metadata retained only for safe prefab/save deserialization. It has no active reward behaviour.")]
        public MonsterCoreRank coreRank;
        [Tooltip("Reward modifier only; this does not create a Champion/Giant spawn system.")]
        public MonsterSpawnRewardTier spawnRewardTier;
        [Tooltip("Future boss/super-unique data hook. It is not yet used at runtime.")]
        public BossCoreRewardDefinition bossCoreRewards;
        /// <summary>
        /// NaN means no death has been rewarded yet; NonSerialized keeps it out of Unity
        /// serialization, so each new instance starts at NaN.
        /// </summary>
        [NonSerialized] double lastRewardedDeathTimeEnd = double.NaN;

        /// <summary>
        /// NaN or infinite death times are refused, and a time equal to the last claimed one
        /// returns false. Only the latest time is remembered, so the death times A, B, A claim all
        /// three.
        /// </summary>
        public bool TryClaimKillRewardForDeath(double deathTimeEnd)
        {
            if (double.IsNaN(deathTimeEnd) || double.IsInfinity(deathTimeEnd) || lastRewardedDeathTimeEnd.Equals(deathTimeEnd))
                return false;

            lastRewardedDeathTimeEnd = deathTimeEnd;
            return true;
        }

        /// <summary>
        /// No method in this class reads the fields below; they are stored for other code.
        /// </summary>
        [Header("Basic Loot")]
        [Tooltip("When assigned, the shared profile owns WT overworld item selection. The legacy fields below remain as a safe fallback for older prefabs.")]
        public WTMonsterLootProfile lootProfile;
        [Tooltip("Existing networked GroundLoot prefab used for manually collected item drops.")]
        public GameObject groundLootPrefab;
        [Min(0)] public int goldMinimum;
        [Min(0)] public int goldMaximum;
        public ScriptableItem healthPotion;
        public ScriptableItem manaPotion;
        [Range(0f, 1f)] public float standardEquipmentChance;
        [Tooltip("Existing valid D1 Standard gameplay items only.")]
        public ScriptableItem[] standardEquipmentPool;
        public bool useCalculatedXP = true;
        [Tooltip("Copied from the project MonsterBalanceFoundation archetype during authoring.")]
        [Range(0f, 2f)] public float archetypeXpMultiplier = 1f;

        /// <summary>
        /// These defaults apply when the component is added; 27f / 1000f is 0.027, a 2.7 percent
        /// chance for each potion type.
        /// </summary>
        [Range(0f, 1f)] public float goldChance = 0.75f;
        [Range(0f, 1f)] public float healthPotionChance = 27f / 1000f;
        [Range(0f, 1f)] public float manaPotionChance = 27f / 1000f;
    }
}
