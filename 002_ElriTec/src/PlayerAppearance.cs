/*
 * Drives a player's visible look by swapping shared materials, writing per-slot material property
 * blocks and instancing prefabs under the character: skin, hair colour, hair and facial-hair
 * attachments, eyes, body scale and demonkin horns. Each public setter clamps its index and calls
 * the matching Apply method. Awake caches every skin slot's authored material array before any
 * change, and the skin paths restore from that cache so swaps and tints don't pile up. The race
 * and demon-skin values stored by SetDemonkinAppearance decide which skin path runs, whether
 * facial hair exists and whether horns are spawned. Hair-style and facial-hair swaps finish by
 * calling ApplyHairColor, so new instances pick up the current colour.
 */
using System.Collections.Generic;
using System;
using UnityEngine;

public sealed class PlayerAppearance : MonoBehaviour, quaviNix.IPlayerAppearanceBackend
{
    public const int DefaultSkinToneIndex = 3;
    public const int DefaultHairStyleIndex = 1;
    public const int DefaultFacialHairIndex = 0;
    public const int DefaultHairColorIndex = 1;
    public const int DefaultEyeColorIndex = 0;
    public const float DefaultBodyScale = 1f;
    /// <summary>
    /// The inspector Range on bodyScale uses these bounds, so a serialized value starts between
    /// 0.95 and 1.05.
    /// </summary>
    public const float MinimumBodyScale = 0.95f;
    public const float MaximumBodyScale = 1.05f;
    /// <summary>
    /// Set by the skin paths: the palette colour, the demon preset tint, or white for painted sets.
    /// The dragon path leaves it unchanged.
    /// </summary>
    public Color CurrentSkinColor { get; private set; } = Color.white;
    public Color CurrentHairColor { get; private set; } = Color.white;
    public CanonicalHairStylePalette HairStylePalette => hairStylePalette;
 public int SkinToneIndex => skinToneIndex;
    public int HairColorIndex => hairColorIndex;
    public int HairStyleIndex => hairStyleIndex;
    public int FacialHairIndex => facialHairIndex;
    public int EyeColorIndex => eyeColorIndex;
    public float BodyScale => bodyScale;
    public Texture2D CurrentEyeTexture { get; private set; }
    /// <summary>
    /// Raised after the palette, dragon, painted or demon-tint skin path has finished writing to
    /// the renderers.
    /// </summary>
    public event System.Action SkinToneChanged;
    /// <summary>
    /// Raised on every ApplyHairColor, which also runs after each hair-style or facial-hair swap,
    /// so one change can raise it more than once.
    /// </summary>
    public event System.Action HairColorChanged;
    /// <summary>
    /// Not raised when the non-racial path finds no palette or a null eye texture, because
    /// ApplyEyeColor returns before reaching the renderers.
    /// </summary>
    public event System.Action EyeColorChanged;

    [Header("Skin")]
    [SerializeField] private CanonicalSkinPalette skinPalette;
    [SerializeField] private SkinSlot[] skinSlots;

    [Header("Hair")]
    [SerializeField] private CanonicalHairPalette hairPalette;

    [Header("Hair Style")] [SerializeField] private CanonicalHairStylePalette hairStylePalette; [SerializeField] private Transform hairAttachmentSearchRoot;
    /// <summary>
    /// The prefab is remembered next to its instance so a repeat call with the same style only
    /// recolours instead of rebuilding.
    /// </summary>
    private GameObject currentHairStyleInstance; private GameObject currentHairStylePrefab;
 [Header("Facial Hair")] [SerializeField] private CanonicalFacialHairPalette facialHairPalette;
    [SerializeField] [Min(0)] private int facialHairIndex;
    private GameObject currentFacialHairInstance; private GameObject currentFacialHairPrefab;
    /// <summary>
    /// Property IDs are looked up once per type and reused for every block write.
    /// </summary>
    private static readonly int BaseColor = Shader.PropertyToID("_BaseColor");
    private static readonly int FacialHairBaseColor = Shader.PropertyToID("_BaseColor");
    private static readonly int EyeBaseMap = Shader.PropertyToID("_BaseMap");

    [Header("Eyes")]
    [SerializeField] private CanonicalEyePalette eyePalette;
    [SerializeField] [Min(0)] private int eyeColorIndex;

    [Header("Body Scale")]
    [Tooltip("Visual-only target. This must be ChildRoot, never the player root.")]
    [SerializeField] private Transform bodyScaleRoot;

    /// <summary>
    /// race, demonSkinIndex, hornStyleIndex and hornLayout are written only by
    /// SetDemonkinAppearance; race starts at 0, which takes the palette skin path.
    /// </summary>
    private int race;
    private int demonSkinIndex;
    private int hornStyleIndex;
    private int hornLayout;
    /// <summary>
    /// Parallel to skinSlots: entry i holds a copy of slot i's renderer materials as they were
    /// first cached, or null for a slot with no renderer.
    /// </summary>
    private Material[][] originalSkinMaterials;

