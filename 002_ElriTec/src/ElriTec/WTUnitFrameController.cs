/*
 * Replaces the legacy HUD panels (portrait, health and mana, target, pet status, buffs) with three
 * movable unit frames for the local player, the current target and a focus entity, and refreshes
 * them every frame. A bootstrap object created after the first scene load polls until it finds or
 * attaches the controller. The controller then initializes lazily once a Canvas is reachable,
 * builds the three views and disables the legacy panels on every LateUpdate. Layouts and text
 * settings are stored as JSON in PlayerPrefs under a key per player name, reloaded whenever that
 * key changes and saved after each user-facing change. Positions are kept as fractions of canvas
 * size and turned back into clamped pixel offsets each frame.
 */
using Mirror;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using TMPro;
using quaviNix;
namespace ElriTec {
    [DisallowMultipleComponent]
    public sealed class WTUnitFrameController : MonoBehaviour {
        /// <summary>
        /// LoadSettings rejects saved JSON whose version differs from this, so changing it makes
        /// every existing save fall back to defaults.
        /// </summary>
        private const int SettingsVersion = 1;
        /// <summary>
        /// Scale range used by ApplyTransform, AdjustScale and the clamps; for example 1.4 plus a
        /// 0.2 step clamps to 1.5.
        /// </summary>
        private const float MinScale = 0.5f;
        private const float MaxScale = 1.5f;

        /// <summary>
        /// Assigned only at the end of a successful TryInitialize, so it stays null while no Canvas
        /// has been found.
        /// </summary>
        public static WTUnitFrameController Instance { get; private set; }

        /// <summary>
        /// Layouts stay null until TryInitialize runs, so the public layout accessors return null
        /// before then.
        /// </summary>
        private WTUnitFrameLayout playerLayout;
        private WTUnitFrameLayout targetLayout;
        private WTUnitFrameLayout focusLayout;
        /// <summary>
        /// Text settings get defaults at construction, so TextSettings(kind) has a value even
        /// before initialization.
        /// </summary>
        private WTUnitFrameTextSettings playerTextSettings = DefaultTextSettings();
        private WTUnitFrameTextSettings targetTextSettings = DefaultTextSettings();
        private WTUnitFrameTextSettings focusTextSettings = DefaultTextSettings();
        /// <summary>
        /// Cleared when the local player disappears, when the settings key changes, and on destroy,
        /// so a focus never carries over to another character.
        /// </summary>
        private readonly WTFocusState focusState = new WTFocusState();

        private WTUnitFrameView playerView;
        private WTUnitFrameView targetView;
        private WTUnitFrameView focusView;
        private RectTransform canvasRect;
        /// <summary>
        /// The legacy HUD components are looked up once, inactive ones included, and kept so
        /// CutoverOldHud can disable them repeatedly.
        /// </summary>
        private UIPortrait oldPortrait;
        private UIHealthMana oldHealthMana;
        private UITarget oldTarget;
        private UIPetStatus oldPetStatus;
        private UIBuffs oldBuffs;

        private bool framesUnlocked;
        private bool initialized;
        private bool settingsLoaded;
        /// <summary>
        /// Key whose settings are currently applied; LateUpdate compares it with SettingsKey() to
        /// detect a switch to another character.
        /// </summary>
        private string loadedSettingsKey;
        /// <summary>
        /// Position of the settings panel; this class only stores and persists it.
        /// </summary>
        private Vector2 settingsNormalizedPosition;

        public bool FramesUnlocked => framesUnlocked;
        public WTUnitFrameLayout PlayerLayout => playerLayout;
        public WTUnitFrameLayout TargetLayout => targetLayout;
        public WTUnitFrameLayout FocusLayout => focusLayout;
        public bool HasFocus => focusState.HasFocus;
        internal WTFocusState Focus => focusState;
        internal RectTransform CanvasRect => canvasRect;
        internal WTUnitFrameTextSettings PlayerTextSettings => playerTextSettings;
        internal WTUnitFrameTextSettings TargetTextSettings => targetTextSettings;
        internal WTUnitFrameTextSettings FocusTextSettings => focusTextSettings;

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        private static void InstallBootstrap() { WTUnitFrameBootstrap.EnsureExists(); }

