/*
 * Client-side snare trap visual. Show instantiates the given prefab, or builds a primitive model
 * (base plate, pad, and two angled jaws with hinges and teeth) when no prefab is given, then
 * raises it so its lowest rendered point sits at the requested height. Materials for the built
 * model are created once and shared through static fields. Hide and OnDestroy destroy the
 * instance.
 */
using UnityEngine;

namespace quaviNix
{
    internal sealed class ScoutSnareTrapClientVisual : MonoBehaviour
    {
        private static Material steel;
        private static Material plateMetal;
        private GameObject instance;

        public void Show(Vector3 position, GameObject prefab)
        {
            // The model is built once; on later calls the prefab argument is ignored and the model
            // only moves.
            if (instance == null)
                instance = prefab != null ? BuildModel(prefab) : BuildTrap();

            instance.transform.position = position;
            Renderer[] renderers = instance.GetComponentsInChildren<Renderer>();
            // With no renderers there are no bounds, so the model is placed without the grounding
            // adjustment.
            if (renderers.Length == 0)
                return;

            Bounds bounds = renderers[0].bounds;
            for (int i = 1; i < renderers.Length; i++)
                bounds.Encapsulate(renderers[i].bounds);

            // Renderer bounds are in world space: with a target y of 2.0 and a bounds minimum of
            // 1.9, the model is raised by 0.1.
            instance.transform.position += Vector3.up *
                (position.y - bounds.min.y);
        }

        private static GameObject BuildModel(GameObject prefab)
        {
            GameObject result = Instantiate(prefab);
            result.name = "WT_SnareTrapVisual";
            // Static flags are cleared so each part can move with the root, and every collider,
            // including those on inactive children, is disabled so the visual takes no part in
            // physics.
            foreach (Transform transform in result.GetComponentsInChildren<Transform>(true))
                transform.gameObject.isStatic = false;
            foreach (Collider collider in result.GetComponentsInChildren<Collider>(true))
                collider.enabled = false;
            return result;
        }

        private static GameObject BuildTrap()
        {
            GameObject result = new GameObject("WT_SnareTrapVisual");
            Material steelMaterial = Steel();
            Material plateMaterial = Plate();
            Transform root = result.transform;

            // Sizes and positions are in the root's local units, with the base centred just above
            // zero height.
            AddBox(root, "Base", plateMaterial,
                new Vector3(0.72f, 0.045f, 0.42f),
                new Vector3(0f, 0.028f, 0f), Quaternion.identity);
            AddBox(root, "Pad", plateMaterial,
                new Vector3(0.18f, 0.030f, 0.16f),
                new Vector3(0f, 0.060f, 0f), Quaternion.identity);
            // A side of -1 builds the left jaw and +1 the right, mirroring the coordinates along
            // x.
            AddJaw(root, steelMaterial, -1f);
            AddJaw(root, steelMaterial, 1f);
            return result;
        }

        private static void AddJaw(
            Transform parent, Material material, float side)
        {
            // For side 1, the hinge is at (0.16, 0.07) and the tip at (0.48, 0.46), giving a jaw
            // about 0.50 long.
            Vector3 hinge = new Vector3(side * 0.16f, 0.070f, 0f);
            Vector3 tip = new Vector3(side * 0.48f, 0.46f, 0f);
            Vector3 direction = tip - hinge;
            // A cube is stretched along y to the jaw's length, centred at the hinge-tip midpoint,
            // and rotated so its local up points from hinge to tip.
            AddBox(parent, side < 0f ? "JawLeft" : "JawRight", material,
                new Vector3(0.07f, direction.magnitude, 0.32f),
                (hinge + tip) * 0.5f,
                Quaternion.FromToRotation(Vector3.up, direction.normalized));
            AddBox(parent, side < 0f ? "HingeLeft" : "HingeRight", material,
                new Vector3(0.08f, 0.08f, 0.36f), hinge, Quaternion.identity);

            for (int tooth = 0; tooth < 3; tooth++)
            {
                // Teeth sit at 42%, 64% and 86% of the way from hinge to tip.
                Vector3 toothBase = Vector3.Lerp(
                    hinge, tip, 0.42f + tooth * 0.22f);
                // Each tooth points mostly up and leans inward, toward the trap's centre.
                Vector3 normal = new Vector3(-side * 0.42f, 0.91f, 0f)
                    .normalized;
                // Each tooth is offset by 0.10 along its normal, which is half its 0.20 height, so
                // its base touches the jaw line.
                AddBox(parent, "Tooth", material,
                    new Vector3(0.05f, 0.20f, 0.20f),
                    toothBase + normal * 0.10f,
                    Quaternion.FromToRotation(Vector3.up, normal));
            }
        }

        private static void AddBox(Transform parent, string label,
            Material material, Vector3 scale, Vector3 localPosition,
            Quaternion localRotation)
        {
            GameObject result = GameObject.CreatePrimitive(PrimitiveType.Cube);
            result.name = label;
            result.transform.SetParent(parent, false);
            result.transform.localPosition = localPosition;
            result.transform.localRotation = localRotation;
            result.transform.localScale = scale;
            Collider collider = result.GetComponent<Collider>();
            // The primitive's default collider is removed so the built trap has none.
            if (collider != null)
                Destroy(collider);
            Renderer renderer = result.GetComponent<Renderer>();
            if (renderer != null)
                renderer.sharedMaterial = material;
        }

        private static Material Steel()
        {
            if (steel != null)
                return steel;
            // Tries URP Lit first, then URP Simple Lit, then Sprites/Default.
            Shader shader = Shader.Find("Universal Render Pipeline/Lit");
            if (shader == null)
                shader = Shader.Find("Universal Render Pipeline/Simple Lit");
            steel = new Material(shader != null
                ? shader
                : Shader.Find("Sprites/Default"));
            steel.name = "WT_SnareTrapSteel";
            ApplyMetal(steel, new Color(0.90f, 0.91f, 0.93f), 0.88f, 0.48f,
                new Color(0.04f, 0.045f, 0.05f));
            return steel;
        }

        private static Material Plate()
        {
            if (plateMetal != null)
                return plateMetal;
            // Plate reuses whichever shader Steel settled on, creating the steel material first if
            // needed.
            plateMetal = new Material(Steel().shader);
            plateMetal.name = "WT_SnareTrapPlate";
            ApplyMetal(plateMetal, new Color(0.32f, 0.33f, 0.35f),
                0.70f, 0.35f, Color.black);
            return plateMetal;
        }

        private static void ApplyMetal(Material material, Color color,
            float metallic, float smoothness, Color emission)
        {
            // Each property is set only if the chosen shader has it, so the same call works with
            // any of the fallback shaders.
            if (material.HasProperty("_BaseColor"))
                material.SetColor("_BaseColor", color);
            if (material.HasProperty("_Color"))
                material.SetColor("_Color", color);
            if (material.HasProperty("_Metallic"))
                material.SetFloat("_Metallic", metallic);
            if (material.HasProperty("_Smoothness"))
                material.SetFloat("_Smoothness", smoothness);
            if (material.HasProperty("_EmissionColor"))
            {
                material.EnableKeyword("_EMISSION");
                material.SetColor("_EmissionColor", emission);
            }
        }

        public void Hide()
        {
            if (instance != null)
                Destroy(instance);
            instance = null;
        }

        private void OnDestroy()
        {
            Hide();
        }
    }
}
