/*
 * Runs a square minimap and a runtime-built world-map window, both drawn from static textures
 * rather than a live camera. Awake takes over the UIMinimap panel and turns off its camera
 * rendering. After that, LateUpdate follows Player.localPlayer each frame: it crops the overview
 * texture around the player, moves the arrow and party markers, and drives hover and click on the
 * world map while it is open. The world map has three states, held in detailZoneIndex and
 * travelMode: a world overview, a zoomed zone tile, and an obelisk travel picker started by Player
 * events. Every close path goes through PrepareWorldMapClosedState, which also leaves travel mode.
 */
using UnityEngine;
using UnityEngine.UI;

namespace quaviNix
{
    /// <summary>Runtime-only interface for quaviNix's square minimap and static WT world map.</summary>
    [DisallowMultipleComponent]
    [DefaultExecutionOrder(100)]
    public sealed class WTMinimapRuntimeController : MonoBehaviour
    {
        /// <summary>
        /// Size of the reshaped minimap panel. It is 24 units taller than the 210-unit view, which
        /// leaves room below the map image, anchored 5 units from the top, for the zoom buttons.
        /// </summary>
        const float MinimapPanelWidth = 220f;
        const float MinimapPanelHeight = 244f;
        const float MinimapViewSize = 210f;
        /// <summary>
        /// The world map window is 820 units square. Its interior is stretched with a 7-unit inset,
        /// leaving 806 units, and the 660-unit map view is centred inside that.
        /// </summary>
        const float WorldMapFrameSize = 820f;
        const float WorldMapViewSize = 660f;
        /// <summary>
        /// Shared dark fill for the window root, its interior and the header, so the three layers
        /// read as one surface.
        /// </summary>
        static readonly Color InteriorColor = new Color(0.055f, 0.047f, 0.038f, 0.98f);
        static readonly Color TextColor = new Color(0.94f, 0.83f, 0.62f, 1f);
        static readonly Color MarkerColor = new Color(0.94f, 0.78f, 0.45f, 1f);
        static readonly Color PartyMarkerColor = new Color(0.35f, 0.82f, 0.95f, 1f);
        static readonly Color PartyOffscreenColor = new Color(0.78f, 0.95f, 1f, 1f);
        static readonly Color OutlineColor = new Color(0.04f, 0.035f, 0.03f, 0.95f);
        /// <summary>
        /// The alpha is 0, so the zone highlight's Image fill draws nothing. Only the
        /// WTMapTileBorder added to the same object in EnsureWorldMapUi marks the hovered tile.
        /// </summary>
        static readonly Color HoverColor = new Color(1f, 0.79f, 0.33f, 0f);
        /// <summary>
        /// Most distance in screen pixels the mouse may move between press and release for the
        /// release to count as a click. For example, pressing at (100,100) and releasing at
        /// (105,104) moves about 6.4 and selects. Releasing at (110,100) moves 10 and is ignored.
        /// </summary>
        const float WorldMapClickDragThreshold = 8f;
        /// <summary>
        /// Bounds for minimapCoverage. Zoom clamps every step into this range, so the first value
        /// of 180 can shrink to 72 or grow to 360.
        /// </summary>
        public const float MinZoomCoverage = 72f;
        public const float MaxZoomCoverage = 360f;
        /// <summary>
        /// Size of each party marker pool. The name array and the four slot and graphic arrays
        /// below all use this length and share indices, so slot i in each refers to the same
        /// member.
        /// </summary>
        const int PartyMarkerPool = 7; // 7 teammates

        /// <summary>
        /// Member name bound to each marker slot, or null when the slot is free. Keeping the
        /// binding by name lets a member keep the same slot while the order of the party list
        /// changes.
        /// </summary>
        readonly string[] partySlotNames = new string[PartyMarkerPool];
        /// <summary>
        /// Coverage value passed to WTMapNavigation when cropping the minimap and placing party
        /// markers. Zoom multiplies it by 0.8 to zoom in and divides by 0.8 to zoom out.
        /// </summary>
        float minimapCoverage = 180f;

        UIMinimap minimap;
        Player localPlayer;

        RawImage minimapImage;
        RectTransform minimapImageRect;
        RectTransform minimapMarker;
        Texture2D worldOverviewTexture;
        /// <summary>
        /// Set on the first load attempt so Resources.Load for the overview runs at most once per
        /// component, even when the asset is missing. Both the minimap and the world map ask for
        /// the texture every frame.
        /// </summary>
        bool attemptedWorldOverviewLoad;
        bool warnedMissingWorldOverview;

        Canvas worldMapCanvas;
        GameObject worldMapRoot;
        WTWindowTransition worldMapTransition;
        RawImage worldMapImage;
        RectTransform worldMapView;
        RectTransform worldMapPlayerMarker;
        readonly RectTransform[] minimapPartySlots
            = new RectTransform[PartyMarkerPool];
        readonly RectTransform[] worldPartySlots
            = new RectTransform[PartyMarkerPool];
        readonly WTMapPartyMarkerGraphic[] minimapPartyGraphics =
            new WTMapPartyMarkerGraphic[PartyMarkerPool];
        readonly WTMapPartyMarkerGraphic[] worldPartyGraphics =
            new WTMapPartyMarkerGraphic[PartyMarkerPool];
        RectTransform worldMapHighlightRect;
        UnityEngine.UI.Image worldMapHighlightImage;
        Text worldMapTitle;
        Text worldMapInfo;
        UnityEngine.UI.Button worldMapBackButton;
        /// <summary>
        /// Zone index under the pointer on the overview, or -1 for none. SetHoveredZone compares
        /// against it so it only does work when the value changes.
        /// </summary>
        int hoveredZoneIndex = -1;
        /// <summary>
        /// Zone shown in detail, or -1 while the overview is shown. Several methods branch on
        /// detailZoneIndex &gt;= 0 to choose zone-local or overview coordinates.
        /// </summary>
        int detailZoneIndex = -1;
        /// <summary>
        /// Zone that was under the pointer when the left button went down. A release selects only
        /// when it equals the zone under the pointer at release, so pressing on one zone and
        /// releasing on another does nothing.
        /// </summary>
        int pressedZoneIndex = -1;
        /// <summary>
        /// Zone textures loaded so far, keyed by resource path. A missing texture is never stored,
        /// so Resources.Load is tried again on every later click on that zone.
        /// </summary>
        readonly System.Collections.Generic.Dictionary<string, Texture2D> zoneTextures =
            new System.Collections.Generic.Dictionary<string, Texture2D>();
        /// <summary>
        /// Paths already reported as missing. HashSet.Add returns false for a path it already
        /// holds, which limits the warning to one per path.
        /// </summary>
        readonly System.Collections.Generic.HashSet<string> warnedMissingZoneTextures =
            new System.Collections.Generic.HashSet<string>();
        RawImage worldMapRespawnOverlay;
        GameObject worldMapRespawnLabels;
        Text showRespawnsLabel;
        bool showRespawns;

        bool worldMapOpen;
        /// <summary>
        /// Delegate registered with UICancelRouter while the map is open. The same instance is kept
        /// so that Unregister receives the delegate that was registered.
        /// </summary>
        System.Func<bool> escapeHandler;
        Vector2 pressedMousePosition;
        ElriTec.WTInvasionMapMarkers invasionMarkers;
        /// <summary>
        /// True while worldMapInfo shows an invasion note. This lets UpdateRespawnTooltip clear
        /// that note once, when the pointer leaves the pip, without wiping other text every frame.
        /// </summary>
        bool invasionHoverShown;

        public bool IsWorldMapOpen => worldMapOpen;

        /// <summary>True while the map is a taxi destination picker, not a
        /// free-roam map.</summary>
        public bool IsObeliskTravel => travelMode;

        /// <summary>
        /// Obelisk the player is standing at. It is compared with the selection to block travel to
        /// the current site and to colour that marker green.
        /// </summary>
        string travelSourceId = "";
        string travelSelectedId = "";
        readonly System.Collections.Generic.HashSet<string> travelUnlocked =
            new System.Collections.Generic.HashSet<string>();
        /// <summary>
        /// travelMarkers and travelMarkerIds are parallel lists filled together in
        /// RefreshObeliskTravel. Index i of one matches index i of the other.
        /// </summary>
        readonly System.Collections.Generic.List<RawImage> travelMarkers =
            new System.Collections.Generic.List<RawImage>();
        readonly System.Collections.Generic.List<string> travelMarkerIds =
            new System.Collections.Generic.List<string>();
        /// <summary>
        /// True while the map is the obelisk picker. In this mode the map shows the overview only,
        /// zone detail is refused, and clicks pick obelisks.
        /// </summary>
        bool travelMode;
        /// <summary>
        /// Set after the travel command is sent and cleared when a verdict arrives. While it is
        /// set, ConfirmObeliskTravel returns early and RefreshObeliskStatus keeps the Teleport
        /// button disabled.
        /// </summary>
        bool travelPending;
        Transform worldMapInterior;
        RectTransform travelMarkerRoot;
        GameObject travelBar;
        Text travelStatus;
        UnityEngine.UI.Button travelConfirm;
        /// <summary>
        /// Normal and selected sizes of an obelisk marker. ApplyObeliskMarkerColors switches the
        /// selected marker to the larger size so it stands out together with its brighter tint.
        /// </summary>
        static readonly Vector2 ObeliskMarkerSize =
            new Vector2(22f, 30f);
        static readonly Vector2 ObeliskMarkerSelectedSize =
            new Vector2(30f, 40f);
        /// <summary>Generated silhouette texture. The interim text rune stays in
        /// use only while this asset is absent, so the feature never breaks.</summary>
        const string ObeliskIconResourcePath = "UI/Maps/WT_Marker_Obelisk";
        /// <summary>
        /// Loaded lazily by RefreshObeliskTravel. While it stays null, each marker gets a text
        /// glyph child instead of an icon.
        /// </summary>
        Texture2D obeliskIcon;

        /// <summary>
        /// Takes over the UIMinimap on this object and subscribes to the static Player obelisk
        /// events. OnDestroy removes the same three handlers, so the static events do not keep
        /// calling a destroyed component.
        /// </summary>
        void Awake()
        {
            minimap = GetComponent<UIMinimap>();
            DisableLegacyMinimapRendering();
            EnsureMinimapPresentation();
            Player.ObeliskMapReady += BeginObeliskTravel;
            Player.ObeliskTravelResolved += OnObeliskTravelResolved;
            Player.ObeliskUnavailable += OnObeliskUnavailable;
        }

