/*
 * Shows a small world-space glimmer of rising, fading sparks on a ground loot object, tinted by
 * what the loot holds. Awake gets or adds a ParticleSystem and renderer, stops and clears the
 * system, configures its modules and builds an additive runtime material. Start then picks the
 * colour from a GroundLoot on this object or a parent before starting playback, so the first
 * sparks already carry it. OnDestroy frees the runtime material.
 */
using UnityEngine;
using quaviNix;

namespace ElriTec
{
    [DisallowMultipleComponent]
    public sealed class WTGroundLootGlimmer : MonoBehaviour
    {
        /// <summary>
        /// Fallback tint. It also keeps the last colour passed to ApplyPresentation, which Awake
        /// and Start reuse when there is no GroundLoot.
        /// </summary>
        public Color particleColor = new Color(1f, 0.82f, 0.28f, 0.9f);
        /// <summary>
        /// Optional template. When set, ResolveVisibleMaterial works on a copy of it rather than on
        /// the asset.
        /// </summary>
        public Material particleMaterial;
        private ParticleSystem configuredSystem;
        /// <summary>
        /// Material created by this component, destroyed in OnDestroy.
        /// </summary>
        private Material runtimeMaterial;

        private void Awake()
        {
            ParticleSystem ps = GetComponent<ParticleSystem>();
            if (ps == null)
                ps = gameObject.AddComponent<ParticleSystem>();

            // Unity rejects a change to duration while the system plays, so it is stopped first.
            // Clearing also drops particles left over from any prefab setup.
            ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);

            configuredSystem = ps;
            ParticleSystem.MainModule main = ps.main;
            main.playOnAwake = false;
            main.loop = true;
            main.prewarm = false;
            main.duration = 1.0f;
            // At 6 per second with 0.85 to 1.30 s lifetimes, about 5 to 8 sparks are alive at
            // once, under the cap of 12.
            main.startLifetime = new ParticleSystem.MinMaxCurve(0.85f, 1.30f);
            main.startSpeed = new ParticleSystem.MinMaxCurve(0f);
            main.startSize = new ParticleSystem.MinMaxCurve(0.05f, 0.09f);
            main.startColor = particleColor;
            main.maxParticles = 12;
            // World space leaves each spark where it was born if the loot moves. AlwaysSimulate
            // keeps the sparks updating while off screen.
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            main.gravityModifier = 0f;
            main.scalingMode = ParticleSystemScalingMode.Local;
            main.cullingMode = ParticleSystemCullingMode.AlwaysSimulate;

            ParticleSystem.EmissionModule emission = ps.emission;
            emission.enabled = true;
            emission.rateOverTime = 6f;
            emission.rateOverDistance = 0f;

            ParticleSystem.ShapeModule shape = ps.shape;
            shape.enabled = true;
            shape.shapeType = ParticleSystemShapeType.Sphere;
            shape.radius = 0.04f;
            shape.radiusThickness = 1.0f;

            ParticleSystem.VelocityOverLifetimeModule vel = ps.velocityOverLifetime;
            vel.enabled = true;
            vel.space = ParticleSystemSimulationSpace.World;
            vel.x = new ParticleSystem.MinMaxCurve(-0.04f, 0.04f);
            // With start speed zero, this upward drift of 0.18 to 0.34 units per second lifts a
            // spark roughly 0.15 to 0.44 units over its life.
            vel.y = new ParticleSystem.MinMaxCurve(0.18f, 0.34f);
            vel.z = new ParticleSystem.MinMaxCurve(-0.04f, 0.04f);

            ApplyColorOverLifetime(ps, particleColor);

            ParticleSystem.SizeOverLifetimeModule sizeOL = ps.sizeOverLifetime;
            sizeOL.enabled = true;
            // A spark shrinks from 70% to 15% of its start size. A 0.05 to 0.09 spark therefore
            // begins at 0.035 to 0.063 and ends at 0.0075 to 0.0135.
            sizeOL.size = new ParticleSystem.MinMaxCurve(1f,
                AnimationCurve.EaseInOut(0f, 0.7f, 1f, 0.15f));

            // Lights, collision and trails are switched off explicitly in case an existing
            // ParticleSystem had them enabled.
            ParticleSystem.LightsModule lights = ps.lights;
            lights.enabled = false;

            ParticleSystem.CollisionModule collision = ps.collision;
            collision.enabled = false;

            ParticleSystem.TrailModule trails = ps.trails;
            trails.enabled = false;

            ParticleSystemRenderer renderer = GetComponent<ParticleSystemRenderer>();
            if (renderer == null)
                renderer = gameObject.AddComponent<ParticleSystemRenderer>();

            renderer.enabled = true;
            renderer.renderMode = ParticleSystemRenderMode.Billboard;
            renderer.alignment = ParticleSystemRenderSpace.View;
            renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            renderer.receiveShadows = false;
            renderer.lightProbeUsage = UnityEngine.Rendering.LightProbeUsage.Off;
            renderer.reflectionProbeUsage = UnityEngine.Rendering.ReflectionProbeUsage.Off;
            renderer.allowOcclusionWhenDynamic = false;
            renderer.maxParticleSize = 0.20f;
            renderer.minParticleSize = 0.004f;
            renderer.sortingOrder = 8;
            // White albedo leaves the tint to the per-particle colours. The material is null if
            // none of the fallback shaders exists.
            renderer.sharedMaterial = ResolveVisibleMaterial(Color.white);
            renderer.material = renderer.sharedMaterial;
        }

