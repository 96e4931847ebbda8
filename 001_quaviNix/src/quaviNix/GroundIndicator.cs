/*
 * Builds and drives a client-only target marker: a flattened cylinder fill and a looped line ring
 * under one root that survives scene loads. Create assembles the hierarchy and materials once and
 * leaves the root inactive. Show activates the root, tilts it to the surface normal, resizes the
 * fill and ring to the radius and recolors both by validity. Hide deactivates the root, and
 * Destroy releases both materials and the root.
 */
using UnityEngine;

namespace quaviNix
{
    /// <summary>
    /// Lightweight ground disc + ring for WT add-ons (client-local, no network).
    /// Fill uses Surface Transparent with ZWrite off and a small ground lift.
    /// </summary>
    internal sealed class GroundIndicator
    {
        /// <summary>
        /// Point count of the ring; because the renderer loops, the last point joins back to the
        /// first.
        /// </summary>
        private const int RingSegments = 64;

        private static readonly Color ValidFill = new(0.25f, 0.85f, 0.35f, 0.28f);
        private static readonly Color InvalidFill = new(0.9f, 0.18f, 0.12f, 0.32f);
        private static readonly Color ValidRing = new(0.45f, 1f, 0.5f, 0.9f);
        private static readonly Color InvalidRing = new(1f, 0.28f, 0.2f, 0.95f);

        private readonly GameObject root;
        private readonly Transform fillTransform;
        private readonly Transform ringTransform;
        private readonly LineRenderer ring;
        private readonly Material fillMaterial;
        private readonly Material ringMaterial;

        /// <summary>
        /// Private, so instances only come from Create, which builds every object passed in here.
        /// </summary>
        GroundIndicator(
            GameObject root,
            Transform fillTransform,
            Transform ringTransform,
            LineRenderer ring,
            Material fillMaterial,
            Material ringMaterial)
        {
            this.root = root;
            this.fillTransform = fillTransform;
            this.ringTransform = ringTransform;
            this.ring = ring;
            this.fillMaterial = fillMaterial;
            this.ringMaterial = ringMaterial;
        }

        public static GroundIndicator Create()
        {
            GameObject rootGo = new GameObject("WT_GroundTargetIndicator");
            // The children copy this layer, so the whole indicator renders on one layer.
            rootGo.layer = LayerMask.NameToLayer("Indicator");
            Object.DontDestroyOnLoad(rootGo);

            // Tries the URP unlit shader first, then two built-in ones; if none is found, unlit
            // stays null and each material takes its own fallback below.
            Shader unlit = Shader.Find("Universal Render Pipeline/Unlit")
                           ?? Shader.Find("Sprites/Default")
                           ?? Shader.Find("Unlit/Color");

            // Fill (flattened cylinder disc)
            GameObject fillGo = GameObject.CreatePrimitive(PrimitiveType.Cylinder);
            fillGo.name = "Fill";
            fillGo.layer = rootGo.layer;
            fillGo.transform.SetParent(rootGo.transform, false);
            // The primitive's collider is removed so the disc does not take part in physics or
            // raycasts.
            Object.Destroy(fillGo.GetComponent<Collider>());
            var fillRenderer = fillGo.GetComponent<MeshRenderer>();
            fillRenderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            fillRenderer.receiveShadows = false;
            // Without a found shader, renderer.material yields a per-renderer copy, so later color
            // changes do not touch the primitive's shared default material.
            Material fillMaterial = unlit != null ? new Material(unlit) : fillRenderer.material;
            // These properties and the keyword put a URP-style shader into alpha-blended
            // transparent mode with no depth writes, so the fill does not hide geometry drawn
            // after it.
            fillMaterial.SetFloat("_Surface", 1f);
            fillMaterial.SetFloat("_SrcBlend", (float)UnityEngine.Rendering.BlendMode.SrcAlpha);
            fillMaterial.SetFloat("_DstBlend", (float)UnityEngine.Rendering.BlendMode.OneMinusSrcAlpha);
            fillMaterial.SetFloat("_ZWrite", 0f);
            fillMaterial.EnableKeyword("_SURFACE_TYPE_TRANSPARENT");
            fillMaterial.renderQueue = (int)UnityEngine.Rendering.RenderQueue.Transparent;
            fillRenderer.sharedMaterial = fillMaterial;

            // Ring
            GameObject ringGo = new GameObject("Ring");
            ringGo.layer = rootGo.layer;
            ringGo.transform.SetParent(rootGo.transform, false);
            LineRenderer ringRenderer = ringGo.AddComponent<LineRenderer>();
            ringRenderer.loop = true;
            // Local-space points follow the root's position and rotation set in Show, so the ring
            // never needs rebuilding just to move.
            ringRenderer.useWorldSpace = false;
            ringRenderer.positionCount = RingSegments;
            ringRenderer.widthMultiplier = 0.08f; // world meters
            ringRenderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            ringRenderer.receiveShadows = false;
            Material ringMaterial = unlit != null ? new Material(unlit) : new Material(Shader.Find("Sprites/Default"));
            ringRenderer.sharedMaterial = ringMaterial;
            ringRenderer.numCornerVertices = 4;
            ringRenderer.numCapVertices = 4;
            // Starts at unit radius; Show rebuilds the points at the requested radius.
            BuildRing(ringRenderer, 1f);

            // Stays hidden until the first Show.
            rootGo.SetActive(false);
            return new GroundIndicator(
                rootGo, fillGo.transform, ringGo.transform, ringRenderer, fillMaterial, ringMaterial);
        }

