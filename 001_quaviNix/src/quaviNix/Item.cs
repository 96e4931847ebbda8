/*
 * Holds one item instance as a value: a template hash that is looked up in ScriptableItem.All
 * whenever template data is needed, plus the state that belongs to this instance (durability,
 * summon stats, upgrade, secondary lines, binding, instance id). Because Item is a struct,
 * mutating members such as BindOnEquip or NormalizeProgression change only the copy they run on,
 * so callers must store the result back, as Inventory does with slots[i] = slot. The normalization
 * members pull loaded values back inside the template's limits. Equals defines which instances
 * count as alike for stacking and matching, and ToolTip builds display text from the template text
 * plus this instance's state.
 */
using System;
using System.Text;
using UnityEngine;
using Mirror;

namespace quaviNix
{
    /// <summary>
    /// One item instance: the template hash plus its own state. Field order is the wire format
    /// (GeneratedNetworkCode ReadItem/WriteItem); only the template hash is sent, the rest of the
    /// data is found again through ScriptableItem.All.
    /// </summary>
    [Serializable]
    public struct Item
    {
        public int hash;
        public int durability;
        // the pet or mount this item has out, if any
        public NetworkIdentity summoned;
        public int summonedHealth;
        public int summonedLevel;
        public long summonedExperience;
        public int upgradeLevel;
        public int enchantmentHash;
        public int statProfileHash;
        public EquipmentSecondaryStatType secondaryStat1;
        public int secondaryStat1RerollCount;
        public EquipmentSecondaryStatType secondaryStat2;
        public int secondaryStat2RerollCount;
        public EquipmentSecondaryStatType secondaryStat3;
        public int secondaryStat3RerollCount;
        public EquipmentSecondaryRerollMode secondaryRerollMode;
        public int secondaryRerollActionsUsed;
        public int secondaryFullReforgeCount;
        public bool isBound;
        public bool starterGift;
        // Stable per-stack identity for the economy audit; not part of what makes two items alike.
        public string itemInstanceId;

        /// <summary>
        /// Builds a fresh instance of a template. The hash comes from the template's name, and data
        /// later finds the template again by that hash. Durability starts full, summonable items
        /// start at level 1, equipment with a fixed stat profile records that profile's hash, and
        /// there are no secondary lines. The item is bound from the start only under BindOnPickup.
        /// </summary>
        public Item(ScriptableItem data)
        {
            hash = data.name.GetStableHashCode();
            durability = data.maxDurability;
            summoned = null;
            SummonableItem summonable = data as SummonableItem;
            // Stays 0 for items that are not summonable and for summonables without a prefab, so
            // ToolTip never shows summon stats for them.
            summonedHealth = summonable != null && summonable.summonPrefab != null ? summonable.summonPrefab.health.max : 0;
            summonedLevel = summonable != null ? 1 : 0;
            summonedExperience = 0;
            upgradeLevel = 0;
            enchantmentHash = 0;
            EquipmentItem equipment = data as EquipmentItem;
            statProfileHash = equipment != null && equipment.fixedStatProfile != null ? equipment.fixedStatProfile.StableHash : 0;
            secondaryStat1 = EquipmentSecondaryStatType.None;
            secondaryStat1RerollCount = 0;
            secondaryStat2 = EquipmentSecondaryStatType.None;
            secondaryStat2RerollCount = 0;
            secondaryStat3 = EquipmentSecondaryStatType.None;
            secondaryStat3RerollCount = 0;
            secondaryRerollMode = EquipmentSecondaryRerollMode.None;
            secondaryRerollActionsUsed = 0;
            secondaryFullReforgeCount = 0;
            isBound = data.BindingRule == EquipmentBindingRule.BindOnPickup;
            starterGift = false;
            // No id yet; Inventory.Add resolves one when the item is placed into an empty slot.
            itemInstanceId = null;
        }

        // template data ///////////////////////////////////////////////////////
        // null when the template is gone (or for the default item of an empty slot)
        public ScriptableItem data => ScriptableItem.All.TryGetValue(hash, out ScriptableItem item) ? item : null;
        /// <summary>
        /// These pass-throughs read data without a null check, so they throw NullReferenceException
        /// when the template is not found; check data first, as Inventory.CanAdd does.
        /// </summary>
        public string name => data.name;
        public string displayName => data.displayName;
        public int maxStack => data.maxStack;
        public int maxDurability => data.maxDurability;
        public Sprite image => data.image;
        public bool destroyable => data.destroyable;

        public bool IsBound => isBound;
        public bool IsStarterGift => starterGift;

        // Equipment binds when worn unless its rule says it never binds.
        public void BindOnEquip()
        {
            // A None rule means the item never binds. Any other rule binds it when it is worn; a
            // BindOnPickup item is already bound from construction.
            if (data != null && data.BindingRule != EquipmentBindingRule.None)
                isBound = true;
        }

        // durability //////////////////////////////////////////////////////////
        // Items without durability never break.
        public bool CheckDurability() => maxDurability == 0 || durability > 0;