        private void Start()
        {
            ApplyLootPresentation();

            // playOnAwake is off, so playback starts here only after the tint is set.
            if (configuredSystem != null && !configuredSystem.isPlaying)
                configuredSystem.Play(true);
        }

        private void ApplyLootPresentation()
        {
            GroundLoot loot = GetComponentInParent<GroundLoot>();
            if (loot == null)
            {
                ApplyPresentation(particleColor);
                return;
            }

            if (loot.kind == GroundLootKind.Gold)
            {
                ApplyPresentation(EquipmentRarityPresentation.GoldParticleColor);
                return;
            }

            // Non-gold loot is tinted by equipment grade. Any other item data gets the neutral
            // colour.
            EquipmentItem equipment = loot.item.data as EquipmentItem;
            if (equipment != null)
                ApplyPresentation(EquipmentRarityPresentation.GroundLootParticleColor(equipment.grade));
            else
                ApplyPresentation(EquipmentRarityPresentation.NeutralParticleColor);
        }

        private void OnDestroy()
        {
            // A material made with new Material is not freed with the GameObject.
            if (runtimeMaterial != null)
                Destroy(runtimeMaterial);
        }

        public void ApplyPresentation(Color color)
        {
            // The colour is stored even when the system is not yet configured, so a later Awake
            // builds with it.
            particleColor = color;

            if (configuredSystem == null)
                return;

            ParticleSystem.MainModule main = configuredSystem.main;
            // startColor only affects newly emitted sparks. The gradient is rebuilt to match.
            main.startColor = color;
            ApplyColorOverLifetime(configuredSystem, color);
        }

        private static void ApplyColorOverLifetime(ParticleSystem ps, Color color)
        {
            ParticleSystem.ColorOverLifetimeModule colorOL = ps.colorOverLifetime;
            colorOL.enabled = true;

            // Alpha rises from 0.35 at birth to full at 18% of the lifetime, then fades to 0 at
            // death.
            Gradient gradient = new Gradient();
            gradient.SetKeys(
                new[]
                {
                    new GradientColorKey(color, 0f),
                    new GradientColorKey(color, 1f)
                },
                new[]
                {
                    new GradientAlphaKey(0.35f, 0f),
                    new GradientAlphaKey(1f, 0.18f),
                    new GradientAlphaKey(0f, 1f)
                });
            colorOL.color = gradient;
        }

        private Material ResolveVisibleMaterial(Color albedo)
        {
            // The template is copied so the changes below never touch the shared asset.
            if (particleMaterial != null)
                runtimeMaterial = new Material(particleMaterial);
            else
            {
                // Shaders are tried from URP particle unlit down to the built-in sprite shader. If
                // none is found, no material is created.
                Shader shader = Shader.Find("Universal Render Pipeline/Particles/Unlit");
                if (shader == null) shader = Shader.Find("Universal Render Pipeline/Unlit");
                if (shader == null) shader = Shader.Find("Sprites/Default");
                if (shader == null) return null;
                runtimeMaterial = new Material(shader);
            }

            // Both URP and built-in property names are set, each guarded by HasProperty, so
            // whichever shader was chosen gets a white texture and the albedo.
            if (runtimeMaterial.HasProperty("_BaseMap"))
                runtimeMaterial.SetTexture("_BaseMap", Texture2D.whiteTexture);
            if (runtimeMaterial.HasProperty("_MainTex"))
                runtimeMaterial.SetTexture("_MainTex", Texture2D.whiteTexture);
            if (runtimeMaterial.HasProperty("_BaseColor"))
                runtimeMaterial.SetColor("_BaseColor", albedo);
            if (runtimeMaterial.HasProperty("_Color"))
                runtimeMaterial.SetColor("_Color", albedo);
            if (runtimeMaterial.HasProperty("_Surface"))
                runtimeMaterial.SetFloat("_Surface", 1f);
            // SrcAlpha with One is additive blending, so overlapping sparks brighten. Depth writes
            // are off so the sparks do not hide one another.
            runtimeMaterial.SetInt("_SrcBlend", (int)UnityEngine.Rendering.BlendMode.SrcAlpha);
            runtimeMaterial.SetInt("_DstBlend", (int)UnityEngine.Rendering.BlendMode.One);
            runtimeMaterial.SetInt("_ZWrite", 0);
            runtimeMaterial.DisableKeyword("_ALPHAPREMULTIPLY_ON");
            runtimeMaterial.EnableKeyword("_SURFACE_TYPE_TRANSPARENT");
            runtimeMaterial.renderQueue = 3000;
            runtimeMaterial.SetOverrideTag("RenderType", "Transparent");
            return runtimeMaterial;
        }
    }
}
