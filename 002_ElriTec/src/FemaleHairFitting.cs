using System;
using UnityEngine;

/// <summary>
/// Local pose (position / Euler angles / scale) of one female hair style
/// relative to the bone it is attached to.
/// </summary>
[Serializable]
public struct HairFit
{
    public Vector3 position;
    public Vector3 euler;
    public Vector3 scale;

    /// <summary>
    /// Fallback pose for styles that were never fitted: slightly raised, moved back 0.025, and
    /// scaled to 0.8.
    /// </summary>
    public static HairFit Baseline => new HairFit
    {
        position = new Vector3(0f, 0.012f, -0.025f),
        euler = Vector3.zero,
        scale = new Vector3(0.8f, 0.8f, 0.8f)
    };

    /// <summary>
    /// Zero scale marks a slot that was never fitted, because a fitted pose never stores it.
    /// </summary>
    public bool IsUnset => scale == Vector3.zero;

    public void Apply(Transform hair)
    {
        hair.localPosition = position;
        hair.localRotation = Quaternion.Euler(euler);
        // Unit scale keeps an unset pose from collapsing the hair to nothing.
        hair.localScale = IsUnset ? Vector3.one : scale;
    }

    public static HairFit FromTransform(Transform hair)
    {
        return new HairFit
        {
            position = hair.localPosition,
            euler = hair.localEulerAngles,
            scale = hair.localScale == Vector3.zero ? Vector3.one : hair.localScale
        };
    }
}

/// <summary>
/// The female-hair fitting asset: one pose per style, in the order of
/// <see cref="StyleIds"/>.
/// </summary>
[CreateAssetMenu(menuName = "Wandering Tales/Female Hair Fitting",
    fileName = "FemaleHairFitting")]
public sealed class FemaleHairFittingAsset : ScriptableObject
{
    public const int StyleCount = 5;
    public const string ResourcePath = "Characters/FemaleHair/FemaleHairFitting";

    public static readonly string[] StyleIds = new string[]
    {
        "WT_Hair_F_01_Brown", "WT_Hair_F_02_Waves", "WT_Hair_F_03_Bob",
        "WT_Hair_F_04_Long", "WT_Hair_F_05_Short"
    };

    /// <summary>
    /// Index i holds the pose for StyleIds[i]; StyleCount and StyleIds must stay the same length.
    /// </summary>
    public HairFit[] styles = new HairFit[StyleCount];

    public void Ensure()
    {
        // A wrong-length array is rebuilt to StyleCount. Fitted entries are kept by index, and
        // missing or unset ones get Baseline.
        if (styles == null || styles.Length != StyleCount)
        {
            var fresh = new HairFit[StyleCount];
            for (int i = 0; i < StyleCount; i++)
                fresh[i] = styles != null && i < styles.Length && !styles[i].IsUnset
                    ? styles[i] : HairFit.Baseline;
            styles = fresh;
            return;
        }
        // Ensure fills unset slots in the asset itself, not only in a copy.
        for (int i = 0; i < StyleCount; i++)
            if (styles[i].IsUnset) styles[i] = HairFit.Baseline;
    }

    public HairFit[] CopyStyles()
    {
        Ensure();
        // Callers get a copy, so their edits never reach the asset.
        return (HairFit[])styles.Clone();
    }
}

/// <summary>
/// Runtime access to the female-hair fitting asset.
/// </summary>
public static class FemaleHairFittingLibrary
{
    private static FemaleHairFittingAsset asset;

    public static FemaleHairFittingAsset Asset
    {
        get
        {
            // Retries the load on every access while the asset is missing.
            if (asset == null)
                asset = Resources.Load<FemaleHairFittingAsset>(FemaleHairFittingAsset.ResourcePath);
            return asset;
        }
    }

    public static void ClearCachedAsset()
    {
        // Forces the next Asset access to load again from Resources.
        asset = null;
    }

    /// <summary>
    /// Matches a hair prefab name to its style slot by id prefix.
    /// -1 for any name no style id prefixes.
    /// </summary>
    public static int IndexFor(string objectName)
    {
        if (string.IsNullOrEmpty(objectName))
        {
            return -1;
        }
        for (int i = 0; i < FemaleHairFittingAsset.StyleIds.Length; i++)
        {
            // First prefix match wins, so instance names with a suffix such as "(Clone)" still
            // match. No style id may be a prefix of a later one.
            if (objectName.StartsWith(FemaleHairFittingAsset.StyleIds[i]))
            {
                return i;
            }
        }
        return -1;
    }

    /// <summary>
    /// Applies the stored pose for a hair object whose name matches a style.
    /// Returns false when no asset is loaded or the name matches no style.
    /// </summary>
    public static bool TryApply(string objectName, Transform hair)
    {
        var asset = Asset;
        int index = IndexFor(objectName);
        if (asset == null || hair == null || index < 0)
        {
            return false;
        }
        // Ensure runs before indexing so that styles has StyleCount entries for any index IndexFor
        // returns.
        asset.Ensure();
        asset.styles[index].Apply(hair);
        return true;
    }
}