        /// <summary>
        /// Returns 0 both for a broken item and for an item without durability. For example, 30 of
        /// 120 gives 0.25.
        /// </summary>
        public float DurabilityPercent()
        {
            // The cast to float is needed: with integer division 30 / 120 would give 0.
            return durability != 0 && maxDurability != 0 ? (float)durability / maxDurability : 0;
        }

        // upgrades ////////////////////////////////////////////////////////////
        // The stored level clamped to the template's cap; non-equipment has none.
        public int UpgradeLevel
        {
            get
            {
                EquipmentItem equipment = data as EquipmentItem;
                // For example, a stored 12 with a MaxUpgradeLevel of 10 reads as 10, and a
                // negative value reads as 0. Non-equipment reads as 0 whatever is stored.
                return equipment != null ? Mathf.Clamp(upgradeLevel, 0, equipment.MaxUpgradeLevel) : 0;
            }
        }

        /// <summary>
        /// Brings loaded or edited state back inside the template's rules: upgrade level within the
        /// cap and valid secondary lines.
        /// </summary>
        public void NormalizeProgression()
        {
            // Writes the clamped value back into the raw field. This matters because Equals and
            // GetHashCode compare the raw upgradeLevel, so two items can stack only when their raw
            // values match.
            upgradeLevel = UpgradeLevel;
            NormalizeEquipmentSecondaryStats();
        }

        // secondary stats /////////////////////////////////////////////////////
        public EquipmentSecondaryStatType GetEquipmentSecondaryStat(int index)
        {
            // Indexes 0 to 2 map to the three secondary lines; any other index reads as an empty
            // line.
            switch (index)
            {
                case 0: return secondaryStat1;
                case 1: return secondaryStat2;
                case 2: return secondaryStat3;
                default: return EquipmentSecondaryStatType.None;
            }
        }

        public int GetEquipmentSecondaryRerollCount(int index)
        {
            switch (index)
            {
                case 0: return secondaryStat1RerollCount;
                case 1: return secondaryStat2RerollCount;
                case 2: return secondaryStat3RerollCount;
                default: return 0;
            }
        }

        // keeps the line's reroll count
        public void SetEquipmentSecondaryStat(int index, EquipmentSecondaryStatType type)
        {
            SetEquipmentSecondaryStat(index, type, GetEquipmentSecondaryRerollCount(index));
        }

        public void SetEquipmentSecondaryStat(int index, EquipmentSecondaryStatType type, int rerollCount)
        {
            switch (index)
            {
                // Any other index changes nothing.
                case 0: secondaryStat1 = type; secondaryStat1RerollCount = rerollCount; break;
                case 1: secondaryStat2 = type; secondaryStat2RerollCount = rerollCount; break;
                case 2: secondaryStat3 = type; secondaryStat3RerollCount = rerollCount; break;
            }
        }

        public bool HasEquipmentSecondaryStats =>
            secondaryStat1 != EquipmentSecondaryStatType.None ||
            secondaryStat2 != EquipmentSecondaryStatType.None ||
            secondaryStat3 != EquipmentSecondaryStatType.None;

        /// <summary>
        /// Unknown types and repeats of an earlier line become empty lines; empty lines and
        /// non-equipment carry no reroll state; counters are never negative.
        /// </summary>
        public void NormalizeEquipmentSecondaryStats()
        {
            // Works through the lines in order. Each line is written back before the next one is
            // checked, so repeats are tested against lines that are already normalized. For
            // example, (Strength, Strength, Agility) becomes (Strength, None, Agility), and the
            // second line's reroll count drops to 0.
            bool equipment = data is EquipmentItem;
            for (int i = 0; i < 3; ++i)
            {
                EquipmentSecondaryStatType type = GetEquipmentSecondaryStat(i);
                // A negative reroll count loaded from storage is raised to 0.
                int count = Mathf.Max(0, GetEquipmentSecondaryRerollCount(i));
                bool repeated = false;
                for (int j = 0; j < i; ++j)
                    repeated |= GetEquipmentSecondaryStat(j) == type;
                if (!equipment || !EquipmentSecondaryStatRoller.IsPersistedType(type) || repeated)
                {
                    type = EquipmentSecondaryStatType.None;
                    count = 0;
                }
                SetEquipmentSecondaryStat(i, type, count);
            }
            // Enum.IsDefined rejects stored values that match no named member of the enum, such as
            // an integer cast from bad data.
            if (!equipment || !Enum.IsDefined(typeof(EquipmentSecondaryRerollMode), secondaryRerollMode))
                secondaryRerollMode = EquipmentSecondaryRerollMode.None;
            // Keeps the action counter between 0 and MaxRerollActions.
            secondaryRerollActionsUsed = Mathf.Clamp(secondaryRerollActionsUsed, 0, EquipmentSecondaryStatRoller.MaxRerollActions);
            secondaryFullReforgeCount = Mathf.Max(0, secondaryFullReforgeCount);
            // This runs after the mode is fixed, so non-equipment items and items with an
            // undefined mode also lose their counters.
            if (secondaryRerollMode == EquipmentSecondaryRerollMode.None)
            {
                secondaryRerollActionsUsed = 0;
                secondaryFullReforgeCount = 0;
            }
        }

