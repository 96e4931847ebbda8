/*
 * Recolours mannequin body materials per instance. Sections covered by shown models, either
 * equipped or creation-preview, get a fixed underlayer colour, and uncovered sections get the
 * appearance's current skin colour. RefreshUnderlayer unions the EquipmentBodyUnderlayerMask
 * sections of those models, then writes _BaseColor through a MaterialPropertyBlock for each listed
 * material slot, so shared materials stay unchanged. It reruns on enable, at Start, when an
 * equipment slot's item data changes, on skin tone changes, and from the two public setters.
 * Preview suppression treats every section as uncovered.
 */
using System;
using Mirror;
using UnityEngine;

namespace quaviNix
{
    /// <summary>
    /// Maps one body section to a renderer and the material slots that switch colour. An empty or
    /// null index list means slot 0 only.
    /// </summary>
    [Serializable]
    public class MannequinBodyUnderlayerRenderer
    {
        public BodySectionMask section;
        public SkinnedMeshRenderer renderer;
        public int[] materialIndices = Array.Empty<int>();
    }

    /// <summary>Applies a per-instance grey/black body colour under equipped outfits.</summary>
    [DisallowMultipleComponent]
    [RequireComponent(typeof(PlayerEquipment))]
    [RequireComponent(typeof(global::PlayerAppearance))]
    public class EquipmentBodyUnderlayer : MonoBehaviour
    {
        [Header("Components")]
        [SerializeField] PlayerEquipment equipment;
        [SerializeField] global::PlayerAppearance appearance;

        [Header("Underlayer")]
        [SerializeField] Color underlayerColor = new Color(0.168627456f, 0.141176477f, 0.125490203f);
        [Header("Mannequin Skin Regions")]
        [Tooltip("Each entry lists the renderer material indices that should switch between skin and underlayer colours.")]
        [SerializeField] MannequinBodyUnderlayerRenderer[] mannequinRenderers = Array.Empty<MannequinBodyUnderlayerRenderer>();

        // Shader constant computed once instead of inside the per-renderer refresh loop.
        static readonly int BaseColor = Shader.PropertyToID("_BaseColor");

        /// <summary>
        /// Scratch block reused for every material slot. It is cleared before each read so values
        /// from one slot don't carry into the next.
        /// </summary>
        MaterialPropertyBlock propertyBlock;
        /// <summary>
        /// When true, coverage is forced to none and all wearable masks are ignored.
        /// </summary>
        bool previewSuppressed;
        /// <summary>
        /// Stops OnEquipmentChanged being added twice when OnEnable runs again.
        /// </summary>
        bool subscribed;
        /// <summary>
        /// Items counted as worn before they are granted. Null means none.
        /// </summary>
        EquipmentItem[] creationPreviewItems;

        void Awake()
        {
            if (equipment == null)
                equipment = GetComponent<PlayerEquipment>();
            if (appearance == null)
                appearance = GetComponent<global::PlayerAppearance>();
            propertyBlock = new MaterialPropertyBlock();
        }

        void OnEnable()
        {
            Subscribe();
            SubscribeAppearance();
            RefreshUnderlayer();
        }

        /// <summary>
        /// A second pass that runs once every object's Awake has run.
        /// </summary>
        void Start()
        {
            RefreshUnderlayer();
        }

        void OnDisable()
        {
            Unsubscribe();
            UnsubscribeAppearance();
        }

        void Subscribe()
        {
            if (subscribed || equipment == null)
                return;

            equipment.slots.Callback += OnEquipmentChanged;
            subscribed = true;
        }

        void Unsubscribe()
        {
            if (!subscribed || equipment == null)
                return;

            equipment.slots.Callback -= OnEquipmentChanged;
            subscribed = false;
        }

        void SubscribeAppearance()
        {
            if (appearance != null) appearance.SkinToneChanged += OnSkinToneChanged;
        }

        void UnsubscribeAppearance()
        {
            if (appearance != null) appearance.SkinToneChanged -= OnSkinToneChanged;
        }

        void OnSkinToneChanged() { RefreshUnderlayer(); }

        /// <summary>
        /// Refreshes only when the slot's item data differs, treating an amount of 0 as no item. A
        /// change in amount on the same item causes no refresh.
        /// </summary>
        void OnEquipmentChanged(SyncList<ItemSlot>.Operation operation, int index, ItemSlot oldSlot, ItemSlot newSlot)
        {
            ScriptableItem oldData = oldSlot.amount > 0 ? oldSlot.item.data : null;
            ScriptableItem newData = newSlot.amount > 0 ? newSlot.item.data : null;
            if (oldData != newData)
                RefreshUnderlayer();
        }