        private void Start() { TryInitialize(); }

        /// <summary>
        /// Returns without setting initialized when neither this object nor a parent has a Canvas,
        /// so LateUpdate retries every frame until one appears. Views must exist before their
        /// overlays and context triggers are configured.
        /// </summary>
        private void TryInitialize() {
            if (initialized) return;
            Canvas canvas = GetComponent<Canvas>();
            if (canvas == null) canvas = GetComponentInParent<Canvas>();
            canvasRect = canvas != null ? canvas.transform as RectTransform : null;
            if (canvasRect == null) return;

            oldPortrait = FindAnyObjectByType<UIPortrait>(FindObjectsInactive.Include);
            oldHealthMana = FindAnyObjectByType<UIHealthMana>(FindObjectsInactive.Include);
            oldTarget = FindAnyObjectByType<UITarget>(FindObjectsInactive.Include);
            oldPetStatus = FindAnyObjectByType<UIPetStatus>(FindObjectsInactive.Include);
            oldBuffs = FindAnyObjectByType<UIBuffs>(FindObjectsInactive.Include);
            playerLayout = DefaultPlayerLayout();
            targetLayout = DefaultTargetLayout();
            focusLayout = DefaultFocusLayout();
            playerView = WTUnitFrameView.Create(canvasRect, WTUnitFrameKind.Player);
            targetView = WTUnitFrameView.Create(canvasRect, WTUnitFrameKind.Target);
            focusView = WTUnitFrameView.Create(canvasRect, WTUnitFrameKind.Focus);
            playerView.overlay.Configure(this, WTUnitFrameKind.Player, playerView.rootRect);
            targetView.overlay.Configure(this, WTUnitFrameKind.Target, targetView.rootRect);
            focusView.overlay.Configure(this, WTUnitFrameKind.Focus, focusView.rootRect);
            playerView.contextTrigger.Configure(this, WTUnitFrameKind.Player);
            targetView.contextTrigger.Configure(this, WTUnitFrameKind.Target);
            focusView.contextTrigger.Configure(this, WTUnitFrameKind.Focus);
            // Status icons come from the legacy target panel's slot prefab and icon limit, applied
            // to all three views. Failing that, the buff bar's prefab is used for the player view
            // only, capped at 8. Otherwise no view gets a status source.
            if (oldTarget != null && oldTarget.buffSlotPrefab != null) {
                playerView.ConfigureStatusSource(oldTarget.buffSlotPrefab, oldTarget.maxTargetStatusIcons);
                targetView.ConfigureStatusSource(oldTarget.buffSlotPrefab, oldTarget.maxTargetStatusIcons);
                focusView.ConfigureStatusSource(oldTarget.buffSlotPrefab, oldTarget.maxTargetStatusIcons);
            }
            else if (oldBuffs != null && oldBuffs.slotPrefab != null) {
                playerView.ConfigureStatusSource(oldBuffs.slotPrefab, 8);
            }
            CreateSettingsShortcut();
            CutoverOldHud();
            // The settings key depends on the player's name, so settings load here only if a local
            // player already exists; otherwise LateUpdate loads them once one appears.
            if (Player.localPlayer != null) {
                LoadSettings();
                settingsLoaded = true;
                loadedSettingsKey = SettingsKey();
            }
            initialized = true;
            Instance = this;
            // Party frames are attached only after this controller is fully built and published as
            // Instance.
            WTPartyFrameController.Attach(this, canvasRect);
        }

