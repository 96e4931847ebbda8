/*
 * Maps a player base class to one of three fixed armour sets (heavy, medium or light) and loads
 * those items from Resources for the character-creation preview. Two classes share each set. An
 * asset that fails to load is logged and left out, so callers get only the items that loaded, in
 * catalogue order.
 */
using quaviNix;
using UnityEngine;
using UnityEngine.UI;

public static class CreationArmourCatalog
{
    /// <summary>
    /// Paths are relative to a Resources folder with no file extension, as Resources.Load requires.
    /// Their order here is the order of the returned array.
    /// </summary>
    private static readonly string[] Heavy =
    {
        "Items/Equipment/Armor/Heavy/D1/D1_Heavy_Helmet",
        "Items/Equipment/Armor/Heavy/D1/D1_Heavy_Shoulders",
        "Items/Equipment/Armor/Heavy/D1/D1_Heavy_Chest",
        "Items/Equipment/Armor/Heavy/D1/D1_Heavy_Hands",
        "Items/Equipment/Armor/Heavy/D1/D1_Heavy_Legs",
        "Items/Equipment/Armor/Heavy/D1/D1_Heavy_Feet"
    };

    private static readonly string[] Medium =
    {
        "Items/Equipment/Armor/Medium/D1/D1_Medium_Helmet",
        "Items/Equipment/Armor/Medium/D1/D1_Medium_Shoulders",
        "Items/Equipment/Armor/Medium/D1/D1_Medium_Chest",
        "Items/Equipment/Armor/Medium/D1/D1_Medium_Gloves",
        "Items/Equipment/Armor/Medium/D1/D1_Medium_Pants",
        "Items/Equipment/Armor/Medium/D1/D1_Medium_Boots"
    };

    private static readonly string[] Light =
    {
        "Items/Equipment/Armor/Light/D1/D1_Light_Helmet",
        "Items/Equipment/Armor/Light/D1/D1_Light_Shoulders",
        "Items/Equipment/Armor/Light/D1/D1_Light_Chest",
        "Items/Equipment/Armor/Light/D1/D1_Light_Gloves",
        "Items/Equipment/Armor/Light/D1/D1_Light_Pants",
        "Items/Equipment/Armor/Light/D1/D1_Light_Boots"
    };

    public static EquipmentItem[] For(PlayerBaseClass baseClass)
    {
        string[] paths;
        switch (baseClass)
        {
            case PlayerBaseClass.Warrior:
            case PlayerBaseClass.Bloodbound:
                paths = Heavy;
                break;
            case PlayerBaseClass.Acolyte:
            case PlayerBaseClass.Scout:
                paths = Medium;
                break;
            case PlayerBaseClass.Rogue:
            case PlayerBaseClass.Mage:
                paths = Light;
                break;
            // Any class not listed, such as an unknown value, gets an empty array rather than
            // null.
            default:
                return System.Array.Empty<EquipmentItem>();
        }

        EquipmentItem[] gear = new EquipmentItem[paths.Length];
        int count = 0;
        for (int i = 0; i < paths.Length; ++i)
        {
            EquipmentItem item = Resources.Load<EquipmentItem>(paths[i]);
            // A failed load only logs a warning. Because count then falls behind i, loaded items
            // are packed to the front with no gaps.
            if (item == null)
            {
                Debug.LogWarning("Character creation armour preview is missing " + paths[i]);
                continue;
            }
            gear[count] = item;
            ++count;
        }

        // Example: if one of six paths fails, count is 5 and the first five slots are copied into
        // a five-element array, so no null entries reach the caller.
        if (count == gear.Length) return gear;
        EquipmentItem[] complete = new EquipmentItem[count];
        for (int i = 0; i < count; ++i) complete[i] = gear[i];
        return complete;
    }
}