        // tooltip /////////////////////////////////////////////////////////////
        public string ToolTip() => ToolTip(null, true);
        /// <summary>
        /// Both short overloads pass null as the viewer to the sell-price lookup.
        /// </summary>
        public string ToolTip(bool includeSellPrice) => ToolTip(null, includeSellPrice);

        /// <summary>
        /// Template text plus this instance's upgrade, durability, stats and price. The price is
        /// what this viewer would get from a merchant.
        /// </summary>
        public string ToolTip(Player viewer, bool includeSellPrice)
        {
            ScriptableItem template = data;
            // A missing template yields an empty tooltip instead of throwing.
            if (template == null) return "";
            StringBuilder tip = new StringBuilder(template.ToolTip(false));
            // Puts the upgrade in front of the template text, e.g. a "+3 " prefix.
            if (UpgradeLevel > 0) tip.Insert(0, "+" + UpgradeLevel + " ");

            // Each equipment stat line is added only when the stat is present or above 0.
            if (template is EquipmentItem)
            {
                if (EquipmentWeaponDamage.TryResolve(this, out int minDamage, out int maxDamage))
                    tip.Append("\nDamage: ").Append(minDamage).Append('-').Append(maxDamage);
                int armor = EquipmentArmorRating.Resolve(this);
                if (armor > 0) tip.Append("\nArmor: ").Append(armor);
                float block = EquipmentBlockChance.Resolve(this);
                // Block is stored as a fraction, so 0.15 is shown as 15%.
                if (block > 0) tip.Append("\nBlock: ").Append(Mathf.RoundToInt(block * 100)).Append('%');
                EquipmentStatBudget.AppendTooltipLines(this, tip);
                // Secondary lines are collected in a separate builder so that the newline
                // separator is added only when at least one line exists.
                StringBuilder secondary = new StringBuilder();
                EquipmentSecondaryStatRoller.AppendTooltipLines(this, secondary);
                if (secondary.Length > 0) tip.Append('\n').Append(secondary);
            }
            if (maxDurability > 0)
                tip.Append("\nDurability: ").Append(durability).Append('/').Append(maxDurability);
            // Only summonable items have a level above 0, because the constructor starts them at 1
            // and all others at 0.
            if (summonedLevel > 0)
                tip.Append("\nLevel ").Append(summonedLevel).Append(", health ").Append(summonedHealth);
            if (isBound) tip.Append("\nBound");
            if (includeSellPrice)
            {
                // The price depends on the viewer, so the same item can show different prices to
                // different players.
                if (template.sellable)
                    tip.Append("\nSells for ").Append(CurrencyFormatter.Format(ElriTec.RacialAbilityRules.NpcSellPrice(viewer, this)));
                else
                    tip.Append("\nCannot be sold");
            }
            return tip.ToString();
        }

        // equality ////////////////////////////////////////////////////////////
        // Alike items stack and match (counting, removing, expected-item checks); the instance
        // id only tells stacks apart in the audit, so it is left out.
        public bool Equals(Item other)
        {
            // Every field except itemInstanceId takes part. Any other difference keeps items apart
            // for stacking, Count and Remove: a sword at 99/100 durability does not match one at
            // 100/100.
            return hash == other.hash &&
                   durability == other.durability &&
                   summoned == other.summoned &&
                   summonedHealth == other.summonedHealth &&
                   summonedLevel == other.summonedLevel &&
                   summonedExperience == other.summonedExperience &&
                   upgradeLevel == other.upgradeLevel &&
                   enchantmentHash == other.enchantmentHash &&
                   statProfileHash == other.statProfileHash &&
                   secondaryStat1 == other.secondaryStat1 &&
                   secondaryStat1RerollCount == other.secondaryStat1RerollCount &&
                   secondaryStat2 == other.secondaryStat2 &&
                   secondaryStat2RerollCount == other.secondaryStat2RerollCount &&
                   secondaryStat3 == other.secondaryStat3 &&
                   secondaryStat3RerollCount == other.secondaryStat3RerollCount &&
                   secondaryRerollMode == other.secondaryRerollMode &&
                   secondaryRerollActionsUsed == other.secondaryRerollActionsUsed &&
                   secondaryFullReforgeCount == other.secondaryFullReforgeCount &&
                   isBound == other.isBound &&
                   starterGift == other.starterGift;
        }

        public override bool Equals(object obj) => obj is Item other && Equals(other);

        public override int GetHashCode()
        {
            // Hashes only some of the fields Equals compares. Equal items therefore always get the
            // same hash, while items that differ only in the other fields share one.
            return HashCode.Combine(hash, durability, upgradeLevel, statProfileHash, secondaryStat1, secondaryStat2, secondaryStat3, isBound);
        }
    }
}
