/*
 * Asset listing the hair styles offered at character creation; each pairs an id and display name
 * with a wearable prefab posed by CanonicalHairAttachment.
 */
using System;
using UnityEngine;

[CreateAssetMenuAttribute(menuName = "MMORPG/Characters/Canonical Hair Style Palette", fileName = "CanonicalHairStylePalette")]
public sealed class CanonicalHairStylePalette : ScriptableObject
{
    [Serializable]
    public struct HairStyle
    {
        public string id;
        public string displayName;
        public CanonicalHairAttachment wearablePrefab;
    }

    public HairStyle[] styles;
}