        private void LateUpdate() {
            if (!initialized) { TryInitialize(); return; }
            Player player = Player.localPlayer;
            if (player != null) {
                string key = SettingsKey();
                // Everything is reset to defaults before loading because LoadSettings returns
                // early on missing or invalid data. Without the reset, a new character with no
                // save would inherit the previous character's layout.
                if (!settingsLoaded || loadedSettingsKey != key) {
                    focusState.Clear();
                    playerLayout = DefaultPlayerLayout();
                    targetLayout = DefaultTargetLayout();
                    focusLayout = DefaultFocusLayout();
                    playerTextSettings = DefaultTextSettings();
                    targetTextSettings = DefaultTextSettings();
                    focusTextSettings = DefaultTextSettings();
                    LoadSettings();
                    settingsLoaded = true;
                    loadedSettingsKey = key;
                }
            }
            else {
                // With no local player, marking settings unloaded forces a fresh load for
                // whichever player appears next.
                focusState.Clear();
                settingsLoaded = false;
                loadedSettingsKey = null;
            }
            // Repeated every frame so the legacy panels stay hidden even if other code re-enables
            // them.
            CutoverOldHud();
            RefreshFrames(player);
        }

        private void RefreshFrames(Player player) {
            ApplyTransform(playerView, playerLayout);
            ApplyTransform(targetView, targetLayout);
            ApplyTransform(focusView, focusLayout);
            // Drag placeholders and overlays appear only in unlock mode, with a local player and
            // this component active.
            bool unlocked = framesUnlocked && player != null && isActiveAndEnabled;

            if (player != null && playerLayout.enabled) {
                playerView.RefreshPlayer(player, playerTextSettings);
                Pet pet = player.petControl != null ? player.petControl.activePet : null;
                if (pet != null) playerView.RefreshPet(player, pet);
                else playerView.HidePet();
                // The chrome is chosen after RefreshPlayer, using whether that refresh left the
                // resource row visible.
                playerView.ApplyChrome(playerView.resourceRow != null && playerView.resourceRow.activeSelf);
            }
            else {
                playerView.gameObject.SetActive(false);
                playerView.HidePet();
            }

            // A pending nextTarget takes precedence over the displayed target;
            // SetFocusFromCurrentTarget and CanSetFocusFromCurrentTarget use the same order.
            Entity target = player != null ? (player.nextTarget ?? player.DisplayedTarget) : null;
            if (player != null && targetLayout.enabled && target != null) {
                targetView.RefreshTarget(player, target, targetTextSettings);
                Entity tot = target.target;
                // Target-of-target is shown only when the target is not the local player itself
                // and the target's target has a network identity.
                if (target != player && tot != null && tot.netIdentity != null)
                    targetView.RefreshTot(tot, player);
                else targetView.HideTot();
            }
            else if (unlocked && targetLayout.enabled) {
                targetView.RefreshUnlockedPlaceholder("No Target");
                targetView.HideTot();
            }
            else {
                targetView.gameObject.SetActive(false);
                targetView.HideTot();
            }

            Entity focus = player != null ? focusState.Resolve() : null;
            if (player != null && focusLayout.enabled && focus != null)
                focusView.RefreshObserved(focus, focusTextSettings);
            else if (unlocked && focusLayout.enabled) focusView.RefreshUnlockedPlaceholder("No Focus");
            else focusView.gameObject.SetActive(false);

            // Overlays follow frame activity decided above, so a frame hidden this pass never
            // shows its overlay.
            SetOverlay(playerView, unlocked && playerLayout.enabled && playerView.gameObject.activeSelf);
            SetOverlay(targetView, unlocked && targetLayout.enabled && targetView.gameObject.activeSelf);
            SetOverlay(focusView, unlocked && focusLayout.enabled && focusView.gameObject.activeSelf);
        }

        private static void SetOverlay(WTUnitFrameView view, bool visible) {
            // The overlay is synced to the frame before its visibility changes, so it is already
            // aligned when it turns on.
            if (view == null || view.overlay == null) return;
            view.overlay.SyncToFrame();
            view.overlay.gameObject.SetActive(visible);
        }

