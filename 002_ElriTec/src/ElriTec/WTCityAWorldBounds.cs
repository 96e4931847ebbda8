using Mirror;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.SceneManagement;
using quaviNix;

namespace ElriTec
{
    /// <summary>
    /// City A is also Alpha R1C1. Entering it from a Slice Lab home now also
    /// proves its current terrain, because the Alpha region set intentionally
    /// keeps authored XZ coordinates. A stale in-Alpha family position retains
    /// authority; a genuinely different project/world position is corrected.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class WTCityAWorldBounds : MonoBehaviour
    {
        /// <summary>
        /// These four scenes form the Alpha region set; a character counts as in place only if one
        /// of their loaded, active terrains holds its XZ position.
        /// </summary>
        static readonly string[] AlphaGameplayRegionPaths =
        {
            "Assets/_Project/Scenes/Regions/WT_Region_R1_C1_CityA.unity",
            "Assets/_Project/Scenes/Regions/WT_Region_R1_C2.unity",
            "Assets/_Project/Scenes/Regions/WT_Region_R2_C2.unity",
            "Assets/_Project/Scenes/Regions/WT_Region_R2_C1.unity"
        };

        [SerializeField] Terrain terrain;
        [SerializeField] NetworkStartPosition startPosition;

        NetworkManagerMMO manager;
        bool subscribed;

        /// <summary>
        /// Returns true when the point lies inside any active terrain of a loaded Alpha region.
        /// allRegionsReady becomes false when any region is unloaded or has no active terrain, so a
        /// false result then means "unknown" rather than "outside".
        /// </summary>
        static bool IsInsideLoadedAlphaTerrain(Vector3 worldPosition, out bool allRegionsReady)
        {
            allRegionsReady = true;
            // A NaN or infinite coordinate can never be inside, and is reported as outside while
            // all regions may still be ready.
            if (float.IsNaN(worldPosition.x) || float.IsInfinity(worldPosition.x) ||
                float.IsNaN(worldPosition.y) || float.IsInfinity(worldPosition.y) ||
                float.IsNaN(worldPosition.z) || float.IsInfinity(worldPosition.z))
                return false;

            for (int i = 0; i < AlphaGameplayRegionPaths.Length; ++i)
            {
                Scene region = SceneManager.GetSceneByPath(AlphaGameplayRegionPaths[i]);
                if (!region.IsValid() || !region.isLoaded)
                {
                    allRegionsReady = false;
                    continue;
                }

                bool hasActiveTerrain = false;
                GameObject[] roots = region.GetRootGameObjects();
                for (int j = 0; j < roots.Length; ++j)
                {
                    Terrain[] terrains = roots[j].GetComponentsInChildren<Terrain>(true);
                    for (int k = 0; k < terrains.Length; ++k)
                    {
                        Terrain candidate = terrains[k];
                        if (candidate == null || candidate.terrainData == null ||
                            !candidate.isActiveAndEnabled) continue;
                        hasActiveTerrain = true;
                        Vector3 origin = candidate.transform.position;
                        Vector3 size = candidate.terrainData.size;

                        // Region seams are inclusive in the current data. A
                        // point on an origin or far edge is valid.
                        if (worldPosition.x >= origin.x &&
                            worldPosition.x <= origin.x + size.x &&
                            worldPosition.z >= origin.z &&
                            worldPosition.z <= origin.z + size.z)
                            return true;
                    }
                }

                // Valid Alpha positions must still be inside one of the loaded
                // World Travel game regions. Missing terrain is
                // not proof that another region may overwrite City A.
                if (!hasActiveTerrain) allRegionsReady = false;
            }

            return false;
        }

        public bool ContainsHorizontal(Vector3 worldPosition)
        {
            if (terrain == null || terrain.terrainData == null)
                return false;

            Vector3 origin = terrain.transform.position;
            Vector3 size = terrain.terrainData.size;
            // Height is ignored, so a point far above or below the terrain still counts as
            // contained.
            return worldPosition.x >= origin.x &&
                   worldPosition.x <= origin.x + size.x &&
                   worldPosition.z >= origin.z &&
                   worldPosition.z <= origin.z + size.z;
        }

        public bool TryGetCityAReturnPosition(out Vector3 position)
        {
            // The editor-authored Start Position is the conservative City A
            // anchor. Raw terrain bounds can also contain cliffs, City B, or a
            // shared-region edge unsuited to a default player return.
            if (startPosition == null || !startPosition.gameObject.scene.isLoaded)
            {
                position = default(Vector3);
                return false;
            }
            position = startPosition.transform.position;
            return true;
        }

        public static bool TryResolveReturnDestination(out Vector3 position)
        {
            // Only a zone in the City A region scene may supply the return point, even if other
            // scenes carry this component.
            WTCityAWorldBounds[] zones = Object.FindObjectsByType<WTCityAWorldBounds>(
                FindObjectsSortMode.None);
            for (int i = 0; i < zones.Length; ++i)
            {
                WTCityAWorldBounds zone = zones[i];
                if (zone == null || !zone.isActiveAndEnabled) continue;
                if (zone.gameObject.scene.path !=
                    "Assets/_Project/Scenes/Regions/WT_Region_R1_C1_CityA.unity") continue;
                if (zone.TryGetCityAReturnPosition(out position)) return true;
            }

            position = default(Vector3);
            return false;
        }

        // Start may freeze the scene's initial Start Position array. Select at
        // the moment the known connection -> message -> prefab chain creates the
        // player, so that array is fresh.
        void Start()
        {
            // The correction runs only on the server and only when City A is the selected gameplay
            // scene.
            if (!NetworkServer.active ||
                DevelopmentWorldSelection.SelectedGameplayScenePath !=
                    "Assets/_Project/Scenes/Regions/WT_Region_R1_C1_CityA.unity") return;
            manager = NetworkManager.singleton as NetworkManagerMMO;
            if (manager == null)
            {
                Debug.LogError("City A spawn correction could not find the persistent NetworkManagerMMO.", this);
                return;
            }
            // Paired with RemoveListener in OnDestroy; subscribed records that the pair is owed.
            manager.onServerCharacterSelect.AddListener(EnsureSelectedCharacterIsInsideCityA);
            subscribed = true;
        }

        void OnDestroy()
        {
            if (subscribed && manager != null)
                manager.onServerCharacterSelect.RemoveListener(EnsureSelectedCharacterIsInsideCityA);
            subscribed = false;
            manager = null;
        }

        void EnsureSelectedCharacterIsInsideCityA(string account,
                                                  GameObject character,
                                                  NetworkConnection connection,
                                                  CharacterSelectMsg message)
        {
            Player player = character != null ? character.GetComponent<Player>() : null;
            if (player == null) return;

            Vector3 position = player.transform.position;
            bool allRegionsReady;
            // A position inside any loaded Alpha terrain is kept, even when it lies outside City A
            // itself.
            if (IsInsideLoadedAlphaTerrain(position, out allRegionsReady))
            {
                // Important local-only seam signal: preserving a valid Alpha
                // position must not require a target server or remote viewer.
                Debug.Log("[WT Saved Spawn] Retained position in loaded Alpha world: " +
                          player.name + " " + position.ToString(), this);
                return;
            }

            // A miss with a region or terrain not ready cannot prove the position is outside, so
            // the character is left where it is.
            if (!allRegionsReady)
            {
                Debug.LogError("[WT Saved Spawn] Some Alpha regions/terrains are not loaded; leaving character position unchanged rather than forcing City A: " + player.name + " " + position.ToString(), this);
                return;
            }

            if (startPosition == null)
            {
                Debug.LogError("City A spawn correction could not find its NetworkStartPosition.", this);
                return;
            }

            Debug.LogWarning("[WT Saved Spawn] Saved position outside loaded Alpha terrain; falling back to City A: " + player.name + " " + position.ToString(), this);
            // Warp goes through the movement component when one exists; otherwise the transform is
            // set directly.
            if (player.movement != null)
                player.movement.Warp(startPosition.transform.position);
            else
                player.transform.position = startPosition.transform.position;
        }
    }
}
