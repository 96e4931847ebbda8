/*
 * Holds one glow tier's look as an inspector-editable value: colours, intensity, fresnel power,
 * fill, flow and shimmer, plus an accent layer. The HDR colour fields accept values above one, and
 * fill and flowStrength are limited to [0, 1] in the inspector.
 */
using UnityEngine;

namespace ElriTec
{
    [System.Serializable]
    public struct WTWeaponGlowTierSettings
    {
        public WTWeaponGlowTier tier;
        [ColorUsage(true, true)]
        public Color color;
        [ColorUsage(true, true)]
        public Color edgeColor;
        [ColorUsage(true, true)]
        public Color sheenColor;
        public float intensity;
        public float fresnelPower;
        [Range(0f, 1f)]
        public float fill;
        [ColorUsage(true, true)]
        public Color accentColor;
        public float accentIntensity;
        public float accentFresnelPower;
        [Range(0f, 1f)]
        public float flowStrength;
        public float shimmerStrength;
        public float shimmerSpeed;
        /// <summary>
        /// Sets the accent layer to off (clear colour, zero intensity) with a default fresnel power
        /// of 4, so callers set accent fields separately when they need them.
        /// </summary>
        public static WTWeaponGlowTierSettings Make(WTWeaponGlowTier tier, Color color, Color edgeColor,
            Color sheenColor, float intensity, float fresnel, float fill, float flowStrength,
            float shimmerStrength, float shimmerSpeed)
        {
            return new WTWeaponGlowTierSettings
            {
                tier = tier, color = color, edgeColor = edgeColor, sheenColor = sheenColor,
                intensity = intensity, fresnelPower = fresnel, fill = fill,
                flowStrength = flowStrength, shimmerStrength = shimmerStrength,
                shimmerSpeed = shimmerSpeed, accentColor = Color.clear,
                accentIntensity = 0f, accentFresnelPower = 4f
            };
        }
    }
}