    [SerializeField, Min(0)] private int skinToneIndex = DefaultSkinToneIndex;
    [SerializeField, Min(0)] private int hairColorIndex = DefaultHairColorIndex;
    [SerializeField, Min(0)] private int hairStyleIndex = DefaultHairStyleIndex;

    [SerializeField, Range(MinimumBodyScale, MaximumBodyScale)]
    private float bodyScale = DefaultBodyScale;

    /// <summary>
    /// Caching has to come before ApplySkinTone; otherwise the first swap would be stored as the
    /// "original" and restores could no longer get back to the authored materials.
    /// </summary>
    void Awake()
    {
        CacheOriginalSkinMaterials();
        SetBodyScale(bodyScale);
        ApplySkinTone();
        ApplyHairColor();
        ApplyEyeColor();
    }

    /// <summary>
    /// Runs again once the hierarchy is built, and attachments are instanced only here, after Awake
    /// has cached materials. Both attachment paths call ApplyHairColor, so new hair is coloured
    /// before it is first drawn.
    /// </summary>
    void Start()
    {
        ApplyHairColor();
        ApplyEyeColor();
        ApplyHairStyle();
        ApplyFacialHair();
    }
    public void SetSkinTone(int index)
    {
        // Example: with 5 tones, index 9 stores 4 and -1 stores 0. With no palette or no tones,
        // DefaultSkinToneIndex (3) is stored.
        skinToneIndex = NormalizeIndex(index, skinPalette != null ? skinPalette.tones : null, DefaultSkinToneIndex);
        ApplySkinTone();
    }
    public void SetHairColor(int index)
    {
        hairColorIndex = NormalizeIndex(index, hairPalette != null ? hairPalette.colours : null, DefaultHairColorIndex);
        ApplyHairColor();
    }
    public void SetHairStyle(int index)
    {
        // With no styles the index is reset to 0 and any existing hair instance is left in place.
        if (hairStylePalette == null || hairStylePalette.styles == null || hairStylePalette.styles.Length == 0)
        {
            hairStyleIndex = 0;
            return;
        }

        hairStyleIndex = NormalizeIndex(index, hairStylePalette != null ? hairStylePalette.styles : null, DefaultHairStyleIndex);
        ApplyHairStyle();
    }
    public void SetFacialHair(int index)
    {
        facialHairIndex = NormalizeIndex(index, facialHairPalette != null ? facialHairPalette.styles : null, DefaultFacialHairIndex);
        ApplyFacialHair();
    }
    public void SetEyeColor(int index)
    {
        // The count comes from the racial eye library, not eyePalette. When it is 0 the index is
        // forced to 0, so the palette path then uses its first colour.
        int optionCount = RacialEyeLibrary.OptionCount(race);
        eyeColorIndex = optionCount <= 0 ? 0 : Mathf.Clamp(index, 0, optionCount - 1);
        ApplyEyeColor();
    }
    public void SetBodyScale(float value)
    {
        // Example: a stored 1.03 makes bodyScaleRoot's localScale (1.03, 1.03, 1.03); with no root
        // only the value is kept.
        bodyScale = NormalizeBodyScale(value);
        if (bodyScaleRoot != null)
            bodyScaleRoot.localScale = Vector3.one * bodyScale;
    }
    public void SetDemonkinAppearance(int raceIndex, int demonSkin, int hornStyle, int layout)
    {
        int newRace = raceIndex;
        int newSkin = demonSkin;
        int newHornStyle = hornStyle;
        int newLayout = layout;
        // If sanitising fails, all four values fall back to 0 together, so a partly valid
        // combination is never stored.
        if (!quaviNix.DemonkinAppearanceRules.TrySanitize(ref newRace, ref newSkin, ref newHornStyle, ref newLayout))
        {
            newRace = 0;
            newSkin = 0;
            newHornStyle = 0;
            newLayout = 0;
        }

        // Compared before the fields are overwritten, so it tells whether anything actually
        // differs from the current state.
        bool changed = race != newRace || demonSkinIndex != newSkin || hornStyleIndex != newHornStyle || hornLayout != newLayout;
        race = newRace;
        demonSkinIndex = newSkin;
        hornStyleIndex = newHornStyle;
        hornLayout = newLayout;

        // Horned races always go through ApplyHorns, which returns early when the shown horns
        // already match. An unchanged, hornless race only clears horns and leaves skin materials
        // as they are.
        if (changed || quaviNix.DemonkinAppearanceRules.IsHorned(race))
        {
            ApplySkinTone();
            ApplyHorns();
        }
        else
        {
            ClearHorns();
        }
        // Always rerun, because facial hair depends on race: race 2 removes it.
        ApplyFacialHair();
    }
    /// <summary>
    /// Race 2 is the dragon path in ApplySkinTone and the one that uses dragon materials when
    /// armour is taken off.
    /// </summary>
    public bool KeepsAuthoredSkinColor => race == 2;
    private bool SwapsSkinUnderArmour => KeepsAuthoredSkinColor || RacialSkinLibrary.UsesPaintedHumanoidSkin(race, demonSkinIndex);
    public static float NormalizeBodyScale(float value) => quaviNix.PlayerAppearanceDefaults.NormalizeBodyScale(value);
    /// <summary>
    /// Returns fallback only for a null or empty array; otherwise value is clamped into [0,
    /// Length-1].
    /// </summary>
    private static int NormalizeIndex<T>(int value, T[] entries, int fallback)
    {
        return entries == null || entries.Length == 0 ? fallback : Mathf.Clamp(value, 0, entries.Length - 1);
    }
    /// <summary>
    /// Precedence: race 2 takes the dragon library, then any painted set, then race 1 takes the
    /// demon tint, and only after that the palette tone.
    /// </summary>
    public void ApplySkinTone()
    {
        if (race == 2) { ApplyDragonSkin(); return; }
        // Sets with their own painted skin render authored.
        if (RacialSkinLibrary.UsesPaintedHumanoidSkin(race, demonSkinIndex))
        {
            ApplyPaintedHumanoidSkin();
            return;
        }
        if (race == 1) { ApplyDemonSkinTint(); return; }
        // Undoes any earlier dragon or painted swap so the palette writes land on the authored
        // materials.
        RestoreOriginalSkinMaterials();
        if (skinPalette == null || skinPalette.tones == null || skinPalette.tones.Length == 0) return;
        // Re-clamped here because the serialized field or a later palette edit may hold an
        // out-of-range index.
        skinToneIndex = Mathf.Clamp(skinToneIndex, 0, skinPalette.tones.Length - 1);
        CanonicalSkinPalette.SkinTone tone = skinPalette.tones[skinToneIndex];
        Color skinColor = tone.skinColor;
        CurrentSkinColor = skinColor;

        foreach (SkinSlot slot in skinSlots)
        {
            if (slot == null || slot.renderer == null) continue;
            if (slot.materialIndex < 0 || slot.materialIndex >= slot.renderer.sharedMaterials.Length) continue;
            Material preparedMaterial = GetPreparedSkinMaterial(tone, slot.materialSource);
            if (preparedMaterial != null)
            {
                Material[] materials = slot.renderer.sharedMaterials;
                // The sharedMaterials getter returns a new array, so the edited copy has to be
                // assigned back. Skipping the assignment when nothing differs avoids a needless
                // renderer update.
                if (materials[slot.materialIndex] != preparedMaterial)
                {
                    materials[slot.materialIndex] = preparedMaterial;
                    slot.renderer.sharedMaterials = materials;
                }
                // A prepared material already carries the skin colour, so any leftover tint block
                // on that slot is cleared rather than tinting it twice.
                slot.renderer.SetPropertyBlock(null, slot.materialIndex);
            }
            else
            {
                // TintOnly slots keep their material and get the colour only through a per-slot
                // block; Get first keeps any other values already in the block.
                MaterialPropertyBlock block = new MaterialPropertyBlock();
                slot.renderer.GetPropertyBlock(block, slot.materialIndex);
                block.SetColor(BaseColor, skinColor);
                slot.renderer.SetPropertyBlock(block, slot.materialIndex);
            }
        }

        SkinToneChanged?.Invoke();
    }
    /// <summary>
    /// Only the two female sources have prepared materials; TintOnly, and any other value, returns
    /// null and falls back to the tint path.
    /// </summary>
    private static Material GetPreparedSkinMaterial(CanonicalSkinPalette.SkinTone tone, SkinSlot.MaterialSource source)
    {
        switch (source)
        {
            case SkinSlot.MaterialSource.FemaleBody:
                return tone.femaleBodyMaterial;
            case SkinSlot.MaterialSource.FemaleHead:
                return tone.femaleHeadMaterial;
            default:
                return null;
        }
    }
    public void ApplyHairColor()
    {
        if (hairPalette == null || hairPalette.colours == null || hairPalette.colours.Length == 0)
            return;

        hairColorIndex = Mathf.Clamp(hairColorIndex, 0, hairPalette.colours.Length - 1);
        CanonicalHairPalette.HairColour colour = hairPalette.colours[hairColorIndex];
        CurrentHairColor = colour.color;

        // The true argument includes inactive children, so hidden hair still gets the colour when
        // it is shown later.
        HairColourRenderer[] renderers = GetComponentsInChildren<HairColourRenderer>(true);
        foreach (HairColourRenderer renderer in renderers)
            renderer.ApplyColor(CurrentHairColor);

        // Eyebrows and lashes match the chosen hair rather than the separate facial-hair palette.
        ApplyBrowAndLashColor(CurrentHairColor);
        HairColorChanged?.Invoke();
    }
    /// <summary>
    /// Brow renderers must be named exactly "Eyebrows". Lash renderers are matched by "Eyelash" or
    /// "Lashes" anywhere in the name, ignoring case. Within them only material slots whose material
    /// name contains "Hair" are tinted.
    /// </summary>
    private void ApplyBrowAndLashColor(Color hairColor)
    {
        // Created lazily and reused for every slot; the Clear before each Get stops values from a
        // previous renderer carrying over.
        if (facialHairBlock == null) facialHairBlock = new MaterialPropertyBlock();
        // Lashes are 35% of the way to black. Example: hair (1.0, 0.8, 0.6) gives lashes (0.65,
        // 0.52, 0.39).
        Color lash = Color.Lerp(hairColor, Color.black, 0.35f);
        foreach (Renderer r in GetComponentsInChildren<Renderer>(true))
        {
            // Renderers with their own HairColourRenderer were already coloured by ApplyHairColor
            // and are skipped.
            if (r == null || r.GetComponent<HairColourRenderer>() != null) continue;
            bool brow = r.name == "Eyebrows";
            bool lashes = r.name.IndexOf("Eyelash", StringComparison.OrdinalIgnoreCase) >= 0 || r.name.IndexOf("Lashes", StringComparison.OrdinalIgnoreCase) >= 0;
            if (!brow && !lashes) continue;
            Color color = lashes ? lash : hairColor;
            Material[] materials = r.sharedMaterials;
            for (int i = 0; i < materials.Length; ++i)
            {
                Material material = materials[i];
                if (material == null || material.name.IndexOf("Hair", StringComparison.OrdinalIgnoreCase) < 0) continue;
                facialHairBlock.Clear();
                r.GetPropertyBlock(facialHairBlock, i);
                facialHairBlock.SetColor(FacialHairBaseColor, color);
                r.SetPropertyBlock(facialHairBlock, i);
            }
        }
    }
    public void ApplyHairStyle()
    {
        if (hairStylePalette == null || hairStylePalette.styles == null || hairStylePalette.styles.Length == 0)
            return;

        hairStyleIndex = Mathf.Clamp(hairStyleIndex, 0, hairStylePalette.styles.Length - 1);
        CanonicalHairAttachment prefab = hairStylePalette.styles[hairStyleIndex].wearablePrefab;
        // The same prefab with a live instance only recolours. Otherwise the old instance is
        // destroyed and both tracking fields are cleared before any new spawn, so a failed spawn
        // leaves no hair and no stale reference.
        GameObject prefabObject = prefab != null ? prefab.gameObject : null; if (currentHairStyleInstance != null && currentHairStylePrefab == prefabObject) { ApplyHairColor(); return; } if (currentHairStyleInstance != null) Destroy(currentHairStyleInstance); currentHairStyleInstance = null; currentHairStylePrefab = null;
        // A null prefab at the chosen index means "no hair": the old instance is gone and nothing
        // replaces it.
        if (prefab == null || hairAttachmentSearchRoot == null) return;

        CanonicalHairAttachment instance = Instantiate(prefab);
        GameObject instanceObject = instance.gameObject;
        // If attaching fails the new copy is destroyed at once and tracking stays null, so the
        // next call tries again instead of taking the early return.
        if (!instance.AttachTo(hairAttachmentSearchRoot)) { Destroy(instanceObject); return; }
        currentHairStyleInstance = instanceObject; currentHairStylePrefab = prefabObject;
        ApplyHairColor();
    }

