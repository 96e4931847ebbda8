/*
 * Places one travel obelisk in each loaded scene that the route table lists, builds its child
 * objects and keeps the obelisk registry in step with it. After the first scene loads, every open
 * scene and each later one goes through PlaceIfMissing. PlaceIfMissing creates an inactive root,
 * adds this component with the site id and then activates it. Activation runs Awake, whose
 * Configure copies the destinations, adds a collider and calls Publish. Publish ensures the
 * Visual, ambient and Arrival children, settles the root on terrain, picks a landing spot and
 * registers a record. Disabling or destroying the object unregisters it, and a click opens the
 * travel map.
 */
using System;
using UnityEngine;
using UnityEngine.SceneManagement;
using quaviNix;

namespace ElriTec
{
    /// <summary>
    /// Travel obelisk placed per scene from the route table. Builds its
    /// visual, collider and Arrival child, then publishes itself to the
    /// obelisk registry.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class WTObeliskLandmark : MonoBehaviour
    {
        /// <summary>
        /// Name of the ambient effect child; EnsureG1Ambient creates or reactivates it and
        /// OnDisable deactivates it, both finding it by this name.
        /// </summary>
        const string G1AmbientChildName = "WT_G1_ObeliskAmbient";
        [SerializeField] string obeliskId;
        /// <summary>
        /// Starts as an empty array so Destinations is never null before Configure copies the
        /// route's list, or when the id is missing from the route table.
        /// </summary>
        string[] destinations = new string[0];
        [Tooltip("Optional artwork. Assign a prefab and disable/enable this object, or remove the Visual child, to replace the placeholder. An existing Visual child is kept and the cube is not created. The root collider and Arrival child stay in charge of travel.")]
        [SerializeField] GameObject visualPrefab;
        /// <summary>
        /// Guards Configure so it runs once; ApplySite clears it to force a rerun with a new id.
        /// </summary>
        bool configured;

        public string ObeliskId => obeliskId;
        public string[] Destinations => destinations;

        /// <summary>
        /// When the id changes, the old id is announced as unavailable and removed from the
        /// registry first, then Configure reruns with the new id, recopying destinations and
        /// republishing. With the same id it still reconfigures and republishes.
        /// </summary>
        public void ApplySite(string id)
        {
            if (obeliskId != id)
            {
                Player.RaiseObeliskUnavailable(obeliskId);
                WTObeliskRegistry.Unregister(obeliskId);
            }
            obeliskId = id;
            configured = false;
            Configure();
        }

        public void AssignVisualPrefab(GameObject prefab)
        {
            visualPrefab = prefab;
        }

        /// <summary>
        /// Runs before the first scene loads, so Player has the HasBlockingActivity check before
        /// any obelisk exists.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        static void InstallBlocker()
        {
            Player.ObeliskActivityBlocked = WTReturnScrollRules.HasBlockingActivity;
        }

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        static void InstallPlacement()
        {
            // Removing before adding keeps a single subscription even if this runs more than once.
            SceneManager.sceneLoaded -= OnSceneLoaded;
            SceneManager.sceneLoaded += OnSceneLoaded;
            // Scenes already open when this runs never raise sceneLoaded for this handler, so they
            // are placed here.
            for (int sceneIndex = 0; sceneIndex < SceneManager.sceneCount; ++sceneIndex)
                PlaceIfMissing(SceneManager.GetSceneAt(sceneIndex));
        }

        static void OnSceneLoaded(Scene scene, LoadSceneMode mode)
        {
            PlaceIfMissing(scene);
            // Republishes every landmark in the new scene, including landmarks that were already
            // in the scene file.
            RefreshLoaded(scene);
        }

        /// <summary>
        /// Calls Publish on every landmark in the scene, including those on inactive objects, so
        /// each one re-reads terrain and re-registers.
        /// </summary>
        public static void RefreshLoaded(Scene scene)
        {
            if (!scene.IsValid()) return;
            foreach (GameObject root in scene.GetRootGameObjects())
                foreach (WTObeliskLandmark landmark in root
                    .GetComponentsInChildren<WTObeliskLandmark>(true))
                    landmark.Publish();
        }

        public static void PlaceIfMissing(Scene scene)
        {
            // Does nothing for an invalid scene, a scene without a route site, or a scene whose
            // root objects already include one named WT_Obelisk_ plus the site id.
            if (!scene.IsValid() ||
                !WTObeliskRoutes.TryGetForScene(scene.name,
                    out WTObeliskRoutes.Site site) ||
                SceneHasLandmark(scene, site.id)) return;
            GameObject root = new GameObject("WT_Obelisk_" + site.id);
            // Keep registration/selection from running during construction,
            // then add the component before the activation callback fires.
            root.SetActive(false);
            SceneManager.MoveGameObjectToScene(root, scene);
            root.transform.position = site.position;
            root.transform.rotation = Quaternion.identity;
            WTObeliskLandmark component = root.AddComponent<WTObeliskLandmark>();
            // Set before activation because Awake's Configure looks the site up by this id.
            component.obeliskId = site.id;
            root.SetActive(true);
        }

        /// <summary>
        /// Matches by name among root objects only; a landmark nested under another object, or
        /// renamed, is not found, and a second one would be placed.
        /// </summary>
        static bool SceneHasLandmark(Scene scene, string id)
        {
            GameObject[] roots = scene.GetRootGameObjects();
            string name = "WT_Obelisk_" + id;
            for (int i = 0; i < roots.Length; ++i)
                if (roots[i] != null && roots[i].name == name) return true;
            return false;
        }

        /// <summary>
        /// Awake configures once. OnEnable republishes on each later enable, and also right after
        /// Awake on first activation, because Configure has set configured by then.
        /// </summary>
        void Awake() { Configure(); }
        void OnEnable() { if (configured) Publish(); }

        void Configure()
        {
            if (configured) return;
            configured = true;
            WTObeliskRoutes.Site site;
            // An unknown id leaves configured true, destinations empty and no collider added, and
            // nothing is published.
            if (!WTObeliskRoutes.TryGet(obeliskId, out site))
            {
                Debug.LogError("Obelisk '" + obeliskId +
                    "' is not in the route table.", this);
                return;
            }
            destinations = new string[site.destinations.Length];
            Array.Copy(site.destinations, destinations, destinations.Length);
            // Added only when the object has no BoxCollider: a 1.5 by 3 by 1.5 box centred 1.5 up
            // spans from the root's origin to 3 units above it, and it is what OnMouseDown
            // responds to.
            if (GetComponent<BoxCollider>() == null)
            {
                BoxCollider box = gameObject.AddComponent<BoxCollider>();
                box.center = new Vector3(0f, 1.5f, 0f);
                box.size = new Vector3(1.5f, 3f, 1.5f);
            }
            Publish();
        }

        /// <summary>
        /// Can run many times; each run creates only missing children and re-registers under the
        /// same id.
        /// </summary>
        public void Publish()
        {
            WTObeliskRoutes.Site site;
            if (!WTObeliskRoutes.TryGet(obeliskId, out site)) return;
            EnsureVisual();
            EnsureG1Ambient();
            EnsureArrival();
            WTObeliskCapsule capsule = WTObeliskCapsule.PlayerDefault();
            WTObeliskGround ground;
            // Snaps the root's height to the sampled terrain only when a sample exists, the point
            // is not a terrain hole and the slope is within the player capsule's slope limit;
            // otherwise the height is kept.
            if (WTObeliskLanding.TrySampleTerrains(transform.position, out ground)
                && !ground.hole
                && WTObeliskLanding.SlopeAcceptable(ground.normal, capsule.slopeLimit))
            {
                Vector3 placed = transform.position;
                placed.y = ground.height; transform.position = placed;
            }
            // Searches for a landing spot near the root using the player capsule, active terrain
            // sampling and a blocking test for each candidate foot position.
            bool ready = WTObeliskLanding.TrySelect(transform.position,
                transform.rotation,
                capsule, WTObeliskLanding.SampleActiveTerrain,
                feet => WTObeliskLanding.CapsuleBlocked(feet, capsule, gameObject.name),
                out Vector3 landing);
            // A failed search still registers the obelisk, with a zero landing and landingReady
            // false.
            if (!ready) landing = Vector3.zero;
            WTObeliskRegistry.Register(new WTObeliskRecord {
                id = obeliskId, tileId = site.tileId, displayName = DisplayName(site.tileId),
                position = transform.position, landing = landing, rotation = transform.rotation,
                landingReady = ready, destinations = destinations
            });
        }

        /// <summary>
        /// Deactivates rather than destroys the ambient child, so EnsureG1Ambient can reactivate it
        /// on the next Publish.
        /// </summary>
        void OnDisable()
        {
            Transform ambient = transform.Find(G1AmbientChildName);
            if (ambient != null) ambient.gameObject.SetActive(false);
            Player.RaiseObeliskUnavailable(obeliskId);
            WTObeliskRegistry.Unregister(obeliskId);
        }

        void OnDestroy()
        {
            Player.RaiseObeliskUnavailable(obeliskId);
            WTObeliskRegistry.Unregister(obeliskId);
        }

        /// <summary>
        /// Linear search of AlphaZones by id; an id with no matching zone is returned unchanged as
        /// its own display name.
        /// </summary>
        public static string DisplayName(string tileId)
        {
            foreach (WTMapZoneDefinition zone in WTMapNavigation.AlphaZones)
                if (zone.id == tileId) return zone.displayName;
            return tileId;
        }

        public void EnsureVisual()
        {
            // An existing Visual child, placed by hand or by ReplaceVisual, wins; neither the
            // prefab nor the stone is created.
            if (transform.Find("Visual") != null) return;
            if (visualPrefab != null)
            {
                GameObject instance = Instantiate(visualPrefab, transform, false);
                instance.name = "Visual";
                // Colliders in the prefab art are removed, so the root BoxCollider remains the
                // activation area.
                foreach (Collider collider in instance.GetComponentsInChildren<Collider>(true))
                    DestroyObject(collider);
                return;
            }
            GameObject g = new GameObject("Visual");
            g.transform.SetParent(transform, false);
            g.transform.localPosition = Vector3.zero;
            g.transform.localRotation = Quaternion.identity;
            g.transform.localScale = Vector3.one;
            MeshFilter filter = g.AddComponent<MeshFilter>();
            filter.sharedMesh = WTObeliskStone.SharedMesh();
            MeshRenderer renderer = g.AddComponent<MeshRenderer>();
            // Two materials for the stone mesh's two submeshes: stone on the body, pulse on the
            // grooves.
            renderer.sharedMaterials = new[] { StoneMaterial(), PulseMaterial() };
        }

        void EnsureG1Ambient()
        {
            // Only runs while a Mirror client is active.
            if (!Mirror.NetworkClient.active) return;
            Transform existing = transform.Find(G1AmbientChildName);
            if (existing != null)
            {
                // Reactivates the child that OnDisable switched off.
                if (!existing.gameObject.activeSelf) existing.gameObject.SetActive(true);
                return;
            }
            WTAlphaBuiltVfxCatalog catalog = WTAlphaBuiltVfxCatalog.Load();
            // A missing catalog or ambient prefab leaves the obelisk without the effect.
            if (catalog == null || catalog.g1ObeliskAmbient == null) return;
            GameObject ambient = Instantiate(catalog.g1ObeliskAmbient, transform, false);
            ambient.name = G1AmbientChildName;
            ambient.transform.localPosition = Vector3.zero;
            ambient.transform.localRotation = Quaternion.identity;
            ambient.transform.localScale = Vector3.one;
            WTVisualEffects.ApplyLocal(ambient);
        }

        /// <summary>
        /// Replaces the Visual child. The root collider and the Arrival child
        /// stay as they are.
        /// </summary>
        public void ReplaceVisual(GameObject replacement)
        {
            Transform current = transform.Find("Visual");
            if (current != null) DestroyObject(current.gameObject);
            // A null replacement only removes the current Visual.
            if (replacement == null) return;
            replacement.name = "Visual";
            // With worldPositionStays false, the replacement's local position, rotation and scale
            // become offsets from the root.
            replacement.transform.SetParent(transform, false);
        }

        /// <summary>
        /// Creates the Arrival child 4 units ahead along the root's local +Z if absent; an existing
        /// one keeps its placement.
        /// </summary>
        Transform EnsureArrival()
        {
            Transform existing = transform.Find("Arrival");
            if (existing != null) return existing;
            GameObject g = new GameObject("Arrival");
            g.transform.SetParent(transform, false);
            g.transform.localPosition = new Vector3(0f, 0f, 4f);
            g.transform.localRotation = Quaternion.identity;
            return g.transform;
        }

        /// <summary>
        /// Each check returns early: a BeforePointerSelect hook that answers false, no local
        /// player, blocked world clicks, a cursor over UI, or a state and health that StateAllows
        /// rejects, with health counted as 0 when there is no health component.
        /// </summary>
        void OnMouseDown()
        {
            if (Entity.BeforePointerSelect != null &&
                !Entity.BeforePointerSelect(null)) return;
            Player player = Player.localPlayer;
            if (player == null || UIUtils.WorldClicksBlocked() ||
                Utils.IsCursorOverUserInterface() ||
                !WTObeliskRoutes.StateAllows(player.state,
                    player.health != null ? player.health.current : 0)) return;
            // Out of range, the player walks toward the obelisk and stops at interaction range;
            // the map opens only on a later click made within range.
            if (!WTObeliskRoutes.WithinInteraction(player.transform.position,
                transform.position, player.interactionRange, 0.75f))
            {
                player.movement.Navigate(transform.position, player.interactionRange);
                return;
            }
            // In range, a pending skill approach is cleared before the server command asks to open
            // the travel map for this obelisk.
            player.ClearSkillApproach(true);
            player.CmdObeliskOpenMap(obeliskId);
        }

        /// <summary>
        /// Cached for all obelisks. A Resources asset is preferred, then a material built from the
        /// pulse shader. If neither exists it returns null and caches nothing, so the next call
        /// tries again.
        /// </summary>
        public static Material PulseMaterial()
        {
            if (pulseMaterial != null) return pulseMaterial;
            pulseMaterial = Resources.Load<Material>("World/WTObeliskPulse");
            if (pulseMaterial != null) return pulseMaterial;
            Shader shader = Shader.Find("WT/World/Obelisk Pulse");
            if (shader == null) return null;
            pulseMaterial = new Material(shader);
            pulseMaterial.SetFloat("_PulseSpeed", Mathf.PI / 2f); // 4-second loop
            return pulseMaterial;
        }

        /// <summary>
        /// Builds a near-black stone material once, preferring URP Lit and falling back to the
        /// pulse shader; with neither shader it returns PulseMaterial instead, without caching.
        /// </summary>
        public static Material StoneMaterial()
        {
            if (stoneMaterial != null) return stoneMaterial;
            Shader shader = Shader.Find("Universal Render Pipeline/Lit");
            if (shader == null) shader = Shader.Find("WT/World/Obelisk Pulse");
            if (shader == null) return PulseMaterial();
            stoneMaterial = new Material(shader);
            stoneMaterial.color = new Color(0.08f, 0.075f, 0.07f, 1f);
            // URP Lit reads its tint from _BaseColor, so the colour is set there as well as
            // through color; each property is set only if the shader has it.
            if (stoneMaterial.HasProperty("_BaseColor")) stoneMaterial.SetColor("_BaseColor", new Color(0.08f, 0.075f, 0.07f, 1f));
            if (stoneMaterial.HasProperty("_Smoothness")) stoneMaterial.SetFloat("_Smoothness", 0.12f);
            if (stoneMaterial.HasProperty("_Metallic")) stoneMaterial.SetFloat("_Metallic", 0.05f);
            return stoneMaterial;
        }

        static Material pulseMaterial;
        static Material stoneMaterial;

        /// <summary>
        /// Destroy is deferred to the end of the frame and is only allowed while playing; outside
        /// play mode DestroyImmediate is needed.
        /// </summary>
        static void DestroyObject(UnityEngine.Object target)
        {
            if (Application.isPlaying) Destroy(target);
            else DestroyImmediate(target);
        }
    }
}
