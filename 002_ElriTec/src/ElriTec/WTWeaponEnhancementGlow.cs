/*
 * Turns an item's enhancement level and category into glow settings, and builds emissive shell
 * child objects over each mesh renderer of an equipped model. The profile asset is loaded from
 * Resources once, falling back to a fresh instance with the in-code defaults. It maps levels +1 to
 * +9 onto nine entries and then scales them by slot. Before the first scene loads, the static
 * class hooks PlayerEquipment's delegate. Each Apply removes old shells, checks the peer rule
 * shared with WTEquipmentRaritySparks, then overlays every eligible renderer. Shell materials sit
 * in a static cache keyed by level, slot, axis and source material, and a one-time warning flag is
 * shared by all calls.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;
using quaviNix;
using Mirror;

namespace ElriTec
{
    /// <summary>
    /// Glow values per enhancement level, with per-slot scaling for shields
    /// and armour.
    /// </summary>
    [CreateAssetMenu(fileName = "WTWeaponEnhancementGlowProfile", menuName = "Wandering Tales/Weapon Enhancement Glow Profile")]
    public sealed class WTWeaponEnhancementGlowProfile : ScriptableObject
    {
        /// <summary>
        /// Path under a Resources folder that Shared loads from; with no asset there, the in-code
        /// defaults below are used.
        /// </summary>
        public const string ResourcePath = "Items/Equipment/WTWeaponEnhancementGlowProfile";

        static readonly Color Silver = new Color(0.80f, 0.88f, 1.00f, 1f);
        static readonly Color SilverWhite = new Color(0.95f, 0.97f, 1.00f, 1f);
        static readonly Color Gold = new Color(1.00f, 0.74f, 0.32f, 1f);
        static readonly Color GoldHighlight = new Color(1.00f, 0.95f, 0.82f, 1f);

        /// <summary>
        /// Held for the domain's lifetime; Unity's overloaded null check also treats a destroyed
        /// asset as null, so Shared loads it again.
        /// </summary>
        static WTWeaponEnhancementGlowProfile shared;
        public static WTWeaponEnhancementGlowProfile Shared
        {
            get
            {
                if (shared == null) shared = Resources.Load<WTWeaponEnhancementGlowProfile>(ResourcePath);
                // With no asset found, a runtime instance is created, so callers still get a
                // profile carrying the field defaults.
                if (shared == null) shared = CreateInstance<WTWeaponEnhancementGlowProfile>();
                return shared;
            }
        }

        /// <summary>
        /// Indexed by enhancement level minus one: entry 0 is +1 and entry 8 is +9. TryGet clamps
        /// levels to 9 and reuses the last entry when the array is shorter. It also overwrites each
        /// entry's tier with TierFor, so only the position decides the tier.
        /// </summary>
        public WTWeaponGlowTierSettings[] levels = new WTWeaponGlowTierSettings[]
        {
            // +1–+3 · Pearl — cool silver.
            WTWeaponGlowTierSettings.Make(WTWeaponGlowTier.Pearl, Silver, Silver, SilverWhite, 0.75f, 2.05f, 0.06f, 0.12f, 0.22f, 0.24f),
            WTWeaponGlowTierSettings.Make(WTWeaponGlowTier.Pearl, Silver, SilverWhite, SilverWhite, 1.05f, 1.90f, 0.09f, 0.15f, 0.30f, 0.26f),
            WTWeaponGlowTierSettings.Make(WTWeaponGlowTier.Pearl, Silver, SilverWhite, SilverWhite, 1.40f, 1.78f, 0.12f, 0.17f, 0.38f, 0.28f),

            // +4–+6 · Sapphire — blue surface.
            WTWeaponGlowTierSettings.Make(WTWeaponGlowTier.Sapphire, new Color(0.30f, 0.52f, 1.00f, 1f), new Color(0.55f, 0.72f, 1.00f, 1f),
                new Color(0.75f, 0.88f, 1.00f, 1f), 1.45f, 1.70f, 0.12f, 0.18f, 0.42f, 0.29f),
            WTWeaponGlowTierSettings.Make(WTWeaponGlowTier.Sapphire, new Color(0.20f, 0.44f, 1.00f, 1f), new Color(0.42f, 0.64f, 1.00f, 1f),
                new Color(0.70f, 0.85f, 1.00f, 1f), 1.70f, 1.55f, 0.15f, 0.19f, 0.46f, 0.30f),
            WTWeaponGlowTierSettings.Make(WTWeaponGlowTier.Sapphire, new Color(0.10f, 0.36f, 1.00f, 1f), new Color(0.30f, 0.58f, 1.00f, 1f),
                new Color(0.62f, 0.82f, 1.00f, 1f), 2.05f, 1.42f, 0.19f, 0.20f, 0.50f, 0.31f),

            // +7–+8 · Radiant Gold.
            WTWeaponGlowTierSettings.Make(WTWeaponGlowTier.Radiant, new Color(1.00f, 0.80f, 0.46f, 1f), new Color(1.00f, 0.90f, 0.70f, 1f),
                GoldHighlight, 1.60f, 1.50f, 0.12f, 0.22f, 0.54f, 0.32f),
            WTWeaponGlowTierSettings.Make(WTWeaponGlowTier.Radiant, new Color(1.00f, 0.77f, 0.38f, 1f), new Color(1.00f, 0.87f, 0.60f, 1f),
                GoldHighlight, 1.75f, 1.42f, 0.13f, 0.24f, 0.58f, 0.34f),

            // +9 · Prestige Gold.
            WTWeaponGlowTierSettings.Make(WTWeaponGlowTier.Prestige, Gold, new Color(1.00f, 0.84f, 0.52f, 1f),
                GoldHighlight, 1.90f, 1.35f, 0.14f, 0.26f, 0.64f, 0.36f),
        };

        // Slot scaling multiplies each per-weapon tier, so a retune of the
        // weapon tiers carries over to every slot.
        [Header("Slot scaling (multiplies the weapon values)")]
        public float shieldIntensity = 0.80f;
        public float shieldFill = 0.70f;
        public float armourIntensity = 0.72f;
        public float armourFill = 0.85f;
        /// <summary>
        /// Caps armour fill after scaling: a weapon fill of 0.30 becomes 0.30 × 0.85 = 0.255, then
        /// is cut to 0.17.
        /// </summary>
        [Range(0f, 1f)] public float armourMaxFill = 0.17f;
        public float armourShimmer = 0.90f;

        [Header("Motion")]
        public float flowScale = 4.5f;
        public float flowSpeed = 0.30f;
        public float shimmerBandsPerMetre = 1.10f;
        [Range(0.02f, 0.5f)] public float shimmerWidth = 0.14f;
        [Range(0f, 1f)] public float dullResponse = 0.4f;

        /// <summary>
        /// The tier for an enhancement level:
        /// +1–+3 Pearl, +4–+6 Sapphire, +7–+8 Radiant Gold, +9 Prestige.
        /// Levels above +9 still read as Prestige.
        /// </summary>
        public static WTWeaponGlowTier TierFor(int upgradeLevel)
        {
            // Zero and negative levels get no glow; TryGet relies on this None result to return
            // false. Example: 5 falls through to Sapphire.
            if (upgradeLevel <= 0) return WTWeaponGlowTier.None;
            if (upgradeLevel <= 3) return WTWeaponGlowTier.Pearl;
            if (upgradeLevel <= 6) return WTWeaponGlowTier.Sapphire;
            if (upgradeLevel <= 8) return WTWeaponGlowTier.Radiant;
            return WTWeaponGlowTier.Prestige;
        }

        /// <summary>
        /// Prefix-based, so variant categories such as "Shield (Bow)" or
        /// "Armor, Heavy" keep their slot.
        /// </summary>
        public static WTEnhancementGlowSlot SlotFor(string category)
        {
            // A null or empty category counts as a weapon, and so does any category starting with
            // "Weapon". Every other unmatched prefix falls to Armour. StartsWith(string) is
            // case-sensitive, so "shield" lands on Armour.
            if (string.IsNullOrEmpty(category) || category.StartsWith("Weapon")) return WTEnhancementGlowSlot.Weapon;
            if (category.StartsWith("Shield")) return WTEnhancementGlowSlot.Shield;
            return WTEnhancementGlowSlot.Armour;
        }

        public bool TryGet(int upgradeLevel, out WTWeaponGlowTierSettings settings)
        {
            // Clamping keeps levels above +9 on the Prestige entry; for example, +12 reads
            // levels[8].
            int level = Mathf.Clamp(upgradeLevel, 0, 9);
            var tier = TierFor(level);
            if (tier == WTWeaponGlowTier.None) { settings = default; return false; }
            // A null or empty levels array means no glow at any level.
            if (levels == null || levels.Length == 0) { settings = default; return false; }
            // Levels 1 to 9 map to indices 0 to 8. With only 4 entries, level 7 gives Min(7, 4) -
            // 1 = 3, the last entry.
            settings = levels[Mathf.Min(level, levels.Length) - 1];
            // The tier comes from the level and not from the entry, so a reordered or shortened
            // array still reports the tier for that level.
            settings.tier = tier;
            return true;
        }

        /// <summary>
        /// The Weapon slot returns the base entry unscaled. Shield and Armour multiply it; for
        /// example, an intensity of 2.0 becomes 1.6 on a shield and 1.44 on armour.
        /// </summary>
        public bool TryGet(int upgradeLevel, WTEnhancementGlowSlot slot, out WTWeaponGlowTierSettings settings)
        {
            if (!TryGet(upgradeLevel, out settings)) return false;

            // Scale values only; colours are shared across slots.
            if (slot == WTEnhancementGlowSlot.Shield)
            {
                settings.intensity *= shieldIntensity;
                settings.fill *= shieldFill;
                settings.accentIntensity *= shieldIntensity;
            }
            else if (slot == WTEnhancementGlowSlot.Armour)
            {
                settings.intensity *= armourIntensity;
                settings.fill = Mathf.Min(settings.fill * armourFill, armourMaxFill);
                settings.accentIntensity *= armourIntensity;
                // Only armour scales shimmer; shields keep the weapon shimmer.
                settings.shimmerStrength *= armourShimmer;
            }

            return true;
        }
    }

    /// <summary>
    /// Adds and removes the emissive glow shell over an equipped model's
    /// mesh renderers. Shell materials are shared through a bounded cache.
    /// </summary>
    public static class WTWeaponEnhancementGlow
    {
        /// <summary>
        /// Every shell object gets this name. Clear and IsEquipmentSurface recognise shells only by
        /// this exact string, so renaming it leaves existing shells unrecognised.
        /// </summary>
        public const string ChildName = "WT Enhancement Glow";
        /// <summary>
        /// Looked up by name through Shader.Find at runtime. In a player build, the shader must be
        /// included in the build for the lookup to succeed.
        /// </summary>
        public const string ShaderName = "WanderingTales/WeaponEnhancementGlow";

        static readonly int ColorId = Shader.PropertyToID("_Color");
        static readonly int IntensityId = Shader.PropertyToID("_Intensity");
        static readonly int FresnelId = Shader.PropertyToID("_FresnelPower");
        static readonly int FillId = Shader.PropertyToID("_Fill");
        static readonly int EdgeColorId = Shader.PropertyToID("_EdgeColor");
        static readonly int SheenColorId = Shader.PropertyToID("_SheenColor");
        static readonly int AccentColorId = Shader.PropertyToID("_AccentColor");
        static readonly int AccentIntensityId = Shader.PropertyToID("_AccentIntensity");
        static readonly int AccentFresnelId = Shader.PropertyToID("_AccentFresnelPower");
        static readonly int FlowStrengthId = Shader.PropertyToID("_FlowStrength");
        static readonly int FlowScaleId = Shader.PropertyToID("_FlowScale");
        static readonly int FlowSpeedId = Shader.PropertyToID("_FlowSpeed");
        static readonly int ShimmerStrengthId = Shader.PropertyToID("_ShimmerStrength");
        static readonly int ShimmerScaleId = Shader.PropertyToID("_ShimmerScale");
        static readonly int ShimmerSpeedId = Shader.PropertyToID("_ShimmerSpeed");
        static readonly int ShimmerWidthId = Shader.PropertyToID("_ShimmerWidth");
        static readonly int SweepAxisId = Shader.PropertyToID("_SweepAxis");
        static readonly int SweepWorldUpId = Shader.PropertyToID("_SweepWorldUp");
        static readonly int SurfaceMapId = Shader.PropertyToID("_SurfaceMap");
        static readonly int SurfaceTintId = Shader.PropertyToID("_SurfaceTint");
        static readonly int MetallicMapId = Shader.PropertyToID("_MetallicMap");
        static readonly int MetallicId = Shader.PropertyToID("_Metallic");
        static readonly int DullResponseId = Shader.PropertyToID("_DullResponse");

        // Source surface properties.
        static readonly int BaseMapId = Shader.PropertyToID("_BaseMap");
        static readonly int MainTexId = Shader.PropertyToID("_MainTex");
        static readonly int BaseColorId = Shader.PropertyToID("_BaseColor");
        /// <summary>
        /// Same id as ColorId: this one is read from the source material, while ColorId is written
        /// to the glow material.
        /// </summary>
        static readonly int LegacyColorId = Shader.PropertyToID("_Color");
        static readonly int SourceMetallicId = Shader.PropertyToID("_Metallic");
        static readonly int SourceMetallicMapId = Shader.PropertyToID("_MetallicGlossMap");

        /// <summary>
        /// This is a soft cap. Past it, new keys drop the source material, so growth is limited to
        /// levels 1 to 9 times seven slot/axis pairs (weapon and shield with axes 0 to 2, armour
        /// with axis 3), at most 63 entries.
        /// </summary>
        const int MaxCachedMaterials = 512;
        /// <summary>
        /// Static and never cleared in this class, so materials live for the whole domain and are
        /// shared across every equipped model.
        /// </summary>
        static readonly Dictionary<MaterialKey, Material> materials = new Dictionary<MaterialKey, Material>();
        /// <summary>
        /// Reused buffer for GetSharedMaterials, refilled on each TryOverlay call, so its contents
        /// are valid only within that call.
        /// </summary>
        static readonly List<Material> sourceScratch = new List<Material>(4);
        /// <summary>
        /// Once set, Warn stays silent for the rest of the domain, so only the first problem is
        /// logged.
        /// </summary>
        static bool warned;

        static Shader shader;
        static Shader Shader
        {
            get
            {
                // Cached after the first successful lookup; while the shader is missing, every
                // access searches again.
                if (shader == null) shader = Shader.Find(ShaderName);
                return shader;
            }
        }

        public static int CachedMaterialCount => materials.Count;

        /// <summary>
        /// Registers the equipped-model hook with the player equipment once
        /// per domain.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        static void Install()
        {
            // Runs before the first scene loads, so the hook is in place before any equipment
            // rebuild; it replaces whatever handler was assigned earlier.
            PlayerEquipment.presentEnhancementGlow = ApplyEquipped;
        }

        // A presentation error must never abort the player's equipment
        // rebuild that invokes this delegate.
        public static void ApplyEquipped(GameObject equipmentRoot, int upgradeLevel, string slot)
        {
            try { Apply(equipmentRoot, upgradeLevel, slot); }
            catch (Exception exception) { Debug.LogException(exception); }
        }

        public static void Apply(GameObject weaponRoot, int upgradeLevel)
        {
            // The two-argument form always treats the model as a weapon.
            Apply(weaponRoot, upgradeLevel, "Weapon");
        }

        public static void Apply(GameObject equipmentRoot, int upgradeLevel, string slot)
        {
            if (equipmentRoot == null) return;

            // Old shells are cleared before any check, so a level dropping to zero or a peer that
            // fails the gate still ends up with no glow.
            Clear(equipmentRoot);

            // Whether shells are built here follows the same play/server/client rule that
            // WTEquipmentRaritySparks applies.
            if (!WTEquipmentRaritySparks.GeneratesForPeers(
                    Application.isPlaying,
                    NetworkServer.active,
                    NetworkClient.active)) return;

            var profile = WTWeaponEnhancementGlowProfile.Shared;
            var visualSlot = WTWeaponEnhancementGlowProfile.SlotFor(slot);
            // Level zero or below, or an empty levels array, stops here with no shells.
            if (profile == null || !profile.TryGet(upgradeLevel, visualSlot, out var settings)) return;
            // Checked after the profile, so a missing shader warns only when a glow was actually
            // wanted.
            if (Shader == null) { Warn("Enhancement glow shader is missing."); return; }

            // Uses the same clamp as TryGet, so material keys and names carry 1 to 9.
            var level = Mathf.Clamp(upgradeLevel, 0, 9);

            // Overlay every mesh renderer in the equipped hierarchy.
            var sources = equipmentRoot.GetComponentsInChildren<Renderer>(true);
            // The sources array, which includes inactive children, is taken before any shell is
            // created, so the loop never overlays its own new shells.
            int overlaid = 0;
            for (int i = 0; i < sources.Length; i++)
            {
                var source = sources[i];
                if (!IsEquipmentSurface(source)) continue;
                if (TryOverlay(source, profile, settings, level, visualSlot)) overlaid++;
            }

            // Shares the one-time Warn flag, so later models with no usable mesh stay silent.
            if (overlaid == 0) Warn("No mesh renderer on '" + equipmentRoot.name + "' accepted an enhancement glow.");
        }

        public static void Clear(GameObject equipmentRoot)
        {
            if (equipmentRoot == null) return;
            // Match shells by name at any depth and destroy every stale one.
            List<GameObject> stale = null;
            // Shells are found through their renderers, with inactive ones included, so a shell
            // under a disabled child is still removed.
            var renderers = equipmentRoot.GetComponentsInChildren<Renderer>(true);
            for (int i = 0; i < renderers.Length; i++)
            {
                if (renderers[i] == null || renderers[i].gameObject.name != ChildName) continue;
                if (stale == null) stale = new List<GameObject>();
                stale.Add(renderers[i].gameObject);
            }
            if (stale == null) return;
            for (int i = 0; i < stale.Count; i++)
            {
                // In play mode Destroy takes effect at the end of the frame, so old shells still
                // exist right after Clear returns; in edit mode they are destroyed at once.
                if (Application.isPlaying) UnityEngine.Object.Destroy(stale[i]);
                else UnityEngine.Object.DestroyImmediate(stale[i]);
            }
        }

        /// <summary>
        /// Only mesh surfaces that are not themselves generated effects may
        /// carry an enhancement glow.
        /// </summary>
        static bool IsEquipmentSurface(Renderer source)
        {
            // && binds tighter than ||, so this reads: null, or neither a MeshRenderer nor a
            // SkinnedMeshRenderer. Particle, line and sprite renderers are therefore excluded.
            if (source == null || !(source is MeshRenderer) && !(source is SkinnedMeshRenderer)) return false;
            var name = source.gameObject.name;
            // Skips existing shells and objects named like the rarity effects, so those generated
            // effects never get a glow.
            return name != ChildName &&
                name != "WT Rarity Lightning" &&
                name != "WT Rarity Sparks";
        }

        // The shell mirrors the source renderer's own geometry type: a
        // skinned source gets a skinned shell with the same bone binding,
        // a static source gets a mesh filter and renderer.
        static bool TryOverlay(Renderer source, WTWeaponEnhancementGlowProfile profile,
            WTWeaponGlowTierSettings settings, int level, WTEnhancementGlowSlot slot)
        {
            Mesh mesh = null;
            var skinnedSource = source as SkinnedMeshRenderer;
            // A plain MeshRenderer needs a MeshFilter on the same object; without one, or with no
            // mesh, it is skipped and does not count as overlaid.
            if (skinnedSource != null) mesh = skinnedSource.sharedMesh;
            else if (source.TryGetComponent<MeshFilter>(out var filter)) mesh = filter.sharedMesh;
            if (mesh == null) return false;

            // Armour sweeps along world up; weapons and shields along the
            // mesh's longest axis.
            var axis = slot == WTEnhancementGlowSlot.Armour
                ? 3
                : LongestAxis(mesh.bounds.size);

            // One shell material per source submesh.
            source.GetSharedMaterials(sourceScratch);
            // A mesh reporting zero submeshes still gets one material slot.
            var subMeshCount = Mathf.Max(1, mesh.subMeshCount);
            var shellMaterials = new Material[subMeshCount];
            for (int i = 0; i < subMeshCount; i++)
            {
                // Submesh i uses source material i, and extra submeshes reuse the last material;
                // for example, 3 submeshes and 2 materials give 0, 1, 1. With no materials, the
                // shell is built from null: a white surface and a dimmed tint.
                var sourceMaterial = sourceScratch.Count > 0 ? sourceScratch[Mathf.Min(i, sourceScratch.Count - 1)] : null;
                shellMaterials[i] = MaterialFor(profile, settings, level, slot, axis, sourceMaterial);
            }

            var shellObject = new GameObject(ChildName);
            // HideAndDontSave keeps the shell out of the hierarchy view and out of saved scenes.
            shellObject.hideFlags = HideFlags.HideAndDontSave;
            // Copying the layer keeps the shell under the same camera culling masks as its source.
            shellObject.layer = source.gameObject.layer;
            // Passing false keeps the local transform at identity, so the shell sits exactly on
            // the source geometry.
            shellObject.transform.SetParent(source.transform, false);
            if (skinnedSource != null)
            {
                var shell = shellObject.AddComponent<SkinnedMeshRenderer>();
                shell.sharedMesh = mesh;
                // Sharing the bones and root bone makes the shell deform with the same skeleton,
                // and copying localBounds makes it cull like the source.
                shell.bones = skinnedSource.bones;
                shell.rootBone = skinnedSource.rootBone;
                shell.localBounds = skinnedSource.localBounds;
                shell.updateWhenOffscreen = skinnedSource.updateWhenOffscreen;
                ConfigureShell(shell, shellMaterials);
            }
            else
            {
                shellObject.AddComponent<MeshFilter>().sharedMesh = mesh;
                ConfigureShell(shellObject.AddComponent<MeshRenderer>(), shellMaterials);
            }
            return true;
        }

        static void ConfigureShell(Renderer shell, Material[] shellMaterials)
        {
            shell.sharedMaterials = shellMaterials;

            // A synthetic emission overlay casts no shadows, uses no probes
            // and writes no motion vectors.
            shell.shadowCastingMode = ShadowCastingMode.Off;
            shell.receiveShadows = false;
            shell.lightProbeUsage = LightProbeUsage.Off;
            shell.reflectionProbeUsage = ReflectionProbeUsage.Off;
            shell.motionVectorGenerationMode = MotionVectorGenerationMode.ForceNoMotion;
        }

        static int LongestAxis(Vector3 size)
        {
            // Returns 0, 1 or 2 for local x, y or z, with ties going to x and then y; a 1 × 1 ×
            // 0.5 mesh gives 0.
            if (size.x >= size.y && size.x >= size.z) return 0;
            return size.y >= size.z ? 1 : 2;
        }

        // Materials are shared by (level, slot, axis, source material). Once
        // the cache is full the source surface is dropped from the key, so
        // further entries stay bounded by level, slot and axis.
        static Material MaterialFor(WTWeaponEnhancementGlowProfile profile,
            WTWeaponGlowTierSettings settings, int level, WTEnhancementGlowSlot slot, int axis, Material source)
        {
            // Dropping the source sets the key's source to 0, the same key used by a renderer with
            // no material, so these materials get the white surface instead of the source texture.
            if (materials.Count >= MaxCachedMaterials) source = null;
            var key = new MaterialKey
            {
                level = level,
                slot = (int)slot,
                axis = axis,
                source = source != null ? source.GetInstanceID() : 0,
            };
            // An entry that Unity reports as destroyed fails this check, so it is rebuilt and
            // overwritten below.
            if (materials.TryGetValue(key, out var shared) && shared != null) return shared;

            var material = new Material(Shader)
            {
                name = string.Format("WT Enhancement Glow +{0} {1}", level, slot),
                hideFlags = HideFlags.HideInHierarchy | HideFlags.HideInInspector | HideFlags.DontSaveInEditor | HideFlags.DontSaveInBuild,
            };
            material.SetColor(ColorId, settings.color);
            material.SetColor(EdgeColorId, settings.edgeColor);
            material.SetColor(SheenColorId, settings.sheenColor);
            material.SetFloat(IntensityId, settings.intensity);
            material.SetFloat(FresnelId, settings.fresnelPower);
            material.SetFloat(FillId, settings.fill);
            material.SetColor(AccentColorId, settings.accentColor);
            material.SetFloat(AccentIntensityId, settings.accentIntensity);
            // The accent fresnel power is floored at 0.5 before it reaches the shader.
            material.SetFloat(AccentFresnelId, Mathf.Max(0.5f, settings.accentFresnelPower));
            material.SetFloat(FlowStrengthId, settings.flowStrength);
            material.SetFloat(FlowScaleId, profile.flowScale);
            material.SetFloat(FlowSpeedId, profile.flowSpeed);
            material.SetFloat(ShimmerStrengthId, settings.shimmerStrength);
            material.SetFloat(ShimmerScaleId, profile.shimmerBandsPerMetre);
            material.SetFloat(ShimmerSpeedId, settings.shimmerSpeed);
            material.SetFloat(ShimmerWidthId, profile.shimmerWidth);
            material.SetFloat(DullResponseId, profile.dullResponse);
            // Axis 3 sweeps along world up.
            material.SetFloat(SweepWorldUpId, axis == 3 ? 1f : 0f);
            // Axes 0 and 2 select local x or z. Axis 1 and the world-up axis 3 both send (0, 1,
            // 0), and the world-up flag set above tells them apart.
            material.SetVector(SweepAxisId,
                axis == 0 ? new Vector4(1, 0, 0, 0) :
                axis == 2 ? new Vector4(0, 0, 1, 0) : new Vector4(0, 1, 0, 0));
            // Because the key holds the source's instance id, renderers sharing one material share
            // one glow material, while separate material instances get separate entries.
            CopySurface(source, material);

            materials[key] = material;
            return material;
        }

        // Carries the source's albedo, tint and metallicity into the glow
        // material.
        static void CopySurface(Material source, Material glow)
        {
            Texture sourceAlbedo = null;
            Vector2 tiling = Vector2.one;
            Vector2 offset = Vector2.zero;
            Color sourceTint = Color.white;
            // Used when the source has neither a _Metallic value nor a metallic map.
            float sourceMetallic = 0.5f;
            Texture sourceMetallicMap = null;

            if (source != null)
            {
                // _BaseMap (URP) is preferred over the built-in _MainTex, and -1 marks that
                // neither property exists.
                int propertyId = source.HasProperty(BaseMapId) ? BaseMapId :
                    source.HasProperty(MainTexId) ? MainTexId : -1;
                if (propertyId != -1)
                {
                    sourceAlbedo = source.GetTexture(propertyId);
                    tiling = source.GetTextureScale(propertyId);
                    offset = source.GetTextureOffset(propertyId);
                }

                if (source.HasProperty(BaseColorId)) sourceTint = source.GetColor(BaseColorId);
                else if (source.HasProperty(LegacyColorId)) sourceTint = source.GetColor(LegacyColorId);

                if (source.HasProperty(SourceMetallicId)) sourceMetallic = source.GetFloat(SourceMetallicId);
                if (source.HasProperty(SourceMetallicMapId)) sourceMetallicMap = source.GetTexture(SourceMetallicMapId);
                // Any metallic map overrides the scalar with 1.
                if (sourceMetallicMap != null) sourceMetallic = 1f;
            }

            // Without a source albedo the white texture stands in and the
            // tint is dimmed.
            glow.SetTexture(SurfaceMapId, sourceAlbedo != null ? sourceAlbedo : Texture2D.whiteTexture);
            glow.SetTextureScale(SurfaceMapId, tiling);
            glow.SetTextureOffset(SurfaceMapId, offset);
            // Multiplying a Color by a float scales alpha as well, so a white tint becomes (0.6,
            // 0.6, 0.6, 0.6).
            glow.SetColor(SurfaceTintId, sourceAlbedo != null ? sourceTint : sourceTint * 0.6f);

            // Without a source metallic map, the white texture fills the slot.
            glow.SetTexture(MetallicMapId, sourceMetallicMap != null ? sourceMetallicMap : Texture2D.whiteTexture);
            glow.SetFloat(MetallicId, sourceMetallic);
        }

        /// <summary>
        /// Value key for the material cache; source holds an instance id, or 0 for none.
        /// </summary>
        struct MaterialKey : IEquatable<MaterialKey>
        {
            public int level, slot, axis, source;
            public bool Equals(MaterialKey other) => level == other.level && slot == other.slot && axis == other.axis && source == other.source;
            public override bool Equals(object obj) => obj is MaterialKey key && Equals(key);
            /// <summary>
            /// The products may overflow and wrap in the default unchecked context. That only
            /// changes the hash, since Equals decides the matches.
            /// </summary>
            public override int GetHashCode() => (((level * 31 + slot) * 31 + axis) * 486187739) + source;
        }

        static void Warn(string message)
        {
            if (warned) return;
            warned = true;
            Debug.LogWarning(message);
        }
    }
}
