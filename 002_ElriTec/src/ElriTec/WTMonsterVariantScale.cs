using System.Collections.Generic;
using quaviNix;
using UnityEngine;

namespace ElriTec
{
    // Size and tint per spawn reward tier: champions 1.75× in rose, giants
    // scaled per prefab in violet.
    public static class WTMonsterVariantScale
    {
        public const float Champion = 1.75f;
        public const float Giant = 5f;

        public static readonly Color ChampionTint = new Color(0.78f, 0.42f, 0.58f, 1f);
        public static readonly Color GiantTint = new Color(0.48f, 0.22f, 0.55f, 1f);

        // The prefabs that take tier presentation, with their giant scale.
        private static readonly Dictionary<string, float> GiantScale = new Dictionary<string, float>
        {
            { "Meadow_Rat", Giant }, { "Woodland_Fox", Giant }, { "Grey_Wolf", Giant },
            { "Blackwood_Wolf", Giant }, { "Grass_Snake", Giant }, { "Marsh_Slime", Giant },
            { "Swamp_Hopper", Giant }, { "Bristle_Beetle", Giant }, { "Stag_Beetle", Giant },
            { "Green_Clover", 3.3f }, { "Swamp_Crawler", 2.6f },
            { "Karakurt", 3.1f }, { "Cross_Spider", 2.7f }, { "Tarantula", 2.4f },
            { "Lizardman_Scout", 2.7f }, { "Lizardman_Warrior", 2.7f },
            { "Lizardman_Archer", 2.7f }, { "Lizardman_Berserker", 2.7f },
            { "Lizardman_Shaman", 2.7f }, { "Lizardman_Guard", 2.7f },
        };

        public static string PrefabName(string objectName)
        {
            // Spawned clones append "(Clone)" to the prefab name.
            if (string.IsNullOrEmpty(objectName)) return "";
            // Ordinal search, so the cut does not depend on culture; "Grey_Wolf(Clone)" becomes
            // "Grey_Wolf".
            int clone = objectName.IndexOf("(Clone)", System.StringComparison.Ordinal);
            if (clone >= 0) objectName = objectName.Substring(0, clone);
            return objectName.Trim();
        }

        public static bool IsProductionPrefab(string objectName)
        {
            return GiantScale.ContainsKey(PrefabName(objectName));
        }

        // Normal keeps 1.0. Champions use 1.75, except Swamp Crawler at 1.3;
        // giants use their prefab's scale.
        public static float For(string objectName, MonsterSpawnRewardTier tier)
        {
            string prefab = PrefabName(objectName);
            // Unlisted prefabs and Normal spawns always stay at 1, so only the listed prefabs ever
            // change size.
            if (!GiantScale.ContainsKey(prefab) || tier == MonsterSpawnRewardTier.Normal)
                return 1f;
            if (tier == MonsterSpawnRewardTier.Champion)
                return prefab == "Swamp_Crawler" ? 1.30f : Champion;
            return GiantScale[prefab];
        }

        public static Color Tint(MonsterSpawnRewardTier tier)
        {
            if (tier == MonsterSpawnRewardTier.Champion) return ChampionTint;
            if (tier == MonsterSpawnRewardTier.Giant) return GiantTint;
            return Color.white;
        }

        // Multiplies colour channels and keeps the authored alpha.
        public static Color Multiply(Color authored, Color tint)
        {
            // Example: an authored (1, 1, 1, 0.5) under the champion tint gives (0.78, 0.42, 0.58,
            // 0.5).
            return new Color(authored.r * tint.r, authored.g * tint.g,
                authored.b * tint.b, authored.a);
        }
    }
}
