/*
 * Asset listing the skin tones offered at character creation, each carrying a colour plus separate
 * materials for the male body and for the female body and head.
 */
using System;
using UnityEngine;

[CreateAssetMenu(menuName = "MMORPG/Characters/Canonical Skin Palette")]
public sealed class CanonicalSkinPalette : ScriptableObject
{
    [Serializable]
    public struct SkinTone
    {
        public string id;
        public string displayName;
        public Color skinColor;
        public Material maleMaterial;
        public Material femaleBodyMaterial;
        public Material femaleHeadMaterial;
    }

    public SkinTone[] tones;
}
