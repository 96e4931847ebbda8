/*
 * Resolves race-specific skin and eye materials from one RacialSkinCatalog asset loaded from
 * Resources, and gives localization keys for their option names. Races are plain integers. Races 3
 * and 4 use the revenant and stoneborn sets for every skin index, while race 1 uses the demonkin
 * set only from skin index 7 onward. Skin lookups index a per-race variant array and pick the
 * male, female body or female head material. Eye options past the six shared ones map to two fixed
 * materials per race. Lookups return null or false instead of throwing when the asset, entry or
 * material is absent.
 */
using System;
using UnityEngine;

public sealed class RacialSkinCatalog : ScriptableObject
{
    /// <summary>
    /// Variant arrays default to empty, so a new asset never yields a null array.
    /// </summary>
    public RacialSkinVariant[] revenant = Array.Empty<RacialSkinVariant>();
    public Material revenantVoidBlack;
    public Material revenantDeadWhite;

    public RacialSkinVariant[] stoneborn = Array.Empty<RacialSkinVariant>();
    public Material stonebornEmeraldCore;
    public Material stonebornSapphireCore;

    public RacialSkinVariant[] demonkin = Array.Empty<RacialSkinVariant>();
    public Material demonkinInfernalRed;
    public Material demonkinInfernalViolet;
}

[Serializable]
public sealed class RacialSkinVariant
{
    public Material male;
    public Material femaleBody;
    public Material femaleHead;
}

public static class RacialSkinLibrary
{
    public static readonly string[] RevenantNameKeys =
    {
        "ui.revenant_skin.pale_rot",
        "ui.revenant_skin.ashen_decay",
        "ui.revenant_skin.gravebound"
    };

    public static readonly string[] StonebornNameKeys =
    {
        "ui.stoneborn_skin.weathered_granite",
        "ui.stoneborn_skin.dark_slate",
        "ui.stoneborn_skin.ancient_sandstone"
    };

    /// <summary>
    /// For race 1, skin indices below this are not painted, and index 7 maps to demonkin[0].
    /// </summary>
    public const int PaintedDemonkinStart = 7;

    public static bool UsesPaintedHumanoidSkin(int race, int skinIndex)
    {
        if (race == 3 || race == 4) return true;
        return race == 1 && skinIndex >= PaintedDemonkinStart;
    }

    public static Material MaterialFor(int race, int skinIndex,
        PlayerAppearance.SkinSlot.MaterialSource source)
    {
        EnsureLoaded();
        if (catalog == null) return null;

        RacialSkinVariant[] variants = VariantsFor(race);
        if (variants == null || variants.Length == 0) return null;

        // Demonkin indices are shifted: skinIndex 8 becomes variant 1, and anything below 7 goes
        // negative and returns null.
        int variantIndex = race == 1 ? skinIndex - PaintedDemonkinStart : skinIndex;
        if (variantIndex < 0 || variantIndex >= variants.Length) return null;

        RacialSkinVariant variant = variants[variantIndex];
        if (variant == null) return null;
        // Any source other than FemaleBody or FemaleHead falls through to the male material.
        return source == PlayerAppearance.SkinSlot.MaterialSource.FemaleBody
            ? variant.femaleBody
            : source == PlayerAppearance.SkinSlot.MaterialSource.FemaleHead
                ? variant.femaleHead
                : variant.male;
    }

    /// <summary>
    /// Caches the asset in a static field. A failed load leaves it null, so the next call tries
    /// again.
    /// </summary>
    public static void EnsureLoaded()
    {
        if (catalog == null)
            catalog = Resources.Load<RacialSkinCatalog>(ResourcePath);
    }

    private const string ResourcePath =
        "Characters/RacialSkins/RacialSkinCatalog";
    private static RacialSkinCatalog catalog;

    private static RacialSkinVariant[] VariantsFor(int race)
    {
        if (race == 3) return catalog.revenant;
        if (race == 4) return catalog.stoneborn;
        if (race == 1) return catalog.demonkin;
        return null;
    }
}

public static class RacialEyeLibrary
{
    public const int HumanEyeCount = 6;

    public static int OptionCount(int race)
    {
        switch (race)
        {
            case 3:
            case 4:
            case 1:
                return 8;
            default:
                return HumanEyeCount;
        }
    }

    public static string NameKey(int race, int eyeIndex)
    {
        // Indices 0–5 are shared human eyes with no racial key. Index 6 picks the first racial
        // colour, and every higher index picks the second.
        int localIndex = eyeIndex - HumanEyeCount;
        if (localIndex < 0) return null;
        if (race == 3)
            return localIndex == 0 ? "ui.eye.void_black" : "ui.eye.dead_white";
        if (race == 4)
            return localIndex == 0 ? "ui.eye.emerald_core" : "ui.eye.sapphire_core";
        if (race == 1)
            return localIndex == 0 ? "ui.eye.infernal_red" : "ui.eye.infernal_violet";
        return null;
    }

    public static bool TryGetMaterial(int race, int eyeIndex, out Material material)
    {
        material = null;
        RacialSkinLibrary.EnsureLoaded();
        RacialSkinCatalog catalog = Resources.Load<RacialSkinCatalog>(
            "Characters/RacialSkins/RacialSkinCatalog");
        if (catalog == null || eyeIndex < HumanEyeCount) return false;

        int localIndex = eyeIndex - HumanEyeCount;
        if (race == 3)
            material = localIndex == 0 ? catalog.revenantVoidBlack : catalog.revenantDeadWhite;
        else if (race == 4)
            material = localIndex == 0 ? catalog.stonebornEmeraldCore : catalog.stonebornSapphireCore;
        else if (race == 1)
            material = localIndex == 0 ? catalog.demonkinInfernalRed : catalog.demonkinInfernalViolet;

        // True only when the race is 1, 3 or 4, the eye index is 6 or more, and the chosen
        // material slot is assigned.
        return material != null;
    }
}
