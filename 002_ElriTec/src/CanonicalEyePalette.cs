using System;
using UnityEngine;

/// <summary>
/// Eye colour options for character creation.
/// </summary>
[CreateAssetMenu(menuName = "MMORPG/Characters/Canonical Eye Palette")]
public sealed class CanonicalEyePalette : ScriptableObject
{
    /// <summary>
    /// One selectable eye option; EyeColourRenderer.ApplyTexture ignores a null eyeTexture.
    /// </summary>
    [Serializable]
    public struct EyeColour
    {
        public string id;
        public string displayName;
        public Texture2D eyeTexture;
    }

    public EyeColour[] colours;
}
