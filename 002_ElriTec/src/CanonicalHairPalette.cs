/*
 * Asset listing the hair colours offered at character creation, each with an id, display name and
 * tint colour.
 */
using System;
using UnityEngine;

[CreateAssetMenuAttribute(menuName = "MMORPG/Characters/Canonical Hair Palette")]
public sealed class CanonicalHairPalette : ScriptableObject
{
    [Serializable]
    public struct HairColour
    {
        public string id;
        public string displayName;
        public Color color;
    }

    public HairColour[] colours;
}