        private void CutoverOldHud() {
            if (oldPortrait != null) { oldPortrait.enabled = false; if (oldPortrait.panel != null) oldPortrait.panel.SetActive(false); }
            if (oldHealthMana != null) { oldHealthMana.enabled = false; if (oldHealthMana.panel != null) oldHealthMana.panel.SetActive(false); }
            if (oldTarget != null) { oldTarget.enabled = false; if (oldTarget.panel != null) oldTarget.panel.SetActive(false); }
            if (oldPetStatus != null) { oldPetStatus.enabled = false; if (oldPetStatus.panel != null) oldPetStatus.panel.SetActive(false); }
            if (oldBuffs != null) { oldBuffs.enabled = false; if (oldBuffs.panel != null) oldBuffs.panel.SetActive(false); }
        }

        /// <summary>
        /// Anchor and pivot are centered, so anchoredPosition is an offset from the canvas center.
        /// On a 1920x1080 canvas the default player position (-0.36, 0.32) gives (-691.2, 345.6)
        /// before clamping.
        /// </summary>
        private void ApplyTransform(WTUnitFrameView view, WTUnitFrameLayout layout) {
            if (view == null || view.rootRect == null || canvasRect == null) return;
            RectTransform rect = view.rootRect;
            rect.anchorMin = rect.anchorMax = new Vector2(0.5f, 0.5f);
            rect.pivot = new Vector2(0.5f, 0.5f);
            rect.localScale = Vector3.one * Mathf.Clamp(layout.scale, MinScale, MaxScale);
            Vector2 p = Vector2.Scale(layout.normalizedPosition, canvasRect.rect.size);
            rect.anchoredPosition = ClampToCanvas(rect, p);
        }

        /// <summary>
        /// Limits the frame's center so the scaled frame stays inside the canvas. For a 300-wide
        /// frame at scale 1.2 on a 1920-wide canvas, scaled width is 360 and extra.x is 780, so x
        /// stays within [-780, 780]. A frame larger than the canvas gets negative extra, floored at
        /// 0, which pins it to the center.
        /// </summary>
        private Vector2 ClampToCanvas(RectTransform rect, Vector2 position) {
            if (canvasRect == null || rect == null) return position;
            Vector2 scaled = Vector2.Scale(rect.rect.size, rect.localScale);
            Vector2 extra = (canvasRect.rect.size - scaled) * 0.5f;
            position.x = Mathf.Clamp(position.x, -Mathf.Max(0f, extra.x), Mathf.Max(0f, extra.x));
            position.y = Mathf.Clamp(position.y, -Mathf.Max(0f, extra.y), Mathf.Max(0f, extra.y));
            return position;
        }

        /// <summary>
        /// Inverse of ApplyTransform: the clamped pixel offset is divided by canvas size and
        /// stored, and a zero-size canvas stores 0. It does not call SaveSettings.
        /// </summary>
        internal void SetFramePosition(WTUnitFrameKind kind, Vector2 position) {
            WTUnitFrameView view = View(kind);
            WTUnitFrameLayout layout = Layout(kind);
            if (view == null || view.rootRect == null || canvasRect == null) return;
            position = ClampToCanvas(view.rootRect, position);
            view.rootRect.anchoredPosition = position;
            layout.normalizedPosition = new Vector2(
                canvasRect.rect.width == 0f ? 0f : position.x / canvasRect.rect.width,
                canvasRect.rect.height == 0f ? 0f : position.y / canvasRect.rect.height);
        }