        /// <summary>
        /// Zoom buttons are bound in Start, after Awake has looked up the UIMinimap and reshaped
        /// the panel.
        /// </summary>
        void Start()
        {
            BindZoomButtons();
        }

        void BindZoomButtons()
        {
            // Without a UIMinimap, the zoom buttons can only be driven through the public Zoom
            // method.
            if (minimap == null) return;
            if (minimap.plusButton != null)
                minimap.plusButton.onClick.SetListener(() => Zoom(true));
            if (minimap.minusButton != null)
                minimap.minusButton.onClick.SetListener(() => Zoom(false));
        }

        void OnDestroy()
        {
            Player.ObeliskMapReady -= BeginObeliskTravel;
            Player.ObeliskTravelResolved -= OnObeliskTravelResolved;
            Player.ObeliskUnavailable -= OnObeliskUnavailable;
            // Closes the window without animation, because an animated hide may not get to finish
            // while the component is being destroyed.
            CloseWorldMapImmediate();
            WTInvasionMapClient.Clear();
            localPlayer = null;
        }

        /// <summary>
        /// Runs once per frame in this order: check the player binding, redraw the minimap and
        /// party markers, handle the M key, and then, only while the map is open, update the world
        /// markers and pointer.
        /// </summary>
        void LateUpdate()
        {
            Player player = Player.localPlayer;
            // When the player binding should be dropped, the cleanup runs once, while localPlayer
            // still holds the old player. After that the method returns early every frame until a
            // player is present again.
            if (WTMapNavigation.ShouldClearPlayerBinding(player != null))
            {
                if (localPlayer != null) ClearPlayerBinding();
                return;
            }
            if (localPlayer != player)
            {
                localPlayer = player;
            }

            UpdateMinimap();
            UpdatePartyMarkers();
            invasionMarkers?.RequestSnapshot(localPlayer, false);

            // M is ignored while a text field has focus. In travel mode it leaves the picker and
            // returns to the plain overview instead of closing the window.
            if (Input.GetKeyDown(KeyCode.M) && !UIUtils.AnyTextInputActive())
            {
                if (travelMode) LeaveObeliskTravel();
                else ToggleWorldMap();
            }

            // Walking out of the obelisk's interaction range closes the picker. Closing also
            // clears travel mode through PrepareWorldMapClosedState.
            if (travelMode && worldMapOpen && !StillAtObelisk()) CloseWorldMap();


            if (worldMapOpen)
            {
                // Passes false while in the travel picker, together with the zone currently shown
                // in detail, which is -1 on the overview.
                invasionMarkers?.Refresh(!travelMode, detailZoneIndex);
                UpdateWorldMapPlayerMarker();
                UpdateWorldMapPointer();
            }
        }

        /// <summary>
        /// Stops the UIMinimap camera and any camera tagged MinimapCamera from rendering, because
        /// the minimap now shows a static texture.
        /// </summary>
        void DisableLegacyMinimapRendering()
        {
            if (minimap != null && minimap.minimapCamera != null)
            {
                minimap.minimapCamera.enabled = false;
            }

            // The tag may be undefined in this scene; that is a valid no-op.
            GameObject[] cameraObjects;
            try
            {
                // FindGameObjectsWithTag throws UnityException when the tag is not defined, so the
                // catch makes an undefined tag a silent return.
                cameraObjects = GameObject.FindGameObjectsWithTag("MinimapCamera");
            }
            catch (UnityException)
            {
                return;
            }

            foreach (GameObject cameraObject in cameraObjects)
            {
                if (cameraObject == null) continue;
                Camera camera = cameraObject.GetComponent<Camera>();
                if (camera != null) camera.enabled = false;
            }
        }

        /// <summary>
        /// Reshapes the UIMinimap panel to show the static overview: it sizes the panel, pins a
        /// 210-unit square image 5 units below its top edge, and adds the player arrow, party pool
        /// and north label on top of that image.
        /// </summary>
        void EnsureMinimapPresentation()
        {
            if (minimap == null || minimap.panel == null) return;

            DisableLegacyMinimapRendering();
            minimapImage = FindOrCreateMinimapImage();
            if (minimapImage == null) return;

            minimapImageRect = minimapImage.rectTransform;
            RectTransform panelRect = minimap.panel.GetComponent<RectTransform>();
            if (panelRect != null)
            {
                panelRect.sizeDelta = new Vector2(MinimapPanelWidth,
                    MinimapPanelHeight);
            }

            minimapImageRect.anchorMin = minimapImageRect.anchorMax = new Vector2(0.5f, 1f);
            minimapImageRect.pivot = new Vector2(0.5f, 1f);
            minimapImageRect.anchoredPosition = new Vector2(0f, -5f);
            minimapImageRect.sizeDelta = new Vector2(MinimapViewSize,
                MinimapViewSize);
            // Before the texture is loaded, the image starts with a dark tint. UpdateMinimap later
            // sets uvRect to crop this texture around the player.
            Texture2D worldTexture = LoadWorldOverviewTexture();
            minimapImage.texture = worldTexture;
            minimapImage.color = worldTexture != null
                ? Color.white
                // Fallback tint while the static world map asset is absent.
                : new Color(0.1f, 0.09f, 0.075f, 1f);
            minimapImage.raycastTarget = false;

            minimapMarker = FindOrCreateDirectionMarker(minimapImageRect,
                "WT Player Arrow",
                new Vector2(0.5f, 0.5f), Vector2.zero, new Vector2(16f, 16f),
                MarkerColor);
            EnsurePartyMarkerPool(minimapImageRect, minimapPartySlots,
                minimapPartyGraphics, "WT Party ");
            FindOrCreateTextMarker(minimapImageRect,
                "WT North Marker", "N", 14,
                new Vector2(0.5f, 1f), new Vector2(0.5f, 1f),
                new Vector2(0f, -5f), new Vector2(24f, 22f),
                TextColor);


            // SetAsLastSibling draws the zoom buttons after the map image and its markers, so they
            // stay visible and clickable over the map.
            if (minimap.plusButton != null)
            {
                minimap.plusButton.gameObject.SetActive(true);
                minimap.plusButton.transform.SetAsLastSibling();
            }
            if (minimap.minusButton != null)
            {
                minimap.minusButton.gameObject.SetActive(true);
                minimap.minusButton.transform.SetAsLastSibling();
            }
            if (minimap.sceneText != null)
            {
                // The scene name label is hidden because the static map has no place for it.
                minimap.sceneText.gameObject.SetActive(false);
            }
        }

        /// <summary>
        /// Reuses the first RawImage anywhere under the panel, including inactive ones. Only when
        /// none exists does it create a new child on the panel's layer. Raycasts are turned off in
        /// both cases, so the image never catches clicks.
        /// </summary>
        RawImage FindOrCreateMinimapImage()
        {
            if (minimap == null || minimap.panel == null) return null;

            RawImage existing = minimap.panel.GetComponentInChildren<RawImage>(true);
            if (existing != null)
            {
                existing.raycastTarget = false;
                return existing;
            }

            GameObject imageObject = new GameObject("WT Minimap View",
                typeof(RectTransform), typeof(RawImage));
            imageObject.layer = minimap.panel.layer;
            imageObject.GetComponent<RectTransform>().SetParent(
                minimap.panel.transform, false);
            existing = imageObject.GetComponent<RawImage>();
            existing.raycastTarget = false;
            return existing;
        }

        /// <summary>
        /// Returns the cached overview texture. Otherwise it tries Resources.Load once and keeps
        /// returning null after a failed attempt. WTMapNavigation.ShouldLogMissingDependency
        /// decides, through the ref flag, whether the warning is written.
        /// </summary>
        Texture2D LoadWorldOverviewTexture()
        {
            if (worldOverviewTexture != null) return worldOverviewTexture;
            if (attemptedWorldOverviewLoad) return null;

            attemptedWorldOverviewLoad = true;
            worldOverviewTexture = Resources.Load<Texture2D>(
                "UI/Maps/WT_World_Overview");
            if (worldOverviewTexture == null && WTMapNavigation
                .ShouldLogMissingDependency(ref warnedMissingWorldOverview))
            {
                Debug.LogWarning("WT static world map texture is missing at " +
                    "Resources/UI/Maps/WT_World_Overview.", this);
            }
            return worldOverviewTexture;
        }

        public float CoverageMeters => minimapCoverage;

        /// <summary>
        /// Worked example, starting at 180: zooming in gives 144, 115.2, 92.16, 73.73, then 58.98,
        /// which is clamped to 72. Zooming out gives 225, 281.25, 351.56, then 439.45, which is
        /// clamped to 360.
        /// </summary>
        public void Zoom(bool zoomIn)
        {
            // 1.25x steps make consecutive taps visibly responsive without
            // allowing a close zoom or a view beyond the authored overview.
            float target = zoomIn ? minimapCoverage * 0.8f
                : minimapCoverage / 0.8f;
            minimapCoverage = Mathf.Clamp(target,
                MinZoomCoverage, MaxZoomCoverage);
        }

        /// <summary>
        /// Moves the texture under a fixed frame instead of moving a marker over a fixed map.
        /// CenteredUvRect picks the part of the overview around the player's UV, and uvRect shows
        /// only that part.
        /// </summary>
        void UpdateMinimap()
        {
            if (localPlayer == null || minimapImage == null) return;

            Texture2D texture = LoadWorldOverviewTexture();
            if (texture == null)
            {
                // Without a texture, the arrow is hidden so it does not float over the empty
                // tinted panel.
                if (minimapMarker != null)
                {
                    minimapMarker.gameObject.SetActive(false);
                }
                return;
            }

            // When the player's position cannot be converted to UV, the method returns and the
            // previous crop and arrow position stay on screen.
            if (!WTMapNavigation.TryWorldToUv(
                    localPlayer.transform.position,
                    WTMapNavigation.AlphaWorldBounds,
                    true, out Vector2 mapUv)) return;

            Rect sourceRect = WTMapNavigation.CenteredUvRect(mapUv,
                WTMapNavigation.AlphaWorldBounds, minimapCoverage);
            minimapImage.texture = texture;
            minimapImage.uvRect = sourceRect;

            if (minimapMarker == null) return;
            // Converts the player's overview UV into the cropped view's 0..1 space. Anchoring both
            // corners there with a zero offset puts the arrow's pivot exactly on that point of the
            // view.
            Vector2 viewUv = WTMapNavigation.MapUvToViewUv(mapUv, sourceRect,
                true);
            minimapMarker.gameObject.SetActive(true);
            minimapMarker.anchorMin = minimapMarker.anchorMax = viewUv;
            minimapMarker.anchoredPosition = Vector2.zero;
            minimapMarker.localEulerAngles = new Vector3(0f, 0f,
                WTMapNavigation.PlayerArrowRotationZ(localPlayer.transform.eulerAngles.y));
            minimapMarker.SetAsLastSibling();
        }

