/*
 * Constant appearance defaults and per-race index rules, with helpers that force incoming values
 * into supported ranges. PlayerAppearanceDefaults clamps body scale and gender.
 * DemonkinAppearanceRules first checks the race code, then rewrites skin, horn style and horn
 * layout by reference to fit that race, using SkinOptionCount for each race's skin range.
 */
using UnityEngine;

namespace quaviNix
{
    public static class PlayerAppearanceDefaults
    {
        public const int MaleGender = 0;
        public const int FemaleGender = 1;
        public const int DefaultGender = MaleGender;
        public const int DefaultSkinToneIndex = 3;
        public const int DefaultHairStyleIndex = 1;
        public const int DefaultFacialHairIndex = 0;
        public const int DefaultHairColorIndex = 1;
        public const int DefaultEyeColorIndex = 0;

        public const float DefaultBodyScale = 1f;
        public const float MinimumBodyScale = 0.95f;
        public const float MaximumBodyScale = 1.05f;

        public static float NormalizeBodyScale(float value)
        {
            // NaN and infinity fall back to the default of 1 instead of being clamped.
            if (float.IsNaN(value) || float.IsInfinity(value))
                return DefaultBodyScale;

            float clamped = Mathf.Clamp(
                value,
                MinimumBodyScale,
                MaximumBodyScale);
            // Clamps first, then rounds to two decimals: 0.9 becomes 0.95, and 1.0349 becomes
            // 1.03.
            return Mathf.Round(clamped * 100f) / 100f;
        }

        public static int NormalizeGender(int value)
        {
            // Anything below 0 becomes male and anything above 1 becomes female.
            return Mathf.Clamp(value, MaleGender, FemaleGender);
        }
    }

    public static class DemonkinAppearanceRules
    {
        public const int Human = 0;
        public const int Demonkin = 1;
        public const int Dragonkin = 2;
        public const int Revenant = 3;
        public const int Stoneborn = 4;
        public const int SkinCount = 7;

        public const int LayoutDouble = 0;
        public const int LayoutLeft = 1;
        public const int LayoutRight = 2;
        public const int LayoutCentre = 3;
        public const int MaxHornStyles = 16;

        public static bool IsHorned(int race)
        {
            return race == Demonkin || race == Dragonkin;
        }

        public static bool TrySanitize(
            ref int race,
            ref int demonSkinIndex,
            ref int hornStyleIndex,
            ref int hornLayout)
        {
            // For an unknown race code it returns false and leaves the other three values
            // untouched.
            if (race != Human && race != Demonkin && race != Dragonkin
                && race != Revenant && race != Stoneborn)
                return false;

            // Humans get no demon skin and no horns, so all three values are reset.
            if (race == Human)
            {
                demonSkinIndex = 0;
                hornStyleIndex = 0;
                hornLayout = LayoutDouble;
                return true;
            }

            // Revenant and Stoneborn lose their horn settings but keep a skin index, which is
            // clamped below.
            if (race == Revenant || race == Stoneborn)
            {
                hornStyleIndex = 0;
                hornLayout = LayoutDouble;
            }

            // Dragonkin has 9 options, so a skin index of 12 becomes 8.
            demonSkinIndex = Mathf.Clamp(
                demonSkinIndex,
                0,
                SkinOptionCount(race) - 1);
            hornStyleIndex = Mathf.Clamp(
                hornStyleIndex,
                0,
                MaxHornStyles - 1);

            // Any unrecognised layout code falls back to double.
            if (hornLayout != LayoutLeft
                && hornLayout != LayoutRight
                && hornLayout != LayoutCentre)
                hornLayout = LayoutDouble;

            return true;
        }

        public static int SkinOptionCount(int race)
        {
            if (race == Demonkin)
                return 10;
            if (race == Dragonkin)
                return 9;
            if (race == Revenant || race == Stoneborn)
                return 3;
            // Human and any other code get a single option.
            return 1;
        }
    }

}