        /// <summary>
        /// Each public setter below persists immediately through SaveSettings.
        /// </summary>
        public void SetFramesUnlocked(bool value) { framesUnlocked = value; SaveSettings(); }
        public void SetEnabled(WTUnitFrameKind kind, bool value) { Layout(kind).enabled = value; SaveSettings(); }
        public void AdjustScale(WTUnitFrameKind kind, float delta) { WTUnitFrameLayout l = Layout(kind); l.scale = Mathf.Clamp(l.scale + delta, MinScale, MaxScale); SaveSettings(); }
        public void CycleHealthTextMode(WTUnitFrameKind kind) { WTUnitFrameTextSettings s = TextSettings(kind); s.healthMode = NextDisplayMode(s.healthMode); SaveSettings(); }
        public void CycleResourceTextMode(WTUnitFrameKind kind) { WTUnitFrameTextSettings s = TextSettings(kind); s.resourceMode = NextDisplayMode(s.resourceMode); SaveSettings(); }
        public void ToggleAbbreviatedValues(WTUnitFrameKind kind) { WTUnitFrameTextSettings s = TextSettings(kind); s.abbreviateValues = !s.abbreviateValues; SaveSettings(); }
        /// <summary>
        /// Any mode not listed, CurrentAndMax included, is labeled "Current / Max".
        /// </summary>
        internal static string DisplayModeLabel(WTUnitFrameValueDisplayMode mode) {
            switch(mode){case WTUnitFrameValueDisplayMode.Percent:return "Percent";case WTUnitFrameValueDisplayMode.Current:return "Current";case WTUnitFrameValueDisplayMode.PercentAndCurrentMax:return "% + Current / Max";case WTUnitFrameValueDisplayMode.Hidden:return "Hidden";default:return "Current / Max";}
        }
        /// <summary>
        /// The cycle is CurrentAndMax, Percent, Current, PercentAndCurrentMax, Hidden, then back to
        /// CurrentAndMax through the default branch.
        /// </summary>
        private static WTUnitFrameValueDisplayMode NextDisplayMode(WTUnitFrameValueDisplayMode mode) {
            switch(mode){case WTUnitFrameValueDisplayMode.CurrentAndMax:return WTUnitFrameValueDisplayMode.Percent;case WTUnitFrameValueDisplayMode.Percent:return WTUnitFrameValueDisplayMode.Current;case WTUnitFrameValueDisplayMode.Current:return WTUnitFrameValueDisplayMode.PercentAndCurrentMax;case WTUnitFrameValueDisplayMode.PercentAndCurrentMax:return WTUnitFrameValueDisplayMode.Hidden;default:return WTUnitFrameValueDisplayMode.CurrentAndMax;}
        }
        private static WTUnitFrameTextSettings DefaultTextSettings() { return new WTUnitFrameTextSettings{healthMode=WTUnitFrameValueDisplayMode.CurrentAndMax,resourceMode=WTUnitFrameValueDisplayMode.CurrentAndMax,abbreviateValues=false}; }
        /// <summary>
        /// Only the position is reset; scale and enabled state are kept.
        /// </summary>
        public void ResetPosition(WTUnitFrameKind kind) { Layout(kind).normalizedPosition = DefaultLayout(kind).normalizedPosition; SaveSettings(); }
        /// <summary>
        /// Also relocks the frames, but leaves the focus and the settings panel position unchanged.
        /// </summary>
        public void ResetAll() {
            framesUnlocked = false;
            playerLayout = DefaultPlayerLayout(); targetLayout = DefaultTargetLayout(); focusLayout = DefaultFocusLayout();
            playerTextSettings = DefaultTextSettings(); targetTextSettings = DefaultTextSettings(); focusTextSettings = DefaultTextSettings();
            SaveSettings();
        }