    public void ApplyFacialHair()
    {
        // Race 2 never shows facial hair. Outside play mode Destroy is not allowed, so
        // DestroyImmediate is used there.
        if (race == 2)
        {
            if (currentFacialHairInstance != null)
            {
                if (Application.isPlaying) Destroy(currentFacialHairInstance); else DestroyImmediate(currentFacialHairInstance);
            }
            currentFacialHairInstance = null; currentFacialHairPrefab = null;
            return;
        }
        if (facialHairPalette == null || facialHairPalette.styles == null || facialHairPalette.styles.Length == 0)
            return;

        facialHairIndex = Mathf.Clamp(facialHairIndex, 0, facialHairPalette.styles.Length - 1);
        CanonicalHairAttachment prefab = facialHairPalette.styles[facialHairIndex].wearablePrefab;
        // Same swap rule as hair style: reuse the matching instance, otherwise destroy it and
        // reset tracking first. Both attachment kinds search under hairAttachmentSearchRoot.
        GameObject prefabObject = prefab != null ? prefab.gameObject : null; if (currentFacialHairInstance != null && currentFacialHairPrefab == prefabObject) { ApplyHairColor(); return; } if (currentFacialHairInstance != null) Destroy(currentFacialHairInstance); currentFacialHairInstance = null; currentFacialHairPrefab = null;
        if (prefab == null || hairAttachmentSearchRoot == null) return;

        CanonicalHairAttachment instance = Instantiate(prefab);
        GameObject instanceObject = instance.gameObject;
        if (!instance.AttachTo(hairAttachmentSearchRoot)) { Destroy(instanceObject); return; }
        currentFacialHairInstance = instanceObject; currentFacialHairPrefab = prefabObject;
        ApplyHairColor();
    }
    public void ApplyEyeColor()
    {
        int optionCount = RacialEyeLibrary.OptionCount(race);
        // Clamped against the racial option count, not against eyePalette; the palette branch
        // clamps again against its own length.
        eyeColorIndex = optionCount <= 0 ? 0 : Mathf.Clamp(eyeColorIndex, 0, optionCount - 1);

        Material racialEye;
        // A racial material, when the library has one, takes priority over the palette texture.
        bool hasRacialEye = RacialEyeLibrary.TryGetMaterial(race, eyeColorIndex, out racialEye);

        if (!hasRacialEye)
        {
            if (eyePalette == null || eyePalette.colours == null || eyePalette.colours.Length == 0)
                return;

            int clampedIndex = Mathf.Clamp(eyeColorIndex, 0, eyePalette.colours.Length - 1);
            CanonicalEyePalette.EyeColour colour = eyePalette.colours[clampedIndex];

            // CurrentEyeTexture is updated only on the palette path; after a racial eye it keeps
            // whatever texture it held before.
            CurrentEyeTexture = colour.eyeTexture;
            if (CurrentEyeTexture == null) return;
        }

        EyeColourRenderer[] eyeRenderers = GetComponentsInChildren<EyeColourRenderer>(true);
        foreach (EyeColourRenderer renderer in eyeRenderers)
        {
            if (hasRacialEye)
            {
                renderer.ApplyMaterial(racialEye);
            }
            else
            {
                // Restoring first undoes an earlier racial material swap, so the texture goes onto
                // the renderer's own materials.
                renderer.RestoreSharedMaterials();
                renderer.ApplyTexture(CurrentEyeTexture);
            }
        }

        // Renderers named "Eyes" without an EyeColourRenderer are handled
        // separately: a racial override replaces every material on them;
        // otherwise the captured defaults are restored and the eye texture
        // is set on each material slot.
        ApplyFemaleEyeMaterials(hasRacialEye, racialEye);

        EyeColorChanged?.Invoke();
    }
    /// <summary>
    /// Applies to renderers named exactly "Eyes" that have no EyeColourRenderer component.
    /// </summary>
    private void ApplyFemaleEyeMaterials(bool useRacialEye, Material racialEye)
    {
        Renderer[] renderers = GetComponentsInChildren<Renderer>(true);
        foreach (Renderer r in renderers)
        {
            if (r == null || r.GetComponent<EyeColourRenderer>() != null) continue;
            if (r.name != "Eyes") continue;

            // The first array seen for each renderer is kept for good. Because capture comes
            // before any swap, the stored defaults are what the renderer had before this method
            // first changed it.
            if (!femaleEyeMaterials.ContainsKey(r))
                femaleEyeMaterials[r] = (Material[])r.sharedMaterials.Clone();

            if (useRacialEye)
            {
                Material[] mats = r.sharedMaterials;
                for (int i = 0; i < mats.Length; ++i) mats[i] = racialEye;
                r.sharedMaterials = mats;
                // Blocks are cleared per slot so an earlier _BaseMap texture override doesn't hide
                // the racial material.
                for (int i = 0; i < mats.Length; ++i) r.SetPropertyBlock(null, i);
            }
            else
            {
                Material[] defaults;
                if (femaleEyeMaterials.TryGetValue(r, out defaults) && defaults != null)
                    r.sharedMaterials = defaults;
                // With no texture the defaults are still restored, but no texture block is
                // written.
                if (CurrentEyeTexture == null) continue;
                for (int i = 0; i < r.sharedMaterials.Length; ++i)
                {
                    MaterialPropertyBlock block = new MaterialPropertyBlock();
                    r.GetPropertyBlock(block, i);
                    block.SetTexture(EyeBaseMap, CurrentEyeTexture);
                    r.SetPropertyBlock(block, i);
                }
            }
        }
    }
    /// <summary>
    /// Clone keeps the cached arrays apart from any array edited later and assigned back to a
    /// renderer.
    /// </summary>
    private void CacheOriginalSkinMaterials()
    {
        if (skinSlots == null)
            return;

        originalSkinMaterials = new Material[skinSlots.Length][];
        for (int i = 0; i < skinSlots.Length; ++i)
        {
            SkinSlot slot = skinSlots[i];
            if (slot == null || slot.renderer == null)
                continue;

            originalSkinMaterials[i] = (Material[])slot.renderer.sharedMaterials.Clone();
        }
    }
    private void RestoreOriginalSkinMaterials()
    {
        // Caches on demand, so a restore that runs before Awake still has an array to compare
        // against.
        if (originalSkinMaterials == null)
            CacheOriginalSkinMaterials();

        if (skinSlots == null || originalSkinMaterials == null)
            return;

        for (int i = 0; i < skinSlots.Length; ++i)
        {
            SkinSlot slot = skinSlots[i];
            if (slot == null || slot.renderer == null || i >= originalSkinMaterials.Length)
                continue;

            Material[] original = originalSkinMaterials[i];
            if (original == null || slot.materialIndex < 0 || slot.materialIndex >= original.Length)
                continue;

            // Only the entry at materialIndex is compared. If it matches, the renderer is left as
            // it is; otherwise the whole cached array is put back.
            if (slot.renderer.sharedMaterials[slot.materialIndex] != original[slot.materialIndex])
                slot.renderer.sharedMaterials = original;
        }
    }