        /// <summary>
        /// Resolves references and the block itself, so this public call does not depend on Awake
        /// having run. Without equipment or appearance it returns and leaves the colours unchanged.
        /// </summary>
        public void RefreshUnderlayer()
        {
            if (equipment == null) equipment = GetComponent<PlayerEquipment>();
            if (appearance == null) appearance = GetComponent<global::PlayerAppearance>();
            if (propertyBlock == null) propertyBlock = new MaterialPropertyBlock();

            if (equipment == null || appearance == null)
                return;

            BodySectionMask sections;
            if (!previewSuppressed)
            {
                sections = BodySectionMask.None;

                // Creation preview items count as covered before they are granted.
                if (creationPreviewItems != null)
                {
                    foreach (EquipmentItem previewItem in creationPreviewItems)
                    {
                        // Items whose model isn't shown add no coverage.
                        if (!SecondaryEquipment.ShowsEquippedModel(previewItem))
                            continue;

                        GameObject previewPrefab = previewItem.GetEquippedModelPrefab(equipment.player);
                        if (previewPrefab == null)
                            continue;

                        // The mask is read from the prefab root; a prefab without one covers
                        // nothing.
                        EquipmentBodyUnderlayerMask previewMask = previewPrefab.GetComponent<EquipmentBodyUnderlayerMask>();
                        if (previewMask != null)
                        {
                            sections |= previewMask.underlayerSections;
                        }
                    }
                }

                // Add equipped wearable coverage
                foreach (ItemSlot slot in equipment.slots)
                {
                    // Empty equipment slots add nothing.
                    if (slot.amount <= 0)
                        continue;

                    Item equippedItem = slot.item;
                    EquipmentItem equipmentItem = equippedItem.data as EquipmentItem;
                    if (equipmentItem != null && SecondaryEquipment.ShowsEquippedModel(equipmentItem))
                    {
                        GameObject modelPrefab = equipmentItem.GetEquippedModelPrefab(equipment.player);
                        if (modelPrefab != null)
                        {
                            EquipmentBodyUnderlayerMask mask = modelPrefab.GetComponent<EquipmentBodyUnderlayerMask>();
                            if (mask != null)
                            {
                                sections |= mask.underlayerSections;
                            }
                        }
                    }
                }
            }
            else
            {
                sections = BodySectionMask.None;
            }

            // Uncovered sections get the current skin colour; covered ones the underlayer.
            Color coveredSkinColor = appearance.CurrentSkinColor;
            foreach (MannequinBodyUnderlayerRenderer entry in mannequinRenderers)
            {
                if (entry == null || entry.renderer == null) continue;

                // With no indices listed, slot 0 is the one recoloured.
                int[] renderedMaterialIndices = entry.materialIndices != null && entry.materialIndices.Length > 0 ? entry.materialIndices : new[] { 0 };
                Material[] rendererMaterials = entry.renderer.sharedMaterials;
                // Covered if any bit of the entry's section is in the union. For example, an entry
                // section of Hands checked against Hands|HeadNeck is covered.
                bool sectionCovered = (sections & entry.section) != 0;
                // Equipped female armour is authored flesh-toned.
                bool keepForFemaleArmour = FemaleArmourBodyCompat.Applies(equipment.player);
                // Called for every entry, whether covered or not, so the appearance sees both
                // states.
                appearance.SetDragonkinArmourCoverage(entry.renderer, sectionCovered);

                foreach (int materialIndex in renderedMaterialIndices)
                {
                    if (materialIndex < 0 || materialIndex >= rendererMaterials.Length)
                        continue;

                    if (!sectionCovered)
                    {
                        // Active female armour or authored skin colours win: skin colour
                        // would override the authored flesh colours.
                        if (keepForFemaleArmour || appearance.KeepsAuthoredSkinColor)
                        {
                            // Head and hands cover several mannequin material
                            // slots, so clear any skin colour on the whole renderer.
                            bool clearWholeRenderer = (entry.section & (BodySectionMask.Hands | BodySectionMask.HeadNeck)) != 0;
                            // For example, a HeadNeck renderer with 3 materials clears slots 0, 1
                            // and 2 even when only index 1 is listed. Other sections clear only
                            // their listed slots.
                            int clearCount = clearWholeRenderer ? rendererMaterials.Length : renderedMaterialIndices.Length;
                            for (int i = 0; i < clearCount; ++i)
                            {
                                int slotIndex = clearWholeRenderer ? i : renderedMaterialIndices[i];
                                if (slotIndex < 0 || slotIndex >= rendererMaterials.Length) continue;
                                entry.renderer.SetPropertyBlock(null, slotIndex);
                            }
                            // Leaves the index loop after the first pass, because the clear above
                            // has already handled every listed slot, or the whole renderer.
                            break;
                        }

                        propertyBlock.Clear();
                        // Reading the slot's existing block first keeps its other properties; only
                        // _BaseColor is overwritten.
                        entry.renderer.GetPropertyBlock(propertyBlock, materialIndex);
                        propertyBlock.SetColor(BaseColor, coveredSkinColor);
                        entry.renderer.SetPropertyBlock(propertyBlock, materialIndex);
                    }
                    else
                    {
                        Color renderedUnderlayerColor = underlayerColor;
                        propertyBlock.Clear();
                        entry.renderer.GetPropertyBlock(propertyBlock, materialIndex);
                        propertyBlock.SetColor(BaseColor, renderedUnderlayerColor);
                        entry.renderer.SetPropertyBlock(propertyBlock, materialIndex);
                    }
                }
            }
        }

        /// <summary>
        /// An unchanged value returns early and skips a redundant refresh.
        /// </summary>
        public void SetPreviewSuppressed(bool suppressed)
        {
            if (previewSuppressed == suppressed)
                return;

            previewSuppressed = suppressed;
            RefreshUnderlayer();
        }

        /// <summary>
        /// Stores the array reference, not a copy, so later edits to the same array only appear
        /// after the next refresh.
        /// </summary>
        public void SetCreationPreviewItems(EquipmentItem[] items)
        {
            creationPreviewItems = items;
            RefreshUnderlayer();
        }
    }
}
