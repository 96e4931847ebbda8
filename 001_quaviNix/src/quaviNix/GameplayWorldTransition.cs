/*
 * Moves a client or host between the login scene and an additively loaded gameplay world, and
 * loads that world on the server. The world is one selected scene plus the region scenes its
 * WTRegionWorldSet lists. EnsureGameplayWorldLoaded loads that set and
 * AreGameplayWorldScenesLoaded checks it; the server start and both entry coroutines go through
 * those two, and logout unloads the same set. Presentation is switched by activating objects found
 * by name in each scene ("Main Camera", "Canvas", "Frontend Camera" and others), together with a
 * fog state that is saved and later restored. The entryInProgress and returningToLogin flags block
 * overlapping entry and logout coroutines and are cleared on each early exit.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Text;
using Mirror;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace quaviNix
{
    /// <summary>
    /// DisallowMultipleComponent keeps one of these per GameObject, which GetOrCreate relies on
    /// when it reuses the component already on the manager.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class GameplayWorldTransition : MonoBehaviour
    {
        /// <summary>
        /// Both are read from DevelopmentWorldSelection on every access, so a change there switches
        /// the scene used by every lookup, load and check below. The path is tried first and the
        /// name is the fallback.
        /// </summary>
        public static string GameplayScenePath => DevelopmentWorldSelection.SelectedGameplayScenePath;
        private static string GameplaySceneName => DevelopmentWorldSelection.SelectedGameplaySceneName;

        /// <summary>
        /// Default login scene path. activeFrontendScenePath starts here and may later be replaced
        /// by the path a found login scene actually has.
        /// </summary>
        private const string FrontendScenePath = "Assets/_Project/Scenes/Frontend.unity";
        private const string FrontendSceneName = "Frontend";
        /// <summary>
        /// Linear fog applied while gameplay is shown: clear up to 80 units and fully fogged from
        /// 360 units on.
        /// </summary>
        private static readonly Color AlphaFogColor = new Color(0.68f, 0.74f, 0.80f);
        public const float AlphaFogStartDistance = 80f;
        public const float AlphaFogEndDistance = 360f;
        /// <summary>
        /// Static because the static scene lookups update it; ReturnToLogin reloads the login scene
        /// from this path.
        /// </summary>
        private static string activeFrontendScenePath = FrontendScenePath;

        /// <summary>
        /// Scanned by name on logout, so any of these four regions that is still loaded gets
        /// unloaded, even one the selected scene's region set does not list.
        /// </summary>
        private static readonly string[] GameplaySceneNames =
        {
            "WT_Region_R1_C1_CityA",
            "WT_Region_R1_C2",
            "WT_Region_R2_C1",
            "WT_Region_R2_C2"
        };

        /// <summary>
        /// Tree settings are applied only to terrains in this one scene after the world loads.
        /// HasRequiredRegionList also treats this path as a world that must list regions.
        /// </summary>
        private const string AlphaCityAScenePath = "Assets/_Project/Scenes/Regions/WT_Region_R1_C1_CityA.unity";
        private const float AlphaCityATreeBillboardDistance = 500f;
        private const float AlphaCityATreeCrossFadeLength = 100f;
        private const int AlphaCityAMaxFullLodTrees = 1000;

        /// <summary>
        /// In-flight region loads keyed by scene path, so a second caller of
        /// EnsureGameplayWorldLoaded waits on the same operation instead of starting a duplicate
        /// load.
        /// </summary>
        private readonly Dictionary<string, AsyncOperation> regionLoadOperations =
            new Dictionary<string, AsyncOperation>();

        private NetworkManagerMMO manager;
        /// <summary>
        /// Cached gameplay-scene load. BeginWorldLoad hands it back to every caller until
        /// ResetClientPresentation clears it.
        /// </summary>
        private AsyncOperation worldLoadOperation;
        /// <summary>
        /// serverWorldLoading and serverWorldLoaded keep BeginServerWorldLoad to one running load.
        /// After a failed load both are false, so another call retries.
        /// </summary>
        private bool serverWorldLoading;
        private bool serverWorldLoaded;
        /// <summary>
        /// Set when an entry coroutine starts and left true once the CharacterSelectMsg is sent. It
        /// is cleared on any earlier exit, by ResetClientPresentation and at the end of
        /// ReturnToLogin.
        /// </summary>
        private bool entryInProgress;
        private bool returningToLogin;
        /// <summary>
        /// Static so the static quit handler can set it. ResetClientPresentation checks it so no
        /// scene load starts while the application shuts down.
        /// </summary>
        private static bool applicationQuitting;
        /// <summary>
        /// Marks that the five fields below hold a snapshot taken before the gameplay fog was
        /// applied. It is cleared on restore, so the next apply takes a fresh snapshot.
        /// </summary>
        private bool hasPreviousFogSettings;
        private bool previousFogEnabled;
        private FogMode previousFogMode;
        private Color previousFogColor;
        private float previousFogStartDistance;
        private float previousFogEndDistance;

        /// <summary>
        /// Runs once after the first scene loads. The flag is reset, and the handler is removed
        /// before it is added, so only one subscription exists if this runs again while the static
        /// event still holds the handler.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        private static void WatchApplicationQuit()
        {
            applicationQuitting = false;
            Application.quitting -= MarkApplicationQuitting;
            Application.quitting += MarkApplicationQuitting;
        }

        private static void MarkApplicationQuitting()
        {
            applicationQuitting = true;
        }

        /// <summary>
        /// Returns the component already on the manager or adds one, and points it at the given
        /// manager on each call. AddComponent runs Awake before manager is assigned here, which is
        /// why Awake has its own fallback.
        /// </summary>
        public static GameplayWorldTransition GetOrCreate(NetworkManagerMMO networkManager)
        {
            GameplayWorldTransition transition = networkManager.GetComponent<GameplayWorldTransition>();
            if (transition == null)
            {
                transition = networkManager.gameObject.AddComponent<GameplayWorldTransition>();
            }

            transition.manager = networkManager;
            return transition;
        }

        private void Awake()
        {
            // Covers components placed in a scene or added without GetOrCreate; a manager that is
            // already set is kept.
            if (manager == null)
            {
                manager = GetComponent<NetworkManagerMMO>();
            }
        }

        private void OnEnable()
        {
            // Paired with the removal in OnDisable, so a disabled or destroyed component stops
            // receiving scene events.
            SceneManager.sceneLoaded += OnServerSceneLoaded;
        }

        private void OnDisable()
        {
            SceneManager.sceneLoaded -= OnServerSceneLoaded;
        }

        private void OnServerSceneLoaded(Scene scene, LoadSceneMode mode)
        {
            // Logs only on a running server and only for additive loads, which is how the gameplay
            // scene and its regions are loaded here.
            if (!NetworkServer.active || mode != LoadSceneMode.Additive) return;
            Debug.Log("WT_SERVER_SCENE_LOADED name=" + scene.name +
                      " path=" + scene.path +
                      " mode=" + mode +
                      " isLoaded=" + (scene.isLoaded ? "true" : "false"));
        }

        /// <summary>
        /// Starts the server-side world load at most once at a time. A call made while loading, or
        /// after a successful load, does nothing.
        /// </summary>
        public void BeginServerWorldLoad()
        {
            if (serverWorldLoading || serverWorldLoaded) return;

            serverWorldLoading = true;
            StartCoroutine(LoadServerWorld());
        }

        /// <summary>
        /// On success, the gameplay cameras and canvas are switched off so a server shows no
        /// gameplay view, unless a host entry is already running and owns the presentation. On
        /// failure, DescribeServerWorldFailure's reason is logged. In both cases a summary of every
        /// loaded scene follows.
        /// </summary>
        private IEnumerator LoadServerWorld()
        {
            Debug.Log("WT_SERVER_WORLD_LOAD_BEGIN scene=" + GameplaySceneName +
                      " path=" + GameplayScenePath);
            yield return EnsureGameplayWorldLoaded();

            serverWorldLoading = false;
            // Read again from the scenes rather than assumed, because EnsureGameplayWorldLoaded
            // ends early, without a result, on the first region that fails.
            serverWorldLoaded = AreGameplayWorldScenesLoaded();
            if (serverWorldLoaded)
            {
                if (!entryInProgress) SetGameplayPresentation(false);
            }
            else
            {
                Debug.LogError(DescribeServerWorldFailure());
            }
            Debug.Log("WT_SERVER_WORLD_READY serverWorldLoaded=" +
                      (serverWorldLoaded ? "true" : "false") +
                      " sceneCount=" + SceneManager.sceneCount +
                      " scenes=" + DescribeLoadedScenes());
        }

        /// <summary>
        /// Shows the login presentation and, when the gameplay scene is loaded, hides the gameplay
        /// one. Clearing entryInProgress lets a new entry start.
        /// </summary>
        public void PrepareFrontendPresentation()
        {
            entryInProgress = false;
            SetFrontendPresentation(true);
            if (TryGetLoadedGameplayScene(out Scene gameplayScene))
            {
                SetGameplayPresentation(false);
            }
        }

        /// <summary>
        /// Ignored while an entry or logout is running. With an active server (host) the login
        /// scene stays loaded; a plain client unloads it during entry.
        /// </summary>
        public void EnterWorld(int selectedIndex)
        {
            if (entryInProgress || returningToLogin) return;
            StartCoroutine(NetworkServer.active
                ? EnterWorldInHostFallback(selectedIndex)
                : EnterWorldAsExternalClient(selectedIndex));
        }

        /// <summary>
        /// Host entry loads the world if needed, shows gameplay and hides login, then waits up to
        /// three seconds for the gameplay camera. It then marks the client ready and sends the
        /// selected index; a camera timeout swaps the two presentations back.
        /// </summary>
        private IEnumerator EnterWorldInHostFallback(int selectedIndex)
        {
            entryInProgress = true;
            // sent and the finally block keep entryInProgress true only once the message is out.
            // Every yield break before that clears it, so the player can try again.
            bool sent = false;
            try
            {
                manager.ClearPreviews();
                yield return EnsureGameplayWorldLoaded();
                if (!AreGameplayWorldScenesLoaded())
                {
                    Debug.LogError("Unable to enter world because " + GameplaySceneName + " or a required region scene is not loaded.");
                    yield break;
                }
                // Checked after the load wait because the connection can drop while scenes load.
                if (!NetworkClient.active || !NetworkClient.isConnected) yield break;

                // Gameplay is shown before the login view is hidden, so a camera candidate already
                // exists when the login camera goes off.
                SetGameplayPresentation(true);
                SetFrontendPresentation(false);

                bool cameraReady = false;
                // The lambda carries the result out, because a nested coroutine cannot return a
                // value.
                yield return WaitForGameplayMainCamera(ready => cameraReady = ready);
                if (!cameraReady)
                {
                    SetGameplayPresentation(false);
                    SetFrontendPresentation(true);
                    yield break;
                }

                // Ready is called only when the client is not ready yet.
                if (!NetworkClient.ready) NetworkClient.Ready();
                NetworkClient.Send(new CharacterSelectMsg { index = selectedIndex });
                sent = true;
            }
            finally
            {
                if (!sent) entryInProgress = false;
            }
        }

        /// <summary>
        /// Plain-client entry hides login, loads the world, makes the gameplay scene active and
        /// waits for its camera. It then moves the popup reference to the gameplay scene and
        /// unloads the login scene. Next it checks that the manager, the connection and the
        /// EventSystem survived, waits for the camera again and sends the selection. Any failure
        /// logs and stops; a camera timeout after the unload disconnects instead.
        /// </summary>
        private IEnumerator EnterWorldAsExternalClient(int selectedIndex)
        {
            entryInProgress = true;
            bool sent = false;
            try
            {
                manager.ClearPreviews();
                SetFrontendPresentation(false);
                yield return EnsureGameplayWorldLoaded();
                if (!AreGameplayWorldScenesLoaded() ||
                    !TryGetLoadedGameplayScene(out Scene gameplayScene))
                {
                    Debug.LogError("Unable to enter world because " + GameplaySceneName + " or a required region scene is not loaded.");
                    SetGameplayPresentation(false);
                    SetFrontendPresentation(true);
                    yield break;
                }
                if (!NetworkClient.active || !NetworkClient.isConnected) yield break;

                // New objects are created in the active scene and its lighting settings apply, so
                // the gameplay scene becomes active before the login scene can be unloaded.
                SceneManager.SetActiveScene(gameplayScene);
                SetGameplayPresentation(true);

                bool cameraReady = false;
                yield return WaitForGameplayMainCamera(ready => cameraReady = ready);
                // The login scene is still loaded at this point, so a failed camera wait can
                // restore the login view and make that scene active again.
                if (!cameraReady)
                {
                    SetGameplayPresentation(false);
                    SetFrontendPresentation(true);
                    if (TryGetLoadedFrontendScene(out Scene restoredFrontend))
                    {
                        SceneManager.SetActiveScene(restoredFrontend);
                    }
                    yield break;
                }

                UIPopup gameplayPopup = FindComponentInScene<UIPopup>(gameplayScene);
                if (gameplayPopup == null)
                {
                    Debug.LogError(GameplaySceneName + " is missing its UIPopup component.");
                    entryInProgress = false;
                    yield break;
                }

                // Repointed before the login scene unloads, so the manager does not keep a popup
                // from an unloaded scene.
                manager.uiPopup = gameplayPopup;

                if (TryGetLoadedFrontendScene(out Scene frontend))
                {
                    // UnloadSceneAsync returns null when the unload cannot start. No wait happens
                    // then, and the check below finds the login scene still loaded.
                    AsyncOperation unload = SceneManager.UnloadSceneAsync(frontend);
                    if (unload != null) yield return unload;
                }

                // Checked again through the full lookup, which also finds a login scene under
                // another path or name.
                if (TryGetLoadedFrontendScene(out Scene unloadedFrontend))
                {
                    Debug.LogError("Frontend failed to unload before world entry.");
                    entryInProgress = false;
                    yield break;
                }

                // These must live outside the login scene; if any of them went away with it, entry
                // stops here.
                if (NetworkManager.singleton != manager ||
                    !NetworkClient.isConnected ||
                    EventSystem.current == null)
                {
                    Debug.LogError("Persistent client services were not available after Frontend unload.");
                    entryInProgress = false;
                    yield break;
                }

                // Waited for again because unloading the login scene can change which camera
                // Camera.main returns.
                cameraReady = false;
                yield return WaitForGameplayMainCamera(ready => cameraReady = ready);
                // Past this point the login scene is gone and cannot be shown, so the client
                // disconnects instead.
                if (!cameraReady)
                {
                    if (NetworkClient.active && NetworkClient.isConnected)
                    {
                        NetworkClient.Disconnect();
                    }
                    yield break;
                }

                if (!NetworkClient.ready) NetworkClient.Ready();
                NetworkClient.Send(new CharacterSelectMsg { index = selectedIndex });
                sent = true;
            }
            finally
            {
                if (!sent) entryInProgress = false;
            }
        }

        /// <summary>
        /// Drops cached load operations and allows entry again. If the login scene is still loaded,
        /// as after a host entry, only the presentations are switched. Otherwise ReturnToLogin
        /// reloads the login scene, unless a return is already running, the application is not
        /// playing or it is quitting.
        /// </summary>
        public void ResetClientPresentation()
        {
            entryInProgress = false;
            worldLoadOperation = null;
            regionLoadOperations.Clear();

            if (TryGetLoadedFrontendScene(out _))
            {
                SetFrontendPresentation(true);
                if (TryGetLoadedGameplayScene(out _))
                {
                    SetGameplayPresentation(false);
                }
            }
            else if (!returningToLogin && Application.isPlaying && !applicationQuitting)
            {
                StartCoroutine(ReturnToLogin());
            }
        }

        /// <summary>
        /// Logout frees the cursor, restores fog, loads the login scene additively and makes it
        /// active. It copies that scene's selection locations to the persistent manager and binds
        /// its UI a frame later. It then clears the saved login and character state, and finally
        /// unloads the gameplay world.
        /// </summary>
        private IEnumerator ReturnToLogin()
        {
            returningToLogin = true;
            Cursor.lockState = CursorLockMode.None;
            Cursor.visible = true;
            RestorePreviousFogSettings();

            // The login scene is loaded before anything is unloaded, so a loaded active scene
            // exists throughout the unloads below.
            AsyncOperation load = SceneManager.LoadSceneAsync(activeFrontendScenePath, LoadSceneMode.Additive);
            if (load == null)
            {
                Debug.LogError("WT_CLIENT_LOGOUT_FAILED reason=frontend-not-started");
                returningToLogin = false;
                yield break;
            }
            yield return load;

            // A failure here leaves the gameplay scenes loaded and clears returningToLogin, so a
            // later reset can start another return.
            if (!TryGetLoadedFrontendScene(out Scene frontend))
            {
                Debug.LogError("WT_CLIENT_LOGOUT_FAILED reason=frontend-not-loaded");
                returningToLogin = false;
                yield break;
            }

            SceneManager.SetActiveScene(frontend);
            AdoptFrontendSceneReferences(frontend);
            // Binding happens one frame after the scene became active, after its objects have had
            // their first update.
            yield return null;
            BindFrontendToPersistentManager(frontend);
            SetFrontendPresentation(true);
            ClearStoredLogin();
            if (manager != null)
            {
                // Offline state, an empty character list and selection -1 put the manager back
                // into a fresh login state.
                manager.state = NetworkState.Offline;
                manager.charactersAvailableMsg = new CharactersAvailableMsg();
                manager.selection = -1;
                manager.ClearPreviews();
            }

            // Unloads the selected gameplay scene and the regions it lists, never the login scene.
            if (TryGetLoadedGameplayScene(out Scene selectedGameplayScene) && selectedGameplayScene != frontend)
            {
                WTRegionWorldSet regionSet = FindComponentInScene<WTRegionWorldSet>(selectedGameplayScene);
                // Region paths are filtered the same way as during loading, so blank entries and
                // the gameplay scene's own path are skipped. Each unload is awaited before the
                // next one begins.
                string[] regionPaths = UsableAdditiveRegionPaths(GameplayScenePath,
                    regionSet != null ? regionSet.additiveScenePaths : null);
                for (int i = 0; i < regionPaths.Length; ++i)
                {
                    Scene region = SceneManager.GetSceneByPath(regionPaths[i]);
                    if (region.IsValid() && region.isLoaded && region != frontend)
                    {
                        AsyncOperation unload = SceneManager.UnloadSceneAsync(region);
                        if (unload != null) yield return unload;
                    }
                }

                // Unloaded after its regions, and only if it is still loaded at this point.
                if (selectedGameplayScene.IsValid() && selectedGameplayScene.isLoaded)
                {
                    AsyncOperation unload = SceneManager.UnloadSceneAsync(selectedGameplayScene);
                    if (unload != null) yield return unload;
                }
            }

            // Catches any listed region the region set above did not name. The comparison with the
            // login scene keeps that scene from being unloaded.
            for (int i = 0; i < GameplaySceneNames.Length; ++i)
            {
                Scene gameplayScene = SceneManager.GetSceneByName(GameplaySceneNames[i]);
                if (gameplayScene.IsValid() && gameplayScene.isLoaded && gameplayScene != frontend)
                {
                    AsyncOperation unload = SceneManager.UnloadSceneAsync(gameplayScene);
                    if (unload != null) yield return unload;
                }
            }

            Cursor.lockState = CursorLockMode.None;
            Cursor.visible = true;
            // Logs whether the login camera ended up active, along with the name of the active
            // scene.
            bool frontendCameraActive = IsNamedObjectActive(frontend, "Frontend Camera");
            Debug.Log("WT_CLIENT_LOGIN_RESTORED camera=" + (frontendCameraActive ? "true" : "false") +
                      " scene=" + SceneManager.GetActiveScene().name);
            returningToLogin = false;
            entryInProgress = false;
        }

        /// <summary>
        /// Copies three selection-location fields into the persistent manager from another
        /// NetworkManagerMMO in the reloaded login scene. The first match that is not the
        /// persistent manager wins, inactive objects included; if there is no such copy, nothing
        /// changes.
        /// </summary>
        private void AdoptFrontendSceneReferences(Scene frontend)
        {
            if (manager == null) return;

            NetworkManagerMMO sceneManager = null;
            foreach (GameObject root in frontend.GetRootGameObjects())
            {
                NetworkManagerMMO[] managers = root.GetComponentsInChildren<NetworkManagerMMO>(true);
                for (int i = 0; i < managers.Length; ++i)
                {
                    if (managers[i] != manager)
                    {
                        sceneManager = managers[i];
                        break;
                    }
                }

                if (sceneManager != null) break;
            }

            if (sceneManager == null) return;

            manager.selectionLocations = sceneManager.selectionLocations;
            manager.selectionCameraLocation = sceneManager.selectionCameraLocation;
            manager.characterSelectionPreviewLocation = sceneManager.characterSelectionPreviewLocation;
        }

        /// <summary>
        /// Points every UILogin, UICharacterSelection and UICharacterCreation in the login scene,
        /// inactive ones included, at the persistent manager. When no manager is set, the singleton
        /// cast to NetworkManagerMMO is used; UILogin also gets that manager's
        /// NetworkAuthenticatorMMO. The first UIPopup found becomes both the manager's popup and
        /// UIPopup.singleton.
        /// </summary>
        private void BindFrontendToPersistentManager(Scene frontend)
        {
            NetworkManagerMMO currentManager = manager != null
                ? manager
                : NetworkManager.singleton as NetworkManagerMMO;
            if (currentManager == null) return;

            NetworkAuthenticatorMMO authenticator = currentManager.GetComponent<NetworkAuthenticatorMMO>();
            foreach (GameObject root in frontend.GetRootGameObjects())
            {
                UILogin[] loginUis = root.GetComponentsInChildren<UILogin>(true);
                for (int i = 0; i < loginUis.Length; ++i)
                {
                    loginUis[i].manager = currentManager;
                    loginUis[i].auth = authenticator;
                }

                UICharacterSelection[] selectionUis = root.GetComponentsInChildren<UICharacterSelection>(true);
                for (int i = 0; i < selectionUis.Length; ++i)
                {
                    selectionUis[i].manager = currentManager;
                }

                UICharacterCreation[] creationUis = root.GetComponentsInChildren<UICharacterCreation>(true);
                for (int i = 0; i < creationUis.Length; ++i)
                {
                    creationUis[i].manager = currentManager;
                }
            }

            UIPopup popup = FindComponentInScene<UIPopup>(frontend);
            if (popup != null)
            {
                currentManager.uiPopup = popup;
                UIPopup.singleton = popup;
            }
        }

        /// <summary>
        /// Blanks the stored account and password on the manager's authenticator. Does nothing if
        /// the manager or the authenticator is missing.
        /// </summary>
        private void ClearStoredLogin()
        {
            if (manager == null) return;
            NetworkAuthenticatorMMO authenticator = manager.GetComponent<NetworkAuthenticatorMMO>();
            if (authenticator == null) return;
            authenticator.loginAccount = "";
            authenticator.loginPassword = "";
        }

        /// <summary>
        /// Uses the first object with that name in a depth-first search of the roots; returns false
        /// if none exists.
        /// </summary>
        private static bool IsNamedObjectActive(Scene scene, string objectName)
        {
            foreach (GameObject root in scene.GetRootGameObjects())
            {
                Transform target = FindTransform(root.transform, objectName);
                if (target != null) return target.gameObject.activeInHierarchy;
            }
            return false;
        }

        /// <summary>
        /// Returns false, and moves nothing, when the player is null or the gameplay scene is not
        /// loaded.
        /// </summary>
        public static bool MoveUnspawnedPlayerToGameplayScene(GameObject player)
        {
            if (player == null || !TryGetLoadedGameplayScene(out Scene gameplayScene)) return false;
            SceneManager.MoveGameObjectToScene(player, gameplayScene);
            return true;
        }

        /// <summary>
        /// Returns null when the gameplay scene is already loaded. Otherwise it starts one additive
        /// load and keeps returning that same operation for as long as it is stored.
        /// </summary>
        private AsyncOperation BeginWorldLoad()
        {
            if (TryGetLoadedGameplayScene(out _)) return null;

            if (worldLoadOperation == null)
            {
                worldLoadOperation = SceneManager.LoadSceneAsync(GameplayScenePath, LoadSceneMode.Additive);
            }

            return worldLoadOperation;
        }

        /// <summary>
        /// Loads the gameplay scene, then each region path its WTRegionWorldSet lists, in order and
        /// one at a time. A region that is already loaded is skipped. If a region's load cannot
        /// start, or the region is still not loaded after its operation finishes, an error is
        /// logged and the routine ends. The later regions and the tree settings are then left
        /// undone, which callers detect through AreGameplayWorldScenesLoaded.
        /// </summary>
        private IEnumerator EnsureGameplayWorldLoaded()
        {
            if (!TryGetLoadedGameplayScene(out _))
            {
                AsyncOperation operation = BeginWorldLoad();
                if (operation != null) yield return WaitForSceneOperation(operation);
            }

            // Stops here when the gameplay load left no loaded scene; callers detect that through
            // their own checks.
            if (!TryGetLoadedGameplayScene(out Scene loadedGameplayScene)) yield break;

            WTRegionWorldSet regionSet = FindComponentInScene<WTRegionWorldSet>(loadedGameplayScene);
            if (regionSet != null && regionSet.additiveScenePaths != null)
            {
                string[] scenePaths = regionSet.additiveScenePaths;
                foreach (string scenePath in scenePaths)
                {
                    if (string.IsNullOrWhiteSpace(scenePath) ||
                        string.Equals(scenePath, GameplayScenePath, StringComparison.OrdinalIgnoreCase)) continue;

                    Scene loadedRegion = SceneManager.GetSceneByPath(scenePath);
                    if (loadedRegion.IsValid() && loadedRegion.isLoaded) continue;

                    if (!regionLoadOperations.TryGetValue(scenePath, out AsyncOperation pendingLoad))
                    {
                        pendingLoad = SceneManager.LoadSceneAsync(scenePath, LoadSceneMode.Additive);
                        if (pendingLoad == null)
                        {
                            Debug.LogError("WT_SERVER_SCENE_LOAD_FAILED reason=not-started path=" + scenePath);
                            yield break;
                        }
                        regionLoadOperations[scenePath] = pendingLoad;
                    }

                    yield return WaitForSceneOperation(pendingLoad);
                    // Removed once finished, so a later call after an unload starts a fresh load
                    // instead of reusing a completed one.
                    regionLoadOperations.Remove(scenePath);
                    loadedRegion = SceneManager.GetSceneByPath(scenePath);
                    if (!loadedRegion.IsValid() || !loadedRegion.isLoaded)
                    {
                        Debug.LogError("WT_SERVER_SCENE_LOAD_FAILED reason=not-loaded path=" + scenePath);
                        yield break;
                    }
                }
            }

            ApplyAlphaCityATreePresentation();
        }

        /// <summary>
        /// Polls once per frame; a null operation counts as finished.
        /// </summary>
        private static IEnumerator WaitForSceneOperation(AsyncOperation operation)
        {
            while (operation != null && !operation.isDone) yield return null;
        }

        /// <summary>
        /// Terrain quality settings are ignored so these tree values take effect: billboards from
        /// 500 units, a 100-unit cross-fade and up to 1000 full-detail trees. Runs after every
        /// complete EnsureGameplayWorldLoaded and does nothing when that scene is not loaded.
        /// </summary>
        private static void ApplyAlphaCityATreePresentation()
        {
            Scene cityScene = SceneManager.GetSceneByPath(AlphaCityAScenePath);
            if (!cityScene.IsValid() || !cityScene.isLoaded) return;

            foreach (GameObject root in cityScene.GetRootGameObjects())
            {
                foreach (Terrain terrain in root.GetComponentsInChildren<Terrain>(true))
                {
                    if (terrain == null) continue;
                    terrain.ignoreQualitySettings = true;
                    terrain.treeBillboardDistance = AlphaCityATreeBillboardDistance;
                    terrain.treeCrossFadeLength = AlphaCityATreeCrossFadeLength;
                    terrain.treeMaximumFullLODCount = AlphaCityAMaxFullLodTrees;
                }
            }
        }

        /// <summary>
        /// True when the list has at least one usable path, or when the scene is not the CityA
        /// region. Example: CityA with a null or all-blank list gives false, while any other scene
        /// with no list gives true.
        /// </summary>
        public static bool HasRequiredRegionList(string gameplayScenePath, string[] additiveScenePaths)
        {
            if (UsableAdditiveRegionPaths(gameplayScenePath, additiveScenePaths).Length != 0) return true;

            return !string.Equals(
                gameplayScenePath,
                "Assets/_Project/Scenes/Regions/WT_Region_R1_C1_CityA.unity",
                StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Drops null, blank and whitespace entries and any entry equal to the gameplay path
        /// (ignoring case), keeping order and duplicates. Example: { "", "A.unity", the gameplay
        /// path in upper case } gives { "A.unity" }. Null or empty input gives an empty array.
        /// </summary>
        public static string[] UsableAdditiveRegionPaths(
            string gameplayScenePath, string[] additiveScenePaths)
        {
            if (additiveScenePaths == null || additiveScenePaths.Length == 0)
            {
                return new string[0];
            }

            List<string> paths = new List<string>(additiveScenePaths.Length);
            for (int index = 0; index < additiveScenePaths.Length; ++index)
            {
                string scenePath = additiveScenePaths[index];
                if (string.IsNullOrWhiteSpace(scenePath) ||
                    string.Equals(scenePath, gameplayScenePath,
                        StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                paths.Add(scenePath);
            }

            return paths.ToArray();
        }

        /// <summary>
        /// True only when the gameplay scene is loaded, its region list passes
        /// HasRequiredRegionList and every usable region path is loaded. A scene other than CityA
        /// with no WTRegionWorldSet counts as complete on its own.
        /// </summary>
        private bool AreGameplayWorldScenesLoaded()
        {
            if (!TryGetLoadedGameplayScene(out Scene gameplayScene)) return false;

            WTRegionWorldSet regionSet = FindComponentInScene<WTRegionWorldSet>(gameplayScene);
            string[] scenePaths = regionSet != null ? regionSet.additiveScenePaths : null;
            if (!HasRequiredRegionList(GameplayScenePath, scenePaths)) return false;

            string[] requiredPaths = UsableAdditiveRegionPaths(GameplayScenePath, scenePaths);

            foreach (string scenePath in requiredPaths)
            {
                Scene region = SceneManager.GetSceneByPath(scenePath);
                if (!region.IsValid() || !region.isLoaded) return false;
            }

            return true;
        }

        /// <summary>
        /// Runs the same checks in the same order as AreGameplayWorldScenesLoaded and names the
        /// first one that fails. For missing regions it lists every unloaded path, separated by
        /// commas.
        /// </summary>
        private string DescribeServerWorldFailure()
        {
            if (!TryGetLoadedGameplayScene(out Scene loadedGameplayScene))
            {
                return "WT_SERVER_WORLD_FAILED reason=gameplay-scene-not-loaded scene=" +
                       GameplaySceneName + " path=" + GameplayScenePath;
            }

            WTRegionWorldSet regionSet = FindComponentInScene<WTRegionWorldSet>(loadedGameplayScene);
            string[] scenePaths = regionSet != null ? regionSet.additiveScenePaths : null;
            if (!HasRequiredRegionList(GameplayScenePath, scenePaths))
            {
                return "WT_SERVER_WORLD_FAILED reason=region-list-missing scene=" + GameplaySceneName +
                       " path=" + GameplayScenePath;
            }

            string[] requiredPaths = UsableAdditiveRegionPaths(GameplayScenePath, scenePaths);
            List<string> missing = new List<string>();
            for (int i = 0; i < requiredPaths.Length; ++i)
            {
                Scene region = SceneManager.GetSceneByPath(requiredPaths[i]);
                if (!region.IsValid() || !region.isLoaded) missing.Add(requiredPaths[i]);
            }

            return "WT_SERVER_WORLD_FAILED reason=region-not-loaded missing=" +
                   string.Join(",", missing.ToArray());
        }

        /// <summary>
        /// Formats each open scene as name|path, joined with semicolons, in scene-manager order;
        /// returns an empty string when no scene is open.
        /// </summary>
        private static string DescribeLoadedScenes()
        {
            int count = SceneManager.sceneCount;
            if (count == 0) return "";
            string[] scenes = new string[count];
            for (int i = 0; i < count; ++i)
            {
                Scene scene = SceneManager.GetSceneAt(i);
                scenes[i] = scene.name + "|" + scene.path;
            }
            return string.Join(";", scenes);
        }

        /// <summary>
        /// Looks the scene up by path, and by name only when the path lookup returned no valid
        /// scene. The scene counts only if it is fully loaded.
        /// </summary>
        private static bool TryGetLoadedGameplayScene(out Scene gameplayScene)
        {
            gameplayScene = SceneManager.GetSceneByPath(GameplayScenePath);
            if (!gameplayScene.IsValid())
            {
                gameplayScene = SceneManager.GetSceneByName(GameplaySceneName);
            }

            return gameplayScene.IsValid() && gameplayScene.isLoaded;
        }

        /// <summary>
        /// Only the first object named "Main Camera" in a depth-first search is checked. It passes
        /// when it has a Camera that is tagged MainCamera, active, enabled and is the one
        /// Camera.main returns. Another enabled camera tagged MainCamera can be returned instead,
        /// which keeps this false.
        /// </summary>
        private static bool IsGameplayMainCameraReady()
        {
            if (!TryGetLoadedGameplayScene(out Scene gameplayScene)) return false;

            foreach (GameObject root in gameplayScene.GetRootGameObjects())
            {
                Transform target = FindTransform(root.transform, "Main Camera");
                if (target == null) continue;

                Camera camera = target.GetComponent<Camera>();
                return camera != null &&
                       camera.CompareTag("MainCamera") &&
                       camera.gameObject.activeInHierarchy &&
                       camera.enabled &&
                       Camera.main == camera;
            }
            return false;
        }

        /// <summary>
        /// Builds the timeout error: active scene, selected gameplay scene and Camera.main, then
        /// one line per camera in a loaded scene. Resources.FindObjectsOfTypeAll also returns
        /// inactive cameras and assets, and the loaded-scene check drops the assets.
        /// </summary>
        private static string DescribeGameplayMainCameraState()
        {
            StringBuilder state = new StringBuilder();
            state.Append("[WT Camera Entry] Camera unavailable before character spawn")
                 .Append(" activeScene=").Append(SceneManager.GetActiveScene().name)
                 .Append(" selectedGameplayScene=").Append(GameplaySceneName)
                 .Append(" Camera.main=")
                 .Append(Camera.main != null ? Camera.main.name : "NULL");

            Camera[] cameras = Resources.FindObjectsOfTypeAll<Camera>();
            for (int i = 0; i < cameras.Length; ++i)
            {
                Camera camera = cameras[i];
                if (camera == null) continue;

                Scene scene = camera.gameObject.scene;
                if (!scene.IsValid() || !scene.isLoaded) continue;

                state.Append("\n cameraScene=").Append(scene.name)
                     .Append(" name=").Append(camera.name)
                     .Append(" tag=").Append(camera.tag)
                     .Append(" activeSelf=").Append(camera.gameObject.activeSelf)
                     .Append(" activeInHierarchy=").Append(camera.gameObject.activeInHierarchy)
                     .Append(" enabled=").Append(camera.enabled)
                     .Append(" parent=")
                     .Append(camera.transform.parent != null ? camera.transform.parent.name : "ROOT");
            }

            return state.ToString();
        }

        /// <summary>
        /// Checks once per frame for up to three seconds of real time, which Time.timeScale does
        /// not affect, and reports the result through completed. On timeout it logs the camera
        /// state first.
        /// </summary>
        private IEnumerator WaitForGameplayMainCamera(Action<bool> completed)
        {
            float deadline = Time.realtimeSinceStartup + 3f;
            while (Time.realtimeSinceStartup < deadline)
            {
                if (IsGameplayMainCameraReady())
                {
                    completed(true);
                    yield break;
                }
                yield return null;
            }

            Debug.LogError(DescribeGameplayMainCameraState());
            completed(false);
        }

        /// <summary>
        /// Hiding always restores fog, even when the gameplay scene is not loaded, while fog is
        /// applied only when the scene is loaded. The camera, minimap camera and canvas changed are
        /// the first objects with those names in that scene.
        /// </summary>
        private void SetGameplayPresentation(bool active)
        {
            if (!active) RestorePreviousFogSettings();

            if (!TryGetLoadedGameplayScene(out Scene gameplayScene)) return;
            if (active) ApplyAlphaWorldFog();

            SetSceneObjectActive(gameplayScene, "Main Camera", active);
            SetSceneObjectActive(gameplayScene, "Minimap Camera", active);
            SetSceneObjectActive(gameplayScene, "Canvas", active);
        }

        /// <summary>
        /// The previous fog is captured only on the first apply since the last restore, so repeated
        /// applies do not overwrite the saved values with the gameplay fog.
        /// </summary>
        private void ApplyAlphaWorldFog()
        {
            if (!hasPreviousFogSettings)
            {
                previousFogEnabled = RenderSettings.fog;
                previousFogMode = RenderSettings.fogMode;
                previousFogColor = RenderSettings.fogColor;
                previousFogStartDistance = RenderSettings.fogStartDistance;
                previousFogEndDistance = RenderSettings.fogEndDistance;
                hasPreviousFogSettings = true;
            }

            RenderSettings.fog = true;
            RenderSettings.fogMode = FogMode.Linear;
            RenderSettings.fogColor = AlphaFogColor;
            RenderSettings.fogStartDistance = AlphaFogStartDistance;
            RenderSettings.fogEndDistance = AlphaFogEndDistance;
        }

        /// <summary>
        /// Does nothing when no snapshot is held, so calling it twice restores only once.
        /// </summary>
        private void RestorePreviousFogSettings()
        {
            if (!hasPreviousFogSettings) return;

            RenderSettings.fog = previousFogEnabled;
            RenderSettings.fogMode = previousFogMode;
            RenderSettings.fogColor = previousFogColor;
            RenderSettings.fogStartDistance = previousFogStartDistance;
            RenderSettings.fogEndDistance = previousFogEndDistance;
            hasPreviousFogSettings = false;
        }

        /// <summary>
        /// Tries the remembered path, then the default path, then the scene name, and finally any
        /// loaded scene containing a "Frontend Camera" object. A match found by any step but the
        /// first updates the remembered path, so later lookups and ReturnToLogin use the scene
        /// actually found.
        /// </summary>
        private static bool TryGetLoadedFrontendScene(out Scene frontendScene)
        {
            frontendScene = SceneManager.GetSceneByPath(activeFrontendScenePath);
            if (IsLoadedFrontend(frontendScene)) return true;

            frontendScene = SceneManager.GetSceneByPath(FrontendScenePath);
            if (IsLoadedFrontend(frontendScene))
            {
                RememberFrontendScene(frontendScene);
                return true;
            }

            frontendScene = SceneManager.GetSceneByName(FrontendSceneName);
            if (IsLoadedFrontend(frontendScene))
            {
                RememberFrontendScene(frontendScene);
                return true;
            }

            int sceneCount = SceneManager.sceneCount;
            for (int i = 0; i < sceneCount; ++i)
            {
                Scene candidate = SceneManager.GetSceneAt(i);
                if (!IsLoadedFrontend(candidate) || !SceneContainsFrontendPresentation(candidate))
                {
                    continue;
                }

                frontendScene = candidate;
                RememberFrontendScene(frontendScene);
                return true;
            }

            frontendScene = default;
            return false;
        }

        private static bool IsLoadedFrontend(Scene scene)
        {
            return scene.IsValid() && scene.isLoaded;
        }

        private static void RememberFrontendScene(Scene scene)
        {
            // A scene with an empty path leaves the remembered path unchanged.
            if (!string.IsNullOrEmpty(scene.path))
            {
                activeFrontendScenePath = scene.path;
            }
        }

        /// <summary>
        /// Used by the last fallback in TryGetLoadedFrontendScene: any object named "Frontend
        /// Camera" anywhere in a loaded scene marks that scene as the login scene.
        /// </summary>
        public static bool SceneContainsFrontendPresentation(Scene scene)
        {
            if (!scene.IsValid() || !scene.isLoaded) return false;

            foreach (GameObject root in scene.GetRootGameObjects())
            {
                if (FindTransform(root.transform, "Frontend Camera") != null)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Toggles the first object with each of the four names. Does nothing when no login scene
        /// can be found.
        /// </summary>
        private static void SetFrontendPresentation(bool active)
        {
            if (!TryGetLoadedFrontendScene(out Scene frontendScene)) return;

            SetSceneObjectActive(frontendScene, "Frontend Camera", active);
            SetSceneObjectActive(frontendScene, "WT Static Frontend Artwork", active);
            SetSceneObjectActive(frontendScene, "Character Preview Stage", active);
            SetSceneObjectActive(frontendScene, "Canvas", active);
        }

        /// <summary>
        /// Only the first match across the roots is changed; a name found nowhere changes nothing.
        /// </summary>
        private static void SetSceneObjectActive(Scene scene, string objectName, bool active)
        {
            foreach (GameObject root in scene.GetRootGameObjects())
            {
                Transform target = FindTransform(root.transform, objectName);
                if (target != null)
                {
                    target.gameObject.SetActive(active);
                    return;
                }
            }
        }

        /// <summary>
        /// Depth-first, parent before children, with an exact case-sensitive name match; the
        /// starting transform itself can match.
        /// </summary>
        private static Transform FindTransform(Transform current, string objectName)
        {
            if (current.name == objectName) return current;

            foreach (Transform child in current)
            {
                Transform found = FindTransform(child, objectName);
                if (found != null) return found;
            }

            return null;
        }

        /// <summary>
        /// Returns the first component of type T on any root or its descendants, inactive ones
        /// included, or null when there is none.
        /// </summary>
        private static T FindComponentInScene<T>(Scene scene) where T : Component
        {
            foreach (GameObject root in scene.GetRootGameObjects())
            {
                T component = root.GetComponentInChildren<T>(true);
                if (component != null) return component;
            }

            return null;
        }
    }
}
