/*
 * Decides whether and where a wearable item can be put on, and does it. CanEquip tests one
 * equipment slot for level, slot category, class and specialization, and the rule that a
 * two-handed weapon and a shield are never worn together. FindEquipableSlotFor runs that test over
 * every slot. CanUse and Use turn an inventory use into a swap into the chosen slot, and
 * OnUseRejected explains a refusal in chat. The remaining fields hold the authored inputs for the
 * stat rules, the tooltip lines and where the model sits in the hand and the holster.
 */
using System.Text;
using UnityEngine;

namespace quaviNix
{
    /// <summary>
    /// Wearable item. Its stats are computed on read from division, grade and the item's upgrade
    /// level (EquipmentStatBudget, EquipmentArmorRating, EquipmentBlockChance, ...); the fields
    /// here are the authored inputs of those rules and the model placement.
    /// </summary>
    [CreateAssetMenu(menuName="quaviNix Item/Equipment", order=999)]
    public class EquipmentItem : UsableItem
    {
        [Header("Equipment")]
        [Tooltip("Slot category prefix, e.g. WeaponWarriorSword, Shield, Chest, Legs, Helmet.")]
        public string category;
        /// <summary>
        /// The Range attribute only limits the inspector slider, so code that assigns this field
        /// can still store values outside 0..8.
        /// </summary>
        [Range(0, 8)] public int division = 1;
        public EquipmentGrade grade;
        public EquipmentArmorCategory armorCategory;
        public SecondaryFamily secondaryFamily;
        public EquipmentBindingRule bindingRule;
        [Tooltip("Empty allows every base class.")]
        public PlayerBaseClass[] allowedBaseClasses = new PlayerBaseClass[0];
        [Tooltip("Empty allows every specialization. Weapons and shields ignore this.")]
        public SpecializationId[] allowedSpecializations = new SpecializationId[0];
        [Tooltip("Optional: always this profile instead of a rolled one.")]
        public EquipmentStatProfile fixedStatProfile;

        [Header("Unstructured fallbacks")]
        public int defenseBonus;
        [Range(0, 1)] public float blockChanceBonus;

        [Header("Model")]
        public GameObject modelPrefab;
        [Tooltip("Optional model for female bodies; the normal model when empty.")]
        public GameObject femaleModelPrefab;

        [Header("Hand pose")]
        public bool overrideHandPose;
        public Vector3 handLocalPosition;
        public Vector3 handLocalEuler;
        /// <summary>
        /// Hand scales start at one, so turning on an override without touching the scale keeps the
        /// model at normal size.
        /// </summary>
        public Vector3 handLocalScale = Vector3.one;
        public bool overrideOffHandHandPose;
        public Vector3 offHandHandLocalPosition;
        public Vector3 offHandHandLocalEuler;
        public Vector3 offHandHandLocalScale = Vector3.one;

        [Header("Holster pose")]
        [Tooltip("Apply the holster pose to the visual itself instead of the sheath transform.")]
        public bool holsterPoseOnVisual;
        public bool overrideHolsterPose;
        public Vector3 holsterLocalPosition;
        public Vector3 holsterLocalEuler;
        // A zero scale counts as unset (WTWeaponHolsterProfile).
        public Vector3 holsterLocalScale;
        public bool overrideOffHandHolsterPose;
        public Vector3 offHandHolsterLocalPosition;
        public Vector3 offHandHolsterLocalEuler;
        public Vector3 offHandHolsterLocalScale;

        public override EquipmentBindingRule BindingRule => bindingRule;

        /// <summary>
        /// Enhancement cap by grade: Standard +5, Rare +7, Epic +9 (the rules table ends at +9).
        /// </summary>
        public int MaxUpgradeLevel
        {
            get
            {
                // Standard and any grade other than Epic or Rare fall through to the default, so
                // all of them get +5.
                switch (grade)
                {
                    case EquipmentGrade.Epic: return 9;
                    case EquipmentGrade.Rare: return 7;
                    default: return 5;
                }
            }
        }

        public static bool IsTwoHandedWeaponCategory(string category)
        {
            // Both tests are case-sensitive. For example "WeaponWarriorTwoHandedAxe" counts,
            // "Shield" does not, and "TwoHandedBanner" does not because it lacks the "Weapon"
            // prefix.
            return !string.IsNullOrEmpty(category) &&
                   category.StartsWith("Weapon") &&
                   category.Contains("TwoHanded");
        }

        public bool IsTwoHandedWeapon() => IsTwoHandedWeaponCategory(category);

        public bool CanEquipByIdentity(Player player)
        {
            // A null player can never equip anything.
            return player != null &&
                   EquipmentIdentityRestriction.CanEquip(this, player.baseClass, player.specialization);
        }

        public GameObject GetEquippedModelPrefab(Player player)
        {
            // The female model is used only when one is set and the player is female; otherwise
            // the normal model is returned, even if it is null.
            if (player != null && femaleModelPrefab != null && PlayerGameplayIdentity.IsFemale(player.gender))
                return femaleModelPrefab;
            return modelPrefab;
        }

