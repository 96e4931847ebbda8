/*
 * Builds compact party frames on a UI canvas, hides the existing UIPartyHUD, and adds a settings
 * window for these frames and for mouseover casting. Attach puts one controller on the canvas, and
 * Initialize builds the root panel, a draggable header and four WTPartyFrameView rows, then loads
 * per-character settings from PlayerPrefs. LateUpdate refreshes every 0.1 s of unscaled time,
 * filling each row from the party member list with a distance-based fade. The drag handle moves
 * the root through SetRootPosition and saves on release. Position is stored as a fraction of the
 * canvas size.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Mirror;
using quaviNix;


namespace ElriTec
{
    #region Party Frames and Mouseover Targeting
    /// <summary>
    /// Shape of the JSON kept in PlayerPrefs. LoadSettings ignores any save whose version is not 1,
    /// and fields missing from the JSON keep these defaults.
    /// </summary>
    [System.Serializable]
    internal sealed class WTPartyFrameSettingsSave
    {
        public int version = 1;
        public bool enabled = true;
        public Vector2 normalizedPosition = new Vector2(-0.72f, 0.05f);
        public float scale = 1f;
    }

    /// <summary>
    /// Compact Blizzard-style party frames. The window appears only while the
    /// local player is actually in a party.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class WTPartyFrameController : MonoBehaviour
    {
        /// <summary>
        /// Appended to the local player's name so each character gets its own PlayerPrefs entry.
        /// SettingsKey uses a fixed key when there is no local player.
        /// </summary>
        private const string PrefsSuffix = "_WT_PartyFrames_v1";
        private const float MinScale = 0.65f;
        private const float MaxScale = 1.50f;
        /// <summary>
        /// Seconds of unscaled time between LateUpdate refreshes, so a timeScale of zero does not
        /// stop the frames updating.
        /// </summary>
        private const float RefreshInterval = 0.10f;

        /// <summary>
        /// Set at the end of Initialize, and cleared in OnDestroy only while it still points at
        /// this instance.
        /// </summary>
        public static WTPartyFrameController Instance { get; private set; }
        public static int MaximumFrames => 4;
        public bool Enabled { get { return enabledSetting; } }
        public float Scale { get { return scale; } }

        private WTUnitFrameController unitFrames;
        private RectTransform canvasRect;
        private RectTransform rootRect;
        private CanvasGroup rootGroup;
        /// <summary>
        /// Anchored position divided by the canvas size. On a 1920x1080 canvas (-0.72, 0.05)
        /// becomes (-1382.4, 54), which ClampPosition pulls in to x = -912 for a 96-wide root at
        /// scale 1.
        /// </summary>
        private Vector2 normalizedPosition = new Vector2(-0.72f, 0.05f);
        private float scale = 1f;
        private bool enabledSetting = true;
        private WTPartyFrameView[] views;
        private UIPartyHUD legacyHud;
        private AnimationCurve distanceFade;
        /// <summary>
        /// Key the current settings were read from; LateUpdate compares it with SettingsKey to
        /// notice that a different local player has appeared.
        /// </summary>
        private string loadedKey;
        private float nextRefresh;
        private bool initialized;

        /// <summary>
        /// Reuses a controller already on the canvas instead of adding a second component, and
        /// Initialize returns early when it was already built for the same canvas.
        /// </summary>
        internal static void Attach(WTUnitFrameController frames, RectTransform canvas)
        {
            if (frames == null || canvas == null) return;
            WTPartyFrameController controller = canvas.GetComponent<WTPartyFrameController>();
            if (controller == null) controller = canvas.gameObject.AddComponent<WTPartyFrameController>();
            controller.Initialize(frames, canvas);
        }

        /// <summary>
        /// Opacity by normalized distance: 1 at zero, 0.85 at 0.65 and 0.30 at the 90-unit cap.
        /// </summary>
        private static readonly AnimationCurve DefaultFade = new AnimationCurve(
            new Keyframe(0f, 1f),
            new Keyframe(0.65f, 0.85f),
            new Keyframe(1f, 0.30f));

        private void Initialize(WTUnitFrameController frames, RectTransform canvas)
        {
            if (initialized && canvasRect == canvas) return;
            unitFrames = frames;
            canvasRect = canvas;
            // FindObjectsInactive.Include finds the HUD even when its object is inactive. Its
            // alpha curve is reused so the fading matches, and then the HUD and its panel are
            // switched off so only these frames show.
            legacyHud = Object.FindAnyObjectByType<UIPartyHUD>(FindObjectsInactive.Include);
            distanceFade = legacyHud != null && legacyHud.alphaCurve != null
                ? legacyHud.alphaCurve
                : DefaultFade;
            if (legacyHud != null)
            {
                legacyHud.enabled = false;
                if (legacyHud.panel != null) legacyHud.panel.SetActive(false);
            }

            GameObject root = new GameObject(
                "WT Party Frames",
                typeof(RectTransform), typeof(Image), typeof(CanvasGroup));
            root.layer = canvas.gameObject.layer;
            rootRect = root.GetComponent<RectTransform>();
            rootRect.SetParent(canvas, false);
            rootRect.anchorMin = rootRect.anchorMax = new Vector2(0.5f, 0.5f);
            rootRect.pivot = new Vector2(0.5f, 0.5f);
            // ClampPosition reads this size through rect.size. The background is fully transparent
            // and is not a raycast target, so empty space between rows does not block clicks.
            rootRect.sizeDelta = new Vector2(96, 318);
            Image background = root.GetComponent<Image>();
            background.color = new Color(0, 0, 0, 0);
            background.raycastTarget = false;
            rootGroup = root.GetComponent<CanvasGroup>();

            // The header strip along the top edge is the only area that starts a drag of the whole
            // panel.
            GameObject handleObject = new GameObject(
                "Party Frames Header",
                typeof(RectTransform), typeof(Image), typeof(WTPartyFrameDragHandle));
            handleObject.layer = root.layer;
            RectTransform handleRect = handleObject.GetComponent<RectTransform>();
            handleRect.SetParent(root.transform, false);
            handleRect.anchorMin = handleRect.anchorMax = new Vector2(0.5f, 1f);
            handleRect.pivot = new Vector2(0.5f, 1f);
            handleRect.anchoredPosition = Vector2.zero;
            handleRect.sizeDelta = new Vector2(92f, 14f);
            handleObject.GetComponent<Image>().color = new Color(0.08f, 0.08f, 0.08f, 0.35f);
            handleObject.GetComponent<WTPartyFrameDragHandle>().Configure(this, rootRect);
            MakeHeaderLabel(handleObject.transform);

            // Views must exist before LoadSettings and Refresh run, because Refresh walks the
            // views array.
            views = new WTPartyFrameView[MaximumFrames];
            for (int i = 0; i < views.Length; ++i)
                views[i] = WTPartyFrameView.Create(root.transform, i);

            initialized = true;
            Instance = this;
            WTUtilityWindowPlacement.AttachKnownWindows();
            LoadSettings();
            ApplyRootTransform();
            Refresh(true);
        }

        private void LateUpdate()
        {
            if (!initialized) return;
            if (Time.unscaledTime < nextRefresh) return;
            nextRefresh = Time.unscaledTime + RefreshInterval;
            // The key changes when the local player appears or changes, for example from the fixed
            // fallback key to the name-based one, so that character's settings are reloaded.
            if (SettingsKey() != loadedKey) LoadSettings();
            Refresh(false);
        }

        private void Refresh(bool force)
        {
            Player player = Player.localPlayer;
            // Without a local player the panel is hidden and no row is touched.
            if (rootRect == null || player == null)
            {
                if (rootRect != null) rootRect.gameObject.SetActive(false);
                return;
            }

            // Party.Empty is used when the player has no party component, so MemberNameAt always
            // gets a party value.
            Party party = player.party != null ? player.party.party : Party.Empty;
            bool inParty = player.party != null && player.party.InParty();
            rootRect.gameObject.SetActive(enabledSetting && inParty);
            // When the frames are disabled or the player has left the party, each row is still
            // refreshed with null values to clear it.
            if (!enabledSetting || !inParty)
            {
                for (int i = 0; i < views.Length; ++i)
                    views[i].Refresh(null, null, player, 0f);
                return;
            }

            ApplyRootTransform();
            for (int i = 0; i < views.Length; ++i)
            {
                string memberName = WTPartyTargetResolver.MemberNameAt(party, player.name, i);
                Player observed = null;
                // An empty slot, or a member that TryResolveObserved cannot resolve, keeps the
                // fixed 0.38 opacity and a null observed player.
                float fade = 0.38f;
                if (!string.IsNullOrEmpty(memberName) && WTPartyTargetResolver.TryResolveObserved(player, i, out observed))
                {
                    // Distance is divided by 90 and clamped: 45 units gives 0.5, and anything at
                    // 90 units or more gives 1, the curve's last key (0.30 on DefaultFade).
                    float distance = Mathf.Clamp01(Vector3.Distance(player.transform.position, observed.transform.position) / 90f);
                    fade = Mathf.Clamp01(distanceFade.Evaluate(distance));
                }
                views[i].Refresh(memberName, observed, player, fade);
            }
        }

        public void SetEnabled(bool value)
        {
            enabledSetting = value;
            SaveSettings();
            Refresh(true);
        }

        public void AdjustScale(float delta)
        {
            // Example: 1.45 + 0.1 clamps to 1.50, and 0.70 - 0.1 clamps to 0.65.
            scale = Mathf.Clamp(scale + delta, MinScale, MaxScale);
            ApplyRootTransform();
            SaveSettings();
        }

        public void ResetPosition()
        {
            normalizedPosition = new Vector2(-0.72f, 0.05f);
            ApplyRootTransform();
            SaveSettings();
        }

        /// <summary>
        /// Called on every drag movement. It updates normalizedPosition but does not write
        /// PlayerPrefs; the drag handle calls SaveSettings on release.
        /// </summary>
        internal void SetRootPosition(Vector2 position)
        {
            if (rootRect == null || canvasRect == null) return;
            position = ClampPosition(position);
            rootRect.anchoredPosition = position;
            // A zero-width or zero-height canvas stores 0 on that axis instead of dividing by
            // zero.
            normalizedPosition = new Vector2(
                canvasRect.rect.width > 0f ? position.x / canvasRect.rect.width : 0f,
                canvasRect.rect.height > 0f ? position.y / canvasRect.rect.height : 0f);
        }

        internal void SaveSettings()
        {
            if (rootRect != null && canvasRect != null)
            {
                // Recomputes the fraction from the actual anchored position, so the stored value
                // is the clamped position the user sees.
                Vector2 p = rootRect.anchoredPosition;
                normalizedPosition = new Vector2(
                    canvasRect.rect.width > 0f ? p.x / canvasRect.rect.width : 0f,
                    canvasRect.rect.height > 0f ? p.y / canvasRect.rect.height : 0f);
            }
            PlayerPrefs.SetString(SettingsKey(), JsonUtility.ToJson(new WTPartyFrameSettingsSave
            {
                enabled = enabledSetting,
                normalizedPosition = normalizedPosition,
                scale = scale
            }));
            // Writes the preferences to storage straight away instead of waiting for the
            // application to quit.
            PlayerPrefs.Save();
        }

        private void LoadSettings()
        {
            loadedKey = SettingsKey();
            string raw = PlayerPrefs.GetString(loadedKey, "");
            if (!string.IsNullOrWhiteSpace(raw))
            {
                WTPartyFrameSettingsSave save;
                try { save = JsonUtility.FromJson<WTPartyFrameSettingsSave>(raw); }
                catch (System.Exception) { save = null; }
                if (save != null && save.version == 1)
                {
                    enabledSetting = save.enabled;
                    normalizedPosition = save.normalizedPosition;
                    scale = Mathf.Clamp(save.scale, MinScale, MaxScale);
                }
            }
            // Applied even when nothing was loaded, so the root always reflects the current
            // values.
            ApplyRootTransform();
        }

        private string SettingsKey()
        {
            Player player = Player.localPlayer;
            return player != null
                ? player.name + PrefsSuffix
                : "WT_PartyFrames_v1";
        }

        private void ApplyRootTransform()
        {
            if (rootRect == null || canvasRect == null) return;
            rootRect.localScale = Vector3.one * Mathf.Clamp(scale, MinScale, MaxScale);
            Vector2 bounds = canvasRect.rect.size;
            Vector2 position = Vector2.Scale(normalizedPosition, bounds);
            rootRect.anchoredPosition = ClampPosition(position);
            // The header and any other controls inside the root only take input while the frames
            // are enabled.
            if (rootGroup != null) rootGroup.interactable = enabledSetting;
        }

        /// <summary>
        /// Keeps the centre-anchored root inside the canvas, using its scaled size. On a 1920x1080
        /// canvas a 96x318 root at scale 1.5 is 144x477, so x is limited to ±888 and y to ±301.5. A
        /// root larger than the canvas gets a limit of 0 and is centred.
        /// </summary>
        private Vector2 ClampPosition(Vector2 position)
        {
            if (rootRect == null || canvasRect == null) return position;
            Vector2 bounds = canvasRect.rect.size;
            Vector2 scaled = Vector2.Scale(rootRect.rect.size, rootRect.localScale);
            float maxX = Mathf.Max(0f, (bounds.x - scaled.x) * 0.5f);
            float maxY = Mathf.Max(0f, (bounds.y - scaled.y) * 0.5f);
            position.x = Mathf.Clamp(position.x, -maxX, maxX);
            position.y = Mathf.Clamp(position.y, -maxY, maxY);
            return position;
        }

        private void MakeHeaderLabel(Transform parent)
        {
            GameObject text = new GameObject(
                "Title",
                typeof(RectTransform), typeof(Text));
            text.layer = parent.gameObject.layer;
            RectTransform rect = text.GetComponent<RectTransform>();
            rect.SetParent(parent, false);
            rect.anchorMin = rect.anchorMax = new Vector2(0.5f, 0.5f);
            rect.sizeDelta = new Vector2(220, 18);
            Text label = text.GetComponent<Text>();
            label.font = Resources.GetBuiltinResource<Font>("LegacyRuntime.ttf");
            label.fontSize = 10;
            label.alignment = TextAnchor.MiddleCenter;
            label.color = new Color(0.92f, 0.86f, 0.70f, 1f);
            label.text = "PARTY";
            label.raycastTarget = false;
        }

        /// <summary>
        /// Maps a unit frame kind to the entity it shows. The Player frame gives the local player.
        /// The Target frame prefers nextTarget over DisplayedTarget and never returns the local
        /// player. The Focus frame asks the unit frame controller's Focus.
        /// </summary>
        public static Entity ResolveUnitFrameMouseover(WTUnitFrameKind kind)
        {
            Player local = Player.localPlayer;
            if (local == null) return null;
            switch (kind)
            {
                case WTUnitFrameKind.Player: return local;
                case WTUnitFrameKind.Target:
                {
                    Entity target = local.nextTarget != null ? local.nextTarget : local.DisplayedTarget;
                    return target != null && target != local ? target : null;
                }
                case WTUnitFrameKind.Focus:
                    return WTUnitFrameController.Instance != null ? WTUnitFrameController.Instance.Focus.Resolve() : null;
                default:
                    return null;
            }
        }

        private void OnDestroy()
        {
            if (Instance == this) Instance = null;
        }
    }

    /// <summary>
    /// Header component that drags the party root. It reports the drag state to
    /// WTMouseoverFrameTarget at the start and the end.
    /// </summary>
    public sealed class WTPartyFrameDragHandle : MonoBehaviour, IBeginDragHandler, IDragHandler, IEndDragHandler
    {
        private WTPartyFrameController owner;
        private RectTransform root;
        private Vector2 pointerOffset;
        private bool dragging;

        internal void Configure(WTPartyFrameController controller, RectTransform target)
        {
            owner = controller;
            root = target;
        }

        public void OnBeginDrag(PointerEventData eventData)
        {
            dragging = true;
            WTMouseoverFrameTarget.SetPartyFrameDragging(true);
            RectTransform parent = root.parent as RectTransform;
            Vector2 pointer;
            RectTransformUtility.ScreenPointToLocalPointInRectangle(parent, eventData.position, eventData.pressEventCamera, out pointer);
            // The same offset as the options window drag, so the grabbed point stays under the
            // pointer.
            pointerOffset = root.anchoredPosition - pointer;
        }

        public void OnDrag(PointerEventData eventData)
        {
            if (!dragging || root == null || owner == null) return;
            RectTransform parent = root.parent as RectTransform;
            Vector2 pointer;
            if (RectTransformUtility.ScreenPointToLocalPointInRectangle(parent, eventData.position, eventData.pressEventCamera, out pointer))
                owner.SetRootPosition(pointer + pointerOffset);
        }

        public void OnEndDrag(PointerEventData eventData)
        {
            dragging = false;
            WTMouseoverFrameTarget.SetPartyFrameDragging(false);
            if (owner != null)
            {
                // The position is only saved when the drag ends, because SetRootPosition does not
                // write it.
                owner.SaveSettings();
            }
        }

        /// <summary>
        /// A drag cut short by disabling clears the flag and the mouseover state without saving the
        /// position.
        /// </summary>
        private void OnDisable()
        {
            if (!dragging) return;
            dragging = false;
            WTMouseoverFrameTarget.SetPartyFrameDragging(false);
        }
    }

    /// <summary>Settings window for party frames and mouseover casting.</summary>
    public sealed class WTPartyFrameSettingsWindow : MonoBehaviour
    {
        public static void Open(RectTransform canvas)
        {
            if (canvas == null) return;
            // An existing window is found even when inactive and is shown again and brought to the
            // front. Its partyController is set again to the current Instance before the labels
            // are refreshed.
            WTPartyFrameSettingsWindow existing = Object.FindAnyObjectByType<WTPartyFrameSettingsWindow>(FindObjectsInactive.Include);
            if (existing != null)
            {
                existing.partyController = WTPartyFrameController.Instance;
                existing.gameObject.SetActive(true);
                existing.transform.SetAsLastSibling();
                existing.Refresh();
                return;
            }
            GameObject o = new GameObject(
                "Party Frames and Mouseover Settings",
                typeof(RectTransform), typeof(Image), typeof(WTPartyFrameSettingsWindow), typeof(UICancelPanel));
            o.layer = canvas.gameObject.layer;
            RectTransform r = o.GetComponent<RectTransform>();
            r.SetParent(canvas, false);
            r.anchorMin = r.anchorMax = new Vector2(0.5f, 0.5f);
            r.pivot = new Vector2(0.5f, 0.5f);
            r.sizeDelta = new Vector2(360, 280);
            o.GetComponent<Image>().color = new Color(0.055f, 0.048f, 0.042f, 0.98f);
            WTPartyFrameSettingsWindow w = o.GetComponent<WTPartyFrameSettingsWindow>();
            w.partyController = WTPartyFrameController.Instance;
            w.Build();
            w.Refresh();
        }

        /// <summary>
        /// Button returns its caption Text, so these fields change the labels of buttons whose text
        /// reflects the current state.
        /// </summary>
        private Text partyEnabled, partyScale, mouseoverEnabled, mouseoverModifier;
        private WTPartyFrameController partyController;

        private void Build()
        {
            Label("Title", "PARTY FRAMES & MOUSEOVER", new Vector2(-18, 112), new Vector2(270, 28), 14, TextAnchor.MiddleCenter);
            Button("Close", "Close", new Vector2(146, 112), delegate { gameObject.SetActive(false); });

            partyEnabled = Button("Party Enabled", "", new Vector2(0, 76), delegate
            {
                if (partyController != null) partyController.SetEnabled(!partyController.Enabled);
                Refresh();
            });
            Button("Party Scale -", "-", new Vector2(-54, 44), delegate { if (partyController != null) partyController.AdjustScale(-0.1f); Refresh(); });
            partyScale = Label("Party Scale", "", new Vector2(0, 44), new Vector2(110, 24), 12, TextAnchor.MiddleCenter);
            Button("Party Scale +", "+", new Vector2(54, 44), delegate { if (partyController != null) partyController.AdjustScale(0.1f); Refresh(); });
            // Refresh is not needed here because resetting the position changes no label.
            Button("Reset Party Position", "Reset Party Position", new Vector2(0, 12), delegate { if (partyController != null) partyController.ResetPosition(); });

            mouseoverEnabled = Button("Mouseover Casting", "", new Vector2(0, -36), delegate
            {
                WTMouseoverCasting.SetEnabled(!WTMouseoverCasting.Enabled);
                Refresh();
            });
            mouseoverModifier = Button("Mouseover Modifier", "", new Vector2(0, -68), delegate
            {
                // The modifier cycles through the values NextModifier gives, and the label shows
                // the new one.
                WTMouseoverCasting.SetModifier(WTMouseoverCasting.NextModifier(WTMouseoverCasting.Modifier));
                Refresh();
            });
        }

        private void Refresh()
        {
            if (partyEnabled != null) partyEnabled.text = "Party Frames: " + (partyController != null && partyController.Enabled ? "ON" : "OFF");
            // A scale of 1.2 shows "120%"; without a controller the label shows "100%".
            if (partyScale != null) partyScale.text = partyController != null ? Mathf.RoundToInt(partyController.Scale * 100f) + "%" : "100%";
            if (mouseoverEnabled != null) mouseoverEnabled.text = "Mouseover Casting: " + (WTMouseoverCasting.Enabled ? "ON" : "OFF");
            if (mouseoverModifier != null) mouseoverModifier.text = "Mouseover Modifier: " + WTMouseoverCasting.Modifier;
        }

        private Text Label(string objectName, string caption, Vector2 position, Vector2 size, int fontSize, TextAnchor alignment)
        {
            GameObject o = new GameObject(
                objectName,
                typeof(RectTransform), typeof(Text));
            o.layer = gameObject.layer;
            RectTransform r = o.GetComponent<RectTransform>();
            r.SetParent(transform, false);
            r.anchorMin = r.anchorMax = new Vector2(0.5f, 0.5f);
            r.anchoredPosition = position;
            r.sizeDelta = size;
            Text text = o.GetComponent<Text>();
            text.font = Resources.GetBuiltinResource<Font>("LegacyRuntime.ttf");
            text.fontSize = fontSize;
            text.alignment = alignment;
            text.color = new Color(0.92f, 0.86f, 0.70f, 1f);
            text.text = caption;
            text.raycastTarget = false;
            return text;
        }

        private Text Button(string objectName, string caption, Vector2 position, UnityEngine.Events.UnityAction action)
        {
            GameObject b = new GameObject(
                objectName,
                typeof(RectTransform), typeof(Image), typeof(Button));
            b.layer = gameObject.layer;
            RectTransform r = b.GetComponent<RectTransform>();
            r.SetParent(transform, false);
            r.anchorMin = r.anchorMax = new Vector2(0.5f, 0.5f);
            r.anchoredPosition = position;
            r.sizeDelta = new Vector2(260, 25);
            // Size is chosen by object name: the scale buttons and Close are narrower than the
            // default 260x25 button.
            if (objectName == "Party Scale -" || objectName == "Party Scale +") r.sizeDelta = new Vector2(42, 24);
            if (objectName == "Close") r.sizeDelta = new Vector2(54, 24);
            b.GetComponent<Image>().color = new Color(0.14f, 0.12f, 0.08f, 0.96f);
            Button button = b.GetComponent<Button>();
            // With no transition the button keeps one colour on hover and press.
            button.transition = Selectable.Transition.None;
            button.onClick.AddListener(action);

            GameObject t = new GameObject(
                "Text",
                typeof(RectTransform), typeof(Text));
            t.layer = gameObject.layer;
            RectTransform tr = t.GetComponent<RectTransform>();
            tr.SetParent(b.transform, false);
            // The caption fills the whole button, so MiddleCenter alignment centres it on the
            // button.
            tr.anchorMin = Vector2.zero; tr.anchorMax = Vector2.one; tr.sizeDelta = Vector2.zero;
            Text text = t.GetComponent<Text>();
            text.font = Resources.GetBuiltinResource<Font>("LegacyRuntime.ttf");
            text.fontSize = 11;
            text.alignment = TextAnchor.MiddleCenter;
            text.color = new Color(0.92f, 0.86f, 0.70f, 1f);
            text.text = caption;
            text.raycastTarget = false;
            return text;
        }
    }
    #endregion
}