    // Dragon skin comes from its own material library rather than being
    // borrowed from another race.
    private void ApplyDragonSkin()
    {
        if (originalSkinMaterials == null) CacheOriginalSkinMaterials();
        if (skinSlots == null) return;
        // The dragon material is chosen per slot from demonSkinIndex and the slot's
        // MaterialSource. A slot with no library material keeps what it has.
        DragonkinSkinLibrary.EnsureLoaded();
        for (int i = 0; i < skinSlots.Length; ++i)
        {
            SkinSlot slot = skinSlots[i];
            if (slot == null || slot.renderer == null) continue;
            if (slot.materialIndex < 0 || slot.materialIndex >= slot.renderer.sharedMaterials.Length) continue;
            Material material = DragonkinSkinLibrary.MaterialFor(demonSkinIndex, slot.materialSource);
            if (material == null) continue;
            Material[] materials = slot.renderer.sharedMaterials;
            bool changed = false;
            for (int m = 0; m < materials.Length; ++m)
            {
                Material current = materials[m];
                bool underlayer = current != null && current.name.IndexOf("Underlayer", StringComparison.OrdinalIgnoreCase) >= 0;
                // Besides the skin slot itself, any material whose current name contains
                // "Underlayer" is also turned into dragon skin.
                if ((m == slot.materialIndex || underlayer) && current != material) { materials[m] = material; changed = true; }
            }
            if (changed) slot.renderer.sharedMaterials = materials;
            // All property blocks on the renderer are cleared so no palette or demon tint stays on
            // the dragon material.
            for (int m = 0; m < materials.Length; ++m) slot.renderer.SetPropertyBlock(null, m);
        }
        SkinToneChanged?.Invoke();
    }