        /// <summary>
        /// WTMapNavigation.ToggleMap decides from the current open state whether to open. If it
        /// says not to open, the map is closed.
        /// </summary>
        public void ToggleWorldMap()
        {
            if (WTMapNavigation.ToggleMap(worldMapOpen, true, false))
            {
                OpenWorldMap();
                return;
            }

            CloseWorldMap();
        }

        /// <summary>
        /// Builds the UI on first use and can still stop when there is no local player or no Canvas
        /// yet. In that case worldMapOpen stays false and nothing is registered.
        /// </summary>
        void OpenWorldMap()
        {
            if (localPlayer == null) return;
            EnsureWorldMapUi();
            if (worldMapRoot == null) return;

            // ShowWorldOverview runs before worldMapOpen is set, so its own player-marker update
            // returns early. That is why UpdateWorldMapPlayerMarker is called again at the end of
            // this method.
            ShowWorldOverview();
            worldMapOpen = true;
            invasionMarkers?.RequestSnapshot(localPlayer, true);
            // Moving the window to the last sibling draws it above the other children of the
            // Canvas.
            worldMapRoot.transform.SetAsLastSibling();
            if (worldMapTransition != null) worldMapTransition.ShowAnimated();
            else worldMapRoot.SetActive(true);
            // Registered here and unregistered in PrepareWorldMapClosedState, so HandleEscape is
            // only routed while the window is open.
            escapeHandler = HandleEscape;
            UICancelRouter.Register(escapeHandler);
            UpdateWorldMapPlayerMarker();
        }

        /// <summary>
        /// Resets state at once, then hides the window with its transition animation. Without a
        /// transition, the window is simply deactivated.
        /// </summary>
        public void CloseWorldMap()
        {
            PrepareWorldMapClosedState();
            if (worldMapTransition != null) worldMapTransition.HideAnimated();
            else if (worldMapRoot != null) worldMapRoot.SetActive(false);
        }

        void CloseWorldMapImmediate()
        {
            PrepareWorldMapClosedState();
            if (worldMapTransition != null) worldMapTransition.HideImmediate();
            else if (worldMapRoot != null) worldMapRoot.SetActive(false);
        }

        /// <summary>
        /// Shared reset for both kinds of close: unregisters Escape, clears the hover and press
        /// indices, tells the invasion markers to hide, leaves obelisk travel mode and hides the
        /// highlight. detailZoneIndex is kept, and the next open resets it through
        /// ShowWorldOverview.
        /// </summary>
        void PrepareWorldMapClosedState()
        {
            if (escapeHandler != null) UICancelRouter.Unregister(escapeHandler);
            escapeHandler = null;
            worldMapOpen = false;
            hoveredZoneIndex = -1;
            pressedZoneIndex = -1;
            invasionHoverShown = false;
            invasionMarkers?.Refresh(false, -1);
            ClearObeliskTravel();
            HideWorldMapHighlight();
        }

        /// <summary>
        /// Returns true when Escape was used to close the map, and false to let other handlers
        /// registered with UICancelRouter respond.
        /// </summary>
        bool HandleEscape()
        {
            if (!WTMapNavigation.EscapeConsumes(worldMapOpen)) return false;
            CloseWorldMap();
            return true;
        }

        /// <summary>
        /// Builds the whole window hierarchy once, under the Canvas that holds the minimap. The
        /// layout is a root frame, an interior, a header, the buttons, the map view and an info
        /// line. The map view holds the highlight, player arrow, party markers, north label,
        /// respawn layers and invasion markers. Later calls return at once because worldMapRoot is
        /// already set.
        /// </summary>
        void EnsureWorldMapUi()
        {
            if (worldMapRoot != null) return;

            worldMapCanvas = minimap != null
                ? minimap.GetComponentInParent<Canvas>()
                : null;
            // When no parent Canvas is found, the method returns with worldMapRoot still null.
            // OpenWorldMap then does not open, and the next call tries again.
            if (worldMapCanvas == null)
            {
                Debug.LogWarning("WT static world map is waiting for the gameplay Canvas.",
                    this);
                return;
            }

            worldMapRoot = MakeUiObject("WT World Map Window",
                worldMapCanvas.transform, typeof(Image));
            RectTransform rootRect = worldMapRoot.GetComponent<RectTransform>();
            Center(rootRect, new Vector2(WorldMapFrameSize, WorldMapFrameSize));
            Image rootImage = worldMapRoot.GetComponent<Image>();
            rootImage.color = InteriorColor;
            rootImage.raycastTarget = false;
            WTUIWindow rootWindow = worldMapRoot.GetComponent<WTUIWindow>();
            if (rootWindow == null) rootWindow = worldMapRoot.AddComponent<WTUIWindow>();
            rootWindow.ApplyTheme(WTUIThemeManager.Current);
            rootImage.raycastTarget = false;
            // The theme may add a WTUIWindowFrame child. Moving it to the first sibling draws it
            // behind the interior that is added next.
            Transform windowFrame = worldMapRoot.transform.Find("WTUIWindowFrame");
            if (windowFrame != null) windowFrame.SetAsFirstSibling();

            GameObject interior = worldMapInterior != null
                ? worldMapInterior.gameObject
                : MakeUiObject("World Map Interior", worldMapRoot.transform,
                    typeof(Image));
            // An inset of 7 leaves a border of 7 units on each side of the 820-unit root, so the
            // 806-unit interior leaves that edge visible.
            Stretch(interior.GetComponent<RectTransform>(), 7f);
            Image interiorImage = interior.GetComponent<Image>();
            interiorImage.color = InteriorColor;
            interiorImage.raycastTarget = false;
            WTUIPanel interiorPanel = interior.GetComponent<WTUIPanel>();
            if (interiorPanel == null) interiorPanel = interior.AddComponent<WTUIPanel>();
            interiorPanel.SetSurface(WTUIPanelSurface.Dark);
            interiorImage.raycastTarget = false;
            worldMapInterior = interior.transform;

            GameObject header = MakeUiObject("World Map Header",
                interior.transform, typeof(Image));
            RectTransform headerRect = header.GetComponent<RectTransform>();
            headerRect.anchorMax = headerRect.anchorMin = new Vector2(0.5f, 1f);
            headerRect.pivot = new Vector2(0.5f, 0.5f);
            headerRect.anchoredPosition = new Vector2(0f, -28f);
            headerRect.sizeDelta = new Vector2(560f, 36f);
            Image headerImage = header.GetComponent<Image>();
            headerImage.color = InteriorColor;
            WTUIPanel headerPanel = header.GetComponent<WTUIPanel>();
            if (headerPanel == null) headerPanel = header.AddComponent<WTUIPanel>();
            headerPanel.SetSurface(WTUIPanelSurface.Dark);
            // The header is the only part of the window frame that takes raycasts, so it can
            // receive the drag. The drag handle moves the whole window through rootRect, not just
            // the header.
            headerImage.raycastTarget = true;
            WTDraggableServiceWindow dragHandle = header
                .GetComponent<WTDraggableServiceWindow>();
            if (dragHandle == null)
                dragHandle = header.AddComponent<WTDraggableServiceWindow>();
            dragHandle.window = rootRect;
            worldMapTitle = AddText(header.transform, "World Map Title",
                    "WORLD MAP", 20,
                    new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f),
                    Vector2.zero, new Vector2(500f, 32f), TextColor)
                .GetComponent<Text>();
            AddButton(interior.transform, "World Map Close", "X",
                new Vector2(1f, 1f), new Vector2(-31f, -28f),
                new Vector2(38f, 34f), WTUIButtonVariant.Danger,
                WTUIButtonIcon.Close).onClick.AddListener(CloseWorldMap);
            worldMapBackButton = AddButton(interior.transform,
                "World Map Back", "BACK", new Vector2(0f, 1f),
                new Vector2(50f, -28f), new Vector2(82f, 34f),
                WTUIButtonVariant.Secondary, WTUIButtonIcon.None);
            // BACK returns to the overview. It is hidden on the overview and shown by
            // ShowZoneDetail.
            worldMapBackButton.onClick.AddListener(ShowWorldOverview);
            UnityEngine.UI.Button respawnButton = AddButton(interior.transform,
                "Show Respawns", WTWorldMapRespawnPresentation.ButtonLabel(showRespawns),
                WTWorldMapRespawnPresentation.ButtonAnchor,
                WTWorldMapRespawnPresentation.ButtonPosition,
                WTWorldMapRespawnPresentation.ButtonSize,
                WTUIButtonVariant.Secondary, WTUIButtonIcon.None);
            respawnButton.onClick.AddListener(ToggleRespawns);
            showRespawnsLabel = respawnButton.GetComponentInChildren<Text>();

            GameObject view = MakeUiObject("World Map View", interior.transform,
                typeof(RawImage));
            worldMapView = view.GetComponent<RectTransform>();
            Center(worldMapView, new Vector2(WorldMapViewSize, WorldMapViewSize));
            // The view is first centred at 660 units square, then moved by the respawn
            // presentation's offset. This leaves room for the info line and the obelisk bar near
            // the bottom.
            worldMapView.anchoredPosition = WTWorldMapRespawnPresentation.MapViewOffset;
            worldMapImage = view.GetComponent<RawImage>();
            worldMapImage.color = Color.white;
            worldMapImage.raycastTarget = false;
            worldMapImage.uvRect = new Rect(0f, 0f, 1f, 1f);

