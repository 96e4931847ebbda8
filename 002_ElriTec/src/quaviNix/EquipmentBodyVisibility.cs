/*
 * Hides mannequin body renderers under equipped gear. It listens to the equipment slot list and
 * builds a mask of the body sections that visible equipped-model prefabs, and any creation preview
 * items, declare hidden. For female players it adds the extra sections from
 * FemaleArmourBodyCompat. It then disables each bound renderer whose section overlaps that mask. A
 * flag guards the subscription, so the repeated Subscribe calls from OnEnable and Start attach the
 * handler once, and OnDisable detaches it.
 */
using Mirror;
using UnityEngine;

namespace quaviNix
{
    [DisallowMultipleComponent]
    [RequireComponent(typeof(PlayerEquipment))]
    public class EquipmentBodyVisibility : MonoBehaviour
    {
        [Header("Components")]
        [SerializeField] PlayerEquipment equipment;

        [Header("Mannequin Renderers")]
        [Tooltip("Assign each mannequin renderer to its matching body section.")]
        [SerializeField] MannequinBodySectionRenderer[] mannequinRenderers = new MannequinBodySectionRenderer[0];

        /// <summary>
        /// When true, RefreshBodyVisibility skips all mask building, so the mask stays None and
        /// every bound renderer is enabled.
        /// </summary>
        bool previewSuppressed;
        bool subscribed;
        /// <summary>
        /// Items shown during character creation. They are held by reference and counted in
        /// addition to the real slots; setting null removes their contribution.
        /// </summary>
        EquipmentItem[] creationPreviewItems;

        void Awake()
        {
            if (equipment == null) equipment = GetComponent<PlayerEquipment>();
            BindMissingRendererReferences();
        }

        void OnValidate()
        {
            BindMissingRendererReferences();
        }

        void OnEnable()
        {
            if (equipment == null) equipment = GetComponent<PlayerEquipment>();
            BindMissingRendererReferences();
            Subscribe();
            RefreshBodyVisibility();
        }

        void Start()
        {
            BindMissingRendererReferences();
            Subscribe();
            RefreshBodyVisibility();
        }

        void OnDisable()
        {
            Unsubscribe();
        }

        void Subscribe()
        {
            if (subscribed || equipment == null) return;
            equipment.slots.Callback += OnEquipmentChanged;
            subscribed = true;
        }

        void Unsubscribe()
        {
            if (!subscribed || equipment == null) return;
            equipment.slots.Callback -= OnEquipmentChanged;
            subscribed = false;
        }

        void OnEquipmentChanged(SyncList<ItemSlot>.Operation operation, int index, ItemSlot oldSlot, ItemSlot newSlot)
        {
            // An empty slot counts as no item. A change that keeps the same item data, such as
            // only the amount changing, or an empty slot written over an empty slot, triggers no
            // refresh.
            ScriptableItem oldItem = oldSlot.amount > 0 ? oldSlot.item.data : null;
            ScriptableItem newItem = newSlot.amount > 0 ? newSlot.item.data : null;
            if (oldItem == newItem) return;
            RefreshBodyVisibility();
        }

        public void RefreshBodyVisibility()
        {
            if (equipment == null) return;

            // Gathers every body section that some visible model hides. A renderer stays enabled
            // only when its section shares no bit with this mask.
            BodySectionMask visibleWhenEquipped = BodySectionMask.None;

            if (!previewSuppressed)
            {
                if (creationPreviewItems != null)
                {
                    foreach (EquipmentItem item in creationPreviewItems)
                    {
                        if (!SecondaryEquipment.ShowsEquippedModel(item)) continue;
                        GameObject previewModel = item.GetEquippedModelPrefab(equipment.player);
                        if (previewModel == null) continue;
                        EquipmentBodyHideMask previewHideMask = previewModel.GetComponent<EquipmentBodyHideMask>();
                        if (previewHideMask != null) visibleWhenEquipped |= previewHideMask.hiddenBodySections;
                    }
                }

                foreach (ItemSlot slot in equipment.slots)
                {
                    if (slot.amount <= 0 ||
                        !(slot.item.data is EquipmentItem item) ||
                        !SecondaryEquipment.ShowsEquippedModel(item)) continue;

                    GameObject modelTemplate = item.GetEquippedModelPrefab(equipment.player);
                    if (modelTemplate == null) continue;

                    EquipmentBodyHideMask hideMask = modelTemplate.GetComponent<EquipmentBodyHideMask>();
                    if (hideMask != null) visibleWhenEquipped |= hideMask.hiddenBodySections;
                }

                // Female players also hide Torso under a visible light chest piece, taken from
                // both the preview items and the real slots.
                if (FemaleArmourBodyCompat.Applies(equipment.player))
                {
                    if (creationPreviewItems != null)
                        visibleWhenEquipped |= FemaleArmourBodyCompat.ExtraHide(equipment.player, creationPreviewItems);
                    visibleWhenEquipped |= FemaleArmourBodyCompat.ExtraHide(equipment);
                }
            }

            // Example: a helmet prefab hiding HeadNeck and a chest prefab hiding Torso give
            // HeadNeck|Torso. A Torso renderer is then disabled while a Hands renderer stays
            // enabled. Bindings with no renderer are skipped.
            foreach (MannequinBodySectionRenderer rendererBinding in mannequinRenderers)
            {
                if (rendererBinding?.renderer == null) continue;
                rendererBinding.renderer.enabled = (visibleWhenEquipped & rendererBinding.section) == 0;
            }
        }

        public void SetPreviewSuppressed(bool suppressed)
        {
            if (previewSuppressed == suppressed) return;
            previewSuppressed = suppressed;
            RefreshBodyVisibility();
        }

        public void SetCreationPreviewItems(EquipmentItem[] items)
        {
            creationPreviewItems = items;
            RefreshBodyVisibility();
        }

        /// <summary>
        /// Fills only bindings that have no renderer and a non-blank name. It takes the first child
        /// SkinnedMeshRenderer, active or inactive, whose name matches exactly. Bindings already
        /// set are left alone, and unmatched names stay null.
        /// </summary>
        void BindMissingRendererReferences()
        {
            if (mannequinRenderers == null) return;
            SkinnedMeshRenderer[] candidates = GetComponentsInChildren<SkinnedMeshRenderer>(true);
            foreach (MannequinBodySectionRenderer rendererBinding in mannequinRenderers)
            {
                if (rendererBinding == null || rendererBinding.renderer != null || string.IsNullOrWhiteSpace(rendererBinding.rendererName)) continue;
                foreach (SkinnedMeshRenderer candidate in candidates)
                {
                    if (candidate.name != rendererBinding.rendererName) continue;
                    rendererBinding.renderer = candidate;
                    break;
                }
            }
        }
    }
}