        static void BuildRing(LineRenderer ring, float radius)
        {
            for (int i = 0; i < RingSegments; i++)
            {
                // Evenly spaced angles around the circle: with 64 segments, i = 16 gives π/2 and
                // the point (0, 0.02, radius); the 0.02 height keeps the ring above the flattened
                // disc.
                float angle = (i / (float)RingSegments) * Mathf.PI * 2f;
                ring.SetPosition(i, new Vector3(Mathf.Cos(angle) * radius, 0.02f, Mathf.Sin(angle) * radius));
            }
        }

        public void Show(Vector3 position, Vector3 normal, float radius, bool valid)
        {
            root.SetActive(true);
            // Very small or negative radii are floored, so 0.1 becomes 0.25.
            radius = Mathf.Max(0.25f, radius);

            root.transform.position = position;
            // Maps the root's local up onto the surface normal, so the disc lies flat on slopes.
            root.transform.rotation = Quaternion.FromToRotation(Vector3.up, normal);

            fillTransform.localPosition = Vector3.zero;
            fillTransform.localRotation = Quaternion.identity;
            // The cylinder primitive is one unit across, so an X/Z scale of twice the radius gives
            // that radius; radius 1.5 scales to 3.
            fillTransform.localScale = new Vector3(radius * 2f, 0.01f, radius * 2f);

            ringTransform.localScale = Vector3.one;
            // The points are rewritten rather than scaled, so the 0.08 line width stays the same
            // at any radius.
            BuildRing(ring, radius);

            Color fill = valid ? ValidFill : InvalidFill;
            Color ringColor = valid ? ValidRing : InvalidRing;
            SetColor(fillMaterial, fill);
            SetColor(ringMaterial, ringColor);
            // Line vertex colors are set alongside the material color; the final tint depends on
            // how the chosen shader combines them.
            ring.startColor = ringColor;
            ring.endColor = ringColor;
        }

        public void Hide()
        {
            // The null check lets Hide be called after Destroy has removed the root.
            if (root != null) root.SetActive(false);
        }

        public void Destroy()
        {
            // The materials are separate assets that the root does not own, so destroying the root
            // alone would not free them.
            if (fillMaterial != null) Object.Destroy(fillMaterial);
            if (ringMaterial != null) Object.Destroy(ringMaterial);
            if (root != null) Object.Destroy(root);
        }

        static void SetColor(Material material, Color color)
        {
            if (material == null)
                return;
            // Each color property is written only if the shader has it: _BaseColor on URP shaders,
            // _Color on built-in ones, or both.
            if (material.HasProperty("_BaseColor"))
                material.SetColor("_BaseColor", color);
            if (material.HasProperty("_Color"))
                material.SetColor("_Color", color);
        }
    }
}