            GameObject highlight = MakeUiObject("WT World Zone Highlight",
                worldMapView, typeof(UnityEngine.UI.Image));
            worldMapHighlightRect = highlight.GetComponent<RectTransform>();
            worldMapHighlightImage = highlight.GetComponent<UnityEngine.UI.Image>();
            worldMapHighlightImage.color = HoverColor;
            worldMapHighlightImage.raycastTarget = false;
            WTMapTileBorder highlightBorder = highlight.GetComponent<WTMapTileBorder>();
            if (highlightBorder == null) highlightBorder = highlight.AddComponent<WTMapTileBorder>();
            highlightBorder.EnsureBuilt();
            // The highlight starts hidden and is placed over a zone only by SetHoveredZone.
            highlight.SetActive(false);

            worldMapPlayerMarker = FindOrCreateDirectionMarker(worldMapView,
                "WT World Player Arrow",
                new Vector2(0.5f, 0.5f), Vector2.zero, new Vector2(12f, 12f),
                MarkerColor);
            EnsurePartyMarkerPool(worldMapView, worldPartySlots,
                worldPartyGraphics, "WT World Party ");
            FindOrCreateTextMarker(worldMapView,
                "WT World North Marker", "N", 18,
                new Vector2(0.5f, 1f), new Vector2(0.5f, 1f),
                new Vector2(0f, -8f), new Vector2(32f, 28f),
                TextColor);
            // The respawn layers use worldMapImage.uvRect, so they have to be created after the
            // map image is set up.
            EnsureRespawnOverlay();
            if (invasionMarkers == null)
                invasionMarkers = ElriTec.WTInvasionMapMarkers.Create(worldMapView);
            worldMapInfo = AddText(interior.transform, "World Map Info",
                    string.Empty, 17,
                    new Vector2(0.5f, 0f), new Vector2(0.5f, 0f),
                    new Vector2(0f, 23f), new Vector2(620f, 30f), TextColor)
                .GetComponent<Text>();

            // Start hidden; the transition then takes over from that state.
            worldMapRoot.SetActive(false);
            worldMapTransition = worldMapRoot.GetComponent<WTWindowTransition>();
            if (worldMapTransition == null)
                worldMapTransition = worldMapRoot.AddComponent<WTWindowTransition>();
            worldMapTransition.Configure(0.16f, 0.1f, 20f, 12f);
            worldMapTransition.InitializeFromCurrentState();
        }

        /// <summary>
        /// Returns to the full overview. It resets all three zone indices and the title, and hides
        /// BACK. It then rebuilds the respawn layer, the highlight and the obelisk markers so they
        /// match the overview.
        /// </summary>
        void ShowWorldOverview()
        {
            detailZoneIndex = -1;
            hoveredZoneIndex = -1;
            pressedZoneIndex = -1;
            Texture2D overview = LoadWorldOverviewTexture();
            if (worldMapImage != null)
            {
                worldMapImage.texture = overview;
                worldMapImage.uvRect = new Rect(0f, 0f, 1f, 1f);
                worldMapImage.color = overview != null
                    ? Color.white
                    : new Color(0.1f, 0.09f, 0.075f, 1f);
            }
            // The same window is titled OBELISK while it serves as the travel picker.
            if (worldMapTitle != null) worldMapTitle.text =
                    travelMode ? "OBELISK" : "WORLD MAP";
            if (worldMapInfo != null) worldMapInfo.text = string.Empty;
            if (worldMapBackButton != null) worldMapBackButton.gameObject.SetActive(false);
            ApplyRespawnOverlay();
            HideWorldMapHighlight();
            RefreshObeliskTravel();
            UpdateWorldMapPlayerMarker();
        }

        /// <summary>
        /// Switches to one zone's texture, shown in full. It does nothing in travel mode, for an
        /// unknown index, or when the zone texture cannot be loaded, so a failed click leaves the
        /// overview as it was.
        /// </summary>
        void ShowZoneDetail(int zoneIndex)
        {
            if (travelMode) return;
            if (!WTMapNavigation.TryGetAlphaZone(zoneIndex,
                    out WTMapZoneDefinition zone)) return;
            Texture2D texture = LoadZoneTexture(zone);
            if (texture == null) return;

            detailZoneIndex = zoneIndex;
            hoveredZoneIndex = -1;
            pressedZoneIndex = -1;
            if (worldMapImage != null)
            {
                worldMapImage.texture = texture;
                worldMapImage.uvRect = new Rect(0f, 0f, 1f, 1f);
                worldMapImage.color = Color.white;
            }
            if (worldMapTitle != null) worldMapTitle.text = zone.displayName.ToUpperInvariant();
            if (worldMapInfo != null) worldMapInfo.text = WTMapNavigation.FormatZoneInfo(zone);
            if (worldMapBackButton != null) worldMapBackButton.gameObject.SetActive(true);
            ApplyRespawnOverlay();
            HideWorldMapHighlight();
            UpdateWorldMapPlayerMarker();
        }

        /// <summary>
        /// Returns a cached texture when one exists and is not null. A cached entry whose texture
        /// was destroyed compares equal to null, so the texture is loaded again.
        /// </summary>
        Texture2D LoadZoneTexture(WTMapZoneDefinition zone)
        {
            if (zoneTextures.TryGetValue(zone.textureResourcePath,
                    out Texture2D cached) && cached != null) return cached;

            Texture2D loaded = Resources.Load<Texture2D>(zone.textureResourcePath);
            if (loaded != null)
            {
                zoneTextures[zone.textureResourcePath] = loaded;
                return loaded;
            }
            if (warnedMissingZoneTextures.Add(zone.textureResourcePath))
            {
                Debug.LogWarning("WT static zone map texture is missing at Resources/" +
                    zone.textureResourcePath + ".", this);
            }
            return null;
        }

        /// <summary>Position the rendered player marker using the exact current
        /// overview or selected-zone UV.</summary>
        void UpdateWorldMapPlayerMarker()
        {
            if (!worldMapOpen || localPlayer == null || worldMapPlayerMarker == null)
            {
                return;
            }

            // In zone detail the player is placed with the zone's own UV mapping. On the overview
            // it uses the world bounds. In either case the marker is hidden when the position does
            // not map.
            Vector2 uv;
            if (detailZoneIndex >= 0)
            {
                if (!WTMapNavigation.TryGetAlphaZone(detailZoneIndex,
                        out WTMapZoneDefinition zone) ||
                    !WTMapNavigation.TryWorldToZoneUv(localPlayer.transform.position,
                        zone, out uv))
                {
                    // The player has left the viewed tile.
                    worldMapPlayerMarker.gameObject.SetActive(false);
                    return;
                }
            }
            else if (!WTMapNavigation.TryWorldToUv(
                    localPlayer.transform.position,
                    WTMapNavigation.AlphaWorldBounds,
                    true, out uv))
            {
                worldMapPlayerMarker.gameObject.SetActive(false);
                return;
            }

            worldMapPlayerMarker.gameObject.SetActive(true);
            worldMapPlayerMarker.anchorMin =
                worldMapPlayerMarker.anchorMax = uv;
            worldMapPlayerMarker.anchoredPosition = Vector2.zero;
            worldMapPlayerMarker.localEulerAngles = new Vector3(0f, 0f,
                WTMapNavigation.PlayerArrowRotationZ(localPlayer.transform.eulerAngles.y));
            // Raising the arrow to the last sibling each update keeps it above the highlight and
            // the respawn layers.
            worldMapPlayerMarker.SetAsLastSibling();
        }

        /// <summary>
        /// Sends the pointer to one of three handlers. In travel mode it picks obelisks, in zone
        /// detail it only shows tooltips, and on the overview it handles zone hover and
        /// click-to-zoom.
        /// </summary>
        void UpdateWorldMapPointer()
        {
            if (!worldMapOpen || worldMapView == null) return;

            // hovering is false when the pointer is outside the view. pointerUv is then (0,0), and
            // the handlers must check hovering before using it.
            bool hovering = TryGetPointerUv(out Vector2 pointerUv);
            if (travelMode)
            {
                UpdateObeliskPointer(pointerUv, hovering);
                return;
            }
            if (detailZoneIndex >= 0)
            {
                UpdateRespawnTooltip(pointerUv, hovering);
                return;
            }

            int hoveredIndex = -1;
            if (hovering)
            {
                WTMapNavigation.TryFindAlphaZoneAtOverviewUv(pointerUv,
                    out hoveredIndex);
            }
            SetHoveredZone(hoveredIndex);
            UpdateRespawnTooltip(pointerUv, hovering);

            if (Input.GetMouseButtonDown(0))
            {
                pressedZoneIndex = hoveredIndex;
                pressedMousePosition = Input.mousePosition;
            }
            if (!Input.GetMouseButtonUp(0)) return;

            int releasedZoneIndex = pressedZoneIndex;
            pressedZoneIndex = -1;
            // A release opens zone detail only when three things hold: a zone was under the press,
            // the same zone is under the release, and the mouse moved no more than the drag
            // threshold. This keeps header drags and slides across zones from opening detail.
            if (releasedZoneIndex < 0 ||
                releasedZoneIndex != hoveredIndex ||
                Vector2.Distance(pressedMousePosition,
                    (Vector2)Input.mousePosition) > WorldMapClickDragThreshold)
            {
                return;
            }
            ShowZoneDetail(releasedZoneIndex);
        }