        public void SetFocusFromCurrentTarget() {
            Player player = Player.localPlayer;
            if (player == null) return;
            Entity current = player.nextTarget ?? player.DisplayedTarget;
            focusState.TrySet(current, player);
        }
        public void ClearFocus() { focusState.Clear(); }
        /// <summary>
        /// Asks the server, through the player's command, to target the focus; does nothing without
        /// a local player, a resolvable focus or a network identity.
        /// </summary>
        public void TargetFocus() {
            Player player = Player.localPlayer;
            Entity focus = focusState.Resolve();
            if (player == null || focus == null || focus.netIdentity == null) return;
            player.CmdSetTarget(focus.netIdentity);
        }
        internal bool CanSetFocusFromCurrentTarget() {
            Player player = Player.localPlayer;
            Entity target = player != null ? (player.nextTarget ?? player.DisplayedTarget) : null;
            return WTFocusState.IsValidFocusEntity(target, player);
        }
        internal bool HasResolvableFocus() { return Player.localPlayer != null && focusState.Resolve() != null; }
        /// <summary>
        /// No menu opens while frames are unlocked. The player frame never opens one; the target
        /// frame needs a valid focus candidate and the focus frame a resolvable focus.
        /// </summary>
        internal void OpenContextMenu(WTUnitFrameKind kind, PointerEventData eventData) {
            if (framesUnlocked || eventData == null) return;
            if (kind == WTUnitFrameKind.Target && CanSetFocusFromCurrentTarget())
                WTUnitFrameContextMenu.Open(this, kind, eventData);
            else if (kind == WTUnitFrameKind.Focus && HasResolvableFocus())
                WTUnitFrameContextMenu.Open(this, kind, eventData);
        }

        public void OpenUnitFrameSettings() { WTUnitFrameSettingsPanel.Open(this); }
        public void PresentUnitFrameSettings(RectTransform host) {
            OpenUnitFrameSettings();
            WTUnitFrameSettingsPanel.PresentIn(host);
        }
        internal Vector2 SettingsPanelNormalizedPosition { get { return settingsNormalizedPosition; } }
        internal void SetSettingsPanelNormalizedPosition(Vector2 value) { settingsNormalizedPosition = value; }

        /// <summary>
        /// Any kind other than Target or Focus maps to the player entry; Layout, TextSettings and
        /// DefaultLayout follow the same rule.
        /// </summary>
        private WTUnitFrameView View(WTUnitFrameKind kind) { return kind == WTUnitFrameKind.Target ? targetView : (kind == WTUnitFrameKind.Focus ? focusView : playerView); }
        internal WTUnitFrameLayout Layout(WTUnitFrameKind kind) { return kind == WTUnitFrameKind.Target ? targetLayout : (kind == WTUnitFrameKind.Focus ? focusLayout : playerLayout); }
        internal WTUnitFrameTextSettings TextSettings(WTUnitFrameKind kind) { return kind == WTUnitFrameKind.Target ? targetTextSettings : (kind == WTUnitFrameKind.Focus ? focusTextSettings : playerTextSettings); }
        private static WTUnitFrameLayout DefaultLayout(WTUnitFrameKind kind) { return kind == WTUnitFrameKind.Target ? DefaultTargetLayout() : (kind == WTUnitFrameKind.Focus ? DefaultFocusLayout() : DefaultPlayerLayout()); }
        private static WTUnitFrameLayout DefaultPlayerLayout() { return new WTUnitFrameLayout { enabled = true, scale = 1f, normalizedPosition = new Vector2(-0.36f, 0.32f) }; }
        private static WTUnitFrameLayout DefaultTargetLayout() { return new WTUnitFrameLayout { enabled = true, scale = 1f, normalizedPosition = new Vector2(-0.08f, 0.32f) }; }
        private static WTUnitFrameLayout DefaultFocusLayout() { return new WTUnitFrameLayout { enabled = true, scale = 1f, normalizedPosition = new Vector2(0.18f, 0.32f) }; }
        /// <summary>
        /// Settings are per character name, with a separate fallback key used when no local player
        /// exists.
        /// </summary>
        private string SettingsKey() { Player player = Player.localPlayer; return player != null ? player.name + "_WT_UnitFrames_v1" : "WT_UnitFrames_v1"; }
        /// <summary>
        /// Leaves current values untouched on an empty or unparseable string, a version mismatch or
        /// a missing player or target layout. Loaded layouts are clamped, a missing focus layout
        /// becomes the default, and missing text settings become defaults.
        /// </summary>
        private void LoadSettings() {
            string json = PlayerPrefs.GetString(SettingsKey(), "");
            if (string.IsNullOrWhiteSpace(json)) return;
            WTUnitFrameSettings saved;
            try { saved = JsonUtility.FromJson<WTUnitFrameSettings>(json); }
            catch (System.Exception) { saved = null; }
            if (saved == null || saved.version != SettingsVersion || saved.player == null || saved.target == null) return;
            saved.player.Clamp(); saved.target.Clamp(); playerLayout = saved.player; targetLayout = saved.target;
            if (saved.focus != null) { saved.focus.Clamp(); focusLayout = saved.focus; }
            else focusLayout = DefaultFocusLayout();
            playerTextSettings = saved.playerText ?? DefaultTextSettings();
            targetTextSettings = saved.targetText ?? DefaultTextSettings();
            focusTextSettings = saved.focusText ?? DefaultTextSettings();
            framesUnlocked = saved.framesUnlocked;
            settingsNormalizedPosition = saved.settingsNormalizedPosition;
        }
        public void SaveSettings() {
            // The live layouts are clamped in place before serializing, so the in-memory values
            // also end up within range.
            playerLayout.Clamp(); targetLayout.Clamp(); focusLayout.Clamp();
            PlayerPrefs.SetString(SettingsKey(), JsonUtility.ToJson(new WTUnitFrameSettings {
                version = SettingsVersion, framesUnlocked = framesUnlocked, player = playerLayout, target = targetLayout, focus = focusLayout,
                playerText = playerTextSettings, targetText = targetTextSettings, focusText = focusTextSettings,
                settingsNormalizedPosition = settingsNormalizedPosition }));
            // Writes the prefs to disk now rather than waiting for application exit.
            PlayerPrefs.Save();
        }
        /// <summary>
        /// Only hides an existing child with this name directly under the canvas; nothing is
        /// created.
        /// </summary>
        private void CreateSettingsShortcut() {
            if (canvasRect == null) return;
            Transform old = canvasRect.Find("Unit Frame Settings Shortcut");
            if (old != null) old.gameObject.SetActive(false);
        }
        private void OnDestroy() {
            focusState.Clear();
        }
    }

