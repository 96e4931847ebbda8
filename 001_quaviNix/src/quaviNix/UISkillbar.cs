/*
 * Refreshes the local player's action bar every frame. It shows a window of skillbar entries
 * starting at startSlotIndex, creates or removes slot objects to match, restyles each slot's
 * hotkey label, and fills the slot from whatever its reference name resolves to. Resolution tries
 * the player's skills first, then inventory, then equipment, then an optional custom presenter
 * hook, and otherwise blanks the entry on the player's skillbar. Skills get readiness and
 * out-of-range tinting plus the longer of their own and the global cooldown; items get durability
 * tinting, a requirement color override, a category cooldown and a stack count. With no local
 * player the panel is hidden.
 */
using System;
using Mirror;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace quaviNix
{
    public class UISkillbar : MonoBehaviour
    {
        /// <summary>
        /// Optional replacement for skill.ToolTip(); while null, the skill's own tooltip text is
        /// used.
        /// </summary>
        public static Func<Player, Skill, string> FormatSkillTooltip;
        /// <summary>
        /// Optional icon transform used by PresentedSkillIcon; a null result from it falls back to
        /// the original sprite.
        /// </summary>
        public static Func<Sprite, Sprite> PresentSkillIcon;
        /// <summary>
        /// Returns the source unchanged when the source or the hook is null, and also when the hook
        /// returns null, so the hook can't blank out a skill icon.
        /// </summary>
        private static Sprite PresentedSkillIcon(Sprite source)
        {
            if (source == null || PresentSkillIcon == null)
                return source;
            Sprite presented = PresentSkillIcon.Invoke(source);
            return presented != null ? presented : source;
        }

        public GameObject panel;
        public UISkillbarSlot slotPrefab;
        public Transform content;
        /// <summary>
        /// Upper bound on displayed slots; the real count is also capped by how many skillbar slots
        /// remain after startSlotIndex.
        /// </summary>
        [Min(1)]
        public int visibleSlotCount = 10;
        /// <summary>
        /// Offset into player.skillbar.slots; with 12 slots, start 10 and visibleSlotCount 10 only
        /// 2 slots show, and a start past the end shows none because the count is clamped at 0.
        /// </summary>
        [Min(0)]
        public int startSlotIndex;

        /// <summary>
        /// Used only for items that have durability: broken means durability exactly 0, low means
        /// DurabilityPercent below lowDurabilityThreshold.
        /// </summary>
        [Header("Durability Colors")]
        public Color brokenDurabilityColor = Color.red;
        public Color lowDurabilityColor = Color.magenta;
        /// <summary>
        /// Compared with strict less-than, so an item whose DurabilityPercent equals the threshold
        /// keeps its normal color.
        /// </summary>
        [Range(0.01f, 0.99f)]
        public float lowDurabilityThreshold = 0.1f;

        // Tints skill icons when a hostile target is outside the skill's range.
        public static readonly Color OutOfRangeTint = new Color(1.00f, 0.32f, 0.32f, 1f);

        /// <summary>
        /// Decides whether a skill icon takes the out-of-range tint: only for DamageSkill data that
        /// is not ground-targeted, only with a hostile target, and never for AutoApproach skills;
        /// after that the result is just !inRange. Update first calls it with inRange false as an
        /// eligibility test, so the distance check runs only for skills that can get the tint.
        /// </summary>
        public static bool ShowHostileOutOfRange(ScriptableSkill data, bool hostileTarget, bool inRange)
        {
            if (data == null || !(data is DamageSkill) || data.RequiresGroundTarget)
                return false;
            if (!hostileTarget)
                return false;
            if (data.approachMode == SkillApproachMode.AutoApproach)
                return false;
            return !inRange;
        }

        /// <summary>
        /// Runs every frame, so all styling below is reapplied on each call and any entry whose
        /// reference resolves to nothing is cleared on the player's skillbar.
        /// </summary>
        void Update()
        {
            // show while we have a player, hide otherwise
            Player player = Player.localPlayer;
            if (player != null)
            {
                panel.SetActive(true);

                // instantiate/destroy enough slots
                int visibleCount = Mathf.Min(
                    visibleSlotCount,
                    Mathf.Max(0, player.skillbar.slots.Length - startSlotIndex));
                // Child objects are balanced to visibleCount before the loop so GetChild(i) always
                // exists for i below that count.
                UIUtils.BalancePrefabs(slotPrefab.gameObject, visibleCount, content);

                // refresh all
                for (int i = 0; i < visibleCount; ++i)
                {
                    // Child i shows skillbar slot startSlotIndex + i; this absolute index is what
                    // drag-and-drop names, hover events, bindings and activation use.
                    int slotIndex = startSlotIndex + i;
                    SkillbarEntry entry = player.skillbar.slots[slotIndex];
                    UISkillbarSlot slot = content.GetChild(i).GetComponent<UISkillbarSlot>();

                    // generate slot index (for drag and drop)
                    slot.dragAndDropable.name = slotIndex.ToString();

                    // The hover component is added the first time a slot lacks one and is
                    // re-pointed every frame, so it follows the absolute index if startSlotIndex
                    // changes.
                    ActionSlotBindingHover hover = slot.GetComponent<ActionSlotBindingHover>();

                    if (hover == null)
                    {
                        hover = slot.gameObject.AddComponent<ActionSlotBindingHover>();
                    }

                    hover.Configure(slotIndex);
 
                    // Keybindings appear at the lower-right of the icon itself.
                    // Reposition the assigned label object instead of using a second
                    // full-slot overlay.
                    RectTransform hotkeyRect = slot.hotkeyText.transform.parent as RectTransform;
                    // Layout is only adjusted when the label's parent is a RectTransform: pinned
                    // to the icon's lower-right corner, 40 by 13 units, inset one unit, with any
                    // background Image on it hidden.
                    if (hotkeyRect != null)
                    {
                        hotkeyRect.anchorMin = hotkeyRect.anchorMax = new Vector2(1, 0);
                        hotkeyRect.pivot = new Vector2(1, 0);
                        hotkeyRect.anchoredPosition = new Vector2(-1, 1);
                        hotkeyRect.sizeDelta = new Vector2(40, 13);

                        Image hotkeyPanel = hotkeyRect.GetComponent<Image>();
                        if (hotkeyPanel != null)
                            hotkeyPanel.enabled = false;
                    }

                    // The label best-fits between 5 and 11 points and ignores raycasts, so it
                    // doesn't catch pointer events meant for the slot.
                    slot.hotkeyText.resizeTextForBestFit = true;
                    slot.hotkeyText.resizeTextMinSize = 5;
                    slot.hotkeyText.resizeTextMaxSize = 11;
                    slot.hotkeyText.alignment = TextAnchor.LowerRight;
                    slot.hotkeyText.fontStyle = FontStyle.Bold;
                    slot.hotkeyText.color = Color.white;
                    slot.hotkeyText.raycastTarget = false;

                    // An existing Outline is reused, so running every frame never stacks extra
                    // outlines; it draws a black edge offset 1.5 units.
                    Outline hotkeyShadow = slot.hotkeyText.GetComponent<Outline>();
                    if (hotkeyShadow == null)
                        hotkeyShadow = slot.hotkeyText.gameObject.AddComponent<Outline>();
                    hotkeyShadow.effectColor = Color.black;
                    hotkeyShadow.effectDistance = new Vector2(1.5f, -1.5f);
                    hotkeyShadow.useGraphicAlpha = false;

                    // The label is read from the slot's binding each frame, so a changed binding
                    // shows without rebuilding the bar.
                    slot.hotkeyText.text = player.skillbar.GetBinding(slotIndex).ToDisplayLabel();

                    // -1 means the reference doesn't name one of the player's skills.
                    int skillIndex = player.skills.GetSkillIndexByName(entry.reference);
                    if (skillIndex != -1)
                    {
                        // A skill that may not be placed on the action bar is cleared from the
                        // slot, and entry.reference is re-read from the slot afterwards so the
                        // item lookups below use whatever reference the clear left.
                        if (!PlayerSkillbar.CanPlaceSkillOnActionBar(player.skills.skills[skillIndex].data))
                        {
                            player.skillbar.ClearPassiveSkillSlot(slotIndex);
                            entry.reference = player.skillbar.slots[slotIndex].reference;
                            skillIndex = -1;
                        }
                    }

                    // inventory suggests item. equipment fallback for actionbar UX.
                    int inventoryIndex = player.inventory.GetItemIndexByName(entry.reference);
                    // Both lookups run even when a skill matched; they only matter when no skill
                    // did, with inventory checked before equipment.
                    int equipmentIndex = player.equipment.GetItemIndexByName(entry.reference);

                    // Clickable by default; the skill branch or a custom presenter may turn it off.
                    slot.button.interactable = true;

                    // valid skill?
                    if (skillIndex != -1)
                    {
                        Skill skill = player.skills.skills[skillIndex];
                        // Readiness starts from the self checks; when the player can't navigate,
                        // being within cast distance is also required, otherwise a skill out of
                        // distance can still show as ready.
                        bool ready = player.skills.CastCheckSelf(skill, true);
                        if (!player.movement.CanNavigate())
                        {
                            ready &= player.skills.CastCheckDistance(skill, out Vector3 _);
                        }

                        // Evaluate only skills that can damage. Ground-targeted damage must
                        // wait for the second-click cast; otherwise its default has no valid
                        // area point and can be recolored before confirmation.
                        bool hostileTarget =
                            player.target != null &&
                            player.CanAttack(player.target);
                        // Distance is only measured when the skill qualifies for the tint;
                        // otherwise inRange stays true and outOfRange comes out false.
                        bool inRange = true;
                        if (ShowHostileOutOfRange(skill.data, hostileTarget, false))
                        {
                            inRange = player.skills.CastCheckDistance(skill, out Vector3 _);
                        }
                        bool outOfRange = ShowHostileOutOfRange(skill.data, hostileTarget, inRange);

                        // A skill at level 0 is still shown, but its button can't be clicked.
                        slot.button.interactable = skill.level > 0;
                        int capturedSlotIndex = slotIndex;
                        // Clicks activate the bar slot by index rather than the skill directly,
                        // the same route used for inventory items and custom slots.
                        slot.button.onClick.SetListener(() => { player.skillbar.ActivateSlot(capturedSlotIndex); });
                        slot.tooltip.enabled = true;
                        // Tooltip text is only rebuilt while the tooltip is visible, saving the
                        // formatting work on other frames.
                        if (slot.tooltip.IsVisible())
                        {
                            slot.tooltip.text = FormatSkillTooltip != null
                                ? FormatSkillTooltip(player, skill)
                                : skill.ToolTip();
                        }
                        slot.dragAndDropable.dragable = true;
                        // Out-of-range red wins over readiness; a ready skill is white and any
                        // other is grayed to 0.55.
                        slot.image.color = outOfRange ? OutOfRangeTint
                                         : ready ? Color.white
                                         : new Color(0.55f, 0.55f, 0.55f, 1);
                        slot.image.sprite = PresentedSkillIcon(skill.image);

                        // show the longer of skill cooldown and global cooldown
                        PlayerSkills auth = (PlayerSkills)player.skills;
                        // player.skills is cast to PlayerSkills for the global cooldown calls,
                        // which throws if it is another type. Example: skill cooldown 3 s left of
                        // 10 and global 1 s gives text "3" and fill 0.3; skill 0 and global 1.5 s
                        // gives no text and 1.5 over the global duration.
                        float cooldown = skill.CooldownRemaining();
                        float primaryCooldown = auth.GlobalCooldownRemaining(skill);
                        bool useGlobal = primaryCooldown > cooldown;
                        float displayRemaining = useGlobal ? primaryCooldown : cooldown;
                        float displayDuration = useGlobal ? auth.GetGlobalCooldownDuration(skill) : skill.cooldown;

                        slot.cooldownOverlay.SetActive(displayRemaining > 0);
                        slot.cooldownText.text = useGlobal ? "" : displayRemaining.ToString("F0");
                        // A zero duration yields an empty circle rather than an infinite or NaN
                        // fill.
                        slot.cooldownCircle.fillAmount = displayDuration > 0
                            ? displayRemaining / displayDuration
                            : 0f;

                        // can't have amount
                        slot.amountOverlay.SetActive(false);
                    }
                    // valid item?
                    else if (inventoryIndex != -1)
                    {
                        ItemSlot itemSlot = player.inventory.slots[inventoryIndex];
                        int capturedInventorySlotIndex = slotIndex;
                        // Inventory items are activated through the same slot activation as
                        // skills.
                        slot.button.onClick.SetListener(() => { player.skillbar.ActivateSlot(capturedInventorySlotIndex); });
                        slot.tooltip.enabled = true;
                        if (slot.tooltip.IsVisible())
                        {
                            slot.tooltip.text = itemSlot.ToolTip(player);
                        }
                        slot.dragAndDropable.dragable = true;

                        // Items with no durability (max 0) stay white; otherwise exactly 0 is
                        // broken and below the threshold is low.
                        if (itemSlot.item.maxDurability > 0)
                        {
                            if (itemSlot.item.durability == 0)
                            {
                                slot.image.color = brokenDurabilityColor;
                            }
                            else if (itemSlot.item.DurabilityPercent() < this.lowDurabilityThreshold)
                            {
                                slot.image.color = lowDurabilityColor;
                            }
                            else
                            {
                                slot.image.color = Color.white;
                            }
                        }
                        else
                        {
                            slot.image.color = Color.white;
                        }
                        // Requirement feedback gets the final say over the durability color.
                        slot.image.color = WTEquipmentRequirementFeedback.OverrideIcon(
                            player, itemSlot.item, slot.image.color);
                        slot.image.sprite = itemSlot.item.image;
                        slot.cooldownOverlay.SetActive(false);

                        // show cooldown overlay for usable items
                        if (itemSlot.item.data is UsableItem usableItem)
                        {
                            // Fill is the category's remaining cooldown over the item's own
                            // cooldown, so 2 s left of 8 gives 0.25; the overlay object was
                            // switched off above and only the circle's fill is set.
                            float itemCooldown = player.GetItemCooldown(usableItem.cooldownCategory);
                            slot.cooldownCircle.fillAmount = usableItem.cooldown > 0
                                ? itemCooldown / usableItem.cooldown
                                : 0f;
                        }
                        else
                        {
                            slot.cooldownCircle.fillAmount = 0f;
                        }

                        // show amount if > 1
                        slot.amountOverlay.SetActive(itemSlot.amount > 1);
                        // The count text is always written, but its overlay only shows for stacks
                        // above 1.
                        slot.amountText.text = itemSlot.amount.ToString();
                    }
                    // equipment fallback: show equipped item in actionbar
                    else if (equipmentIndex != -1)
                    {
                        // Equipped items are drawn like inventory items, but clicking does nothing
                        // because all listeners are removed and none is added.
                        ItemSlot itemSlot = player.equipment.slots[equipmentIndex];
                        slot.button.onClick.RemoveAllListeners();
                        slot.tooltip.enabled = true;
                        if (slot.tooltip.IsVisible())
                        {
                            slot.tooltip.text = itemSlot.ToolTip(player);
                        }
                        slot.dragAndDropable.dragable = true;

                        if (itemSlot.item.maxDurability > 0)
                        {
                            if (itemSlot.item.durability == 0)
                            {
                                slot.image.color = brokenDurabilityColor;
                            }
                            else if (itemSlot.item.DurabilityPercent() < this.lowDurabilityThreshold)
                            {
                                slot.image.color = lowDurabilityColor;
                            }
                            else
                            {
                                slot.image.color = Color.white;
                            }
                        }
                        else
                        {
                            slot.image.color = Color.white;
                        }
                        slot.image.color = WTEquipmentRequirementFeedback.OverrideIcon(
                            player, itemSlot.item, slot.image.color);
                        slot.image.sprite = itemSlot.item.image;
                        slot.cooldownOverlay.SetActive(false);

                        // show cooldown overlay for usable items
                        if (itemSlot.item.data is UsableItem usableItem)
                        {
                            float itemCooldown = player.GetItemCooldown(usableItem.cooldownCategory);
                            slot.cooldownCircle.fillAmount = usableItem.cooldown > 0
                                ? itemCooldown / usableItem.cooldown
                                : 0f;
                        }
                        else
                        {
                            slot.cooldownCircle.fillAmount = 0f;
                        }

                        // show amount if > 1
                        slot.amountOverlay.SetActive(itemSlot.amount > 1);
                        slot.amountText.text = itemSlot.amount.ToString();
                    }
                    // custom slot content
                    else if (PlayerSkillbar.presentCustomSlot != null &&
                             PlayerSkillbar.presentCustomSlot(player, slot, entry.reference))
                    {
                        // The presenter, called in the condition above, has already filled the
                        // slot; this branch only wires the click to slot activation.
                        int capturedSlotIndex = slotIndex;
                        slot.button.onClick.SetListener(() => { player.skillbar.ActivateSlot(capturedSlotIndex); });
                    }
                    else
                    {
                        // empty slot. clear everything
                        player.skillbar.slots[slotIndex].reference = "";
                        // The entry's reference was blanked just above, so an unresolvable
                        // reference is dropped from the skillbar itself; the slot turns
                        // transparent, undraggable and tooltip-less.
                        slot.button.onClick.RemoveAllListeners();
                        slot.tooltip.enabled = false;
                        slot.dragAndDropable.dragable = false;
                        slot.image.color = Color.clear;
                        slot.image.sprite = null;
                        slot.cooldownOverlay.SetActive(false);
                        slot.cooldownCircle.fillAmount = 0;
                        slot.amountOverlay.SetActive(false);
                    }
                }
            }
            // hide otherwise
            else
                panel.SetActive(false);
        }
    }
}