        /// <summary>
        /// Decides what the info line shows, in priority order: an invasion note under the pointer,
        /// the nearest respawn label within 0.03 UV, the detail zone's info, the hovered zone's
        /// info, and otherwise empty text.
        /// </summary>
        void UpdateRespawnTooltip(Vector2 viewUv, bool hasPointer)
        {
            if (worldMapInfo == null) return;

            // Invasion pips claim the hover line before respawn tooltips.
            if (hasPointer && invasionMarkers != null &&
                invasionMarkers.TryGetHover(viewUv, out string invasionNote))
            {
                worldMapInfo.text = invasionNote;
                invasionHoverShown = true;
                return;
            }
            if (invasionHoverShown)
            {
                invasionHoverShown = false;
                worldMapInfo.text = string.Empty;
            }

            // With respawns hidden, the info line keeps whatever SetHoveredZone or ShowZoneDetail
            // last wrote.
            if (!showRespawns) return;

            int nearestLabel = -1;
            // 0.03 of the 660-unit view is about 20 units, so a label is only picked when the
            // pointer is within about 20 units of its anchor. The smallest distance found wins.
            float nearestDistance = 0.03f;
            if (hasPointer && worldMapRespawnLabels != null &&
                worldMapRespawnLabels.activeSelf)
            {
                int count = worldMapRespawnLabels.transform.childCount;
                for (int i = 0; i < count; i++)
                {
                    Transform child = worldMapRespawnLabels.transform.GetChild(i);
                    if (!child.gameObject.activeSelf) continue;
                    RectTransform rect = child as RectTransform;
                    if (rect == null) continue;
                    // A label's anchorMin is its centre in view UV because ApplyRespawnOverlay
                    // sets anchorMin and anchorMax to the same point. This lets the anchor be
                    // compared directly with the pointer UV.
                    float distance = Vector2.Distance(rect.anchorMin, viewUv);
                    if (distance >= nearestDistance) continue;
                    nearestDistance = distance;
                    nearestLabel = i;
                }
            }

            // Child index i matches WTWorldRespawnLabels.Entries[i], because EnsureRespawnOverlay
            // creates the labels in that order. The bound check protects against extra children.
            if (nearestLabel >= 0 && nearestLabel < WTWorldRespawnLabels.Entries.Length)
            {
                worldMapInfo.text = WTWorldRespawnLabels.Entries[nearestLabel].text;
            }
            else if (detailZoneIndex >= 0 &&
                     WTMapNavigation.TryGetAlphaZone(detailZoneIndex,
                         out WTMapZoneDefinition detailZone))
            {
                worldMapInfo.text = WTMapNavigation.FormatZoneInfo(detailZone);
            }
            else if (hoveredZoneIndex >= 0 && WTMapNavigation.TryGetAlphaZone(
                         hoveredZoneIndex, out WTMapZoneDefinition hoverZone))
            {
                worldMapInfo.text = WTMapNavigation.FormatZoneInfo(hoverZone);
            }
            else worldMapInfo.text = string.Empty;
        }

        /// <summary>
        /// Converts the mouse position to 0..1 UV inside the map view. An overlay Canvas needs a
        /// null camera, while other Canvas modes use the Canvas's world camera.
        /// </summary>
        bool TryGetPointerUv(out Vector2 uv)
        {
            uv = Vector2.zero;
            if (worldMapView == null || worldMapCanvas == null) return false;

            Camera eventCamera = worldMapCanvas.renderMode == RenderMode.ScreenSpaceOverlay
                ? null : worldMapCanvas.worldCamera;
            if (!RectTransformUtility.ScreenPointToLocalPointInRectangle(
                    worldMapView, Input.mousePosition, eventCamera, out Vector2 localPoint))
            {
                return false;
            }

            Rect rect = worldMapView.rect;
            if (!rect.Contains(localPoint)) return false;
            // The view's pivot is centred, so its rect runs from -330 to 330. A local x of 165
            // gives InverseLerp(-330, 330, 165) = 0.75.
            uv = new Vector2(Mathf.InverseLerp(rect.xMin, rect.xMax, localPoint.x),
                Mathf.InverseLerp(rect.yMin, rect.yMax, localPoint.y));
            return true;
        }

        /// <summary>
        /// Builds two layers that start hidden: a full-view respawn overlay texture, and one text
        /// label per respawn entry, placed at the entry's overview UV. Both are shown and refitted
        /// by ApplyRespawnOverlay.
        /// </summary>
        void EnsureRespawnOverlay()
        {
            GameObject overlayObject = MakeUiObject("WT World Respawn Overlay",
                worldMapView, typeof(RawImage));
            RectTransform overlayRect = overlayObject.GetComponent<RectTransform>();
            overlayRect.anchorMin = Vector2.zero;
            overlayRect.anchorMax = Vector2.one;
            overlayRect.offsetMin = Vector2.zero;
            overlayRect.offsetMax = Vector2.zero;
            worldMapRespawnOverlay = overlayObject.GetComponent<RawImage>();
            worldMapRespawnOverlay.texture = Resources.Load<Texture2D>(
                "UI/Maps/WT_World_RespawnOverlay");
            worldMapRespawnOverlay.color = Color.white;
            worldMapRespawnOverlay.raycastTarget = false;
            worldMapRespawnOverlay.uvRect = worldMapImage.uvRect;
            // As the first sibling, the overlay draws before the highlight, markers and labels, so
            // all of them stay on top of it.
            overlayObject.transform.SetAsFirstSibling();

            worldMapRespawnLabels = new GameObject("WT World Respawn Labels",
                typeof(RectTransform));
            worldMapRespawnLabels.layer = worldMapView.gameObject.layer;
            RectTransform labels = worldMapRespawnLabels.GetComponent<RectTransform>();
            labels.SetParent(worldMapView, false);
            labels.anchorMin = Vector2.zero;
            labels.anchorMax = Vector2.one;
            labels.offsetMin = Vector2.zero;
            labels.offsetMax = Vector2.zero;
            // Index 1 puts the label container directly after the overlay at index 0, so labels
            // draw over the overlay but under the later markers.
            labels.SetSiblingIndex(1);

            for (int i = 0; i < WTWorldRespawnLabels.Entries.Length; i++)
            {
                WTWorldRespawnLabels.Entry entry = WTWorldRespawnLabels.Entries[i];
                Vector2 uv = WTWorldMapRespawnLayout.PlacedOverviewUv(i);
                RectTransform labelRect = AddText(labels,
                    "Respawn " + i.ToString(),
                    WTWorldMapRespawnLayout.Compact(entry.text), 11, uv, uv,
                    Vector2.zero, new Vector2(84f, 16f), TextColor);
                labelRect.GetComponent<Text>().raycastTarget = false;
                AddOutline(labelRect.gameObject,
                    new Color(0.05f, 0.04f, 0.03f, 0.9f),
                    new Vector2(1f, -1f));
            }
            ApplyRespawnOverlay();
        }

        void ToggleRespawns()
        {
            showRespawns = !showRespawns;
            ApplyRespawnOverlay();
        }

        /// <summary>
        /// Brings the respawn overlay and labels in line with the current view. On the overview,
        /// labels are compact, 84 units wide and font size 11, at their overview positions. In zone
        /// detail, the overlay is cropped to the zone's rect, and each label is shown in full at
        /// 210 units wide and size 12, only when its entry falls inside that zone.
        /// </summary>
        void ApplyRespawnOverlay()
        {
            // Respawn layers are never shown in travel mode, whatever the toggle says.
            bool showOverlay = showRespawns && !travelMode;
            Rect viewRect = new Rect(0f, 0f, 1f, 1f);
            WTMapZoneDefinition zone = default;
            bool hasZone = detailZoneIndex >= 0 &&
                WTMapNavigation.TryGetAlphaZone(detailZoneIndex,
                    out zone);
            if (hasZone) viewRect = WTMapNavigation.GetZoneNormalizedRect(zone);

            if (worldMapRespawnOverlay != null)
            {
                // Setting the overlay's uvRect to the zone's normalized rect shows the same part
                // of the overlay as the zone texture covers, so respawn marks line up with the
                // tile.
                worldMapRespawnOverlay.uvRect = hasZone
                    ? viewRect : new Rect(0f, 0f, 1f, 1f);
                worldMapRespawnOverlay.gameObject.SetActive(showOverlay);
            }

            if (worldMapRespawnLabels != null)
            {
                worldMapRespawnLabels.SetActive(showOverlay);
                int labelCount = worldMapRespawnLabels.transform.childCount;
                for (int i = 0; i < labelCount; i++)
                {
                    Transform child = worldMapRespawnLabels.transform.GetChild(i);
                    if (i >= WTWorldRespawnLabels.Entries.Length)
                    {
                        child.gameObject.SetActive(false);
                        continue;
                    }

                    Vector2 sourceUv = WTWorldMapRespawnLayout.PlacedOverviewUv(i);
                    Vector2 screenUv = sourceUv;
                    bool visible = showOverlay;
                    if (hasZone)
                    {
                        // A label's visibility in a zone depends on where its entry really lies,
                        // its raw overviewUv. Its position uses the placed UV instead when that
                        // also maps into the zone, and keeps the raw mapped position otherwise.
                        visible = showOverlay && WTWorldMapRespawnLayout.TryZoneLocal(
                            viewRect, WTWorldRespawnLabels.Entries[i].overviewUv,
                            out screenUv);
                        if (visible && WTWorldMapRespawnLayout.TryZoneLocal(
                                viewRect, sourceUv, out Vector2 collisionUv))
                            screenUv = collisionUv;
                    }
                    child.gameObject.SetActive(visible);
                    if (!visible) continue;

                    RectTransform labelRect = child as RectTransform;
                    if (labelRect != null)
                    {
                        labelRect.anchorMin = labelRect.anchorMax = screenUv;
                        labelRect.sizeDelta = hasZone ? new Vector2(210f, 16f)
                            : new Vector2(84f, 16f);
                    }
                    Text label = child.GetComponent<Text>();
                    if (label != null)
                    {
                        label.text = hasZone ? WTWorldRespawnLabels.Entries[i].text
                            : WTWorldMapRespawnLayout.Compact(WTWorldRespawnLabels.Entries[i].text);
                        label.fontSize = hasZone ? 12 : 11;
                        label.raycastTarget = false;
                    }
                }
            }

            if (showRespawnsLabel != null)
                showRespawnsLabel.text = WTWorldMapRespawnPresentation.ButtonLabel(showRespawns);
            // Called here because changing layers can change sibling order, and the update raises
            // the player arrow back to the top.
            UpdateWorldMapPlayerMarker();
        }