    // Switches a single renderer between the dragon skin and the
    // coverage-aware restore state as armour goes on and comes off.
    public void SetDragonkinArmourCoverage(Renderer renderer, bool covered)
    {
        // Every painted set follows the same rule as dragon: while armour
        // covers skin, the original underlayer materials are restored; when
        // exposed the set's own painted skin shows.
        if (!SwapsSkinUnderArmour || renderer == null || skinSlots == null) return;
        // Only races that swap skin under armour get past the first guard: race 2, or a painted
        // set for the current race and demon skin.
        if (originalSkinMaterials == null) CacheOriginalSkinMaterials();
        // Exposed skin shows the race's own skin again for this renderer only: dragon materials
        // for race 2, painted set materials otherwise.
        if (!covered) { if (KeepsAuthoredSkinColor) ApplyDragonMaterials(renderer); else ApplyPaintedMaterials(renderer); return; }

        for (int i = 0; i < skinSlots.Length; ++i)
        {
            SkinSlot slot = skinSlots[i];
            if (slot == null || slot.renderer != renderer) continue;
            if (i >= originalSkinMaterials.Length || originalSkinMaterials[i] == null) continue;
            Material[] materials = slot.renderer.sharedMaterials;
            Material[] original = originalSkinMaterials[i];
            bool changed = false;
            // Example: original [Skin, ArmUnderlayer, Cloth] on a 3-slot renderer puts back only
            // index 1. Indices past the shorter of the two arrays are ignored.
            int limit = Math.Min(materials.Length, original.Length);
            for (int m = 0; m < limit; ++m)
            {
                Material o = original[m];
                if (o == null || o.name.IndexOf("Underlayer", StringComparison.OrdinalIgnoreCase) < 0) continue;
                if (materials[m] != o) { materials[m] = o; changed = true; }
            }
            if (changed) slot.renderer.sharedMaterials = materials;
        }
    }
    private void ApplyDragonMaterials(Renderer renderer)
    {
        DragonkinSkinLibrary.EnsureLoaded();
        for (int i = 0; i < skinSlots.Length; ++i)
        {
            SkinSlot slot = skinSlots[i];
            if (slot == null || slot.renderer != renderer) continue;
            if (slot.materialIndex < 0 || slot.materialIndex >= slot.renderer.sharedMaterials.Length) continue;
            Material material = DragonkinSkinLibrary.MaterialFor(demonSkinIndex, slot.materialSource);
            if (material == null) continue;
            Material[] materials = slot.renderer.sharedMaterials;
            bool changed = false;
            for (int m = 0; m < materials.Length; ++m)
            {
                Material current = materials[m];
                bool underlayer = current != null && current.name.IndexOf("Underlayer", StringComparison.OrdinalIgnoreCase) >= 0;
                // Also matches indices whose cached original was an underlayer, so a slot replaced
                // earlier is still switched even though its current name no longer contains
                // "Underlayer".
                bool wasUnderlayer = originalSkinMaterials != null && i < originalSkinMaterials.Length && originalSkinMaterials[i] != null && m < originalSkinMaterials[i].Length
                    && originalSkinMaterials[i][m] != null && originalSkinMaterials[i][m].name.IndexOf("Underlayer", StringComparison.OrdinalIgnoreCase) >= 0;
                if ((m == slot.materialIndex || underlayer || wasUnderlayer) && current != material) { materials[m] = material; changed = true; }
            }
            if (changed) slot.renderer.sharedMaterials = materials;
        }
    }

