using System;
using UnityEngine;

/// <summary>
/// The dragonkin skin material options (one per skin colour) for the male body,
/// female body and female head.
/// </summary>
public sealed class DragonkinSkinSet : ScriptableObject
{
    /// <summary>
    /// Entry i of each array belongs to the same skin colour index.
    /// </summary>
    public Material[] maleBody = Array.Empty<Material>();
    public Material[] femaleBody = Array.Empty<Material>();
    public Material[] femaleHead = Array.Empty<Material>();
}
