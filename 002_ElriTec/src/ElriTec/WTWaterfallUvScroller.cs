/*
 * Scrolls a renderer's _BaseMap texture vertically over time on a per-renderer material instance,
 * so the shared asset is not edited. Awake grabs the instance and its starting offset, Update
 * advances the offset, and OnDestroy restores the shared material and destroys the instance.
 */
using UnityEngine;

namespace ElriTec
{
    [DisallowMultipleComponent]
    [RequireComponent(typeof(MeshRenderer))]
    public sealed class WTWaterfallUvScroller : MonoBehaviour
    {
        const string BaseMapProperty = "_BaseMap";

        /// <summary>
        /// At this rate one full UV cycle takes about 2.98 seconds.
        /// </summary>
        [SerializeField] float verticalUvUnitsPerSecond = 0.33519554f;

        MeshRenderer targetRenderer;
        Material originalSharedMaterial;
        Material runtimeMaterial;
        Vector2 originalOffset;

        void Awake()
        {
            targetRenderer = GetComponent<MeshRenderer>();
            if (targetRenderer == null)
            {
                Debug.LogWarning("WT Waterfall UV scroll: MeshRenderer missing.", this);
                enabled = false;
                return;
            }

            originalSharedMaterial = targetRenderer.sharedMaterial;
            if (originalSharedMaterial == null || !originalSharedMaterial.HasProperty(BaseMapProperty))
            {
                Debug.LogWarning("WT Waterfall UV scroll: renderer material has no _BaseMap texture property.", this);
                enabled = false;
                return;
            }

            // Material instance only: never edit the imported URP shader/material asset.
            runtimeMaterial = targetRenderer.material;
            // The authored offset is kept, so scrolling adds to it instead of replacing it.
            originalOffset = runtimeMaterial.GetTextureOffset(BaseMapProperty);
        }

        void Update()
        {
            if (runtimeMaterial == null)
                return;

            // Wraps into [0,1); for example, at Time.time 4 the product 1.34 becomes 0.34, and x
            // stays unchanged.
            float phase = Mathf.Repeat(Time.time * verticalUvUnitsPerSecond, 1.0f);
            runtimeMaterial.SetTextureOffset(
                BaseMapProperty,
                new Vector2(originalOffset.x, originalOffset.y + phase));
        }

        void OnDestroy()
        {
            if (runtimeMaterial == null)
                return;

            // Restores the shared material only if the renderer still uses this instance.
            if (targetRenderer != null && targetRenderer.sharedMaterial == runtimeMaterial)
                targetRenderer.sharedMaterial = originalSharedMaterial;

            // The instance from Renderer.material belongs to this component and is released here.
            Destroy(runtimeMaterial);
            runtimeMaterial = null;
        }
    }
}