    // Outworlders keep every material the artwork set painted; with no dye
    // to apply, the tint and property blocks are cleared outright so the set
    // reads as authored.
    private void ApplyPaintedHumanoidSkin()
    {
        // Restoring first means the set is laid over authored materials, not over dragon or tinted
        // ones. The null argument applies it to every slot.
        RestoreOriginalSkinMaterials();
        ApplyPaintedMaterials(null);
        CurrentSkinColor = Color.white;
        SkinToneChanged?.Invoke();
    }

    // Skin slots take the set's painted skin material. On "arm" meshes the
    // originally underlayer materials take the set skin as well.
    private void ApplyPaintedMaterials(Renderer only)
    {
        if (originalSkinMaterials == null) CacheOriginalSkinMaterials();
        if (skinSlots == null) return;
        for (int i = 0; i < skinSlots.Length; ++i)
        {
            SkinSlot slot = skinSlots[i];
            if (slot == null || slot.renderer == null) continue;
            // A non-null argument restricts the pass to that one renderer, as
            // SetDragonkinArmourCoverage uses it.
            if (only != null && slot.renderer != only) continue;
            if (slot.materialIndex < 0 || slot.materialIndex >= slot.renderer.sharedMaterials.Length) continue;
            Material set = RacialSkinLibrary.MaterialFor(race, demonSkinIndex, slot.materialSource);
            if (set == null) continue;
            Material[] materials = slot.renderer.sharedMaterials;
            Material[] original = originalSkinMaterials != null && i < originalSkinMaterials.Length ? originalSkinMaterials[i] : null;
            // Renderers are treated as arms when their name contains "Arm", ignoring case. Only
            // those also swap their originally underlayer slots; other renderers change just
            // materialIndex.
            bool isArm = slot.renderer.name.IndexOf("Arm", StringComparison.OrdinalIgnoreCase) >= 0;
            bool changed = false;
            for (int m = 0; m < materials.Length; ++m)
            {
                bool isArmArmour = isArm && original != null && m < original.Length && original[m] != null
                    && original[m].name.IndexOf("Underlayer", StringComparison.OrdinalIgnoreCase) >= 0;
                if (m != slot.materialIndex && !isArmArmour) continue;
                if (materials[m] != set) { materials[m] = set; changed = true; }
            }
            if (changed) slot.renderer.sharedMaterials = materials;
            // All blocks are cleared so the painted set shows with no tint left from an earlier
            // skin path.
            for (int m = 0; m < materials.Length; ++m) slot.renderer.SetPropertyBlock(null, m);
        }
    }

