/*
 * Level-scaled value formulas. Linear kinds add bonusPerLevel once for each level above 1.
 * Exponential kinds multiply by baseValue raised to level minus 1, so level 1 yields the base
 * value or the multiplier.
 */
using System;
using UnityEngine;

namespace quaviNix
{
    // linear bonus
    [Serializable]
    public struct LinearInt
    {
        public int baseValue;
        public int bonusPerLevel;
        /// <summary>
        /// Example: baseValue 10, bonusPerLevel 5 and level 3 give 5*2+10 = 20.
        /// </summary>
        public int Get(int level) { return bonusPerLevel * (level - 1) + baseValue; }
    }

    [Serializable]
    public struct LinearLong
    {
        public long baseValue;
        public long bonusPerLevel;
        public long Get(int level) { return bonusPerLevel * (level - 1) + baseValue; }
    }

    [Serializable]
    public struct LinearFloat
    {
        public float baseValue;
        public float bonusPerLevel;
        public float Get(int level) { return bonusPerLevel * (level - 1) + baseValue; }
    }

    // exponential bonus

    [Serializable]
    public struct ExponentialInt
    {
        public int multiplier;
        public float baseValue;
        /// <summary>
        /// Convert.ToInt32 rounds the float product to the nearest integer instead of truncating
        /// it; for example, multiplier 10, baseValue 1.15 and level 3 give 13.225, which becomes
        /// 13.
        /// </summary>
        public int Get(int level) { return Convert.ToInt32(multiplier * Mathf.Pow(baseValue, level - 1)); }
    }

    [Serializable]
    public struct ExponentialLong
    {
        public long multiplier;
        public float baseValue;
        public long Get(int level) { return Convert.ToInt64(multiplier * Mathf.Pow(baseValue, level - 1)); }
    }

    [Serializable]
    public struct ExponentialFloat
    {
        public float multiplier;
        public float baseValue;
        public float Get(int level) { return multiplier * Mathf.Pow(baseValue, level - 1); }
    }
}