        /// <summary>
        /// Moves the hover highlight to fill the zone's rect in the view and writes that zone's
        /// info. When TryGetAlphaZone fails for the index, it hides the highlight and clears the
        /// info line.
        /// </summary>
        void SetHoveredZone(int zoneIndex)
        {
            if (hoveredZoneIndex == zoneIndex) return;

            hoveredZoneIndex = zoneIndex;
            if (!WTMapNavigation.TryGetAlphaZone(zoneIndex,
                    out WTMapZoneDefinition zone))
            {
                HideWorldMapHighlight();
                if (worldMapInfo != null) worldMapInfo.text = string.Empty;
                return;
            }

            Rect normalizedRect = WTMapNavigation.GetZoneNormalizedRect(zone);
            if (worldMapHighlightRect != null)
            {
                // Anchors with zero offsets make the highlight fill exactly the normalized rect.
                // For example, a rect at (0.25, 0.5) with size 0.25 covers anchors (0.25, 0.5) to
                // (0.5, 0.75), which is 165 by 165 units of the 660-unit view.
                worldMapHighlightRect.anchorMin = new Vector2(
                    normalizedRect.xMin, normalizedRect.yMin);
                worldMapHighlightRect.anchorMax = new Vector2(
                    normalizedRect.xMax, normalizedRect.yMax);
                worldMapHighlightRect.offsetMin = Vector2.zero;
                worldMapHighlightRect.offsetMax = Vector2.zero;
                worldMapHighlightRect.gameObject.SetActive(true);
            }

            if (worldMapInfo != null)
                worldMapInfo.text = WTMapNavigation.FormatZoneInfo(zone);
        }

        void HideWorldMapHighlight()
        {
            if (worldMapHighlightRect != null)
            {
                worldMapHighlightRect.gameObject.SetActive(false);
            }
        }

        /// <summary>Release scene-bound UI caches when the local character
        /// GameObject goes away.</summary>
        void ClearPlayerBinding()
        {
            // localPlayer is cleared before the map is closed, and party names are wiped at the
            // end, so a later player starts with empty slots and no old map state.
            localPlayer = null;
            CloseWorldMapImmediate();
            invasionMarkers?.ClearView();
            WTInvasionMapClient.Clear();
            if (minimapMarker != null) minimapMarker.gameObject.SetActive(false);
            HidePartySlots(minimapPartySlots);
            HidePartySlots(worldPartySlots);
            for (int i = 0; i < partySlotNames.Length; i++) partySlotNames[i] = null;
        }

        /// <summary>
        /// Each frame: fills the marker pools if needed, updates the name-to-slot bindings from
        /// party.clientMapMembers, then places every bound slot on the minimap and, while the map
        /// is open, on the world map. A slot whose member is not found is hidden on both maps.
        /// </summary>
        void UpdatePartyMarkers()
        {
            // The world pool can only be filled after EnsureWorldMapUi has created worldMapView.
            // The pool fill returns at once for slots that already exist.
            if (minimapImageRect != null)
            {
                EnsurePartyMarkerPool(minimapImageRect, minimapPartySlots,
                    minimapPartyGraphics, "WT Party ");
            }
            if (worldMapView != null)
            {
                EnsurePartyMarkerPool(worldMapView, worldPartySlots,
                    worldPartyGraphics, "WT World Party ");
            }

            // Bindings are keyed by the member name; slot i paints only its
            // bound name.
            PlayerParty party = localPlayer != null ? localPlayer.party : null;
            var members = party != null ? party.clientMapMembers : null;
            BindPartySlots(members);
            for (int i = 0; i < PartyMarkerPool; i++)
            {
                if (string.IsNullOrEmpty(partySlotNames[i]) || members == null)
                {
                    HideSlot(minimapPartySlots[i]);
                    HideSlot(worldPartySlots[i]);
                    continue;
                }

                WTPartyMapMember member = default;
                bool found = false;
                for (int j = 0; j < members.Count; j++)
                {
                    if (members[j].name != partySlotNames[i]) continue;
                    member = members[j];
                    found = true;
                    break;
                }
                if (!found || localPlayer == null)
                {
                    HideSlot(minimapPartySlots[i]);
                    HideSlot(worldPartySlots[i]);
                    continue;
                }

                // Member entries carry only x and z, so the local player's height is used to
                // complete the position.
                Vector3 partyPosition = new Vector3(member.x,
                    localPlayer.transform.position.y, member.z);
                var minimapPlacement = WTMapNavigation.PlaceOnMinimap(
                    partyPosition, localPlayer.transform.position,
                    minimapCoverage);
                ApplyPartySlot(minimapPartySlots[i], minimapPartyGraphics[i],
                    minimapPlacement, true);

                WTMapNavigation.WTPartyMarkerPlacement worldPlacement;
                // The world slot receives a default placement and show=false while the map is
                // closed, which hides it.
                if (!worldMapOpen)
                {
                    worldPlacement = default;
                }
                else
                {
                    worldPlacement = detailZoneIndex >= 0
                        ? WTMapNavigation.PlaceInZone(partyPosition, detailZoneIndex)
                        : WTMapNavigation.PlaceOnOverview(partyPosition);
                }
                ApplyPartySlot(worldPartySlots[i], worldPartyGraphics[i],
                    worldPlacement, worldMapOpen);
            }
        }

        /// <summary>
        /// Keeps member names bound to the same slots between frames. The first pass frees slots
        /// whose name is no longer among the first seven members. The second pass gives each new
        /// name the lowest free slot. For example, with slots [B, -, ...] and members [A, B], B
        /// keeps slot 0 and A takes slot 1.
        /// </summary>
        void BindPartySlots(System.Collections.Generic.IList<WTPartyMapMember> members)
        {
            int count = members != null ? members.Count : 0;
            // Only the first PartyMarkerPool members are considered. Members past the seventh get
            // no marker.
            if (count > PartyMarkerPool) count = PartyMarkerPool;

            // Release bindings of members that are no longer listed.
            for (int i = 0; i < PartyMarkerPool; i++)
            {
                if (string.IsNullOrEmpty(partySlotNames[i])) continue;
                bool stillInMap = false;
                for (int j = 0; j < count; j++)
                {
                    if (members[j].name != partySlotNames[i]) continue;
                    stillInMap = true;
                    break;
                }
                if (!stillInMap) partySlotNames[i] = null;
            }

            // Place newly arrived members in free slots.
            for (int m = 0; m < count; m++)
            {
                string name = members[m].name;
                // Empty names and names already bound are skipped, so a duplicate name fills only
                // one slot. When every slot is taken, later members wait until a slot is freed.
                if (string.IsNullOrEmpty(name)) continue;
                int existing = -1;
                int free = -1;
                for (int i = 0; i < PartyMarkerPool; i++)
                {
                    if (partySlotNames[i] == name)
                    {
                        existing = i;
                        continue;
                    }
                    if (free < 0 && string.IsNullOrEmpty(partySlotNames[i]))
                        free = i;
                }
                if (existing >= 0 || free < 0) continue;
                partySlotNames[free] = name;
            }
        }

        /// <summary>
        /// Shows a slot at the placement's anchor only when show and placement.visible are both
        /// true. An off-screen placement is rotated by directionZ and tinted with the lighter
        /// off-screen colour. An on-screen one faces up and uses the normal party colour.
        /// </summary>
        static void ApplyPartySlot(RectTransform slot,
            WTMapPartyMarkerGraphic graphic,
            WTMapNavigation.WTPartyMarkerPlacement placement, bool show)
        {
            if (slot == null) return;
            if (!show || !placement.visible)
            {
                slot.gameObject.SetActive(false);
                return;
            }

            slot.gameObject.SetActive(true);
            slot.anchorMin = slot.anchorMax = placement.anchor;
            slot.anchoredPosition = Vector2.zero;
            slot.localEulerAngles = placement.offscreen
                ? new Vector3(0f, 0f, placement.directionZ)
                : Vector3.zero;
            // Raising each shown slot to the last sibling draws party markers over the map layers.
            slot.SetAsLastSibling();
            if (graphic != null)
            {
                graphic.color = placement.offscreen ? PartyOffscreenColor
                    : PartyMarkerColor;
                graphic.SetOffscreen(placement.offscreen);
            }
        }

        static void HidePartySlots(RectTransform[] slots)
        {
            if (slots == null) return;
            for (int i = 0; i < slots.Length; i++) HideSlot(slots[i]);
        }

        static void HideSlot(RectTransform slot)
        {
            if (slot != null) slot.gameObject.SetActive(false);
        }

        /// <summary>
        /// Fills each null slot once. It reuses a child named prefix plus index, such as "WT Party
        /// 3", or creates a new 10-unit marker on the parent's layer. New markers start inactive.
        /// Slots that are already filled are skipped, so calling this every frame costs little.
        /// </summary>
        static void EnsurePartyMarkerPool(RectTransform parent,
            RectTransform[] slots, WTMapPartyMarkerGraphic[] graphics,
            string namePrefix)
        {
            if (parent == null || slots == null) return;

            for (int i = 0; i < slots.Length; i++)
            {
                if (slots[i] != null) continue;
                string markerName = namePrefix + i.ToString();
                Transform existing = parent.Find(markerName);
                RectTransform rect;
                WTMapPartyMarkerGraphic graphic;
                if (existing != null)
                {
                    rect = existing as RectTransform;
                    graphic = existing.GetComponent<
                        WTMapPartyMarkerGraphic>();
                    if (graphic == null && existing.gameObject != null)
                        graphic = existing.gameObject.AddComponent<
                            WTMapPartyMarkerGraphic>();
                }
                else
                {
                    GameObject marker = new GameObject(markerName,
                        typeof(RectTransform), typeof(CanvasRenderer),
                        typeof(WTMapPartyMarkerGraphic))
                    { layer = parent.gameObject.layer };
                    rect = marker.GetComponent<RectTransform>();
                    rect.SetParent(parent, false);
                    graphic = marker.GetComponent<WTMapPartyMarkerGraphic>();
                }
                // A reused child without a RectTransform leaves its slot null, so the next call
                // tries again.
                if (rect == null) continue;

                rect.sizeDelta = new Vector2(10f, 10f);
                rect.anchoredPosition = Vector2.zero;
                if (graphic != null)
                {
                    graphic.color = PartyMarkerColor;
                    graphic.raycastTarget = false;
                }
                slots[i] = rect;
                if (graphics != null && i < graphics.Length)
                    graphics[i] = graphic;
                rect.gameObject.SetActive(false);
            }
        }