    // Demonkin have their own painted body textures, so the slider instead
    // recolours those bodies — restoring the originals first means the
    // slider never compounds onto an already-tinted shared material.
    private void ApplyDemonSkinTint()
    {
        if (originalSkinMaterials == null) CacheOriginalSkinMaterials();
        if (skinSlots == null || originalSkinMaterials == null) return;

        // The colour comes from the preset at demonSkinIndex; skinToneIndex is not used on this
        // path.
        Color tint = DemonkinSkinPresets.ColorAt(demonSkinIndex);
        CurrentSkinColor = tint;
        for (int i = 0; i < skinSlots.Length; ++i)
        {
            SkinSlot slot = skinSlots[i];
            if (slot == null || slot.renderer == null) continue;
            if (i >= originalSkinMaterials.Length || originalSkinMaterials[i] == null) continue;
            if (slot.materialIndex < 0 || slot.materialIndex >= originalSkinMaterials[i].Length) continue;

            Material[] original = originalSkinMaterials[i];
            // Same partial check as RestoreOriginalSkinMaterials: the whole array is put back only
            // when the skin slot differs.
            if (slot.renderer.sharedMaterials[slot.materialIndex] != original[slot.materialIndex])
                slot.renderer.sharedMaterials = original;

            MaterialPropertyBlock block = new MaterialPropertyBlock();
            slot.renderer.GetPropertyBlock(block, slot.materialIndex);
            block.SetColor(BaseColor, tint);
            slot.renderer.SetPropertyBlock(block, slot.materialIndex);
        }

        SkinToneChanged?.Invoke();
    }
    // --- Demonkin horns ---------------------------------------------------

