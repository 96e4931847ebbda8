/*
 * Asset listing the facial hair styles offered at character creation; each entry pairs an id and
 * display name with a wearable attachment prefab.
 */
using System;
using UnityEngine;

[CreateAssetMenu(menuName = "MMORPG/Characters/Canonical Facial Hair Palette", fileName = "CanonicalFacialHairPalette")]
public sealed class CanonicalFacialHairPalette : ScriptableObject
{
    [Serializable]
    public struct FacialHairStyle
    {
        public string id;
        public string displayName;
        public CanonicalHairAttachment wearablePrefab;
    }

    public FacialHairStyle[] styles;
}