        /// <summary>
        /// Finds a child by name or creates it, then applies the anchor, size and colour every
        /// time. AddOutline reuses an existing Outline, so repeated calls do not add more outlines.
        /// </summary>
        static RectTransform FindOrCreateDirectionMarker(RectTransform parent,
            string name, Vector2 anchor, Vector2 position,
            Vector2 size, Color color)
        {
            Transform existing = parent.Find(name);
            RectTransform rect;
            WTMapDirectionArrowGraphic graphic;
            if (existing != null)
            {
                rect = existing as RectTransform;
                graphic = existing.GetComponent<WTMapDirectionArrowGraphic>();
                if (graphic == null)
                    graphic = existing.gameObject.AddComponent<WTMapDirectionArrowGraphic>();
            }
            else
            {
                GameObject markerObject = new GameObject(name,
                    typeof(RectTransform), typeof(CanvasRenderer),
                    typeof(WTMapDirectionArrowGraphic))
                { layer = parent.gameObject.layer };
                rect = markerObject.GetComponent<RectTransform>();
                rect.SetParent(parent, false);
                graphic = markerObject.GetComponent<WTMapDirectionArrowGraphic>();
            }

            rect.anchorMin = rect.anchorMax = anchor;
            rect.anchoredPosition = position;
            rect.sizeDelta = size;
            graphic.color = color;
            graphic.raycastTarget = false;
            AddOutline(rect.gameObject, OutlineColor, new Vector2(1f, -1f));
            return rect;
        }

        /// <summary>
        /// Same find-or-create pattern as the direction marker, for a bold centred label in the
        /// built-in LegacyRuntime font.
        /// </summary>
        static RectTransform FindOrCreateTextMarker(RectTransform parent,
            string name, string value, int fontSize,
            Vector2 anchorMin, Vector2 anchorMax, Vector2 position,
            Vector2 size, Color color)
        {
            Transform existing = parent.Find(name);
            RectTransform rect;
            if (existing != null)
            {
                rect = existing as RectTransform;
            }
            else
            {
                GameObject markerObject = new GameObject(name,
                    typeof(RectTransform), typeof(CanvasRenderer), typeof(Text))
                { layer = parent.gameObject.layer };
                rect = markerObject.GetComponent<RectTransform>();
                rect.SetParent(parent, false);
            }

            rect.anchorMin = anchorMin;
            rect.anchorMax = anchorMax;
            rect.anchoredPosition = position;
            rect.sizeDelta = size;
            Text text = rect.GetComponent<Text>();
            text.font = Resources.GetBuiltinResource<Font>("LegacyRuntime.ttf");
            text.text = value;
            text.fontSize = fontSize;
            text.fontStyle = FontStyle.Bold;
            text.alignment = TextAnchor.MiddleCenter;
            text.color = color;
            text.raycastTarget = false;
            AddOutline(rect.gameObject, OutlineColor, new Vector2(1f, -1f));
            return rect;
        }

        /// <summary>
        /// Creates a UI object on the parent's layer. SetParent with worldPositionStays false keeps
        /// the local layout values instead of converting world coordinates.
        /// </summary>
        static GameObject MakeUiObject(string name, Transform parent, System.Type graphicType)
        {
            GameObject returned = new GameObject(name,
                typeof(RectTransform), typeof(CanvasRenderer), graphicType)
            {
                layer = parent.gameObject.layer
            };
            returned.transform.SetParent(parent, false);
            return returned;
        }

        static RectTransform AddText(Transform parent, string name, string value, int fontSize,
            Vector2 anchorMin, Vector2 anchorMax, Vector2 position, Vector2 size, Color color)
        {
            GameObject returned = MakeUiObject(name, parent, typeof(Text));
            RectTransform rect = returned.GetComponent<RectTransform>();
            rect.anchorMin = anchorMin;
            rect.anchorMax = anchorMax;
            rect.anchoredPosition = position;
            rect.sizeDelta = size;
            Text text = returned.GetComponent<Text>();
            text.font = Resources.GetBuiltinResource<Font>("LegacyRuntime.ttf");
            text.text = value;
            text.fontSize = fontSize;
            text.fontStyle = FontStyle.Bold;
            text.alignment = TextAnchor.MiddleCenter;
            text.color = color;
            text.raycastTarget = false;
            return rect;
        }

        /// <summary>
        /// Builds a button whose Image is both its target graphic and its raycast surface. The
        /// label is stretched to fill the button, and WTUIButton then applies the variant, icon and
        /// current theme.
        /// </summary>
        static UnityEngine.UI.Button AddButton(Transform parent, string name, string label,
            Vector2 anchor, Vector2 position, Vector2 size,
            WTUIButtonVariant variant,
            WTUIButtonIcon icon)
        {
            GameObject returned = MakeUiObject(name, parent, typeof(Image));
            UnityEngine.UI.Button button = returned.AddComponent<UnityEngine.UI.Button>();
            RectTransform rect = returned.GetComponent<RectTransform>();
            rect.anchorMin = rect.anchorMax = anchor;
            rect.anchoredPosition = position;
            rect.sizeDelta = size;
            Image image = returned.GetComponent<Image>();
            image.color = new Color(0.25f, 0.19f, 0.11f, 1f);
            image.raycastTarget = true;
            button.targetGraphic = image;
            AddText(returned.transform, name + " Label", label, 16,
                Vector2.zero, Vector2.one, Vector2.zero, Vector2.zero,
                new Color(0.96f, 0.88f, 0.7f, 1f));
            WTUIButton themed = returned.GetComponent<WTUIButton>();
            if (themed == null) themed = returned.AddComponent<WTUIButton>();
            themed.SetVariant(variant);
            themed.SetIcon(icon);
            themed.ApplyTheme(WTUIThemeManager.Current);
            return button;
        }

        static void AddOutline(GameObject target, Color color, Vector2 distance)
        {
            if (target == null) return;
            Outline outline = target.GetComponent<Outline>();
            if (outline == null) outline = target.AddComponent<Outline>();
            outline.effectColor = color;
            outline.effectDistance = distance;
            outline.useGraphicAlpha = true;
        }

        #region Obelisk taxi section

        /// <summary>
        /// Starts the picker when Player raises ObeliskMapReady. travelMode is set before the map
        /// opens so that ShowWorldOverview builds the obelisk markers and bar. If the map still
        /// failed to open, the travel state is cleared again.
        /// </summary>
        void BeginObeliskTravel(string sourceId, string unlockedIds)
        {
            if (localPlayer == null) localPlayer = Player.localPlayer;
            travelSourceId = sourceId ?? "";
            travelSelectedId = "";
            travelPending = false;
            // Fills travelUnlocked from the unlockedIds string, which arrives together with the
            // event.
            WTObeliskAttunement.Parse(unlockedIds, travelUnlocked);
            travelMode = true;
            if (!worldMapOpen) OpenWorldMap();
            else ShowWorldOverview();
            if (!worldMapOpen) ClearObeliskTravel();
        }

        /// <summary>
        /// Ends travel while keeping the map open. ShowWorldOverview then redraws the plain
        /// overview, and because travelMode is false it hides the obelisk markers and bar through
        /// RefreshObeliskTravel.
        /// </summary>
        void LeaveObeliskTravel()
        {
            travelMode = false;
            travelPending = false;
            travelSelectedId = "";
            travelSourceId = "";
            travelUnlocked.Clear();
            if (worldMapOpen) ShowWorldOverview();
            else HideObeliskChrome();
        }

        void ClearObeliskTravel()
        {
            travelMode = false;
            travelPending = false;
            travelSourceId = "";
            travelSelectedId = "";
            travelUnlocked.Clear();
            HideObeliskChrome();
        }

        // Server verdicts arrive while the map is open.
        void OnObeliskTravelResolved(bool accepted, string message)
        {
            travelPending = false;
            if (!travelMode) return;
            if (accepted) CloseWorldMap();
            else
            {
                if (travelStatus != null && !string.IsNullOrEmpty(message))
                    travelStatus.text = message;
                RefreshObeliskStatus();
            }
        }

        void OnObeliskUnavailable(string id)
        {
            // Closes the picker only when the unavailable obelisk is the one the player is
            // standing at.
            if (travelMode && id == travelSourceId) CloseWorldMap();
        }

        /// <summary>
        /// Uses the registry's position when it has one, and the route table's site position
        /// otherwise. It then asks WTObeliskRoutes whether the player is within interaction range,
        /// passing a margin of 0.75. Without a player or a known source, it returns false, and
        /// LateUpdate then closes the picker.
        /// </summary>
        bool StillAtObelisk()
        {
            if (localPlayer == null ||
                !WTObeliskRoutes.TryGet(travelSourceId, out var site)) return false;
            Vector3 point = site.position;
            if (WTObeliskRegistry.TryGet(travelSourceId, out var record)) point = record.position;
            return WTObeliskRoutes.WithinInteraction(
                localPlayer.transform.position, point, localPlayer.interactionRange, 0.75f);
        }

