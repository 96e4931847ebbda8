/*
 * Serves dragonkin skin materials from one DragonkinSkinSet loaded lazily from Resources, picking
 * the female head, female body or, for any other source, male body array and clamping the skin
 * index into it.
 */
using UnityEngine;

/// <summary>
/// The dragonkin skin tones, backed by the material set loaded from
/// Resources/Characters/Dragonkin/DragonkinSkinSet.
/// </summary>
public static class DragonkinSkinLibrary
{
    // Display-name keys resolved by the client UI (id = index).
    public static readonly string[] NameKeys =
    {
        "ui.dragon_skin.red", "ui.dragon_skin.green", "ui.dragon_skin.blue",
        "ui.dragon_skin.charcoal", "ui.dragon_skin.bronze", "ui.dragon_skin.bone",
        "ui.dragon_skin.purple", "ui.dragon_skin.ancient_obsidian",
        "ui.dragon_skin.pale_moonstone"
    };

    private static DragonkinSkinSet set;

    public static int Count
    {
        get
        {
            EnsureLoaded();
            // The count is the male body array length capped by the number of name keys, or 7 when
            // the set or array is missing; for example 12 male materials and 9 keys give 9.
            return Mathf.Min(set != null && set.maleBody != null ? set.maleBody.Length : 7, NameKeys.Length);
        }
    }

    public static void EnsureLoaded()
    {
        // A failed load leaves the field null, so the next call tries again.
        if (set == null)
            set = Resources.Load<DragonkinSkinSet>("Characters/Dragonkin/DragonkinSkinSet");
    }

    public static Material MaterialFor(int index, PlayerAppearance.SkinSlot.MaterialSource source)
    {
        EnsureLoaded();
        if (set == null) return null;
        Material[] options = source == PlayerAppearance.SkinSlot.MaterialSource.FemaleHead ? set.femaleHead
            : source == PlayerAppearance.SkinSlot.MaterialSource.FemaleBody ? set.femaleBody : set.maleBody;
        if (options == null || options.Length == 0) return null;
        return options[Mathf.Clamp(index, 0, options.Length - 1)];
    }
}
