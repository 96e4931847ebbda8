/*
 * Runs a character-creation panel. It keeps the player's choices as integer indices: gender, race,
 * class, specialization, skin, hair, facial hair, eyes, horns and height. It spawns a preview
 * Player under previewLocation and pushes every choice into that preview. When the create button
 * is pressed it sends one CharacterCreateMsg. Show resets the choices, spawns the preview and
 * refreshes. Nearly every control handler changes one index and then calls RefreshControls, which
 * rewrites the value texts, lays out the rows for the current tab, reapplies appearance and armour
 * to the preview and decides whether creation is allowed. The race and horn rows, tabs,
 * specialization cards, info buttons, tooltip and notice text are built at runtime around the
 * facial hair row's parent card.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Mirror;
using quaviNix;

/// <summary>
/// Character Creation screen for the Warrior only.
///
/// This uses the same Player preview and CharacterCreateMsg flow as the
/// normal quaviNix character creation, extended with gender, race,
/// appearance and specialization choices.
/// </summary>
public sealed class UIWarriorCharacterCreation : MonoBehaviour, ICustomCharacterCreationPanel
{
    /// <summary>
    /// Show replaces this reference with NetworkManager.singleton whenever that is a
    /// NetworkManagerMMO, so the serialized value only matters when no such live manager exists.
    /// </summary>
    [Header("References")]
    [SerializeField] NetworkManagerMMO manager;
    /// <summary>
    /// IsVisible reports this object's activeSelf, and Show and Hide switch it on and off.
    /// </summary>
    [SerializeField] GameObject panel;
    /// <summary>
    /// Used as the preview prefab for every gender index other than 1. Changing the class does not
    /// change which prefab is spawned.
    /// </summary>
    [SerializeField] Player warriorPrefab;
    // Female Warrior Player prefab. When gender is "Female" the preview
    // spawns this prefab. If it is not assigned an error is logged and no
    // preview is shown.
    [SerializeField] Player femaleWarriorPrefab;
    /// <summary>
    /// Gives the spawn position, rotation and parent of the preview. When it is null, SpawnPreview
    /// leaves preview null, and every preview step later in the refresh returns early.
    /// </summary>
    [SerializeField] Transform previewLocation;
    [Header("Available Creation Options")]
    [Tooltip("Only fully configured player prefabs should be added here.")]
    [SerializeField] CreationClassOption[] classOptions = System.Array.Empty<CreationClassOption>();

    /// <summary>
    /// Each palette supplies the option count used for wrapping and the display name for its label.
    /// A missing palette gives a count of 0, which Wrap turns into index 0, and the label shows the
    /// "unavailable" text.
    /// </summary>
    [Header("Appearance Palettes")]
    [SerializeField] CanonicalSkinPalette skinPalette;
    [SerializeField] CanonicalHairStylePalette hairStylePalette;
    [SerializeField] CanonicalFacialHairPalette facialHairPalette;
    [SerializeField] CanonicalHairPalette hairPalette;
    [SerializeField] CanonicalEyePalette eyePalette;

    /// <summary>
    /// Any of these controls may be left unassigned. Bind and SetText skip null references, so a
    /// missing control only loses its own behaviour.
    /// </summary>
    [Header("Serialized Scene Controls")]
    [SerializeField] InputField nameInput;
    [SerializeField] Button genderPreviousButton;
    [SerializeField] Button genderNextButton;
    [SerializeField] Text genderValueText;
    [SerializeField] Button classPreviousButton;
    [SerializeField] Button classNextButton;
    [SerializeField] Text classValueText;
    [SerializeField] Button skinPreviousButton;
    [SerializeField] Button skinNextButton;
    [SerializeField] Text skinValueText;
    [SerializeField] Button hairStylePreviousButton;
    [SerializeField] Button hairStyleNextButton;
    [SerializeField] Text hairStyleValueText;
    [SerializeField] Button facialHairPreviousButton;
    [SerializeField] Button facialHairNextButton;
    [SerializeField] Text facialHairValueText;
    /// <summary>
    /// This row is the anchor for the runtime UI. The race and horn rows are cloned from it, and
    /// its parent transform is the card that receives tabs, cards and layout. When unassigned,
    /// EnsureDemonkinRows looks it up by the name "Facial Hair Row".
    /// </summary>
    [SerializeField] GameObject facialHairRow;
    [SerializeField] Button hairColorPreviousButton;
    [SerializeField] Button hairColorNextButton;
    [SerializeField] Text hairColorValueText;
    [SerializeField] Button eyeColorPreviousButton;
    [SerializeField] Button eyeColorNextButton;
    [SerializeField] Text eyeColorValueText;

    /// <summary>
    /// These fields are not serialized. EnsureDemonkinRows fills them by cloning the facial hair
    /// row. When no such row exists they stay null, so the race and horn buttons get no listeners
    /// and their texts are never written.
    /// </summary>
    GameObject raceRow;
    GameObject hornStyleRow;
    GameObject hornLayoutRow;
    Text raceLabel;
    Text hornStyleLabel;
    Text hornLayoutLabel;
    Text raceValueText;
    Text hornStyleValueText;
    Text hornLayoutValueText;
    Button racePreviousButton;
    Button raceNextButton;
    Button hornStylePreviousButton;
    Button hornStyleNextButton;
    Button hornLayoutPreviousButton;
    Button hornLayoutNextButton;

    /// <summary>
    /// Awake forces the slider range to 0.95 to 1.05, and RefreshControls writes bodyScale back
    /// into it without raising onValueChanged.
    /// </summary>
    [SerializeField] Slider heightSlider;
    [SerializeField] Text heightValueText;
    [SerializeField] Button createButton;
    [SerializeField] Button backButton;
    [SerializeField] Button previewArmourButton;
    [SerializeField] Text previewArmourValueText;
    /// <summary>
    /// Index 1 is treated as female throughout, both for the prefab and for the localized label.
    /// Wrap keeps the value in 0..1.
    /// </summary>
    int genderIndex;
    int classIndex;
    /// <summary>
    /// 0 selects the character page and 1 the head page, as set by the two tab buttons.
    /// </summary>
    int creatorTab;
    /// <summary>
    /// Stays None until a specialization card is clicked. While it is None, or not allowed for the
    /// current base class, the create button is disabled and CreateCharacter returns early.
    /// </summary>
    SpecializationId selectedSpecialization;
    /// <summary>
    /// Set once EnsureCreatorChrome has built the tabs and cards. It stops a second build and gates
    /// LayoutCreationRows and RefreshCreatorChrome.
    /// </summary>
    bool creatorChromeReady;
    Button characterTabButton;
    Button headTabButton;
    Button raceInfoButton;
    Button classInfoButton;
    GameObject tooltipRoot;
    Text tooltipText;
    ScrollRect tooltipScroll;
    RectTransform tooltipAnchor;
    /// <summary>
    /// True when the tooltip was opened by a click. A pointer-exit leaves a pinned tooltip open,
    /// and only HideTooltip(true) closes it.
    /// </summary>
    bool tooltipPinned;
    /// <summary>
    /// These hold the specialization each card currently shows. The hover callbacks read them when
    /// the pointer enters, so the tooltip follows whatever class is selected at that moment.
    /// </summary>
    SpecializationId specShownA;
    SpecializationId specShownB;
    Button specCardA;
    Button specCardB;
    Text specCardAText;
    Text specCardBText;
    Text creationNotice;
    Image specCardAImage;
    Image specCardBImage;
    int skinToneIndex;
    int hairStyleIndex;
    int facialHairIndex;
    int hairColorIndex;
    int eyeColorIndex;
    /// <summary>
    /// The race is wrapped over five values: 1 is demonkin, 2 dragonkin, 3 revenant and 4
    /// stoneborn. Any other value gets the human label and skin.
    /// </summary>
    int raceIndex;
    /// <summary>
    /// One skin index is shared by all non-human races. Every reader wraps it against the current
    /// race's option count, so it can keep a value larger than the current race offers.
    /// </summary>
    int demonSkinIndex;
    int hornStyleIndex;
    int hornLayoutIndex;
    /// <summary>
    /// These remember each gender's hair and beard choices, so switching gender and back restores
    /// them instead of resetting.
    /// </summary>
    int savedMaleHairStyleIndex;
    int savedFemaleHairStyleIndex;
    int savedMaleFacialHairIndex;
    float bodyScale;
    bool previewArmourVisible;
    Player preview;
    /// <summary>
    /// Rebuilt on every ApplyPreviewArmourVisibility call. It holds only the equipped-model roots
    /// found directly under each slot location.
    /// </summary>
    readonly List<GameObject> previewEquipmentVisualRoots = new List<GameObject>();
    /// <summary>
    /// Holds at most one pending next-frame armour refresh. QueuePreviewArmourVisibilityRefresh and
    /// DestroyPreview stop it before starting another or tearing down the preview.
    /// </summary>
    Coroutine previewArmourVisibilityRoutine;
    /// <summary>
    /// Static, so it is shared by every instance. EnsureCreatorChrome copies it from a scene Text,
    /// and each builder falls back to the built-in LegacyRuntime font while it is null.
    /// </summary>
    static Font uiFont;
    /// <summary>
    /// The untinted colour for generated buttons. It is copied from the frame template in
    /// EnsureCreatorChrome, and TintFantasy switches between it and a gold tint.
    /// </summary>
    Color fantasyButtonColor = Color.white;

    /// <summary>
    /// This option is only used for an optional display-name override. The class actually sent
    /// comes from PlayerGameplayIdentity.PlayableBaseClasses at the same index.
    /// </summary>
    [System.Serializable]
    struct CreationClassOption
    {
        public string displayName;
        public Player playerPrefab;
    }

    public bool IsVisible()
    {
        // The implicit UnityEngine.Object bool check makes a missing panel report false instead of
        // throwing.
        return panel && panel.activeSelf;
    }

    /// <summary>
    /// The subscription is tied to the component's enabled state. A language change while enabled
    /// rewrites every label through RefreshControls.
    /// </summary>
    void OnEnable() { ElriTec.WTLocalization.LanguageChanged += OnLanguageChanged; }
    void OnDisable() { ElriTec.WTLocalization.LanguageChanged -= OnLanguageChanged; }
    void OnLanguageChanged(string _) { RefreshControls(); }

    /// <summary>
    /// The order matters here. EnsureDemonkinRows must create the race and horn rows before the
    /// Bind calls, or their buttons are still null and never get listeners. EnsureCreatorChrome
    /// runs afterwards so the cloned rows already sit on the card it lays out.
    /// </summary>
    void Awake()
    {
        EnsureDemonkinRows();

        Bind(genderPreviousButton, () => ChangeGender(-1));
        Bind(genderNextButton, () => ChangeGender(1));
        Bind(classPreviousButton, () => ChangeClass(-1));
        Bind(classNextButton, () => ChangeClass(1));
        Bind(skinPreviousButton, () => ChangeSkin(-1));
        Bind(skinNextButton, () => ChangeSkin(1));
        Bind(hairStylePreviousButton, () => ChangeHairStyle(-1));
        Bind(hairStyleNextButton, () => ChangeHairStyle(1));
        Bind(facialHairPreviousButton, () => ChangeFacialHair(-1));
        Bind(facialHairNextButton, () => ChangeFacialHair(1));
        Bind(hairColorPreviousButton, () => ChangeHairColor(-1));
        Bind(hairColorNextButton, () => ChangeHairColor(1));
        Bind(eyeColorPreviousButton, () => ChangeEyeColor(-1));
        Bind(eyeColorNextButton, () => ChangeEyeColor(1));
        Bind(racePreviousButton, () => ChangeRace(-1));
        Bind(raceNextButton, () => ChangeRace(1));
        Bind(hornStylePreviousButton, () => ChangeHornStyle(-1));
        Bind(hornStyleNextButton, () => ChangeHornStyle(1));
        Bind(hornLayoutPreviousButton, () => ChangeHornLayout(-1));
        Bind(hornLayoutNextButton, () => ChangeHornLayout(1));
        Bind(createButton, CreateCharacter);
        Bind(backButton, Back);
        Bind(previewArmourButton, TogglePreviewArmour);
        EnsureCreatorChrome();

        // Typing only re-checks the create button and notice. It does not rebuild the preview or
        // the rest of the UI.
        if (nameInput)
            nameInput.onValueChanged.AddListener(_ => RefreshCreateButton());

        if (heightSlider)
        {
            // ChangeHeight passes slider values through PlayerAppearance.NormalizeBodyScale, so
            // this range is the limit the player can drag within.
            heightSlider.minValue = 0.95f;
            heightSlider.maxValue = 1.05f;
            heightSlider.onValueChanged.AddListener(ChangeHeight);
        }
    }

    static void Bind(Button button, UnityEngine.Events.UnityAction action)
    {
        // Skipping null buttons lets the scene omit controls. That includes the cloned race and
        // horn buttons, which are null when no facial hair row exists.
        if (button) button.onClick.AddListener(action);
    }
    public void Show()
    {
        // Takes the running network manager when one exists, so name checks, limits and the
        // character list come from the live session.
        if (NetworkManager.singleton is NetworkManagerMMO liveManager)
            manager = liveManager;

        // Choices are reset before anything is spawned, so the preview and the labels start from
        // the defaults. The name input is not cleared.
        ResetSelections();

        if (manager)
            manager.SetCharacterCreationVisible(true);

        // The panel is activated before the preview is spawned and the controls are refreshed. The
        // refresh starts a coroutine, and a Unity coroutine cannot start on an inactive object.
        panel.SetActive(true);
        SpawnPreview();
        RefreshControls();
    }

    public void Hide()
    {
        // The preview and any pending armour coroutine go first. The tooltip is force-closed so a
        // pinned tooltip does not survive the panel closing.
        DestroyPreview();
        HideTooltip(true);
        if (manager)
            manager.SetCharacterCreationVisible(false);
        if (panel)
            panel.SetActive(false);
    }

    /// <summary>
    /// The saved male hair and beard indices are set to these defaults, so the first switch to
    /// female and back returns to the defaults.
    /// </summary>
    void ResetSelections()
    {
        genderIndex = 0;
        classIndex = 0;
        creatorTab = 0;
        selectedSpecialization = SpecializationId.None;
        // These starting indices are wrapped against their palette sizes whenever they are read,
        // so a palette with fewer entries still yields a valid label.
        skinToneIndex = 3;
        hairStyleIndex = 1;
        facialHairIndex = 0;
        savedMaleHairStyleIndex = hairStyleIndex;
        savedMaleFacialHairIndex = facialHairIndex;
        hairColorIndex = 1;
        eyeColorIndex = 0;
        raceIndex = 0;
        demonSkinIndex = 0;
        hornStyleIndex = 0;
        hornLayoutIndex = 0;
        bodyScale = 1.0f;
        previewArmourVisible = false;
    }

    void SpawnPreview()
    {
        // Any previous preview is removed first, so at most one preview exists under
        // previewLocation.
        DestroyPreview();

        // A null prefab, such as female with no female prefab assigned, or a missing location
        // leaves no preview. Later steps then skip the preview entirely.
        Player prefab = SelectedPlayerPrefab;
        if (!prefab || !previewLocation)
            return;

        preview = Instantiate(prefab, previewLocation.position, previewLocation.rotation);
        // worldPositionStays is true, so the instance keeps the pose it was instantiated with
        // while moving under the location transform.
        preview.transform.SetParent(previewLocation, true);

        // Gameplay-only TMP overlays have no place in the creation preview.
        DisablePreviewGameplayOverlays();

        // Put into frontend preview mode when the prefab has this bridge. Otherwise the preview
        // spawns unchanged.
        WTPlayerAnimationBridge animationBridge = preview.GetComponent<WTPlayerAnimationBridge>();
        if (animationBridge != null)
            animationBridge.SetFrontendPreviewMode(true);

        // Default items are only loaded while a server or client is active. Slots are appended in
        // slotInfo order, and RefreshLocation runs only for slots holding at least one item. Empty
        // slots are still appended so slot indices keep matching slotInfo.
        PlayerEquipment previewEquipment = preview.equipment as PlayerEquipment;
        if (previewEquipment != null && (NetworkServer.active || NetworkClient.active))
        {
            for (int i = 0; i < previewEquipment.slotInfo.Length; ++i)
            {
                EquipmentInfo slot = previewEquipment.slotInfo[i];
                ItemSlot runtimeSlot = slot.defaultItem.item != null
                    ? new ItemSlot(new Item(slot.defaultItem.item), slot.defaultItem.amount)
                    : new ItemSlot();
                previewEquipment.slots.Add(runtimeSlot);
                if (previewEquipment.slots[i].amount > 0)
                    previewEquipment.RefreshLocation(i);
            }
        }

        // Applies the current choices immediately, so a preview respawned by a gender change shows
        // the existing selections.
        ApplyToPreview();
    }

    void DisablePreviewGameplayOverlays()
    {
        if (preview == null)
            return;

        // Passing true also finds inactive TextMeshPro components, so overlays that would be
        // enabled later are switched off as well.
        foreach (TMPro.TextMeshPro overlay in preview.GetComponentsInChildren<TMPro.TextMeshPro>(true))
            overlay.gameObject.SetActive(false);
    }

    void DestroyPreview()
    {
        // Stops the pending one-frame armour refresh, so it cannot run while the preview is being
        // torn down.
        if (previewArmourVisibilityRoutine != null)
        {
            StopCoroutine(previewArmourVisibilityRoutine);
            previewArmourVisibilityRoutine = null;
        }

        if (preview)
        {
            // The object is deactivated before Destroy because Unity defers destruction to the end
            // of the frame. Until then, the old preview would otherwise keep rendering beside a
            // new one spawned in the same frame.
            preview.gameObject.SetActive(false);
            Destroy(preview.gameObject);
        }
        preview = null;
    }

    void ChangeSkin(int amount)
    {
        // Only one index moves. Non-human races step demonSkinIndex and humans step skinToneIndex,
        // so each remembers its choice while the other is in use. For example, with 8 human tones
        // and index 7, +1 wraps to 0.
        if (UsesRacialSkin)
            demonSkinIndex = Wrap(demonSkinIndex + amount, RacialSkinOptionCount);
        else
            skinToneIndex = Wrap(skinToneIndex + amount, skinPalette ? skinPalette.tones.Length : 0);
        RefreshControls();
    }

    void ChangeRace(int amount)
    {
        int oldRace = raceIndex;
        // Wraps over exactly five races, so stepping back from 0 lands on 4.
        raceIndex = Wrap(raceIndex + amount, 5);
        // Re-wraps the shared racial skin index into the new race's range. For example, index 6
        // with a new count of 4 becomes 2. Human's count is 1, which collapses the index to 0.
        demonSkinIndex = Wrap(demonSkinIndex, RacialSkinOptionCount);
        // Moving from a race with six eye options to one with more selects index 6, the first
        // index past the old range. Otherwise an index out of range for the new race falls back to
        // 0.
        if (RacialEyeLibrary.OptionCount(raceIndex) > 6 && RacialEyeLibrary.OptionCount(oldRace) == 6)
            eyeColorIndex = 6;
        else if (eyeColorIndex >= RacialEyeLibrary.OptionCount(raceIndex))
            eyeColorIndex = 0;
        // On a horned race, any layout index other than 1, 2 or 3 becomes 0. A non-horned race
        // keeps its layout index untouched.
        if (IsHorned && hornLayoutIndex != 1 && hornLayoutIndex != 2 && hornLayoutIndex != 3)
            hornLayoutIndex = 0;
        RefreshControls();
    }
    void ChangeHornStyle(int amount)
    {
        // The library is loaded before StyleCount is read. Mathf.Max(1, ...) means zero loaded
        // styles still leaves the index at 0 instead of letting Wrap see a zero count.
        DemonkinHornLibrary.EnsureLoaded();
        hornStyleIndex = Wrap(hornStyleIndex + amount, Mathf.Max(1, DemonkinHornLibrary.StyleCount));
        RefreshControls();
    }
    /// <summary>
    /// Four layouts, indexed as HornLayoutKey maps them: 0 double, 1 left, 2 right and 3 centre.
    /// </summary>
    void ChangeHornLayout(int amount) { hornLayoutIndex = Wrap(hornLayoutIndex + amount, 4); RefreshControls(); }
    bool IsDemonkin { get { return raceIndex == 1; } }
    bool IsDragonkin { get { return raceIndex == 2; } }
    bool IsRevenant { get { return raceIndex == 3; } }
    bool IsStoneborn { get { return raceIndex == 4; } }
    bool IsHorned { get { return DemonkinAppearanceRules.IsHorned(raceIndex); } }
    /// <summary>
    /// True for every race except human.
    /// </summary>
    bool UsesRacialSkin { get { return IsDemonkin || IsDragonkin || IsRevenant || IsStoneborn; } }
    int RacialSkinOptionCount {
        get {
            if (IsDragonkin) return DragonkinSkinLibrary.Count;
            if (IsDemonkin) return DemonkinSkinPresets.NameKeys.Length;
            if (IsRevenant) return RacialSkinLibrary.RevenantNameKeys.Length;
            if (IsStoneborn) return RacialSkinLibrary.StonebornNameKeys.Length;
            // Returning 1 means Wrap maps any demonSkinIndex to 0 for humans, and ChangeSkin then
            // moves skinToneIndex instead.
            return 1; // Human has no racial colour.
        }
    }
    string RaceNameKey
    {
        get
        {
            // Picks the localization key for the race label. Any race index outside 1..4 falls
            // through to the human key.
            if (IsDragonkin) return "ui.race_dragonkin";
            if (IsDemonkin) return "ui.race_demonkin";
            if (IsRevenant) return "ui.race_revenant";
            if (IsStoneborn) return "ui.race_stoneborn";
            return "ui.race_human";
        }
    }

    void ChangeGender(int amount)
    {
        // The outgoing gender's choices are stored before the switch. Only male has a facial hair
        // choice to save.
        if (genderIndex == 0)
        {
            savedMaleHairStyleIndex = hairStyleIndex;
            savedMaleFacialHairIndex = facialHairIndex;
        }
        else
            savedFemaleHairStyleIndex = hairStyleIndex;

        // With two genders, +1 and -1 both flip the index.
        genderIndex = Wrap(genderIndex + amount, 2);

        // Female always gets facial hair 0 and her saved hair style. Male gets his saved hair and
        // beard back. For example, male hair 4 and beard 2, then female, then male again, restores
        // 4 and 2.
        if (genderIndex == 1)
        {
            hairStyleIndex = savedFemaleHairStyleIndex;
            facialHairIndex = 0;
        }
        else
        {
            hairStyleIndex = savedMaleHairStyleIndex;
            facialHairIndex = savedMaleFacialHairIndex;
        }

        // The female warrior prefab is a separate model, so switching gender
        // has to swap the whole preview.
        SpawnPreview();
        // Refreshing after the respawn reapplies every choice and armour state to the new preview
        // instance.
        RefreshControls();
    }

    void ChangeClass(int amount)
    {
        // The class wraps over the playable base classes, not over classOptions.
        classIndex = Wrap(classIndex + amount, ClassOptionCount);
        // A specialization not allowed for the new class is dropped. The player must then pick
        // again before the create button enables.
        if (!PlayerSpecializationCatalog.IsAllowed(SelectedBaseClass, selectedSpecialization))
            selectedSpecialization = SpecializationId.None;
        RefreshControls();
    }

    void ChangeHairStyle(int amount)
    {
        CanonicalHairStylePalette palette = ActiveHairPalette;
        // The count comes from whichever palette is active for the current gender, so the index
        // wraps over the female palette's length when female.
        hairStyleIndex = Wrap(hairStyleIndex + amount, palette ? palette.styles.Length : 0);
        RefreshControls();
    }

    CanonicalHairStylePalette ActiveHairPalette
    {
        get
        {
            // The female prefab's own PlayerAppearance palette wins when it has one. It is looked
            // up again on every call, including on inactive children.
            if (genderIndex == 1 && femaleWarriorPrefab != null)
            {
                PlayerAppearance appearance = femaleWarriorPrefab.GetComponentInChildren<PlayerAppearance>(true);
                if (appearance != null && appearance.HairStylePalette != null)
                    return appearance.HairStylePalette;
            }
            return hairStylePalette;
        }
    }

    void ChangeFacialHair(int amount)
    {
        // Female and dragonkin have no beard choice, so the press changes nothing and only
        // refreshes.
        if (genderIndex == 1 || IsDragonkin)
        {
            RefreshControls();
            return;
        }

        // Wraps over the shared facial hair palette. A missing palette forces index 0.
        facialHairIndex = Wrap(facialHairIndex + amount, facialHairPalette ? facialHairPalette.styles.Length : 0);
        RefreshControls();
    }

    void ChangeHairColor(int amount)
    {
        // Hair colour uses one palette for every race and gender.
        hairColorIndex = Wrap(hairColorIndex + amount, hairPalette ? hairPalette.colours.Length : 0);
        RefreshControls();
    }

    void ChangeEyeColor(int amount)
    {
        // The eye count is per race from RacialEyeLibrary, not from eyePalette, which is only used
        // for labels.
        eyeColorIndex = Wrap(eyeColorIndex + amount, RacialEyeLibrary.OptionCount(raceIndex));
        RefreshControls();
    }

    void ChangeHeight(float value)
    {
        // The value is normalized before it is stored, and the slider is corrected silently if the
        // two differ. The silent write avoids firing onValueChanged and re-entering this handler.
        bodyScale = PlayerAppearance.NormalizeBodyScale(value);

        if (heightSlider && !Mathf.Approximately(heightSlider.value, bodyScale))
            heightSlider.SetValueWithoutNotify(bodyScale);

        RefreshControls();
    }

    static int Wrap(int value, int count)
    {
        // A zero or negative count yields 0, which is how missing palettes and empty lists are
        // handled.
        if (count <= 0)
            return 0;

        // Handles negatives as well as overflow. Wrap(-1, 5) gives -1 % 5 = -1, plus 5 is 4, and 4
        // % 5 = 4. Wrap(7, 5) gives 2.
        return ((value % count) + count) % count;
    }

    /// <summary>
    /// Every choice change routes through here. Labels are written first, then the chrome and
    /// layout, then the preview appearance and armour, and the create button last.
    /// </summary>
    void RefreshControls()
    {
        if (heightSlider)
            heightSlider.SetValueWithoutNotify(bodyScale);

        bool female = genderIndex == 1;

        SetText(genderValueText, ElriTec.WTLocalization.Get(female ? "ui.female" : "ui.male"));
        SetText(classValueText, SelectedClassDisplayName);
        // Every race branch reads demonSkinIndex wrapped against its own name-key list, so an
        // index held over from another race still picks a valid label.
        if (IsDragonkin)
        {
            int drakeIndex = Wrap(demonSkinIndex, DragonkinSkinLibrary.Count);
            SetText(skinValueText, ElriTec.WTLocalization.Get(DragonkinSkinLibrary.NameKeys[drakeIndex]));
        }
        else if (IsDemonkin)
        {
            int palette = Wrap(demonSkinIndex, DemonkinSkinPresets.NameKeys.Length);
            SetText(skinValueText, ElriTec.WTLocalization.Get(DemonkinSkinPresets.NameKeys[palette]));
        }
        else if (IsRevenant)
        {
            int name = Wrap(demonSkinIndex, RacialSkinLibrary.RevenantNameKeys.Length);
            SetText(skinValueText, ElriTec.WTLocalization.Get(RacialSkinLibrary.RevenantNameKeys[name]));
        }
        else if (IsStoneborn)
        {
            int name = Wrap(demonSkinIndex, RacialSkinLibrary.StonebornNameKeys.Length);
            SetText(skinValueText, ElriTec.WTLocalization.Get(RacialSkinLibrary.StonebornNameKeys[name]));
        }
        else
            SetText(skinValueText, skinPalette && skinPalette.tones.Length > 0 ? skinPalette.tones[Wrap(skinToneIndex, skinPalette.tones.Length)].displayName : ElriTec.WTLocalization.Get("ui.unavailable"));
        var stylePalette = ActiveHairPalette;
        // The hair label uses the same gender-dependent palette as ChangeHairStyle, so label and
        // index match.
        SetText(hairStyleValueText, stylePalette != null && stylePalette.styles != null && stylePalette.styles.Length > 0 ? stylePalette.styles[Wrap(hairStyleIndex, stylePalette.styles.Length)].displayName : ElriTec.WTLocalization.Get("ui.unavailable"));
        SetText(facialHairValueText, facialHairPalette && facialHairPalette.styles.Length > 0 ? facialHairPalette.styles[Wrap(facialHairIndex, facialHairPalette.styles.Length)].displayName : ElriTec.WTLocalization.Get("ui.unavailable"));
        SetText(hairColorValueText, hairPalette && hairPalette.colours.Length > 0 ? hairPalette.colours[Wrap(hairColorIndex, hairPalette.colours.Length)].displayName : ElriTec.WTLocalization.Get("ui.unavailable"));
        SetText(eyeColorValueText, EyeChoiceLabel());
        // Shows the scale as a rounded percentage. For example, 1.03 becomes "103%".
        SetText(heightValueText, Mathf.RoundToInt(bodyScale * 100f) + "%");
        if (previewArmourValueText)
            previewArmourValueText.text = "Armour: " + (previewArmourVisible ? "On" : "Off");
        // This is only a first pass. LayoutCreationRows later switches this row on or off again
        // for the active tab.
        if (facialHairRow)
            facialHairRow.SetActive(!female && !IsDragonkin);
        if (hornStyleRow) hornStyleRow.SetActive(IsHorned);
        if (hornLayoutRow) hornLayoutRow.SetActive(IsHorned);
        if (raceLabel) raceLabel.text = ElriTec.WTLocalization.Get("ui.race");
        if (hornStyleLabel) hornStyleLabel.text = ElriTec.WTLocalization.Get("ui.horn_style");
        if (hornLayoutLabel) hornLayoutLabel.text = ElriTec.WTLocalization.Get("ui.horn_layout");
        SetText(raceValueText, ElriTec.WTLocalization.Get(RaceNameKey));
        // Loading before StyleCount keeps the count current. The label is one-based, so index 0
        // shows "1", and an empty library shows "unavailable".
        DemonkinHornLibrary.EnsureLoaded();
        int hornCount = DemonkinHornLibrary.StyleCount;
        SetText(hornStyleValueText, hornCount == 0 ? ElriTec.WTLocalization.Get("ui.unavailable") : (Wrap(hornStyleIndex, hornCount) + 1).ToString());
        SetText(hornLayoutValueText, ElriTec.WTLocalization.Get(HornLayoutKey(hornLayoutIndex)));

        // These are no-ops until the facial hair row exists. After that, RefreshCreatorChrome
        // repaints the spec cards for the current class before the rows are laid out.
        EnsureCreatorChrome();
        RefreshCreatorChrome();
        LayoutCreationRows();
        ApplyToPreview();
        // Armour is applied now and again one frame later, so equipment visuals that appear after
        // this call are also switched to match.
        ApplyPreviewArmourVisibility();
        QueuePreviewArmourVisibilityRefresh();
        RefreshCreateButton();
    }

    string EyeChoiceLabel()
    {
        // A racial eye name takes priority. The eye palette name is used only when
        // RacialEyeLibrary returns no key for this race and index.
        string key = RacialEyeLibrary.NameKey(raceIndex, eyeColorIndex);
        if (!string.IsNullOrEmpty(key))
            return ElriTec.WTLocalization.Get(key);
        if (!eyePalette || eyePalette.colours == null || eyePalette.colours.Length == 0)
            return ElriTec.WTLocalization.Get("ui.unavailable");
        int index = Wrap(eyeColorIndex, eyePalette.colours.Length);
        return eyePalette.colours[index].displayName;
    }

    static void SetText(Text text, string value)
    {
        if (text) text.text = value;
    }

    void ApplyToPreview()
    {
        if (!preview)
            return;

        // Every index is passed whatever the race. For example, skinToneIndex is still sent while
        // a racial skin is in use, and the receiving Player decides which ones apply.
        preview.SetPersistedAppearance(
            genderIndex,
            skinToneIndex,
            hairStyleIndex,
            facialHairIndex,
            hairColorIndex,
            eyeColorIndex,
            bodyScale,
            raceIndex,
            demonSkinIndex,
            hornStyleIndex,
            hornLayoutIndex);
    }

    int ClassOptionCount
    {
        get
        {
            // The class count is the number of playable base classes. ChangeClass wraps over this
            // count and SelectedBaseClass indexes with it.
            return PlayerGameplayIdentity.PlayableBaseClasses.Length;
        }
    }

    Player SelectedPlayerPrefab
    {
        get
        {
            // Every gender index other than 1 uses the warrior prefab.
            if (genderIndex != 1)
                return warriorPrefab;

            // This is logged on every read while female is selected without a female prefab. The
            // property is read on each spawn and each create attempt. The null return stops both.
            if (femaleWarriorPrefab == null)
                Debug.LogError("Character Creation: Female is selected but no female Warrior preview prefab is assigned.");

            return femaleWarriorPrefab;
        }
    }

    PlayerBaseClass SelectedBaseClass
    {
        get
        {
            int count = PlayerGameplayIdentity.PlayableBaseClasses.Length;
            // Wrapping keeps an out-of-range classIndex on a valid class. For example, index 5
            // with 4 classes gives the class at index 1.
            return PlayerGameplayIdentity.PlayableBaseClasses[Wrap(classIndex, count)];
        }
    }

    string SelectedClassDisplayName
    {
        get
        {
            // Overrides apply only when classOptions has one entry per playable class. A blank
            // override falls back to the identity's display name.
            if (classOptions != null && classOptions.Length == ClassOptionCount)
            {
                string displayName = classOptions[Wrap(classIndex, classOptions.Length)].displayName;
                if (!string.IsNullOrWhiteSpace(displayName))
                    return displayName;
            }

            return PlayerGameplayIdentity.DisplayName(SelectedBaseClass);
        }
    }

    void TogglePreviewArmour()
    {
        // Only flips the flag. The refresh that follows rewrites the button text and reapplies
        // armour to the preview.
        previewArmourVisible = !previewArmourVisible;
        RefreshControls();
    }

    void ApplyPreviewArmourVisibility()
    {
        if (!preview)
            return;

        // Does nothing when there is no preview or its equipment is not a PlayerEquipment.
        PlayerEquipment equipment = preview.equipment as PlayerEquipment;
        if (equipment == null)
            return;

        // Creation armour is cleared first, so turning the toggle off or changing class leaves no
        // pieces from the previous state. curatedArmour stays null when the toggle is off, and
        // that null is what the body visibility components receive.
        equipment.ClearCreationArmour();
        EquipmentItem[] curatedArmour = null;
        if (previewArmourVisible)
        {
            // The curated set depends on the selected base class, so changing class with armour on
            // swaps the set.
            curatedArmour = CreationArmourCatalog.For(SelectedBaseClass);
            for (int i = 0; i < curatedArmour.Length; ++i)
                equipment.PresentCreationArmour(curatedArmour[i]);
        }

        EquipmentBodyVisibility visibility = preview.GetComponent<EquipmentBodyVisibility>();
        visibility?.SetCreationPreviewItems(curatedArmour);
        EquipmentBodyUnderlayer underlayer = preview.GetComponent<EquipmentBodyUnderlayer>();
        underlayer?.SetCreationPreviewItems(curatedArmour);
        // The roots list is rebuilt from scratch on each pass, so it never holds objects from a
        // destroyed preview.
        previewEquipmentVisualRoots.Clear();

        // EquipmentInfo.location transforms are shared with normal equipment
        // visuals. Track only the equipped model roots directly under each
        // slot location.
        for (int i = 0; i < equipment.slotInfo.Length && i < equipment.slots.Count; ++i)
        {
            // The loop stops at the shorter of slotInfo and slots, so a preview whose slots were
            // never filled is skipped.
            ItemSlot slot = equipment.slots[i];
            if (slot.amount <= 0)
                continue;

            // Only items that show an equipped model and have a prefab for this preview are
            // considered.
            EquipmentItem equippedItem = slot.item.data as EquipmentItem;
            if (equippedItem == null || !SecondaryEquipment.ShowsEquippedModel(equippedItem))
                continue;

            GameObject visualPrefab = equippedItem.GetEquippedModelPrefab(preview);
            if (visualPrefab == null)
                continue;

            Transform location = equipment.slotInfo[i].location;
            if (location == null)
                continue;

            // The equipped instance is matched by its prefab's name among the location's children.
            // Only a direct child counts, because the location transform is shared with other
            // equipment visuals.
            Transform directChild = location.Find(visualPrefab.name);
            if (directChild != null && directChild.parent == location)
                previewEquipmentVisualRoots.Add(directChild.gameObject);
        }

        // The default equipment models are shown only while the armour toggle is on.
        foreach (GameObject root in previewEquipmentVisualRoots)
            root.SetActive(previewArmourVisible);

        // With armour off, the body visibility and underlayer components are told to suppress
        // their creation default armour. With armour on, the suppression is lifted.
        bool suppressCreationDefaultArmour = !previewArmourVisible;
        visibility?.SetPreviewSuppressed(suppressCreationDefaultArmour);
        underlayer?.SetPreviewSuppressed(suppressCreationDefaultArmour);
    }

    void QueuePreviewArmourVisibilityRefresh()
    {
        if (!preview)
            return;

        // Any pending refresh is stopped before a new one starts, so rapid changes leave a single
        // pending coroutine.
        if (previewArmourVisibilityRoutine != null)
            StopCoroutine(previewArmourVisibilityRoutine);

        previewArmourVisibilityRoutine = StartCoroutine(RefreshPreviewArmourVisibilityNextFrame());
    }

    System.Collections.IEnumerator RefreshPreviewArmourVisibilityNextFrame()
    {
        // Waits exactly one frame. The handle is cleared before reapplying, so a call to
        // QueuePreviewArmourVisibilityRefresh during the apply can start a new refresh.
        yield return null;
        previewArmourVisibilityRoutine = null;
        ApplyPreviewArmourVisibility();
    }

    void RefreshCreateButton()
    {
        if (!createButton)
            return;

        // The button needs three things: a manager-approved name, an allowed non-None
        // specialization and an account below its character limit.
        bool nameAllowed = manager && nameInput && manager.IsAllowedCharacterName(nameInput.text);
        bool specialized = selectedSpecialization != SpecializationId.None
            && PlayerSpecializationCatalog.IsAllowed(SelectedBaseClass, selectedSpecialization);
        bool accountFull = AccountIsFull();
        createButton.interactable = nameAllowed && specialized && !accountFull;

        EnsureCreationNotice();
        if (creationNotice)
        {
            // When no manager exists the notice still renders, using limits of 6 characters and 16
            // name characters.
            int charLimit = manager ? manager.characterLimit : 6;
            int nameLimit = manager ? manager.characterNameMaxLength : 16;
            creationNotice.text = DescribeCreateBlock(accountFull, charLimit, nameInput ? nameInput.text : "", nameAllowed, nameLimit, specialized);
        }
    }

    bool AccountIsFull()
    {
        // A missing manager or character list counts as not full.
        if (manager == null || manager.charactersAvailableMsg.characters == null)
            return false;

        // Full means the listed characters reach the limit. For example, 6 characters with a limit
        // of 6 blocks creation.
        return manager.charactersAvailableMsg.characters.Length >= manager.characterLimit;
    }

    public static string DescribeCreateBlock(bool accountFull, int characterLimit, string name, bool nameAllowed, int nameLimit, bool specializationSelected)
    {
        // A full account replaces every other reason.
        if (accountFull)
            return ElriTec.WTLocalization.Get("ui.create_account_full", characterLimit);

        // Reasons are joined by newlines. For example, an empty name with no specialization gives
        // the "need name" line followed by the "need spec" line. An allowed name with a chosen
        // specialization returns an empty string, which blanks the notice.
        string reason = "";
        if (string.IsNullOrEmpty(name))
            reason = ElriTec.WTLocalization.Get("ui.create_need_name");
        else if (!nameAllowed)
            reason = ElriTec.WTLocalization.Get("ui.create_invalid_name", nameLimit);

        if (!specializationSelected)
        {
            string specReason = ElriTec.WTLocalization.Get("ui.create_need_spec");
            reason = string.IsNullOrEmpty(reason) ? specReason : reason + "\n" + specReason;
        }

        return reason;
    }

    void EnsureCreationNotice()
    {
        // Built once, and only when a create button exists to position against.
        if (creationNotice || !createButton)
            return;
        GameObject go = new GameObject("Creation Notice", typeof(RectTransform), typeof(Text));
        RectTransform r = go.GetComponent<RectTransform>();
        RectTransform cb = createButton.GetComponent<RectTransform>();
        // The notice shares the button's parent and anchors. With a bottom-centre pivot at half
        // the button's height plus 4, it sits just above the button. It is at least 280 wide and
        // 48 tall, with overflowing lines spilling upward.
        r.SetParent(cb.parent, false);
        r.anchorMin = cb.anchorMin;
        r.anchorMax = cb.anchorMax;
        r.pivot = new Vector2(0.5f, 0.0f);
        r.anchoredPosition = cb.anchoredPosition + new Vector2(0, cb.sizeDelta.y * 0.5f + 4f);
        r.sizeDelta = new Vector2(Mathf.Max(280f, cb.sizeDelta.x), 48f);
        creationNotice = go.GetComponent<Text>();
        creationNotice.font = uiFont != null ? uiFont : Resources.GetBuiltinResource<Font>("LegacyRuntime.ttf");
        creationNotice.fontSize = 14;
        creationNotice.alignment = TextAnchor.LowerCenter;
        creationNotice.color = new Color(0.85f, 0.22f, 0.18f, 1f);
        creationNotice.horizontalOverflow = HorizontalWrapMode.Wrap;
        creationNotice.verticalOverflow = VerticalWrapMode.Overflow;
        creationNotice.raycastTarget = false;
        creationNotice.supportRichText = false;
    }

    void CreateCharacter()
    {
        Player prefab = SelectedPlayerPrefab;

        // Repeats the create button's checks, so a click that arrives while the conditions fail
        // sends nothing.
        if (!manager || !prefab || !nameInput || !manager.IsAllowedCharacterName(nameInput.text) || selectedSpecialization == SpecializationId.None || !PlayerSpecializationCatalog.IsAllowed(SelectedBaseClass, selectedSpecialization) || AccountIsFull())
            return;

        // The preferred name is stored on the manager before the message is sent.
        if (manager)
            manager.preferredCharacterName = nameInput.text;

        // A single message carries every choice. Dragonkin always sends facial hair 0. Female
        // already holds 0 from ChangeGender. The panel hides right after sending, without waiting
        // for a reply.
        NetworkClient.Send(new CharacterCreateMsg
        {
            name = nameInput.text,
            // The playable class travels in baseClass, not in classIndex.
            classIndex = 0,
            baseClass = (int)SelectedBaseClass,
            gender = genderIndex,
            gameMaster = false,

            skinToneIndex = skinToneIndex,
            hairStyleIndex = hairStyleIndex,
            facialHairIndex = IsDragonkin ? 0 : facialHairIndex,
            hairColorIndex = hairColorIndex,
            eyeColorIndex = eyeColorIndex,
            bodyScale = bodyScale,
            specialization = (int)selectedSpecialization,
            race = raceIndex,
            demonSkinIndex = demonSkinIndex,
            hornStyleIndex = hornStyleIndex,
            hornLayout = hornLayoutIndex
        });

        Hide();
    }

    void Back()
    {
        // Hides first, which destroys the preview and clears creation visibility, before the
        // manager rebuilds the selection previews.
        Hide();
        manager.RebuildCharacterSelectionPreviews();
    }

    void EnsureDemonkinRows()
    {
        // The search starts at the panel, or at this transform when there is no panel, and
        // includes inactive children.
        if (facialHairRow == null)
            facialHairRow = FindNamedChild(panel != null ? panel.transform : transform, "Facial Hair Row");
        // Runs once. Later calls see raceRow set and return, and nothing is cloned when no facial
        // hair row exists.
        if (facialHairRow == null || raceRow != null)
            return;

        // All three rows are copies of the facial hair row, so they inherit its layout and art and
        // differ only in name and bound handlers.
        raceRow = CloneChoiceRow(facialHairRow, "Race Row", out raceLabel, out racePreviousButton, out raceValueText, out raceNextButton);
        hornStyleRow = CloneChoiceRow(facialHairRow, "Horn Style Row", out hornStyleLabel, out hornStylePreviousButton, out hornStyleValueText, out hornStyleNextButton);
        hornLayoutRow = CloneChoiceRow(facialHairRow, "Horn Layout Row", out hornLayoutLabel, out hornLayoutPreviousButton, out hornLayoutValueText, out hornLayoutNextButton);
    }

    static GameObject CloneChoiceRow(GameObject source, string rowName, out Text label, out Button previous, out Text value, out Button next)
    {
        // The clone becomes a sibling of the source under the same card.
        GameObject row = Object.Instantiate(source, source.transform.parent, false);
        row.name = rowName;
        label = null; value = null; previous = null; next = null;
        Text[] texts = row.GetComponentsInChildren<Text>(true);
        for (int index = 0; index < texts.Length; ++index)
        {
            Transform parent = texts[index].transform.parent;
            // A Text counts as a label or value when it, or its direct parent, is named "Label" or
            // "Value". When several match, the last one found wins.
            bool isLabel = texts[index].name == "Label" || (parent != null && parent.name == "Label");
            bool isValue = texts[index].name == "Value" || (parent != null && parent.name == "Value");
            if (isLabel) label = texts[index];
            else if (isValue) value = texts[index];
        }

        Button[] buttons = row.GetComponentsInChildren<Button>(true);
        for (int index = 0; index < buttons.Length; ++index)
        {
            // Buttons are matched by a case-insensitive "Left" or "Right" in their name, giving
            // previous and next. A row without such buttons leaves them null.
            if (buttons[index].name.IndexOf("Left", System.StringComparison.OrdinalIgnoreCase) >= 0)
                previous = buttons[index];
            else if (buttons[index].name.IndexOf("Right", System.StringComparison.OrdinalIgnoreCase) >= 0)
                next = buttons[index];
        }

        // Duplicated rows must not keep keys from their source; otherwise a
        // blank label would be immediately refreshed back to the "Beard" text.
        foreach (ElriTec.WTLocalizedText localizer in row.GetComponentsInChildren<ElriTec.WTLocalizedText>(true))
            Object.Destroy(localizer);
        // The label is blanked because RefreshControls writes the race and horn labels from
        // localization. The layout value text keeps the copied beard text until the first refresh.
        if (label != null) label.text = "";
        return row;
    }

    static GameObject FindNamedChild(Transform root, string childName)
    {
        if (root == null)
            return null;

        // Searches depth-first, including inactive objects and the root itself, and returns the
        // first exact name match.
        Transform[] transforms = root.GetComponentsInChildren<Transform>(true);
        for (int index = 0; index < transforms.Length; ++index)
        {
            if (transforms[index].name == childName)
                return transforms[index].gameObject;
        }

        return null;
    }

    static string HornLayoutKey(int layout)
    {
        // Any layout value outside 1..3, including 0, maps to the double-horn key.
        if (layout == 1) return "ui.horn_left";
        if (layout == 2) return "ui.horn_right";
        if (layout == 3) return "ui.horn_centre";
        return "ui.horn_double";
    }

    // Places the rows of the active tab into the card. Layout only.
    // Rebuilt on each refresh and on every tab switch.
    void LayoutCreationRows()
    {
        // Returns until the chrome exists. Rows are found by name under the facial hair row's
        // parent card, so missing names are simply skipped.
        if (!creatorChromeReady || facialHairRow == null)
            return;

        Transform card = facialHairRow.transform.parent;
        bool character = creatorTab == 0;

        // The character tab shows race, class, gender, skin and height. The head tab shows hair
        // style, hair colour and eye colour.
        SetRowActive(card, character,
            "Race Row", "Class Row", "Gender Row", "Skin Row", "Height Row");
        SetRowActive(card, !character,
            "Hair Style Row", "Hair Colour Row", "Eye Colour Row");

        // Facial hair has no dragonkin and no female style here.
        bool bearded = !character && genderIndex != 1 && !IsDragonkin;
        bool horned = !character && IsHorned;
        SetRowActive(card, bearded, "Facial Hair Row");
        SetRowActive(card, horned, "Horn Style Row", "Horn Layout Row");

        // The spec cards, info buttons and name section exist only on the character page.
        if (specCardA != null) specCardA.gameObject.SetActive(character);
        if (specCardB != null) specCardB.gameObject.SetActive(character);
        if (raceInfoButton != null) raceInfoButton.gameObject.SetActive(character);
        if (classInfoButton != null) classInfoButton.gameObject.SetActive(character);

        Transform name = card.Find("Name Section");
        if (name != null) name.gameObject.SetActive(character);

        if (character)
        {
            // These are fixed fractional slots on the card. The race and class rows stop at 0.84
            // to leave room for their info buttons, which are placed at x 0.855 to 0.955 beside
            // them.
            Place(card, "Race Row", 0.06f, 0.84f, 0.72f, 0.782f);
            Place(card, "Class Row", 0.06f, 0.84f, 0.648f, 0.710f);
            Place(card, "Gender Row", 0.06f, 0.94f, 0.455f, 0.517f);
            Place(card, "Skin Row", 0.06f, 0.94f, 0.383f, 0.445f);
            Place(card, "Height Row", 0.06f, 0.94f, 0.311f, 0.373f);
            Place(card, "Name Section", 0.06f, 0.94f, 0.205f, 0.275f);

            Place(card, "Race Info", 0.855f, 0.955f, 0.728f, 0.776f);
            Place(card, "Class Info", 0.855f, 0.955f, 0.656f, 0.704f);
        }
        else
            StackRows(card, 0.785f, 0.175f,
                "Hair Style Row", "Hair Colour Row", "Facial Hair Row",
                "Eye Colour Row", "Horn Style Row", "Horn Layout Row");
    }

    static void SetRowActive(Transform card, bool active, params string[] names)
    {
        for (int i = 0; i < names.Length; ++i)
        {
            // Missing rows and a missing card are ignored.
            Transform row = card != null ? card.Find(names[i]) : null;
            if (row != null)
                row.gameObject.SetActive(active);
        }
    }

    // Positions a row inside the card by fractions. Anchors only, so the layout
    // follows whatever size the card has.
    static void Place(Transform card, string name, float x0, float x1, float y0, float y1)
    {
        // The offsets are zeroed, so the row fills exactly the fractional rectangle of the card.
        Transform row = card != null ? card.Find(name) : null;
        if (row == null)
            return;

        (row as RectTransform).anchorMin = new Vector2(x0, y0);
        (row as RectTransform).anchorMax = new Vector2(x1, y1);
        (row as RectTransform).offsetMin = Vector2.zero;
        (row as RectTransform).offsetMax = Vector2.zero;
    }

    // Fills a band of the card between two heights with the rows that are
    // showing, dividing it evenly. A hidden row takes no space.
    static void StackRows(Transform card, float top, float bottom, params string[] names)
    {
        // Only rows active on their own object are counted, so the SetRowActive calls must run
        // before this.
        List<RectTransform> shown = new List<RectTransform>();
        for (int i = 0; i < names.Length; ++i)
        {
            Transform row = card.Find(names[i]);
            if (row != null && row.gameObject.activeSelf)
                shown.Add(row as RectTransform);
        }
        if (shown.Count == 0)
            return;

        // The band is split evenly, and each row uses 88% of its share. For example, top 0.785 and
        // bottom 0.175 give 0.61. With four rows the pitch is 0.1525, so the first row spans 0.785
        // down to about 0.651.
        float pitch = (top - bottom) / shown.Count;
        for (int i = 0; i < shown.Count; ++i)
        {
            float high = top - pitch * i;
            shown[i].anchorMin = new Vector2(0.08f, high - pitch * 0.88f);
            shown[i].anchorMax = new Vector2(0.92f, high);
            shown[i].offsetMin = Vector2.zero;
            shown[i].offsetMax = Vector2.zero;
        }
    }

    // Two-page creator built over the rows the scene already carries: tabs,
    // specialization cards and info buttons are added to the rows' card.
    void EnsureCreatorChrome()
    {
        // Builds the chrome once. The build order is: rows flattened under the card, the card
        // fitted and tinted, the font and template chosen, the buttons created, the armour toggle
        // moved, and finally the first tab applied.
        if (creatorChromeReady || facialHairRow == null)
            return;

        Transform card = facialHairRow.transform.parent;
        if (card == null)
            return;

        // Start from a flat list of rows under the card.
        ReturnRowsToCard(card);

        // The card is pinned to fixed screen fractions and its panel image set to 88% opacity.
        FitCard(card as RectTransform);
        Image cardPanel = card.GetComponent<Image>();
        if (cardPanel != null)
            cardPanel.color = new Color(1f, 1f, 1f, 0.88f);

        // The font for generated text comes from the gender value text, or the first Text in the
        // facial hair row. It is stored in the static uiFont.
        Text sample = genderValueText != null ? genderValueText : facialHairRow.GetComponentInChildren<Text>(true);
        if (sample != null)
            uiFont = sample.font;

        // The card's frame art, or the create button's, is the fallback frame
        // for new buttons.
        Image template = card.GetComponent<Image>();
        // The card image is used when it has a sprite, and otherwise the create button's image.
        // The button colour is taken before the Class Row override, so a Class Row frame changes
        // the sprite but not fantasyButtonColor.
        if (template == null || template.sprite == null)
            template = createButton != null ? createButton.GetComponent<Image>() : null;
        if (template != null)
            fantasyButtonColor = template.color;

        // Prefer the Class Row's value well as the frame for new buttons.
        Transform classRow = card.Find("Class Row");
        if (classRow != null)
        {
            // The first Image named "Value" that has a sprite becomes the template.
            foreach (Image value in classRow.GetComponentsInChildren<Image>(true))
                if (value.name == "Value" && value.sprite != null) { template = value; break; }
        }

        // The two tabs split the top band of the card. Clicking one only sets the tab and relays
        // the rows.
        characterTabButton = MakeFantasyButton(card, "Character Tab", "Character", 0.06f, 0.47f, 0.802f, 0.862f, template,
            () => { SetCreatorTab(0); });
        headTabButton = MakeFantasyButton(card, "Head Tab", "Head", 0.53f, 0.94f, 0.802f, 0.862f, template,
            () => { SetCreatorTab(1); });

        // The cards are created with no click handler. PaintSpecCard installs one on every refresh
        // for the specialization currently shown.
        specCardA = MakeFantasyButton(card, "Spec Card A", "", 0.060f, 0.480f, 0.548f, 0.636f, template, null);
        specCardB = MakeFantasyButton(card, "Spec Card B", "", 0.520f, 0.940f, 0.548f, 0.636f, template, null);
        specCardAText = specCardA.GetComponentInChildren<Text>(true);
        specCardBText = specCardB.GetComponentInChildren<Text>(true);
        PadSpecLabel(specCardAText);
        PadSpecLabel(specCardBText);
        specCardAImage = specCardA.GetComponent<Image>();
        specCardBImage = specCardB.GetComponent<Image>();
        // The lambdas read specShownA and specShownB when hovered, not when created, so they
        // follow class changes.
        BindHover(specCardA, () => { return SpecTooltip(specShownA); });
        BindHover(specCardB, () => { return SpecTooltip(specShownB); });

        // A click pins the tooltip, and a second click on the same button closes it. A hover shows
        // the same text unpinned.
        raceInfoButton = MakeFantasyButton(card, "Race Info", "i", 0.855f, 0.955f, 0.728f, 0.776f, template,
            () => { PinTooltip(raceInfoButton, RaceTooltip(raceIndex)); });
        classInfoButton = MakeFantasyButton(card, "Class Info", "i", 0.855f, 0.955f, 0.656f, 0.704f, template,
            () => { PinTooltip(classInfoButton, ClassTooltip(SelectedBaseClass)); });
        StyleInfoIcon(raceInfoButton);
        StyleInfoIcon(classInfoButton);
        BindHover(raceInfoButton, () => { return RaceTooltip(raceIndex); });
        BindHover(classInfoButton, () => { return ClassTooltip(SelectedBaseClass); });

        // The armour toggle is moved out of the card before the tabs start hiding and showing the
        // card's contents.
        CompactArmourToggle();

        // The flag must be set before SetCreatorTab, because LayoutCreationRows returns early
        // while it is false.
        creatorChromeReady = true;
        SetCreatorTab(0);
    }

    // Hands every known row back to the card, so the build always starts from
    // the flat list. Unknown names are left alone. Found by name, not
    // position, because the parent is exactly what this call changes.
    static void ReturnRowsToCard(Transform card)
    {
        // Each listed name is moved at most once. The first object with that name that is not
        // already a direct child is reparented, and every other one is left in place.
        string[] names = {
            "Race Row", "Class Row", "Gender Row", "Skin Row", "Height Row",
            "Hair Style Row", "Hair Colour Row", "Facial Hair Row", "Eye Colour Row",
            "Horn Style Row", "Horn Layout Row", "Name Section"
        };

        Transform[] all = card.GetComponentsInChildren<Transform>(true);
        for (int i = 0; i < names.Length; ++i)
        {
            for (int j = 0; j < all.Length; ++j)
            {
                if (all[j].name != names[i] || all[j].parent == card)
                    continue;
                all[j].SetParent(card, false);
                break;
            }
        }
    }

    // Pins the card to the left side of the screen, between the title and the
    // bottom buttons.
    static void FitCard(RectTransform card)
    {
        // Zero sizeDelta with these anchors makes the card fill 1.8% to 33.5% of the parent's
        // width and 8% to 92% of its height.
        if (card == null)
            return;

        card.anchorMin = new Vector2(0.018f, 0.08f);
        card.anchorMax = new Vector2(0.335f, 0.92f);
        card.pivot = new Vector2(0.5f, 0.5f);
        card.anchoredPosition = Vector2.zero;
        card.sizeDelta = Vector2.zero;
    }

    void SetCreatorTab(int tab)
    {
        creatorTab = tab;
        // Only the active tab gets the gold tint.
        TintFantasy(characterTabButton, tab == 0);
        TintFantasy(headTabButton, tab == 1);
        HideTooltip(true);
        // The page is rebuilt for the selected tab.
        LayoutCreationRows();
    }

    void RefreshCreatorChrome()
    {
        // Reapplying the current tab relays the rows after any choice change, not only after a tab
        // click.
        if (!creatorChromeReady)
            return;

        SetCreatorTab(creatorTab);

        // Cards show the first two choices for the class. A class with fewer choices gives None
        // for the missing card, which blanks it.
        SpecializationId[] choices = PlayerSpecializationCatalog.GetChoices(SelectedBaseClass);
        PaintSpecCard(specCardA, specCardAText, specCardAImage, choices.Length > 0 ? choices[0] : SpecializationId.None, true);
        PaintSpecCard(specCardB, specCardBText, specCardBImage, choices.Length > 1 ? choices[1] : SpecializationId.None, false);
    }

    // id None clears the slot, which happens when the class has one advanced
    // path. Click selects the specialization and opens its read.
    void PaintSpecCard(Button button, Text label, Image image, SpecializationId id, bool first)
    {
        // A repaint first records which specialization this card shows.
        if (button == null)
            return;

        if (first) specShownA = id; else specShownB = id;
        bool chosen = id != SpecializationId.None && id == selectedSpecialization;

        // Old listeners are removed, so only one click handler, holding this repaint's id, is ever
        // active. Clicking selects the id and refreshes, which repaints this card, and then pins
        // its tooltip.
        button.onClick.RemoveAllListeners();
        button.onClick.AddListener(() =>
        {
            if (id == SpecializationId.None)
                return;
            selectedSpecialization = id;
            RefreshControls();
            ShowTooltip(button.transform as RectTransform, SpecTooltip(id), true);
        });

        TintFantasy(button, chosen);
        // Cards are outlined in red until a specialization has been chosen.
        Outline outline = button.GetComponent<Outline>();
        // While no specialization is chosen, every non-empty card gets a red outline, added on
        // first use. Once one is chosen, all outlines are disabled.
        bool unchosen = id != SpecializationId.None && selectedSpecialization == SpecializationId.None;

        if (unchosen)
        {
            if (outline == null) outline = button.gameObject.AddComponent<Outline>();
            outline.effectColor = new Color(0.85f, 0.20f, 0.16f, 1f);
            outline.effectDistance = new Vector2(2f, -2f);
            outline.enabled = true;
        }
        else if (outline != null)
        {
            outline.enabled = false;
        }

        // The card text is the localized name and role on two lines, or empty for a None card.
        if (label != null)
            label.text = id == SpecializationId.None ? "" : ElriTec.WTCreatorCopy.Name(id) + "\n" + ElriTec.WTCreatorCopy.Role(id);
    }

    void TintFantasy(Button button, bool selected)
    {
        if (button == null)
            return;

        Image image = button.GetComponent<Image>();
        if (image == null)
            return;

        // Selected buttons turn gold but keep the template's alpha. Unselected ones return to the
        // template colour.
        image.color = selected ? new Color(1f, 0.78f, 0.38f, fantasyButtonColor.a) : fantasyButtonColor;
    }

    // Insets the card label and tightens its lines so name and role fit.
    static void PadSpecLabel(Text label)
    {
        // Leaves a 10 by 6 inset inside the card, at font size 15 with slightly tighter line
        // spacing.
        if (label == null)
            return;

        RectTransform rect = label.rectTransform;
        rect.offsetMin = new Vector2(10f, 6f);
        rect.offsetMax = new Vector2(-10f, -6f);
        label.fontSize = 15;
        label.lineSpacing = 0.9f;
        label.alignment = TextAnchor.MiddleCenter;
    }

    static string SpecTooltip(SpecializationId id)
    {
        // All three tooltip bodies come from the creator copy texts for the id, base class or race
        // index.
        return ElriTec.WTCreatorCopy.Specialization(id);
    }

    string ClassTooltip(PlayerBaseClass baseClass)
    {
        return ElriTec.WTCreatorCopy.Class(baseClass);
    }

    string RaceTooltip(int race)
    {
        return ElriTec.WTCreatorCopy.Race(race);
    }

    void BindHover(Button button, System.Func<string> body)
    {
        if (button == null)
            return;

        // Each call adds a new EventTrigger, so it is called once per button, from
        // EnsureCreatorChrome.
        EventTrigger trigger = button.gameObject.AddComponent<EventTrigger>();

        EventTrigger.Entry enter = new EventTrigger.Entry { eventID = EventTriggerType.PointerEnter };
        enter.callback.AddListener(delegate (BaseEventData data) {
            // The enter handler shows the text unpinned, but only when it is non-empty. The exit
            // handler passes force false, so a pinned tooltip stays open.
            string tip = body();
            if (!string.IsNullOrEmpty(tip))
                ShowTooltip(button.transform as RectTransform, tip, false);
        });
        trigger.triggers.Add(enter);

        EventTrigger.Entry leave = new EventTrigger.Entry { eventID = EventTriggerType.PointerExit };
        leave.callback.AddListener(delegate (BaseEventData data) {
            HideTooltip(false);
        });
        trigger.triggers.Add(leave);
    }

    // An info button opens its read and keeps it up until it is clicked again,
    // rather than making the reader hold the pointer still over the icon.
    void PinTooltip(Button anchor, string body)
    {
        // Clicking the button that owns the currently pinned, visible tooltip closes it. Any other
        // case opens or re-pins it with the new text.
        if (anchor == null || string.IsNullOrEmpty(body))
            return;

        if (tooltipPinned && tooltipRoot != null && tooltipRoot.activeSelf && tooltipAnchor == anchor.transform)
        {
            HideTooltip(true);
            return;
        }

        ShowTooltip(anchor.transform as RectTransform, body, true);
    }

    // The tooltip panel is built in code on the canvas this class is on.
    void ShowTooltip(RectTransform anchor, string body, bool pin)
    {
        // Does nothing for a null anchor or empty text. The panel is built on first use.
        if (anchor == null || string.IsNullOrEmpty(body))
            return;

        EnsureTooltip();
        tooltipPinned = pin;
        tooltipAnchor = anchor;
        tooltipText.text = body;
        tooltipRoot.SetActive(true);

        RectTransform tip = tooltipRoot.GetComponent<RectTransform>();
        // The size is fitted before positioning, because PositionTooltip may shrink the height
        // further and reads the width to place the panel. The panel is then made last sibling so
        // it draws on top.
        FitTooltip(tip);
        PositionTooltip(tip);
        tip.SetAsLastSibling();
    }

    // Fits the panel to the text: the preferred height is the floor, and the
    // available height is only a ceiling. A body longer than the room scrolls
    // instead of overlapping.
    void FitTooltip(RectTransform tip)
    {
        // Falls back to 1920 width when no canvas is found.
        Canvas canvas = tip.GetComponentInParent<Canvas>();
        RectTransform canvasRect = canvas != null ? canvas.transform as RectTransform : null;
        float canvasWidth = canvasRect != null ? canvasRect.rect.width : 1920f;

        // A share of the canvas width, clamped, and widened up to 460 px when
        // the text does not fit.
        float width = Mathf.Clamp(canvasWidth * 0.22f, 360f, 440f);
        // For example, a 1920 canvas gives 422.4 width, inside the 360 to 440 clamp, while a 1000
        // canvas clamps up to 360. When the text is taller than the room, the width grows to 460,
        // capped at the canvas width minus 32, and is measured again.
        float preferred = MeasureTooltip(tip, width);
        float available = AvailableTooltipHeight(tip);

        if (preferred > available && width < 460f)
        {
            width = Mathf.Min(460f, canvasWidth - 32f);
            preferred = MeasureTooltip(tip, width);
            available = AvailableTooltipHeight(tip);
        }

        // The height is the text's preferred height, capped at the available room but never below
        // 96. A cap below the preferred height is what turns on scrolling.
        float height = Mathf.Min(preferred, Mathf.Max(96f, available));
        tip.sizeDelta = new Vector2(width, height);
        ApplyTooltipContent(preferred, height);
    }

    float MeasureTooltip(RectTransform tip, float width)
    {
        // The panel, content and label are given temporary sizes at the trial width. The canvas
        // update is forced so preferredHeight reflects that width in the same frame.
        tip.sizeDelta = new Vector2(width, 120f);
        RectTransform content = tooltipText.rectTransform.parent as RectTransform;
        if (content != null)
            content.sizeDelta = new Vector2(0f, 400f);
        tooltipText.rectTransform.sizeDelta = new Vector2(-24f, 400f);
        Canvas.ForceUpdateCanvases();
        // Adds 24 for padding, with a floor of 72.
        return Mathf.Max(72f, tooltipText.preferredHeight + 24f);
    }

    // Sizes the label and its content to the text once the panel has been
    // given its size, and enables scrolling when the text overflows.
    void ApplyTooltipContent(float preferred, float height)
    {
        // The label and content are sized to the text's own height and pinned to the top, so the
        // scroll rect measures the real content height.
        RectTransform content = tooltipText.rectTransform.parent as RectTransform;
        float contentHeight = Mathf.Max(1f, tooltipText.preferredHeight);
        tooltipText.rectTransform.sizeDelta = new Vector2(-24f, contentHeight);

        if (content != null)
        {
            content.anchorMin = new Vector2(0f, 1f);
            content.anchorMax = new Vector2(1f, 1f);
            content.pivot = new Vector2(0.5f, 1f);
            content.anchoredPosition = Vector2.zero;
            content.sizeDelta = new Vector2(0f, contentHeight + 4f);
        }

        // More than 2 past the panel height counts as overflow. Only then does the frame take
        // raycasts and the scroll rect scroll vertically. Otherwise the view resets to the top and
        // the panel lets pointer events through.
        bool overflow = preferred > height + 2f;
        if (tooltipScroll != null)
        {
            tooltipScroll.vertical = overflow;
            tooltipScroll.horizontal = false;
            if (!overflow) tooltipScroll.verticalNormalizedPosition = 1f;
        }
        Image frame = tooltipRoot != null ? tooltipRoot.GetComponent<Image>() : null;
        if (frame != null)
            frame.raycastTarget = overflow;
    }

    // The room between the tooltip floor and the top of the canvas.
    float AvailableTooltipHeight(RectTransform tip)
    {
        // Falls back to 640 when no canvas is found.
        Canvas canvas = tip.GetComponentInParent<Canvas>();
        RectTransform canvasRect = canvas != null ? canvas.transform as RectTransform : null;
        if (canvasRect == null)
            return 640f;

        // Treats the canvas centre as the origin. For example, with a height of 1080 and no armour
        // button, the floor is -540 + 118.8 = -421.2, so the room is 540 - 12 + 421.2 = 949.2.
        float top = canvasRect.rect.height * 0.5f;
        float floor = TooltipFloor(canvas, canvasRect);

        return Mathf.Max(96f, top - 12f - floor);
    }

    void HideTooltip(bool force)
    {
        // A non-forced hide leaves a pinned tooltip open. A forced hide, or any hide of an
        // unpinned one, clears the pin and the anchor.
        if (!force && tooltipPinned)
            return;

        tooltipPinned = false;
        tooltipAnchor = null;
        if (tooltipRoot != null)
            tooltipRoot.SetActive(false);
    }

    void EnsureTooltip()
    {
        // Built once. The hierarchy is: a root with an Image and a ScrollRect, then a masked
        // viewport, a top-anchored content object and the label.
        if (tooltipRoot != null)
            return;

        // Attached to the enclosing canvas, or to this transform when there is none, and put on
        // the same layer.
        Canvas canvas = GetComponentInParent<Canvas>();
        Transform parent = canvas != null ? canvas.transform : transform;

        tooltipRoot = new GameObject("Creator Tooltip", typeof(RectTransform), typeof(CanvasRenderer), typeof(Image), typeof(ScrollRect));
        tooltipRoot.layer = parent.gameObject.layer;
        RectTransform rect = tooltipRoot.GetComponent<RectTransform>();
        rect.SetParent(parent, false);
        // The bottom-left pivot, with the default centred anchors of a new RectTransform, makes
        // anchoredPosition the panel's lower-left corner relative to the canvas centre.
        rect.pivot = new Vector2(0f, 0f);

        Image frame = tooltipRoot.GetComponent<Image>();
        frame.color = new Color(0.12f, 0.09f, 0.07f, 0.78f);
        // The frame starts non-raycast, so the tooltip does not steal pointer events from the
        // buttons beneath it.
        frame.raycastTarget = false;

        // The viewport clips the scrolling text with a RectMask2D.
        RectTransform viewport = new GameObject("Viewport", typeof(RectTransform), typeof(RectMask2D)).GetComponent<RectTransform>();
        viewport.gameObject.layer = tooltipRoot.layer;
        viewport.SetParent(rect, false);
        viewport.anchorMin = Vector2.zero;
        viewport.anchorMax = Vector2.one;
        viewport.offsetMin = new Vector2(12f, 10f);
        viewport.offsetMax = new Vector2(-12f, -10f);

        // The content starts 40 tall. ApplyTooltipContent resizes it to the text each time the
        // tooltip is shown.
        RectTransform content = new GameObject("Content", typeof(RectTransform)).GetComponent<RectTransform>();
        content.gameObject.layer = tooltipRoot.layer;
        content.SetParent(viewport, false);
        content.anchorMin = new Vector2(0f, 1f);
        content.anchorMax = new Vector2(1f, 1f);
        content.pivot = new Vector2(0.5f, 1f);
        content.anchoredPosition = Vector2.zero;
        content.sizeDelta = new Vector2(0f, 40f);

        // Rich text is enabled, unlike the other generated labels, so tooltip bodies can carry
        // markup.
        tooltipText = AddLabel(content, "", 14);
        tooltipText.alignment = TextAnchor.UpperLeft;
        tooltipText.color = new Color(0.95f, 0.92f, 0.84f, 1f);
        tooltipText.supportRichText = true;
        tooltipText.horizontalOverflow = HorizontalWrapMode.Wrap;
        tooltipText.verticalOverflow = VerticalWrapMode.Overflow;
        tooltipText.lineSpacing = 1.05f;
        tooltipText.rectTransform.anchorMin = new Vector2(0f, 1f);
        tooltipText.rectTransform.anchorMax = new Vector2(1f, 1f);
        tooltipText.rectTransform.pivot = new Vector2(0.5f, 1f);
        tooltipText.rectTransform.anchoredPosition = Vector2.zero;

        // Both scroll axes start disabled. Vertical scrolling is switched on only for overflowing
        // text, and scrolling is clamped to the content.
        tooltipScroll = tooltipRoot.GetComponent<ScrollRect>();
        tooltipScroll.viewport = viewport;
        tooltipScroll.content = content;
        tooltipScroll.horizontal = false;
        tooltipScroll.vertical = false;
        tooltipScroll.movementType = ScrollRect.MovementType.Clamped;
        tooltipScroll.scrollSensitivity = 28f;

        // The panel starts hidden. ShowTooltip activates it.
        tooltipRoot.SetActive(false);
    }

    // Opens at the right edge of the canvas, above the Preview Armour button.
    void PositionTooltip(RectTransform tip)
    {
        // Returns without moving the panel when no canvas is found.
        Canvas canvas = tip.GetComponentInParent<Canvas>();
        RectTransform canvasRect = canvas != null ? canvas.transform as RectTransform : null;
        if (canvasRect == null)
            return;

        float half = canvasRect.rect.width * 0.5f;
        float halfHeight = canvasRect.rect.height * 0.5f;
        float floor = TooltipFloor(canvas, canvasRect);
        float top = halfHeight - 12f;
        float available = Mathf.Max(96f, top - floor);

        // Shrink to the room left, and lay the content out again for the new
        // height.
        if (tip.sizeDelta.y > available)
        {
            // When the panel is taller than the room, it shrinks to fit and the content is laid
            // out again so scrolling turns on.
            tip.sizeDelta = new Vector2(tip.sizeDelta.x, available);
            ApplyTooltipContent(tooltipText.preferredHeight + 24f, available);
        }

        tip.pivot = new Vector2(0f, 0f);
        // The panel sits 16 from the canvas's right edge, with its bottom on the floor. For
        // example, a 1920-wide canvas and a 422-wide tip give x = 960 - 422 - 16 = 522. Both axes
        // are then clamped to stay 8 inside the canvas and below the top margin.
        float x = half - tip.sizeDelta.x - 16f;
        float y = floor;
        x = Mathf.Clamp(x, -half + 8f, half - tip.sizeDelta.x - 8f);
        y = Mathf.Clamp(y, -halfHeight + 8f, top - tip.sizeDelta.y);
        tip.anchoredPosition = new Vector2(x, y);
    }

    float TooltipFloor(Canvas canvas, RectTransform canvasRect)
    {
        // The default floor is 11% of the canvas height above its bottom edge.
        float floor = -(canvasRect.rect.height * 0.5f) + canvasRect.rect.height * 0.11f;
        if (previewArmourButton == null)
            return floor;

        RectTransform button = previewArmourButton.GetComponent<RectTransform>();
        if (button == null || !button.gameObject.activeInHierarchy)
            return floor;

        // Overlay canvases need a null camera for the screen conversions.
        Camera cam = canvas.renderMode == RenderMode.ScreenSpaceOverlay ? null : canvas.worldCamera;
        Vector3[] corners = new Vector3[4];
        // In GetWorldCorners order, index 1 is the top-left corner. Its screen point is converted
        // into canvas space, and the floor sits 14 above the button's top.
        button.GetWorldCorners(corners);
        Vector2 screen = RectTransformUtility.WorldToScreenPoint(cam, corners[1]);
        Vector2 local;
        // When the point cannot be converted, the default floor is used.
        if (!RectTransformUtility.ScreenPointToLocalPointInRectangle(canvasRect, screen, cam, out local))
            return floor;

        return local.y + 14f;
    }

    // Styles the info button's single character in bold gold.
    static void StyleInfoIcon(Button button)
    {
        if (button == null)
            return;

        // Styles the first Text in the button, which is the single label MakeFantasyButton adds.
        Text label = button.GetComponentInChildren<Text>(true);
        if (label == null)
            return;

        label.fontSize = 16;
        label.fontStyle = FontStyle.Bold;
        label.color = new Color(0.90f, 0.76f, 0.42f, 1f);
    }

    void CompactArmourToggle()
    {
        // Needs both the toggle and the panel.
        if (previewArmourButton == null || panel == null)
            return;

        // Moves the armour toggle out of the card to the bottom of the panel.
        RectTransform toggle = previewArmourButton.GetComponent<RectTransform>();
        // Reparenting to the panel keeps the toggle visible when the card's rows are hidden by
        // tab. It is anchored at the same fractions near the panel's bottom.
        toggle.SetParent(panel.transform, false);
        toggle.anchorMin = new Vector2(0.700f, 0.045f);
        toggle.anchorMax = new Vector2(0.840f, 0.095f);
        toggle.offsetMin = Vector2.zero;
        toggle.offsetMax = Vector2.zero;

        if (previewArmourValueText != null)
            previewArmourValueText.fontSize = 13;
    }
    /// <summary>
    /// Builds a button on the parent's layer, filling the given fractional rectangle. It copies the
    /// template's sprite, colour and pixels-per-unit, and uses sliced mode whenever the sprite has
    /// a border. The click action is optional, and one centred label is stretched inside with a
    /// small inset.
    /// </summary>
    Button MakeFantasyButton(Transform parent, string name, string label, float x0, float x1, float y0, float y1, Image template, UnityEngine.Events.UnityAction action)
    {
        GameObject go = new GameObject(name, typeof(RectTransform), typeof(CanvasRenderer), typeof(Image), typeof(Button));
        go.layer = parent.gameObject.layer;
        RectTransform rect = go.GetComponent<RectTransform>();
        rect.SetParent(parent, false);
        rect.anchorMin = new Vector2(x0, y0);
        rect.anchorMax = new Vector2(x1, y1);
        rect.offsetMin = Vector2.zero;
        rect.offsetMax = Vector2.zero;

        Image image = go.GetComponent<Image>();
        if (template != null)
        {
            image.sprite = template.sprite;
            image.type = template.sprite != null && template.sprite.border.sqrMagnitude > 0f ? Image.Type.Sliced : template.type;
            image.color = template.color;
            image.pixelsPerUnitMultiplier = template.pixelsPerUnitMultiplier;
        }

        Button button = go.GetComponent<Button>();
        if (action != null)
            button.onClick.AddListener(action);

        Text text = AddLabel(go.transform, label, 13);
        text.color = new Color(0.96f, 0.94f, 0.88f, 1f);
        text.alignment = TextAnchor.MiddleCenter;
        StretchLabel(text.rectTransform);
        return button;
    }

    // Free-positioned, top-left anchored body text.
    Text MakeInfoText(Transform parent, string name, float x0, float y0, float x1, float y1, Text sample)
    {
        // The font is taken from the sample Text when it has one, then from the shared uiFont,
        // then from the built-in font. The colour follows the sample or a fixed parchment tint.
        GameObject go = new GameObject(name, typeof(RectTransform), typeof(Text));
        go.layer = parent.gameObject.layer;
        RectTransform rect = go.GetComponent<RectTransform>();
        rect.SetParent(parent, false);
        rect.anchorMin = new Vector2(x0, y0);
        rect.anchorMax = new Vector2(x1, y1);
        rect.offsetMin = Vector2.zero;
        rect.offsetMax = Vector2.zero;

        Text text = go.GetComponent<Text>();
        text.font = sample != null && sample.font != null ? sample.font : (uiFont != null ? uiFont : Resources.GetBuiltinResource<Font>("LegacyRuntime.ttf"));
        text.fontSize = 13;
        text.color = sample != null ? sample.color : new Color(0.93f, 0.88f, 0.74f, 1f);
        text.alignment = TextAnchor.UpperLeft;
        text.horizontalOverflow = HorizontalWrapMode.Wrap;
        text.verticalOverflow = VerticalWrapMode.Truncate;
        text.raycastTarget = false;
        return text;
    }

    static Text AddLabel(Transform parent, string value, int size)
    {
        // Uses the static uiFont. Labels created before EnsureCreatorChrome sets it get the
        // built-in LegacyRuntime font.
        GameObject go = new GameObject("Label", typeof(RectTransform), typeof(Text));
        go.layer = parent.gameObject.layer;
        go.transform.SetParent(parent, false);
        Text text = go.GetComponent<Text>();
        text.font = uiFont != null ? uiFont : Resources.GetBuiltinResource<Font>("LegacyRuntime.ttf");
        text.fontSize = size;
        text.color = new Color(0.92f, 0.86f, 0.7f, 1f);
        text.alignment = TextAnchor.MiddleCenter;
        text.horizontalOverflow = HorizontalWrapMode.Wrap;
        text.verticalOverflow = VerticalWrapMode.Truncate;
        text.text = value;
        text.raycastTarget = false;
        return text;
    }

    static void StretchLabel(RectTransform rect)
    {
        // Stretches the label over its parent, inset 6 horizontally and 4 vertically.
        rect.anchorMin = Vector2.zero;
        rect.anchorMax = Vector2.one;
        rect.offsetMin = new Vector2(6f, 4f);
        rect.offsetMax = new Vector2(-6f, -4f);
    }

}
