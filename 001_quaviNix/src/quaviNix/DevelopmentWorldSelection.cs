/*
 * Chooses which gameplay scene to load from an optional ScriptableObject asset stored under
 * Resources. SelectedGameplayScenePath loads the asset from ResourcesPath on each read and maps
 * its overrideWorld value to one of the fixed scene paths. A missing asset, or any value the
 * switch does not list, yields the GameplayTest path. SelectedGameplaySceneName strips the folder
 * and extension from that path.
 */
using System.IO;
using UnityEngine;

namespace quaviNix
{
    /// <summary>
    /// Development-only scene selector. When the Resources asset is absent, the default
    /// gameplay scene path is used.
    /// </summary>
    [CreateAssetMenu(
        fileName = "DevelopmentWorldSelection",
        menuName = "Wandering Tales/Development/World Selection")]
    public sealed class DevelopmentWorldSelection : ScriptableObject
    {
        /// <summary>
        /// This path is relative to a Resources folder and has no extension, as Resources.Load
        /// expects. The asset must sit at this location for the override to take effect.
        /// </summary>
        public const string ResourcesPath =
            "Development/DevelopmentWorldSelection";
        public const string DefaultGameplayScenePath =
            "Assets/_Project/Scenes/GameplayTest.unity";
        public const string StarterCombatScenePath =
            "Assets/_Project/Scenes/WT_StarterCombat_TEST.unity";
        public const string MainlandKifsScenePath =
            "Assets/_Project/Scenes/WT_Mainland_MapMagic_KIFS_TEST.unity";
        public const string Region01CityPlainsScenePath =
            "Assets/_Project/Scenes/WT_Region01_CityPlains_TEST.unity";
        public const string CityAScenePath =
            "Assets/_Project/Scenes/Regions/WT_Region_R1_C1_CityA.unity";

        public static string SelectedGameplayScenePath
        {
            get
            {
                // Nothing is cached here, so every read of the property calls Resources.Load again
                // and sees the asset's current override.
                DevelopmentWorldSelection selection = Resources.Load<DevelopmentWorldSelection>(
                    ResourcesPath);
                if (selection == null) return DefaultGameplayScenePath;
                switch (selection.overrideWorld)
                {
                    case DevelopmentWorldOverride.StarterCombatTest:
                        return StarterCombatScenePath;
                    case DevelopmentWorldOverride.MainlandKifsTest:
                        return MainlandKifsScenePath;
                    case DevelopmentWorldOverride.Region01CityPlainsTest:
                        return Region01CityPlainsScenePath;
                    case DevelopmentWorldOverride.CityARegionTest:
                        return CityAScenePath;
                    default:
                        return DefaultGameplayScenePath;
                }
            }
        }

        public static string SelectedGameplaySceneName
        {
            get
            {
                // Example: the default path "Assets/_Project/Scenes/GameplayTest.unity" gives
                // "GameplayTest".
                return Path.GetFileNameWithoutExtension(SelectedGameplayScenePath);
            }
        }

        [Tooltip("Development-only local world override. Leave as None for the normal GameplayTest path.")]
        public DevelopmentWorldOverride overrideWorld;
    }
}
