/*
 * Holds fixed reward tables: a gold range for each normal-monster level from 1 to 20, and a
 * catalog of ten starter enemies with their XP, gold ranges and shared drop chances. The catalog's
 * five per-enemy arrays are parallel, so one index from TryGetIndex reads the same enemy in each.
 * WTMonsterRewardRules calls IsLiveStarterMonster to keep these enemies from falling back to
 * package rewards.
 */
namespace quaviNix
{
    public static class WTNormalMonsterCurrencyLadder
    {
        // Gold ranges for authored normal-enemy levels 1–20.
        public static readonly int[] GoldMinimums =
        {
            21, 24, 26, 28, 31,
            33, 35, 42, 55, 68,
            81, 94, 107, 120, 134,
            146, 160, 212, 287, 399
        };

        /// <summary>
        /// Parallel to GoldMinimums, and each maximum is at least its minimum.
        /// </summary>
        public static readonly int[] GoldMaximums =
        {
            34, 36, 40, 43, 46,
            50, 53, 70, 83, 96,
            109, 122, 135, 148, 162,
            174, 188, 254, 329, 441
        };

        /// <summary>
        /// Levels outside 1 to the table length return false with a range of 0 to 0. Example: level
        /// 8 reads index 7 and gives 42 to 70.
        /// </summary>
        public static bool TryGetRange(int monsterLevel, out int minimum, out int maximum)
        {
            if (monsterLevel < 1 || monsterLevel > GoldMinimums.Length)
            {
                minimum = 0;
                maximum = 0;
                return false;
            }
            int index = monsterLevel - 1;
            minimum = GoldMinimums[index];
            maximum = GoldMaximums[index];
            return true;
        }
    }

    // The starter directory recognizes either the prefab name or the display
    // label, with or without the `(Clone)` suffix. Only the ten listed enemies qualify.
    public static class WTStarterCombatRewardCatalog
    {
        /// <summary>
        /// Shared by every starter enemy; only XP and the gold ranges differ by index.
        /// </summary>
        public const float GoldChance = 0.75f;
        public const float HealthPotionChance = 0.027f;
        public const float ManaPotionChance = 0.027f;
        public const float StandardEquipmentChance = 0.03f;

        /// <summary>
        /// Order matters: entry i here, in DisplayNames, in Experience and in both gold arrays all
        /// describe the same enemy.
        /// </summary>
        public static readonly string[] PrefabNames =
        {
            "Green_Clover", "Dandelion_Monster", "Carnivorous_Plant", "Pumpkin_Monster", "Pumpkin_Creature",
            "Corn_Monster", "Monster_Egg", "Haunted_Sunflower", "Plant_Creature", "Tree_Stump"
        };

        public static readonly string[] DisplayNames =
        {
            "Wild Rabbit", "Dandelion Monster", "Carnivorous Plant", "Pumpkin Monster", "Pumpkin Creature",
            "Corn Monster", "Monster Egg", "Haunted Sunflower", "Plant Creature", "Tree Stump"
        };

        public static readonly long[] Experience =
        {
            9L, 14L, 16L, 25L, 34L, 48L, 42L, 65L, 84L, 90L
        };

        public static readonly int[] GoldMinimums =
        {
            30, 34, 37, 40, 44, 47, 50, 60, 79, 97
        };

        public static readonly int[] GoldMaximums =
        {
            48, 52, 57, 62, 66, 71, 76, 100, 119, 137
        };

        public static bool TryGetIndex(string monsterName, out int index)
        {
            index = -1;
            if (string.IsNullOrEmpty(monsterName)) return false;

            // Unity gives instantiated copies a (Clone) suffix. TrimEnd also removes a space
            // before that suffix, so "Tree_Stump (Clone)" becomes "Tree_Stump". Only a trailing
            // suffix is stripped, and matching is case-sensitive.
            const string cloneSuffix = "(Clone)";
            string normalized = monsterName.EndsWith(cloneSuffix, System.StringComparison.Ordinal)
                ? monsterName.Substring(0, monsterName.Length - cloneSuffix.Length).TrimEnd()
                : monsterName;

            for (int i = 0; i < PrefabNames.Length; ++i)
            {
                if (string.Equals(normalized, PrefabNames[i], System.StringComparison.Ordinal) ||
                    string.Equals(normalized, DisplayNames[i], System.StringComparison.Ordinal))
                {
                    index = i;
                    return true;
                }
            }
            return false;
        }

        public static bool IsLiveStarterMonster(string monsterName)
        {
            int ignored;
            return TryGetIndex(monsterName, out ignored);
        }

        public static bool IsLiveStarterMonster(Monster monster)
        {
            int ignored;
            return monster != null && TryGetIndex(monster.name, out ignored);
        }

        /// <summary>
        /// Example: "Tree_Stump(Clone)" maps to index 9 and yields 90 XP, a chance of 0.75 and gold
        /// from 97 to 137. Unknown names return false with every output set to zero.
        /// </summary>
        public static bool TryGetReward(
            string monsterName, out long experience, out float goldChance,
            out int goldMinimum, out int goldMaximum)
        {
            int index;
            if (!TryGetIndex(monsterName, out index))
            {
                experience = 0L;
                goldChance = 0f;
                goldMinimum = 0;
                goldMaximum = 0;
                return false;
            }

            experience = Experience[index];
            goldChance = GoldChance;
            goldMinimum = GoldMinimums[index];
            goldMaximum = GoldMaximums[index];
            return true;
        }
    }
}
