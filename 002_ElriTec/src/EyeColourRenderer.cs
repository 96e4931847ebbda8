/*
 * Retints eye renderers either by swapping in a whole material or by overriding the _BaseMap
 * texture through per-slot property blocks, without editing the material assets themselves.
 * ApplyMaterial snapshots each renderer's original material array on first use;
 * RestoreSharedMaterials puts those back and clears overrides, and does nothing before any
 * ApplyMaterial call.
 */
using System;
using UnityEngine;

/// <summary>
/// Applies an eye diffuse texture while preserving the shared prefab material.
/// </summary>
[DisallowMultipleComponent]
public sealed class EyeColourRenderer : MonoBehaviour
{
    private static readonly int BaseMap = Shader.PropertyToID("_BaseMap");

    /// <summary>
    /// Left empty in the inspector, this is filled on first bind with all child renderers, inactive
    /// ones included; a non-empty list is kept as is and its null entries are skipped.
    /// </summary>
    [SerializeField] private Renderer[] targetRenderers = Array.Empty<Renderer>();
    private MaterialPropertyBlock propertyBlock;
    /// <summary>
    /// One cloned material array per target renderer, in the same order, taken before the first
    /// material swap; null until then.
    /// </summary>
    private Material[][] sharedMaterials;

    private void Awake()
    {
        BindRenderers();
        propertyBlock = new MaterialPropertyBlock();
    }

    /// <summary>
    /// Replaces every material slot of the target renderers with the given
    /// material and clears per-renderer overrides. The original shared
    /// materials are cached once so they can be restored.
    /// </summary>
    public void ApplyMaterial(Material material)
    {
        if (material == null)
        {
            return;
        }
        BindRenderers();
        CacheSharedMaterials();
        foreach (Renderer renderer in targetRenderers)
        {
            if (renderer == null)
            {
                continue;
            }
            Material[] materials = renderer.sharedMaterials;
            for (int i = 0; i < materials.Length; ++i)
            {
                materials[i] = material;
                // Clearing the slot's block drops any texture set by ApplyTexture, so the new
                // material shows its own values.
                renderer.SetPropertyBlock(null, i);
            }
            renderer.sharedMaterials = materials;
        }
    }

    public void RestoreSharedMaterials()
    {
        if (sharedMaterials == null)
        {
            return;
        }
        BindRenderers();
        for (int rendererIndex = 0; rendererIndex < targetRenderers.Length; ++rendererIndex)
        {
            Renderer renderer = targetRenderers[rendererIndex];
            // Renderers that were null when the snapshot was taken have no saved array and are
            // left as they are.
            if (renderer == null || rendererIndex >= sharedMaterials.Length
                || sharedMaterials[rendererIndex] == null)
            {
                continue;
            }
            renderer.sharedMaterials = sharedMaterials[rendererIndex];
            for (int i = 0; i < sharedMaterials[rendererIndex].Length; ++i)
            {
                renderer.SetPropertyBlock(null, i);
            }
        }
    }

    private void CacheSharedMaterials()
    {
        if (sharedMaterials != null)
        {
            return;
        }
        sharedMaterials = new Material[targetRenderers.Length][];
        for (int i = 0; i < targetRenderers.Length; ++i)
        {
            if (targetRenderers[i] == null)
            {
                continue;
            }
            sharedMaterials[i] = (Material[])targetRenderers[i].sharedMaterials.Clone();
        }
    }

    public void ApplyTexture(Texture2D eyeTexture)
    {
        if (eyeTexture == null)
        {
            return;
        }

        // Created here as well as in Awake because this can be called before the object has first
        // been activated.
        if (propertyBlock == null)
        {
            propertyBlock = new MaterialPropertyBlock();
        }

        BindRenderers();
        foreach (Renderer renderer in targetRenderers)
        {
            if (renderer == null)
            {
                continue;
            }
            Material[] materials = renderer.sharedMaterials;
            for (int i = 0; i < materials.Length; ++i)
            {
                // Reading the slot's current block first keeps its other overrides; only _BaseMap
                // is replaced.
                propertyBlock.Clear();
                renderer.GetPropertyBlock(propertyBlock, i);
                propertyBlock.SetTexture(BaseMap, eyeTexture);
                renderer.SetPropertyBlock(propertyBlock, i);
            }
        }
    }

    private void BindRenderers()
    {
        if (targetRenderers == null || targetRenderers.Length == 0)
        {
            targetRenderers = GetComponentsInChildren<Renderer>(true);
        }
    }
}