        /// <summary>
        /// Whether this item may go into the equipment slot: level, slot
        /// category, class/specialization, and no two-handed weapon next to a shield.
        /// </summary>
        public bool CanEquip(Player player, int equipmentIndex)
        {
            // The index is checked against both slotInfo and slots because the loops here index
            // into both, and their lengths are not tied together.
            PlayerEquipment equipment = player.equipment as PlayerEquipment;
            if (equipment == null || equipmentIndex < 0 || equipmentIndex >= equipment.slotInfo.Length ||
                equipmentIndex >= equipment.slots.Count)
                return false;

            // The cheap level check runs first. The slot's required category comes from slotInfo,
            // not from whatever item is currently in the slot.
            if (player.level.current < minLevel ||
                !SecondaryEquipment.MatchesSlot(equipment.slotInfo[equipmentIndex].requiredCategory, this) ||
                !CanEquipByIdentity(player))
                return false;

            // The item that would be replaced is not a conflict; anything else worn is.
            bool twoHanded = IsTwoHandedWeapon();
            bool shield = SecondaryEquipment.IsShield(this);
            // Items that are neither two-handed nor shields skip the conflict scan entirely.
            if (twoHanded || shield)
            {
                for (int i = 0; i < equipment.slots.Count; ++i)
                {
                    // The target slot is skipped because its current item would be swapped out,
                    // and empty slots are skipped because they hold nothing.
                    if (i == equipmentIndex || equipment.slots[i].amount <= 0) continue;
                    if (!(equipment.slots[i].item.data is EquipmentItem worn)) continue;
                    // For example, a two-handed sword bound for the main hand fails while a shield
                    // sits in another slot. Aimed at the shield's own slot, it passes this scan,
                    // because that shield would be replaced.
                    if ((twoHanded && SecondaryEquipment.IsShield(worn)) ||
                        (shield && worn.IsTwoHandedWeapon()))
                        return false;
                }
            }
            return true;
        }

        // The first fitting slot that is empty, else the first fitting slot, else -1.
        public int FindEquipableSlotFor(Player player)
        {
            PlayerEquipment equipment = player.equipment as PlayerEquipment;
            if (equipment == null) return -1;
            int fitting = -1;
            for (int i = 0; i < equipment.slots.Count && i < equipment.slotInfo.Length; ++i)
            {
                if (!CanEquip(player, i)) continue;
                // The first fitting empty slot wins at once. Otherwise the first fitting occupied
                // slot is kept as the fallback. For example, if slots 2 and 5 fit and only 5 is
                // empty, the result is 5; if both are occupied, it is 2.
                if (equipment.slots[i].amount <= 0) return i;
                if (fitting == -1) fitting = i;
            }
            return fitting;
        }

        // Using equipment from the inventory puts it on.
        public override bool CanUse(Player player, int inventoryIndex)
        {
            // Both conditions must hold, and the slot search tests every slot, so this costs one
            // CanEquip call per slot.
            return base.CanUse(player, inventoryIndex) &&
                   FindEquipableSlotFor(player) != -1;
        }

        // No slot took it: the class or specialization may not wear it, or the shield or
        // two-handed weapon worn keeps it off; level and cooldown as any usable item.
        public override void OnUseRejected(Player player, int inventoryIndex)
        {
            // Remote copies, and players without chat, get no message at all.
            if (player == null || !player.isLocalPlayer || player.chat == null) return;
            EquipmentIdentityDenial denial = EquipmentIdentityRestriction.GetDenial(this, player.baseClass, player.specialization);
            // A refusal by the base usability check (level, cooldown) takes precedence, so its own
            // message is shown before any class or handedness explanation.
            if (!base.CanUse(player, inventoryIndex))
                base.OnUseRejected(player, inventoryIndex);
            else if (denial != EquipmentIdentityDenial.None)
                player.chat.AddMsgInfo(EquipmentIdentityRestriction.PlayerMessage(denial));
            else if (player.equipment is PlayerEquipment worn &&
                     WTEquipmentTooltipComparison.TryFindHandednessConflict(this, worn.slots, out ItemSlot _))
                player.chat.AddMsgInfo("A two-handed weapon and a shield are not held together.");
            else base.OnUseRejected(player, inventoryIndex);
        }

        public override void Use(Player player, int inventoryIndex)
        {
            // The slot is looked up again after the base use, so if nothing fits any more, nothing
            // is swapped. The cast below is sound only because a found slot implies
            // PlayerEquipment.
            base.Use(player, inventoryIndex);
            int equipmentIndex = FindEquipableSlotFor(player);
            if (equipmentIndex != -1)
                ((PlayerEquipment)player.equipment).SwapInventoryEquip(inventoryIndex, equipmentIndex);
        }

        public override string ToolTip(bool includeSellPrice)
        {
            StringBuilder tip = new StringBuilder(base.ToolTip(includeSellPrice));
            // The family label is preferred, and the localized weapon category is only the
            // fallback. If both are empty, no category line is added.
            string family = SecondaryEquipment.DisplayItemCategory(this);
            string label = !string.IsNullOrEmpty(family) ? family : ElriTec.WTLocalization.WeaponCategoryLabel(category);
            if (!string.IsNullOrEmpty(label)) tip.Append('\n').Append(label);
            // Standard is left out, so only Rare and Epic items show a grade line.
            if (grade != EquipmentGrade.Standard) tip.Append('\n').Append(grade);
            string classLine = EquipmentIdentityRestriction.TooltipClassLine(this);
            if (!string.IsNullOrEmpty(classLine)) tip.Append('\n').Append(classLine);
            string specializationLine = EquipmentIdentityRestriction.TooltipSpecializationLine(this);
            if (!string.IsNullOrEmpty(specializationLine)) tip.Append('\n').Append(specializationLine);
            return tip.ToString();
        }
    }
}