        /// <summary>
        /// Rebuilds every obelisk marker each time it is called. It destroys the old children and
        /// clears both parallel lists, then adds one clickable marker per site that has an overview
        /// UV. The marker container is a transparent, non-raycast Image stretched over the view.
        /// </summary>
        void RefreshObeliskTravel()
        {
            if (!travelMode || worldMapView == null || worldMapInterior == null)
            {
                HideObeliskChrome();
                return;
            }
            EnsureObeliskBar();
            if (travelMarkerRoot == null)
            {
                GameObject markersObj = MakeUiObject("WT Obelisk Marks",
                    worldMapView, typeof(UnityEngine.UI.Image));
                UnityEngine.UI.Image markersImg = markersObj.GetComponent<UnityEngine.UI.Image>();
                markersImg.color = new Color(1f, 1f, 1f, 0f);
                markersImg.raycastTarget = false;
                travelMarkerRoot = markersObj.GetComponent<RectTransform>();
                Stretch(travelMarkerRoot);
            }
            travelMarkerRoot.gameObject.SetActive(true);
            // Iterates backwards because the children are removed by index. Destroy takes effect
            // at the end of the frame, and the lists are cleared at once so the old markers are no
            // longer referenced.
            for (int i = travelMarkerRoot.childCount - 1; i >= 0; i--)
                Destroy(travelMarkerRoot.GetChild(i).gameObject);
            travelMarkers.Clear();
            travelMarkerIds.Clear();
            if (obeliskIcon == null)
                obeliskIcon = Resources.Load<Texture2D>(ObeliskIconResourcePath);

            foreach (WTObeliskRoutes.Site site in WTObeliskRoutes.Sites)
            {
                if (!ElriTec.WTObeliskMapMarks.TryOverviewUv(site,
                        out Vector2 uv)) continue;
                GameObject marker = MakeUiObject("Obelisk " + site.id, travelMarkerRoot,
                    typeof(UnityEngine.UI.RawImage));
                RectTransform rect = marker.GetComponent<RectTransform>();
                rect.anchorMin = rect.anchorMax = uv;
                // Pivot on the base so the tip marks the exact spot.
                rect.pivot = new Vector2(0.5f, 0.1f);
                rect.sizeDelta = ObeliskMarkerSize;
                UnityEngine.UI.RawImage img = marker.GetComponent<UnityEngine.UI.RawImage>();
                img.texture = obeliskIcon;
                img.raycastTarget = true;
                UnityEngine.UI.Button button = marker.AddComponent<UnityEngine.UI.Button>();
                button.targetGraphic = img;
                string captured = site.id;
                // The id is copied into a local variable so each button's handler selects its own
                // site.
                button.onClick.AddListener(() => SelectObelisk(captured));
                if (obeliskIcon == null)
                    AddText(marker.transform, "Glyph", "◆", 16,
                        Vector2.zero, Vector2.one, Vector2.zero, Vector2.zero,
                        new Color(0.1f, 0.08f, 0.05f, 1f));
                travelMarkers.Add(img);
                travelMarkerIds.Add(site.id);
            }
            if (travelBar != null) travelBar.SetActive(true);
            ApplyObeliskMarkerColors();
            RefreshObeliskStatus();
            // Placing the marker container last draws the obelisk markers above the map and the
            // respawn layers when it is rebuilt.
            travelMarkerRoot.SetAsLastSibling();
        }

        /// <summary>
        /// Builds the status bar once, inside the interior, 62 units above its bottom edge. The bar
        /// holds a status line and a Teleport button wired to ConfirmObeliskTravel.
        /// </summary>
        void EnsureObeliskBar()
        {
            if (travelBar != null || worldMapInterior == null) return;
            travelBar = MakeUiObject("WT Obelisk Bar", worldMapInterior,
                typeof(UnityEngine.UI.Image));
            RectTransform rect = travelBar.GetComponent<RectTransform>();
            rect.anchorMin = rect.anchorMax = new Vector2(0.5f, 0f);
            rect.anchoredPosition = new Vector2(0f, 62f);
            rect.sizeDelta = new Vector2(640f, 36f);
            travelBar.GetComponent<UnityEngine.UI.Image>().color =
                new Color(0.1f, 0.08f, 0.06f, 0.94f);
            travelStatus = AddText(travelBar.transform, "WT Obelisk Status",
                    "Select an unlocked obelisk.", 16,
                    new Vector2(0f, 0.5f), new Vector2(0f, 0.5f),
                    new Vector2(230f, 0f), new Vector2(430f, 30f), TextColor)
                .GetComponent<Text>();
            travelConfirm = AddButton(travelBar.transform, "WT Obelisk Teleport",
                "Teleport", new Vector2(1f, 0.5f), new Vector2(-78f, 0f),
                new Vector2(140f, 28f), WTUIButtonVariant.Primary, WTUIButtonIcon.None);
            travelConfirm.onClick.AddListener(ConfirmObeliskTravel);
        }

        void HideObeliskChrome()
        {
            if (travelMarkerRoot != null) travelMarkerRoot.gameObject.SetActive(false);
            if (travelBar != null) travelBar.SetActive(false);
        }

        /// <summary>
        /// On release, a click within the drag threshold selects the nearest obelisk within
        /// PickRadius of the pointer. Hovering over a site writes its name, marked as locked when
        /// it is not in travelUnlocked. The status is refreshed every frame so the fare text and
        /// button follow gold changes.
        /// </summary>
        void UpdateObeliskPointer(Vector2 pointerUv, bool hasPointer)
        {
            if (hasPointer && Input.GetMouseButtonDown(0))
                pressedMousePosition = Input.mousePosition;
            if (hasPointer && Input.GetMouseButtonUp(0) &&
                Vector2.Distance(pressedMousePosition, (Vector2)Input.mousePosition) <=
                    WorldMapClickDragThreshold &&
                ElriTec.WTObeliskMapMarks.Nearest(pointerUv, ElriTec.WTObeliskMapMarks.PickRadius, out string pick) >= 0)
                SelectObelisk(pick);

            if (worldMapInfo != null)
            {
                worldMapInfo.text = "";
                if (hasPointer &&
                    ElriTec.WTObeliskMapMarks.Nearest(pointerUv, ElriTec.WTObeliskMapMarks.PickRadius,
                        out string hover) >= 0 &&
                    WTObeliskRoutes.TryGet(hover, out var site))
                {
                    string name = ElriTec.WTObeliskLandmark.DisplayName(site.tileId);
                    worldMapInfo.text = travelUnlocked.Contains(hover) ? name :
                        name + " — locked";
                }
            }
            RefreshObeliskStatus();
        }

        void SelectObelisk(string id)
        {
            travelSelectedId = id ?? "";
            ApplyObeliskMarkerColors();
            RefreshObeliskStatus();
        }

        /// <summary>
        /// Sends the travel command only after local checks pass: nothing pending, a player, a
        /// selection that is not the source, an unlocked target, a known fare and enough gold. When
        /// any check fails, it only refreshes the status.
        /// </summary>
        void ConfirmObeliskTravel()
        {
            if (travelPending || localPlayer == null ||
                string.IsNullOrEmpty(travelSelectedId)) return;
            if (travelSelectedId == travelSourceId ||
                !travelUnlocked.Contains(travelSelectedId)) return;
            if (!WTObeliskRoutes.TryGet(travelSourceId, out var from) ||
                !WTObeliskRoutes.TryGet(travelSelectedId, out var to) ||
                !WTObeliskFare.TryBronze(from.tileId, to.tileId, out long fare, out _) ||
                localPlayer.gold < fare)
            {
                RefreshObeliskStatus();
                return;
            }
            // Pending is set and the button disabled before the command is sent, so repeated
            // clicks cannot send a second request before OnObeliskTravelResolved runs.
            travelPending = true;
            travelConfirm.interactable = false;
            localPlayer.CmdObeliskTravel(travelSourceId, travelSelectedId);
        }

        /// <summary>
        /// Chooses the status text and the button state in order: nothing selected, the current
        /// site, locked, no fare, then the fare. Only the last case can enable Teleport, and only
        /// when gold is at least the fare and no request is pending. For example, with a fare of
        /// 250 and 200 gold, the text becomes the not-enough-gold message.
        /// </summary>
        void RefreshObeliskStatus()
        {
            if (travelStatus == null) return;
            if (!WTObeliskRoutes.TryGet(travelSelectedId, out var selected))
            {
                travelStatus.text = "Select an unlocked obelisk.";
                if (travelConfirm != null) travelConfirm.interactable = false;
                return;
            }
            string name = ElriTec.WTObeliskLandmark.DisplayName(selected.tileId);
            if (travelSelectedId == travelSourceId)
            {
                travelStatus.text = name + " — you are here.";
                if (travelConfirm != null) travelConfirm.interactable = false;
                return;
            }
            if (!travelUnlocked.Contains(travelSelectedId))
            {
                travelStatus.text = name + " is locked. Visit it to attune.";
                if (travelConfirm != null) travelConfirm.interactable = false;
                return;
            }
            WTObeliskRoutes.TryGet(travelSourceId, out var from);
            if (!WTObeliskFare.TryBronze(from.tileId, selected.tileId,
                    out long fare, out _))
            {
                travelStatus.text = name + " is not available.";
                if (travelConfirm != null) travelConfirm.interactable = false;
                return;
            }
            string cost = WTObeliskFare.Format(fare);
            bool affordable = localPlayer != null && localPlayer.gold >= fare;
            travelStatus.text = affordable
                ? name + " — " + cost
                : "Not enough gold. " + name + " costs " + cost + ".";
            if (travelConfirm != null)
                travelConfirm.interactable = affordable && !travelPending;
        }

        /// <summary>
        /// The source obelisk is green, unlocked ones gold and locked ones grey. The selected
        /// marker is moved 45% toward white and enlarged. For example, gold (0.93, 0.78, 0.35)
        /// becomes about (0.96, 0.88, 0.64).
        /// </summary>
        void ApplyObeliskMarkerColors()
        {
            for (int i = 0; i < travelMarkerIds.Count && i < travelMarkers.Count; i++)
            {
                string id = travelMarkerIds[i];
                bool selected = id == travelSelectedId;
                Color color = id == travelSourceId ?
                    new Color(0.45f, 0.82f, 0.55f, 1f) :
                    travelUnlocked.Contains(id) ?
                        new Color(0.93f, 0.78f, 0.35f, 1f) :
                        new Color(0.52f, 0.5f, 0.47f, 0.95f);
                if (selected) color = Color.Lerp(color, Color.white, 0.45f);
                travelMarkers[i].color = color;
                travelMarkers[i].GetComponent<RectTransform>().sizeDelta =
                    selected ? ObeliskMarkerSelectedSize : ObeliskMarkerSize;
            }
        }

        /// <summary>
        /// Centres a rect on its parent's midpoint at a fixed size.
        /// </summary>
        static void Center(RectTransform rect, Vector2 size)
        {
            rect.anchorMin = rect.anchorMax = new Vector2(0.5f, 0.5f);
            rect.anchoredPosition = Vector2.zero;
            rect.sizeDelta = size;
        }

        /// <summary>
        /// Fills the parent, leaving inset units on every side. For example, an inset of 7 gives
        /// offsetMin (7,7) and offsetMax (-7,-7).
        /// </summary>
        static void Stretch(RectTransform rect, float inset = 0f)
        {
            rect.anchorMin = Vector2.zero;
            rect.anchorMax = Vector2.one;
            rect.offsetMin = new Vector2(inset, inset);
            rect.offsetMax = new Vector2(-inset, -inset);
        }
        #endregion
    }
}