    /// <summary>
    /// Persistent helper that polls until a unit frame controller is found or attached, then stops.
    /// </summary>
    internal sealed class WTUnitFrameBootstrap : MonoBehaviour {
        /// <summary>
        /// Static guard so EnsureExists creates at most one bootstrap.
        /// </summary>
        private static WTUnitFrameBootstrap instance;
        private WTUnitFrameController controller;
        private float nextAttemptAt;
        private bool primed;

        internal static void EnsureExists() {
            if (instance != null) return;
            GameObject root = new GameObject("WT Unit Frame Bootstrap");
            DontDestroyOnLoad(root);
            instance = root.AddComponent<WTUnitFrameBootstrap>();
        }

        private void Update() {
            if (controller != null) return;
            // The first Update only schedules a 0.25 second delay in unscaled time, so the first
            // lookup happens a little after scene load.
            if (!primed) { primed = true; nextAttemptAt = Time.unscaledTime + 0.25f; return; }
            float now = Time.unscaledTime;
            if (!WTHudBootstrap.ShouldDiscover(false, WTHudBootstrap.ServerWithoutLocalClient(), now, nextAttemptAt)) return;
            // Attempts are spaced 0.5 seconds apart. Once controller is non-null polling stops,
            // and a destroyed controller compares equal to null, so polling resumes.
            nextAttemptAt = now + 0.5f;
            controller = WTHudBootstrap.FindOrAttachUnitFrame();
        }

        /// <summary>
        /// The static reference is cleared only by the registered instance, so destroying a stray
        /// copy leaves the guard intact.
        /// </summary>
        private void OnDestroy() {
            if (instance == this) instance = null;
        }
    }
}
