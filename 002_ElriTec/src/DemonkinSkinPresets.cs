using UnityEngine;

/// <summary>
/// Demon skin tones.
/// </summary>
public static class DemonkinSkinPresets
{
    // Display-name keys resolved by the client UI (id = index).
    public static readonly string[] NameKeys =
    {
        "ui.demon_skin.ember", "ui.demon_skin.crimson", "ui.demon_skin.ash",
        "ui.demon_skin.slate", "ui.demon_skin.violet", "ui.demon_skin.charcoal",
        "ui.demon_skin.bone",
        "ui.demon_skin.infernal_crimson", "ui.demon_skin.ashfire", "ui.demon_skin.abyssal_violet"
    };

    /// <summary>
    /// Entry i is the tint for NameKeys[i]. ColorAt clamps indices past the last entry.
    /// </summary>
    public static readonly Color[] Colors =
    {
        new Color(0.50f, 0.24f, 0.20f), // ember
        new Color(0.48f, 0.18f, 0.20f), // crimson
        new Color(0.50f, 0.48f, 0.46f), // ash
        new Color(0.42f, 0.50f, 0.62f), // slate
        new Color(0.50f, 0.36f, 0.58f), // violet
        new Color(0.30f, 0.28f, 0.27f), // charcoal
        new Color(0.55f, 0.51f, 0.46f),  // bone
    };

    public static Color ColorAt(int index)
    {
        // With no colours, white is returned instead of indexing an empty array.
        if (Colors.Length == 0) return Color.white;
        // Example: ColorAt(-1) gives ember and ColorAt(20) gives bone.
        return Colors[Mathf.Clamp(index, 0, Colors.Length - 1)];
    }
}
