/*
 * Runs a set of action bars on the HUD, five by default. The skillbar component on this object
 * becomes bar one, and its panel is cloned for the others, so each bar shows a window of up to 12
 * slots into one shared slot range. A bootstrap object created before scene load keeps trying to
 * find or attach the controller. The controller then initializes once the skillbar, its prefab,
 * content and canvas exist, and it loads per-player layout from PlayerPrefs JSON once a local
 * player is present. Every LateUpdate reapplies each definition to its presenter and to a move
 * overlay that lets unlocked bars be dragged, and the drag handles report positions back for
 * normalized storage. A keybind mode assigns the pressed key to the hovered slot, and static
 * skillbar delegates block slot input during that mode or during a layout drag.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace ElriTec
{
    /// <summary>
    /// Per-bar layout, edited in the inspector and also written into the saved JSON. The Range
    /// attributes only limit inspector editing; ConfigurePresenter, ApplyTransform and
    /// ApplyInventoryFrameStyle clamp the values again at runtime.
    /// </summary>
    [Serializable]
    public sealed class WTActionBarDefinition
    {
        /// <summary>
        /// First backing slot shown by this bar. ConfigurePresenter clamps it to 0..48, so a full
        /// 12-slot window starting there ends at slot 59.
        /// </summary>
        [Range(0, 59)] public int startSlotIndex;
        /// <summary>
        /// Offset of the bar's center from the canvas center, as a fraction of canvas size. For
        /// example, y = -0.44 on a 1080-high canvas gives -475.2 before clamping.
        /// </summary>
        public Vector2 normalizedPosition;
        public bool enabled;
        /// <summary>
        /// Slots past this count are hidden from the bar, and IsSlotInputAllowed rejects input for
        /// them.
        /// </summary>
        [Range(1, 12)] public int visibleSlotCount = 12;
        /// <summary>
        /// Clamped at runtime to 1..visibleSlotCount, so the grid never has empty columns.
        /// </summary>
        [Range(1, 12)] public int columns = 12;
        public Vector2 spacing = new Vector2(3f, 3f);
        [Range(0.5f, 1.5f)] public float scale = 1f;
        /// <summary>
        /// Used as the alpha of each slot frame, clamped to 0.2..1.
        /// </summary>
        [Range(0.2f, 1f)] public float frameOpacity = 1f;
    }

    [DisallowMultipleComponent]
    public sealed class WTActionBarController : MonoBehaviour
    {
        /// <summary>
        /// Entry i drives presenters[i], and entry 0 drives the skillbar on this object.
        /// LoadSettings replaces the whole list with the deserialized one.
        /// </summary>
        [SerializeField] private List<WTActionBarDefinition> bars = new List<WTActionBarDefinition>();

        private const int SlotsPerBar = 12;
        private const float SlotSize = 32f;
        private const int SettingsVersion = 1;
        /// <summary>
        /// Filled once in TryInitialize in the same order as bars. RefreshPresenters indexes bars
        /// by presenter index, so bars must have at least as many entries as this list.
        /// </summary>
        private readonly List<quaviNix.UISkillbar> presenters = new List<quaviNix.UISkillbar>();
        /// <summary>
        /// The skillbar on this GameObject. It is used as bar one and as the template for the
        /// cloned bars.
        /// </summary>
        private quaviNix.UISkillbar legacyBar;
        /// <summary>
        /// Frame sprite and color copied from the inventory slot prefab. The color stays white and
        /// the sprite null when no inventory is found.
        /// </summary>
        private Sprite inventoryFrameSprite;
        private Color inventoryFrameColor = Color.white;
        private RectTransform canvasRect;
        /// <summary>
        /// Set by drag handles while a bar is being moved, so slot clicks are ignored during the
        /// drag.
        /// </summary>
        private bool layoutDragInProgress;
        private bool keybindModeActive;
        /// <summary>
        /// Loading waits until a local player exists because the PlayerPrefs key includes the
        /// player's name.
        /// </summary>
        private bool settingsLoaded;
        private bool initialized;
        /// <summary>
        /// Only stored for the settings panel, and round-tripped through save and load.
        /// </summary>
        private Vector2 settingsNormalizedPosition;
        /// <summary>
        /// Backing slot index under the pointer in keybind mode; -1 means no slot is hovered.
        /// </summary>
        private int hoveredBindingSlot = -1;
        /// <summary>
        /// Every KeyCode value, scanned each frame while keybind mode waits for a key.
        /// </summary>
        private static readonly KeyCode[] CaptureKeys = (KeyCode[])Enum.GetValues(typeof(KeyCode));

        /// <summary>
        /// JSON shape for JsonUtility. LoadSettings ignores data whose version is not 1 or whose
        /// bar list does not hold exactly five entries.
        /// </summary>
        [Serializable]
        private sealed class WTActionBarSettings
        {
            public int version = 1;
            public bool barsUnlocked;
            public List<WTActionBarDefinition> bars;
            public Vector2 settingsNormalizedPosition;
        }

        public int BarCount => bars.Count;
        public bool BarsUnlocked { get; private set; }
        public bool IsKeybindModeActive => keybindModeActive;

        public WTActionBarDefinition GetBar(int index) => bars[index];

        /// <summary>
        /// Runs before the first scene loads, so the bootstrap exists before any HUD appears.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        private static void InstallBootstrap()
        {
            WTActionBarBootstrap.EnsureExists();
        }

        /// <summary>
        /// Defaults are built only when the serialized list is empty, so inspector-authored bars
        /// are kept.
        /// </summary>
        private void Awake()
        {
            legacyBar = GetComponent<quaviNix.UISkillbar>();
            BuildDefaultDefinitions();
        }

        private void Start()
        {
            TryInitialize();
        }

        /// <summary>
        /// Called from Start and then from every Update until it succeeds. Each early return leaves
        /// initialized false so the next frame retries. presenters is only filled on the success
        /// path, so retries never add duplicates.
        /// </summary>
        private void TryInitialize()
        {
            if (initialized) return;
            if (legacyBar == null || legacyBar.slotPrefab == null || legacyBar.content == null) return;
            quaviNix.UIInventory inventory = FindAnyObjectByType<quaviNix.UIInventory>();
            if (inventory != null && inventory.slotPrefab != null)
            {
                Image image = inventory.slotPrefab.GetComponent<Image>();
                if (image != null)
                {
                    inventoryFrameSprite = image.sprite;
                    inventoryFrameColor = image.color;
                }
            }
            // The canvas rect is needed to convert normalized positions to pixels and to clamp
            // them.
            canvasRect = legacyBar.GetComponentInParent<Canvas>()?.transform as RectTransform;
            if (canvasRect == null) return;
            // Settings are loaded before any presenter is configured, so the first layout already
            // uses the saved definitions. Without a player, LateUpdate loads them later.
            if (quaviNix.Player.localPlayer != null)
            {
                LoadSettings();
                settingsLoaded = true;
            }
            // Added first so that presenters[0] pairs with bars[0].
            presenters.Add(legacyBar);
            ConfigurePresenter(legacyBar, bars[0], legacyBar.content as RectTransform);
            for (int barIndex = 1; barIndex < bars.Count; ++barIndex)
                presenters.Add(CreatePresenter(barIndex));
            CreateSettingsShortcut();
            // These static hooks let the skillbar ask this controller about input and hover.
            // OnDestroy clears them only if they still point at this instance.
            quaviNix.PlayerSkillbar.actionSlotInputAllowed = IsSlotInputAllowed;
            quaviNix.PlayerSkillbar.actionSlotHoverChanged = OnBindingSlotHoverChanged;
            initialized = true;
        }

        private void OnDestroy()
        {
            ExitKeybindMode();
            if (quaviNix.PlayerSkillbar.actionSlotInputAllowed == IsSlotInputAllowed)
                quaviNix.PlayerSkillbar.actionSlotInputAllowed = null;
            if (quaviNix.PlayerSkillbar.actionSlotHoverChanged == OnBindingSlotHoverChanged)
                quaviNix.PlayerSkillbar.actionSlotHoverChanged = null;
        }

        /// <summary>
        /// Draw/sheathe input is handled every frame, even before initialization. Key capture runs
        /// only in keybind mode, with a local player, with no text field focused, and while a slot
        /// is hovered.
        /// </summary>
        private void Update()
        {
            HandleWeaponDrawSheatheInput();

            if (!initialized)
            {
                TryInitialize();
                return;
            }
            if (!keybindModeActive) return;
            if (quaviNix.Player.localPlayer == null)
            {
                // Losing the local player ends keybind mode, because bindings are written to that
                // player's skillbar.
                ExitKeybindMode();
                return;
            }
            if (quaviNix.UIUtils.AnyTextInputActive()) return;
            if (hoveredBindingSlot < 0) return;
            // Delete and Backspace clear the hovered slot. TryCaptureBinding skips them, so they
            // can never become a binding.
            if (Input.GetKeyDown(KeyCode.Delete) || Input.GetKeyDown(KeyCode.Backspace))
            {
                quaviNix.Player.localPlayer.skillbar.ClearBinding(hoveredBindingSlot);
            }
            else if (TryCaptureBinding(out quaviNix.ActionSlotBinding binding))
            {
                AssignBinding(hoveredBindingSlot, binding);
            }
        }

        /// <summary>
        /// Toggles the weapon on the configured key. It does nothing in keybind mode, while any
        /// input field is active, or when the same key combination is bound to an action slot.
        /// </summary>
        private void HandleWeaponDrawSheatheInput()
        {
            if (keybindModeActive || quaviNix.UIUtils.AnyInputActive()) return;

            quaviNix.Player player = quaviNix.Player.localPlayer;
            if (player == null) return;

            WTKeybind bind = WTKeybinds.Get("combat.weapon.drawSheathe");
            if (bind == null || bind.key == KeyCode.None) return;

            // An action-bar binding on the same key takes priority.
            if (player.skillbar != null
                && player.skillbar.HasBinding(new quaviNix.ActionSlotBinding
                {
                    primary = bind.key,
                    shift = bind.shift,
                    control = bind.control,
                    alt = bind.alt
                }))
            {
                return;
            }

            if (WTKeybinds.GetDown("combat.weapon.drawSheathe"))
                player.GetComponent<quaviNix.WTWeaponHolsterPresentation>()?.ToggleManualWeaponDrawSheathe();
        }

        /// <summary>
        /// Creates nothing. It only hides an existing canvas child with this name, if there is one.
        /// </summary>
        private void CreateSettingsShortcut()
        {
            if (canvasRect == null) return;
            const string name = "Action Bar Settings Shortcut";
            Transform existing = canvasRect.Find(name);
            if (existing != null) existing.gameObject.SetActive(false);
        }

        /// <summary>
        /// Settings deferred during initialization are loaded as soon as a local player appears.
        /// The refresh runs every frame so definition changes show up immediately.
        /// </summary>
        private void LateUpdate()
        {
            if (!initialized) return;
            if (!settingsLoaded && quaviNix.Player.localPlayer != null)
            {
                LoadSettings();
                settingsLoaded = true;
            }
            RefreshPresenters();
        }

        /// <summary>
        /// For each presenter this sets panel visibility, then the overlay's visibility. Disabled
        /// bars stop there. Enabled bars are re-laid out, positioned and styled, and then the
        /// overlay is fetched again so it copies the content rect after the layout rebuild rather
        /// than the earlier size.
        /// </summary>
        private void RefreshPresenters()
        {
            for (int index = 0; index < presenters.Count; ++index)
            {
                quaviNix.UISkillbar presenter = presenters[index];
                WTActionBarDefinition definition = bars[index];
                if (presenter == null) continue;
                if (presenter.panel != null) presenter.panel.SetActive(definition.enabled);
                WTActionBarDragHandle handle = EnsureMoveOverlay(presenter, index);
                // Overlays show only for enabled bars while bars are unlocked, keybind mode is
                // off, a local player exists, and this component is active.
                bool canMove = definition.enabled && BarsUnlocked && !keybindModeActive && quaviNix.Player.localPlayer != null && isActiveAndEnabled;
                if (handle != null) handle.gameObject.SetActive(canMove);
                if (!definition.enabled) continue;
                ConfigurePresenter(presenter, definition, presenter.content as RectTransform);
                ApplyTransform(presenter.transform as RectTransform, definition);
                ApplyInventoryFrameStyle(presenter.content, definition.frameOpacity);
                handle = EnsureMoveOverlay(presenter, index);
                if (handle != null) handle.gameObject.SetActive(canMove);
            }
        }

        /// <summary>
        /// Five bars, matching the count LoadSettings requires.
        /// </summary>
        private void BuildDefaultDefinitions()
        {
            if (bars.Count != 0) return;
            for (int index = 0; index < 5; ++index)
                bars.Add(DefaultDefinition(index));
        }

        /// <summary>
        /// Example: index 2 gives startSlotIndex 24 and y = -0.44 + 0.16 = -0.28. Only bars 0 and 1
        /// start enabled.
        /// </summary>
        private static WTActionBarDefinition DefaultDefinition(int index)
        {
            return new WTActionBarDefinition
            {
                startSlotIndex = index * SlotsPerBar,
                visibleSlotCount = SlotsPerBar,
                columns = SlotsPerBar,
                spacing = new Vector2(3f, 3f),
                scale = 1f,
                frameOpacity = 1f,
                normalizedPosition = new Vector2(0f, (-0.44f + 0.08f * index)),
                enabled = index < 2
            };
        }

        /// <summary>
        /// Builds a sibling of the legacy bar with a cloned panel as its content. Slot prefab and
        /// durability colors are copied so clones draw slots the same way. Bar 1 starts at y = 52 +
        /// 13 = 65, and ApplyTransform overwrites that on the first refresh if the bar is enabled.
        /// </summary>
        private quaviNix.UISkillbar CreatePresenter(int barIndex)
        {
            GameObject go = new GameObject("WT Action Bar " + (barIndex + 1), typeof(RectTransform));
            go.layer = legacyBar.gameObject.layer;
            RectTransform rect = go.GetComponent<RectTransform>();
            rect.SetParent(legacyBar.transform.parent, false);
            rect.anchorMin = rect.anchorMax = new Vector2(0.5f, 0f);
            rect.pivot = new Vector2(0.5f, 0f);
            rect.anchoredPosition = new Vector2(0f, 52f * barIndex + 13f);
            GameObject panel = Instantiate(legacyBar.panel, rect, false);
            panel.name = "Panel";
            quaviNix.UISkillbar presenter = go.AddComponent<quaviNix.UISkillbar>();
            presenter.panel = panel;
            presenter.slotPrefab = legacyBar.slotPrefab;
            presenter.content = panel.transform;
            presenter.brokenDurabilityColor = legacyBar.brokenDurabilityColor;
            presenter.lowDurabilityColor = legacyBar.lowDurabilityColor;
            presenter.lowDurabilityThreshold = legacyBar.lowDurabilityThreshold;
            return presenter;
        }

        /// <summary>
        /// Centers anchor and pivot, then clamps the position so the scaled rect stays inside the
        /// canvas. Example: a 500x100 rect at scale 1.5 on a 1920x1080 canvas gives extents (585,
        /// 465), so y = -475.2 clamps to -465. If the rect is larger than the canvas, the extent
        /// becomes 0 and the bar is pinned to the center.
        /// </summary>
        private void ApplyTransform(RectTransform rect, WTActionBarDefinition definition)
        {
            if (rect == null || canvasRect == null) return;
            rect.anchorMin = rect.anchorMax = new Vector2(0.5f, 0.5f);
            rect.pivot = new Vector2(0.5f, 0.5f);
            rect.localScale = Vector3.one * Mathf.Clamp(definition.scale, 0.5f, 1.5f);
            Vector2 position = Vector2.Scale(definition.normalizedPosition, canvasRect.rect.size);
            Vector2 scaled = Vector2.Scale(rect.rect.size, rect.localScale);
            Vector2 extents = (canvasRect.rect.size - scaled) * 0.5f;
            position.x = Mathf.Clamp(position.x, -Mathf.Max(0f, extents.x), Mathf.Max(0f, extents.x));
            position.y = Mathf.Clamp(position.y, -Mathf.Max(0f, extents.y), Mathf.Max(0f, extents.y));
            rect.anchoredPosition = position;
        }

        /// <summary>
        /// Keeps one overlay per bar as a sibling of the content, covering the same rect. Any
        /// handle found under the content or next to the presenter under the old names is destroyed
        /// first. The overlay is created on first use and found again by name on later calls.
        /// </summary>
        private WTActionBarDragHandle EnsureMoveOverlay(quaviNix.UISkillbar presenter, int index)
        {
            // Do not put the drag target inside the skillbar content. Unity UI blocks raycasts on inactive
            // children too, so an empty locked handle still blocks inventory/equip panels.
            Transform oldChild = presenter.content.Find("Action Bar Drag Handle");
            if (oldChild != null) Destroy(oldChild.gameObject);

            Transform parent = presenter.content.parent;
            if (parent == null) return null;
            string name = "WT Action Bar " + (index + 1) + " Move Overlay";
            string handleName = "WT Action Bar " + (index + 1) + " Drag Handle";
            Transform stale = presenter.transform.parent != null ? presenter.transform.parent.Find(handleName) : null;
            if (stale != null) Destroy(stale.gameObject);

            Transform existing = parent.Find(name);
            WTActionBarDragHandle handle = existing != null ? existing.GetComponent<WTActionBarDragHandle>() : null;
            if (handle == null)
            {
                GameObject go = new GameObject(name, typeof(RectTransform), typeof(Image), typeof(WTActionBarDragHandle));
                go.layer = presenter.gameObject.layer;
                go.GetComponent<RectTransform>().SetParent(parent, false);
                // Translucent blue fill; this Image is what receives the drag events.
                go.GetComponent<Image>().color = new Color(0.12f, 0.30f, 0.58f, 0.52f);
                handle = go.GetComponent<WTActionBarDragHandle>();
                GameObject labelGo = new GameObject("Label", typeof(RectTransform), typeof(Text)) { layer = go.layer };
                RectTransform labelRect = labelGo.GetComponent<RectTransform>();
                labelRect.SetParent(go.transform, false);
                labelRect.anchorMin = Vector2.zero;
                labelRect.anchorMax = Vector2.one;
                labelRect.sizeDelta = Vector2.zero;
                Text label = labelGo.GetComponent<Text>();
                label.font = Resources.GetBuiltinResource<Font>("LegacyRuntime.ttf");
                label.fontSize = 14;
                label.fontStyle = FontStyle.Bold;
                label.alignment = TextAnchor.MiddleCenter;
                label.color = new Color(0.88f, 0.94f, 1f, 1f);
                // The label ignores raycasts so drags reach the overlay's Image.
                label.raycastTarget = false;
            }
            RectTransform source = presenter.content as RectTransform;
            RectTransform overlay = handle.transform as RectTransform;
            overlay.anchorMin = source.anchorMin;
            overlay.anchorMax = source.anchorMax;
            overlay.pivot = source.pivot;
            overlay.anchoredPosition = source.anchoredPosition;
            overlay.sizeDelta = source.sizeDelta;
            overlay.localScale = source.localScale;
            // Reconfigured on every call so the index and target stay current when an existing
            // overlay is reused.
            handle.Configure(this, index, presenter.transform as RectTransform);
            handle.GetComponentInChildren<Text>(true).text = "Bar " + (index + 1);
            return handle;
        }

        internal RectTransform CanvasRect => canvasRect;

        /// <summary>
        /// Registers an escape handler so cancelling leaves the mode. The refresh hides drag
        /// overlays right away.
        /// </summary>
        public void EnterKeybindMode()
        {
            keybindModeActive = true;
            quaviNix.UIUtils.actionBarKeybindCaptureActive = true;
            quaviNix.UICancelRouter.Register(HandleKeybindModeEscape);
            RefreshPresenters();
        }

        /// <summary>
        /// Also called from OnDestroy and when the player disappears. It resets hover and the
        /// global capture flag so no stale state remains.
        /// </summary>
        public void ExitKeybindMode()
        {
            keybindModeActive = false;
            hoveredBindingSlot = -1;
            quaviNix.UIUtils.actionBarKeybindCaptureActive = false;
            quaviNix.UICancelRouter.Unregister(HandleKeybindModeEscape);
            RefreshPresenters();
        }

        /// <summary>
        /// Returns true only when it actually left keybind mode, which tells the cancel router the
        /// escape was consumed.
        /// </summary>
        private bool HandleKeybindModeEscape()
        {
            if (!keybindModeActive) return false;
            ExitKeybindMode();
            return true;
        }

        public void ToggleKeybindMode()
        {
            if (keybindModeActive) ExitKeybindMode();
            else EnterKeybindMode();
        }

        public void SetHoveredBindingSlot(int backingSlotIndex)
        {
            hoveredBindingSlot = backingSlotIndex;
        }

        /// <summary>
        /// The index is compared first, so an exit event from the old slot that arrives after
        /// entering a new slot does not wipe the new hover.
        /// </summary>
        public void ClearHoveredBindingSlot(int backingSlotIndex)
        {
            if (hoveredBindingSlot == backingSlotIndex) hoveredBindingSlot = -1;
        }

        private void OnBindingSlotHoverChanged(int backingSlotIndex, bool entered)
        {
            if (entered) SetHoveredBindingSlot(backingSlotIndex);
            else ClearHoveredBindingSlot(backingSlotIndex);
        }

        /// <summary>
        /// The first supported key pressed this frame, in enum order, wins. Modifier state is read
        /// in the same frame and stored with it.
        /// </summary>
        private bool TryCaptureBinding(out quaviNix.ActionSlotBinding binding)
        {
            binding = default;
            for (int i = 0; i < CaptureKeys.Length; ++i)
            {
                KeyCode key = CaptureKeys[i];
                if (key == KeyCode.Escape || key == KeyCode.Delete || key == KeyCode.Backspace) continue;
                if (!quaviNix.ActionSlotBinding.IsSupportedPrimary(key)) continue;
                if (!Input.GetKeyDown(key)) continue;
                binding.primary = key;
                binding.shift = Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift);
                binding.control = Input.GetKey(KeyCode.LeftControl) || Input.GetKey(KeyCode.RightControl);
                binding.alt = Input.GetKey(KeyCode.LeftAlt) || Input.GetKey(KeyCode.RightAlt);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Skips the call if the slot already has this binding. Otherwise it clears the slot
        /// reported by FindSlotWithBinding (-1 means none) before assigning, so the combination
        /// does not end up bound twice.
        /// </summary>
        private void AssignBinding(int slotIndex, quaviNix.ActionSlotBinding binding)
        {
            quaviNix.PlayerSkillbar skillbar = quaviNix.Player.localPlayer.skillbar;
            if (skillbar.GetBinding(slotIndex).Equals(binding)) return;
            int conflict = skillbar.FindSlotWithBinding(binding, slotIndex);
            if (conflict != -1) skillbar.ClearBinding(conflict);
            skillbar.SetBinding(slotIndex, binding);
        }

        /// <summary>
        /// Example: slot 30 is bar 2, local slot 6. It is allowed only if bar 2 is enabled and
        /// shows at least 7 slots, so with the default definitions it is refused.
        /// </summary>
        private bool IsSlotInputAllowed(int slotIndex)
        {
            if (keybindModeActive || layoutDragInProgress || slotIndex < 0) return false;
            int bar = slotIndex / SlotsPerBar;
            int localSlot = slotIndex % SlotsPerBar;
            return bar < bars.Count && bars[bar].enabled && localSlot < bars[bar].visibleSlotCount;
        }

        internal void SetLayoutDragInProgress(bool value) => layoutDragInProgress = value;

        /// <summary>
        /// Uses the same clamp as ApplyTransform, then stores the position as a fraction of canvas
        /// size. Example: x = 384 on a 1920-wide canvas stores 0.2. A zero-sized canvas stores 0
        /// instead of dividing by zero.
        /// </summary>
        internal void SetBarPosition(int index, Vector2 position)
        {
            if (index < 0 || index >= bars.Count || canvasRect == null || index >= presenters.Count) return;
            RectTransform rect = presenters[index].transform as RectTransform;
            if (rect == null) return;
            Vector2 scaled = Vector2.Scale(rect.rect.size, rect.localScale);
            Vector2 extents = (canvasRect.rect.size - scaled) * 0.5f;
            position.x = Mathf.Clamp(position.x, -Mathf.Max(0f, extents.x), Mathf.Max(0f, extents.x));
            position.y = Mathf.Clamp(position.y, -Mathf.Max(0f, extents.y), Mathf.Max(0f, extents.y));
            rect.anchoredPosition = position;
            bars[index].normalizedPosition = new Vector2(
                canvasRect.rect.width == 0f ? 0f : position.x / canvasRect.rect.width,
                canvasRect.rect.height == 0f ? 0f : position.y / canvasRect.rect.height);
        }

        /// <summary>
        /// Keys include the player's name, so each character keeps its own layout. Without a player
        /// the shared fallback key is used.
        /// </summary>
        private string SettingsKey()
        {
            quaviNix.Player player = quaviNix.Player.localPlayer;
            return player != null ? player.name + "_WT_ActionBars_Settings_v1" : "WT_ActionBars_Settings_v1";
        }

        /// <summary>
        /// If the data is missing, fails to parse or fails validation, the current definitions are
        /// kept and nothing is reported.
        /// </summary>
        private void LoadSettings()
        {
            string json = PlayerPrefs.GetString(SettingsKey(), "");
            if (string.IsNullOrWhiteSpace(json)) return;
            WTActionBarSettings settings;
            try { settings = JsonUtility.FromJson<WTActionBarSettings>(json); }
            catch (Exception) { settings = null; }
            if (settings == null || settings.version != 1 || settings.bars == null || settings.bars.Count != 5) return;
            bars = settings.bars;
            BarsUnlocked = settings.barsUnlocked;
            settingsNormalizedPosition = settings.settingsNormalizedPosition;
        }

        /// <summary>
        /// Serializes the live bars list; the version field keeps its default of 1.
        /// </summary>
        public void SaveSettings()
        {
            WTActionBarSettings settings = new WTActionBarSettings
            {
                barsUnlocked = BarsUnlocked,
                bars = bars,
                settingsNormalizedPosition = settingsNormalizedPosition
            };
            PlayerPrefs.SetString(SettingsKey(), JsonUtility.ToJson(settings));
            PlayerPrefs.Save();
        }

        public void SetBarsUnlocked(bool value)
        {
            BarsUnlocked = value;
            SaveSettings();
            RefreshPresenters();
        }

        /// <summary>
        /// Reset uses the bar's index, so its start slot, position and enabled state return to
        /// their defaults.
        /// </summary>
        public void ResetBar(int index)
        {
            if (index < 0 || index >= bars.Count) return;
            bars[index] = DefaultDefinition(index);
            SaveSettings();
            RefreshPresenters();
        }

        public void ResetAllBars()
        {
            for (int index = 0; index < bars.Count; ++index)
                bars[index] = DefaultDefinition(index);
            SaveSettings();
            RefreshPresenters();
        }

        public void OpenActionBarSettings()
        {
            WTActionBarSettingsPanel.Open(this);
        }

        public void PresentActionBarSettings(RectTransform host)
        {
            OpenActionBarSettings();
            WTActionBarSettingsPanel.PresentIn(host);
        }

        internal Vector2 SettingsPanelNormalizedPosition => settingsNormalizedPosition;
        internal void SetSettingsPanelNormalizedPosition(Vector2 value) => settingsNormalizedPosition = value;

        /// <summary>
        /// Clamps the definition in place, so corrected values are also what gets saved next. Width
        /// and height include the 4-pixel padding on each side. Example: 12 slots in 6 columns with
        /// spacing 3 gives 2 rows, width 8 + 192 + 15 = 215 and height 8 + 64 + 3 = 75.
        /// </summary>
        private static void ConfigurePresenter(quaviNix.UISkillbar presenter, WTActionBarDefinition definition, RectTransform content)
        {
            if (content == null) return;
            definition.visibleSlotCount = Mathf.Clamp(definition.visibleSlotCount, 1, SlotsPerBar);
            definition.columns = Mathf.Clamp(definition.columns, 1, definition.visibleSlotCount);
            definition.startSlotIndex = Mathf.Clamp(definition.startSlotIndex, 0, 48);
            presenter.startSlotIndex = definition.startSlotIndex;
            presenter.visibleSlotCount = definition.visibleSlotCount;
            GridLayoutGroup grid = content.GetComponent<GridLayoutGroup>();
            if (grid == null) grid = content.gameObject.AddComponent<GridLayoutGroup>();
            grid.startCorner = GridLayoutGroup.Corner.UpperLeft;
            grid.startAxis = GridLayoutGroup.Axis.Horizontal;
            grid.cellSize = new Vector2(SlotSize, SlotSize);
            grid.spacing = definition.spacing;
            grid.padding = new RectOffset(4, 4, 4, 4);
            grid.constraint = GridLayoutGroup.Constraint.FixedColumnCount;
            grid.constraintCount = definition.columns;
            content.localScale = Vector3.one;
            int rows = Mathf.CeilToInt(definition.visibleSlotCount / (float)definition.columns);
            float width = 8 + definition.columns * SlotSize + (definition.columns - 1) * definition.spacing.x;
            float height = 8 + rows * SlotSize + (rows - 1) * definition.spacing.y;
            content.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, width);
            content.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, height);
            // Changing the grid padding/constraints above does not immediately update `sizeDelta`.
            // The drag overlay is copied during this same controller refresh, so rebuild the panel
            // first or Action Bar 2 can be toggled on at a stale zero-height row. A zero-height
            // overlay has its icon/text anchored to that row and can appear as an invisible drag
            // box even though it remains active in the hierarchy.
            LayoutRebuilder.ForceRebuildLayoutImmediate(content);
        }

        /// <summary>
        /// Applies the inventory frame sprite and color with the bar's opacity to every slot,
        /// including inactive ones. In keybind mode the hovered slot is lightened 65% toward white.
        /// Its backing index is parsed from the dragAndDropable object's name.
        /// </summary>
        private void ApplyInventoryFrameStyle(Transform content, float opacity)
        {
            if (content == null) return;
            foreach (quaviNix.UISkillbarSlot skillbarSlot in content.GetComponentsInChildren<quaviNix.UISkillbarSlot>(true))
            {
                Image frame = skillbarSlot.GetComponent<Image>();
                if (frame == null) continue;
                if (inventoryFrameSprite != null) frame.sprite = inventoryFrameSprite;
                Color color = inventoryFrameColor;
                color.a = Mathf.Clamp(opacity, 0.2f, 1f);
                if (keybindModeActive && int.TryParse(skillbarSlot.dragAndDropable.name, out int backingSlotIndex) && backingSlotIndex == hoveredBindingSlot)
                    color = Color.Lerp(color, Color.white, 0.65f);
                frame.color = color;
            }
        }
    }

    /// <summary>
    /// Lives across scene loads and keeps looking for a controller. Finding the controller is
    /// delegated to WTHudBootstrap, and attempts are spaced at least 0.5 s apart. If the controller
    /// is destroyed, Unity's null check turns the search back on.
    /// </summary>
    internal sealed class WTActionBarBootstrap : MonoBehaviour
    {
        private static WTActionBarBootstrap instance;
        private WTActionBarController controller;
        private float nextAttemptAt;

        internal static void EnsureExists()
        {
            if (instance != null) return;
            GameObject go = new GameObject("WT Action Bar Bootstrap");
            DontDestroyOnLoad(go);
            instance = go.AddComponent<WTActionBarBootstrap>();
        }

        private void Update()
        {
            if (controller != null) return;
            float now = Time.unscaledTime;
            if (!WTHudBootstrap.ShouldDiscover(false, WTHudBootstrap.ServerWithoutLocalClient(), now, nextAttemptAt)) return;
            nextAttemptAt = now + 0.5f;
            controller = WTHudBootstrap.FindOrAttachActionBar();
        }

        private void OnDestroy()
        {
            // Clears the static only when this is the recorded instance, so EnsureExists can
            // create a new one.
            if (instance == this) instance = null;
        }
    }

    /// <summary>
    /// Drag target created by EnsureMoveOverlay. It moves its bar through the controller, which
    /// clamps and stores the position.
    /// </summary>
    internal sealed class WTActionBarDragHandle : MonoBehaviour, IBeginDragHandler, IDragHandler, IEndDragHandler
    {
        private WTActionBarController controller;
        private RectTransform target;
        private int index;
        private Vector2 offset;
        private bool dragging;

        internal void Configure(WTActionBarController value, int barIndex, RectTransform rect)
        {
            controller = value;
            index = barIndex;
            target = rect;
        }

        public void OnBeginDrag(PointerEventData eventData)
        {
            if (controller == null || !controller.BarsUnlocked || target == null) return;
            if (!RectTransformUtility.ScreenPointToLocalPointInRectangle(controller.CanvasRect, eventData.position, eventData.pressEventCamera, out Vector2 pointer)) return;
            // Keeping the offset between bar and pointer stops the bar from jumping to the pointer
            // when the drag starts.
            offset = target.anchoredPosition - pointer;
            dragging = true;
            quaviNix.UIUtils.BeginUIDrag(this);
            controller.SetLayoutDragInProgress(true);
        }

        public void OnDrag(PointerEventData eventData)
        {
            if (!dragging || !RectTransformUtility.ScreenPointToLocalPointInRectangle(controller.CanvasRect, eventData.position, eventData.pressEventCamera, out Vector2 pointer)) return;
            controller.SetBarPosition(index, pointer + offset);
        }

        public void OnEndDrag(PointerEventData eventData)
        {
            if (!dragging) return;
            dragging = false;
            quaviNix.UIUtils.EndUIDrag(this);
            controller.SetLayoutDragInProgress(false);
            // The layout is saved only when the drag ends, not on every move.
            controller.SaveSettings();
        }

        /// <summary>
        /// The overlay is deactivated when bars lock or keybind mode starts. Ending the drag here
        /// keeps slot input from staying blocked.
        /// </summary>
        private void OnDisable()
        {
            EndDrag();
        }

        private void OnDestroy()
        {
            EndDrag();
        }

        private void EndDrag()
        {
            if (dragging && controller != null) controller.SetLayoutDragInProgress(false);
            dragging = false;
            quaviNix.UIUtils.EndUIDrag(this);
        }
    }
}