    private GameObject[] hornInstances = Array.Empty<GameObject>();
    /// <summary>
    /// int.MinValue marks "nothing shown", so the first ApplyHorns never matches a real style and
    /// always builds.
    /// </summary>
    private int shownHornStyle = int.MinValue;
    private int shownHornLayout = int.MinValue;

    private void ApplyHorns()
    {
        if (!quaviNix.DemonkinAppearanceRules.IsHorned(race)) { ClearHorns(); return; }

        quaviNix.Player player = GetComponent<quaviNix.Player>();
        // Gender is read from the Player component; with no Player it counts as not female.
        bool female = player != null && player.gender == 1;

        DemonkinHornLibrary.EnsureLoaded();
        if (DemonkinHornLibrary.StyleCount == 0) { ClearHorns(); return; }
        int style = Mathf.Clamp(hornStyleIndex, 0, DemonkinHornLibrary.StyleCount - 1);
        int layout = hornLayout;

        // Rebuilds only when style, layout or gender changed, or nothing is visible, so repeat
        // calls from SetDemonkinAppearance don't respawn horns.
        if (hornsVisible && shownHornStyle == style && shownHornLayout == layout && shownHornFemale == female)
            return;
        ClearHorns();

        DemonkinHornFit fit = DemonkinHornLibrary.GetStyle(style);
        HornFittingAsset fitting = HornFittingLibrary.Asset;
        Transform head = FindBone(hairAttachmentSearchRoot != null ? hairAttachmentSearchRoot : transform, "Head");
        // Returns with horns already cleared when the fit, the fitting asset or a "Head" bone is
        // missing.
        if (fit == null || fitting == null || head == null) return;

        List<GameObject> spawned = new List<GameObject>(2);
        HornFittingLibrary.Attach(head, fitting.ForGender(female), style, layout, fit, spawned);
        hornInstances = spawned.ToArray();
        shownHornStyle = style; shownHornLayout = layout; shownHornFemale = female;
        // If Attach spawned nothing, hornsVisible stays false, so the next call tries again
        // instead of taking the early return.
        hornsVisible = hornInstances.Length != 0;
    }

    private bool shownHornFemale;
    private bool hornsVisible;
    MaterialPropertyBlock facialHairBlock;

    private static Transform FindBone(Transform root, string boneName)
    {
        // Includes inactive transforms and the root itself, and returns the first one named
        // exactly as given.
        Transform[] all = root.GetComponentsInChildren<Transform>(true);
        for (int i = 0; i < all.Length; ++i)
            if (all[i].name == boneName) return all[i];
        return null;
    }

    private void ClearHorns()
    {
        for (int i = 0; i < hornInstances.Length; ++i)
        {
            if (hornInstances[i] == null) continue;
            // Destroy is not allowed outside play mode, hence DestroyImmediate there.
            if (Application.isPlaying) Destroy(hornInstances[i]); else DestroyImmediate(hornInstances[i]);
        }
        hornInstances = Array.Empty<GameObject>();
        // Setting hornsVisible to false is enough to make the next ApplyHorns rebuild, whatever
        // the stored style and layout.
        hornsVisible = false;
        shownHornStyle = int.MinValue;
    }
    /// <summary>
    /// A renderer plus one index in its material array. Slots with a null renderer or an
    /// out-of-range index are skipped by every skin path.
    /// </summary>
    [Serializable]
    public class SkinSlot
    {
        public SkinnedMeshRenderer renderer;
        public int materialIndex;
        [Tooltip("Use a prepared palette material instead of a runtime tint when the source texture is already skin-coloured.")]
        public MaterialSource materialSource;
        /// <summary>
        /// TintOnly colours through a property block. The two female sources pick prepared palette
        /// materials and are also passed to the dragon and painted libraries to choose per-slot
        /// materials.
        /// </summary>
        public enum MaterialSource
        {
            TintOnly,
            FemaleBody,
            FemaleHead
        }
    }
    /// <summary>
    /// Per-renderer default eye materials, filled on first sight by ApplyFemaleEyeMaterials and
    /// never cleared.
    /// </summary>
    private readonly Dictionary<Renderer, Material[]> femaleEyeMaterials = new Dictionary<Renderer, Material[]>();
}
