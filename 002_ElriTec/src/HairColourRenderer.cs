/*
 * Tints hair by writing one colour into _BaseColor of a property block on every material slot of
 * the target renderers, so the shared materials are never edited; with none assigned, all child
 * renderers, inactive included, are used.
 */
using System;
using UnityEngine;

/// <summary>
/// Applies one palette color to hair through a material property block,
/// preserving the shared prefab materials.
/// </summary>
[DisallowMultipleComponent]
public sealed class HairColourRenderer : MonoBehaviour
{
    private static readonly int BaseColor = Shader.PropertyToID("_BaseColor");

    [SerializeField] private Renderer[] targetRenderers = Array.Empty<Renderer>();
    private MaterialPropertyBlock propertyBlock;

    private void Awake()
    {
        BindRenderers();
        propertyBlock = new MaterialPropertyBlock();
    }

    public void ApplyColor(Color color)
    {
        // Created lazily as well as in Awake so a call made before the object first activates
        // still works.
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
                propertyBlock.Clear();
                // Starting from the slot's existing block keeps other per-slot overrides and
                // changes only the colour.
                renderer.GetPropertyBlock(propertyBlock, i);
                propertyBlock.SetColor(BaseColor, color);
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
