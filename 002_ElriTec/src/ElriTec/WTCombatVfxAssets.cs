/*
 * Places a flat ground ring under the locally targeted monster, picks a display scale for combat
 * effect prefabs by name, and lets the player hide or restore skill visual effects; it also holds
 * sky and sun preset values for a few region scenes. The ring is driven by PlayerIndicator events:
 * OnPresent and OnClear update static owner and target state, and the single ring object re-reads
 * that state every LateUpdate to place, size and hide itself. The effects toggle is stored in
 * PlayerPrefs and pushed into a WTVisualEffectVisibility component on each effect root, which
 * records exactly what it turned off so it can undo it. The atmosphere helpers are stateless
 * except for reading which scenes are loaded.
 */
using System;
using System.Collections.Generic;
using Mirror;
using UnityEngine;
using quaviNix;

// Ground ring under the current attackable monster target. It uses a material shared by all
// instances and a simple fixed ring mesh. Mesh and material are built only on their first use;
// the ring stops drawing as soon as the target dies or is no longer the displayed target.
namespace ElriTec
{
    /// <summary>
    /// Only one ring object exists at a time; all tracking state is static, so the component
    /// instance only carries LateUpdate placement.
    /// </summary>
    public sealed class WTTargetGroundRing : MonoBehaviour
    {
        /// <summary>
        /// Diameters are in world units and size a unit-diameter mesh through localScale.
        /// </summary>
        private const float MinimumDiameter = 0.85f;
        private const float FootprintScale = 0.82f;
        /// <summary>
        /// Upper cap for very large footprints.
        /// </summary>
        private const float MaximumDiameter = 7f;
        /// <summary>
        /// Raises the placed point just above the ground surface.
        /// </summary>
        private const float Lift = 0.05f;
        /// <summary>
        /// Used twice: as the height above the collider top where the downward ray starts, and as
        /// the smallest normal Y accepted as ground.
        /// </summary>
        private const float GentleSlope = 0.75f;
        /// <summary>
        /// Shared hit buffer for RaycastNonAlloc; at most 16 hits per cast are seen and any beyond
        /// that are dropped.
        /// </summary>
        private static readonly RaycastHit[] Hits = new RaycastHit[16];
        private static Mesh sharedMesh;
        private static Material sharedMaterial;
        private static WTTargetGroundRing ring;
        /// <summary>
        /// Indicator that last showed the ring; Clear from any other indicator is ignored.
        /// </summary>
        private static PlayerIndicator owner;
        /// <summary>
        /// Transform the ring follows; null means there is nothing to show.
        /// </summary>
        private static Transform requested;
        /// <summary>
        /// Latch set once the local player's displayed target matches the requested target.
        /// </summary>
        private static bool sawRequested;

        /// <summary>
        /// Runs after the first scene loads; removing each handler before adding it keeps a
        /// repeated Install from subscribing twice.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        private static void Install()
        {
            PlayerIndicator.PresentOnTarget -= OnPresent;
            PlayerIndicator.PresentOnTarget += OnPresent;
            PlayerIndicator.ClearPresentedTarget -= OnClear;
            PlayerIndicator.ClearPresentedTarget += OnClear;
        }

        /// <summary>
        /// Returns false without touching the ring outside play mode or on a server with no local
        /// client; in every other case it returns true after either showing the ring or clearing it
        /// for this source.
        /// </summary>
        private static bool OnPresent(PlayerIndicator source, Transform target)
        {
            if (!Application.isPlaying)
            {
                return false;
            }
            if (NetworkServer.active && !NetworkClient.active)
            {
                return false;
            }
            // Targets that are not live, attackable monsters clear this source's ring instead of
            // moving it.
            if (!ShowsOn(target))
            {
                Clear(source);
                return true;
            }
            Show(source, target);
            return true;
        }

        private static void OnClear(PlayerIndicator source) { Clear(source); }

        /// <summary>
        /// Looks for an Entity on the target or one of its parents, requires it to be a Monster
        /// with current health above zero, and skips the attack check when there is no local
        /// player.
        /// </summary>
        private static bool ShowsOn(Transform target)
        {
            if (target == null)
            {
                return false;
            }
            Entity entity = target.GetComponent<Entity>();
            if (entity == null)
            {
                entity = target.GetComponentInParent<Entity>();
            }
            Monster monster = entity as Monster;
            if (monster == null || monster.health == null || monster.health.current <= 0)
            {
                return false;
            }
            Player player = Player.localPlayer;
            return player == null || player.CanAttack(monster);
        }

        /// <summary>
        /// Records owner and target, builds the ring object the first time, then reactivates it and
        /// snaps it at once so it appears in the right place this frame rather than after the next
        /// LateUpdate.
        /// </summary>
        public static void Show(PlayerIndicator source, Transform target)
        {
            if (target == null)
            {
                return;
            }
            owner = source;
            requested = target;
            // A target change could otherwise satisfy the new target's actual-vanished check
            // before the next frame. Require it to become displayed first.
            sawRequested = false;
            if (ring == null)
            {
                var go = new GameObject("WT_TargetGroundRing");
                go.AddComponent<MeshFilter>().sharedMesh = SharedMesh();
                MeshRenderer mr = go.AddComponent<MeshRenderer>();
                mr.sharedMaterial = SharedMaterial();
                mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                mr.receiveShadows = false;
                // Adding this component to the same object makes its LateUpdate drive the
                // placement.
                ring = go.AddComponent<WTTargetGroundRing>();
            }
            ring.gameObject.SetActive(true);
            // Snap can deactivate the object again right away, for example if the target is
            // already dead.
            ring.Snap();
        }

        /// <summary>
        /// A null source, or no current owner, always clears; otherwise only the owner's own clear
        /// is honoured, so one indicator cannot hide a ring shown by another.
        /// </summary>
        public static void Clear(PlayerIndicator source)
        {
            if (source != null && owner != null && source != owner)
            {
                return;
            }
            owner = null;
            requested = null;
            sawRequested = false;
            if (ring != null)
            {
                // The object is only deactivated, which stops LateUpdate, and is reused by the
                // next Show.
                ring.gameObject.SetActive(false);
            }
        }

        /// <summary>
        /// Destroys the ring object and resets all tracking state; the cached mesh and material are
        /// kept.
        /// </summary>
        public static void ResetForTests()
        {
            if (ring != null)
            {
                // DestroyImmediate also works outside play mode, where Destroy is not allowed.
                UnityEngine.Object.DestroyImmediate(ring.gameObject);
            }
            ring = null;
            owner = null;
            requested = null;
            sawRequested = false;
        }

        // All renderers in the target's hierarchy define the footprint. Particles and trails
        // are excluded so the ring does not expand every time an effect pulses.
        public static float DiameterFor(Transform target)
        {
            // Fallback size with no usable renderer: 0.4 × 0.82 = 0.328, which is raised to the
            // 0.85 minimum.
            float sourceDiameter = 0.4f;
            if (target != null)
            {
                // The search includes inactive children.
                Renderer[] renderers = target.GetComponentsInChildren<Renderer>(true);
                bool found = false;
                // Bounds are seeded from the first renderer so the default zero-size box at the
                // origin is never merged into the result.
                Bounds bounds = new Bounds();
                for (int i = 0; i < renderers.Length; ++i)
                {
                    Renderer renderer = renderers[i];
                    if (renderer == null || renderer is ParticleSystemRenderer
                        || renderer is TrailRenderer)
                    {
                        continue;
                    }
                    if (!found)
                    {
                        bounds = renderer.bounds;
                        found = true;
                    }
                    else
                    {
                        bounds.Encapsulate(renderer.bounds);
                    }
                }
                if (found)
                {
                    // Only the wider of the two horizontal half-extents counts; height is ignored.
                    // Example: extents x 1.2, z 0.8 give 2.4, then 2.4 × 0.82 = 1.968; extents x 5
                    // give 10 × 0.82 = 8.2, capped to 7.
                    sourceDiameter = Mathf.Max(bounds.extents.x, bounds.extents.z) * 2f;
                }
            }
            return Mathf.Clamp(Mathf.Max(sourceDiameter * FootprintScale, MinimumDiameter),
                MinimumDiameter, MaximumDiameter);
        }

        // Shoot down from 0.75 m above the actor collider top, ignoring triggers and the
        // Ignore Raycast layer, and keep the nearest surface within 3 m of the collider base,
        // excluding the target and any other entity. Steep normals fall back to up. Without a
        // valid hit the collider base is used.
        public static bool TryGround(Transform target, out Vector3 point, out Vector3 normal)
        {
            // Defaults hold for a null target and are overwritten below for any other target.
            point = target != null ? target.position : Vector3.zero;
            normal = Vector3.up;
            if (target == null)
            {
                return false;
            }
            // Uses a collider on the target, else the first collider found among its children;
            // with none, the target's position stands in for both top and base.
            Collider actor = target.GetComponent<Collider>();
            if (actor == null)
            {
                actor = target.GetComponentInChildren<Collider>();
            }
            Vector3 center = actor != null ? actor.bounds.center : target.position;
            float axisTop = actor != null ? actor.bounds.max.y : target.position.y;
            // Example: a collider spanning y 0 to 2 casts from y 2.75, and with the 40 m length
            // the ray reaches y −37.25.
            Vector3 origin = new Vector3(center.x, axisTop + GentleSlope, center.z);
            int count = Physics.RaycastNonAlloc(origin, Vector3.down, Hits, 40f, ~(1 << 2),
                QueryTriggerInteraction.Ignore);
            // Hits from RaycastNonAlloc are not sorted, so the loop keeps the smallest distance
            // itself.
            float best = float.MaxValue;
            bool found = false;
            Vector3 sourcePoint = actor != null
                ? new Vector3(center.x, actor.bounds.min.y, center.z) : target.position;
            for (int i = 0; i < count; ++i)
            {
                Collider hitCollider = Hits[i].collider;
                // With the base at y 0, only hits between y −3 and y 3 are accepted.
                if (hitCollider == null || IsActor(hitCollider, target) || Hits[i].distance >= best
                    || Mathf.Abs(Hits[i].point.y - sourcePoint.y) > 3f)
                {
                    continue;
                }
                best = Hits[i].distance;
                point = Hits[i].point;
                // A normal Y of at least 0.75 is a slope of about 41 degrees or less; steeper hits
                // keep the point but use straight up for the tilt.
                normal = Hits[i].normal.y >= GentleSlope ? Hits[i].normal : Vector3.up;
                found = true;
            }
            if (!found)
            {
                point = sourcePoint;
                normal = Vector3.up;
            }
            // The lift is applied to both the hit point and the collider-base fallback.
            point = point + Vector3.up * Lift;
            // Any non-null target yields true, so Snap only skips placement for a null target.
            return true;
        }

        /// <summary>
        /// Rejects the target, its children and any collider that has an Entity above it, so the
        /// ring never lands on top of another actor.
        /// </summary>
        private static bool IsActor(Collider hit, Transform target)
        {
            return hit.transform == target || hit.transform.IsChildOf(target)
                || hit.GetComponentInParent<Entity>() != null;
        }

        /// <summary>
        /// LateUpdate runs after every Update, so the ring follows wherever the target moved this
        /// frame.
        /// </summary>
        private void LateUpdate()
        {
            Snap();
        }

        /// <summary>
        /// Checks run in order: no target, dead target, target no longer displayed, then placement.
        /// Each hiding case deactivates the object, which stops further LateUpdate calls until the
        /// next Show.
        /// </summary>
        private void Snap()
        {
            if (requested == null)
            {
                gameObject.SetActive(false);
                return;
            }
            // Disappearance must win over UI scheduling and also guard a source that clears its
            // indicator after the Entity is destroyed.
            Entity entity = requested.GetComponent<Entity>();
            if (entity == null)
            {
                entity = requested.GetComponentInParent<Entity>();
            }
            if (entity != null && entity.health != null && entity.health.current <= 0)
            {
                gameObject.SetActive(false);
                return;
            }

            Player player = Player.localPlayer;
            // Without a local player or an Entity, the displayed-target check is skipped and only
            // death hides the ring.
            if (player != null && entity != null)
            {
                // Example: switching from A to B resets the latch, and the ring stays on B while
                // the displayed target still reads A. Once it reads B the latch is set, and any
                // later mismatch hides the ring.
                if (player.DisplayedTarget == entity)
                {
                    sawRequested = true;
                }
                else if (sawRequested)
                {
                    gameObject.SetActive(false);
                    return;
                }
            }
            Vector3 point;
            Vector3 normal;
            if (!TryGround(requested, out point, out normal))
            {
                return;
            }
            float diameter = DiameterFor(requested);
            // The scale swings between 0.982 and 1.018 with a period of about 1.96 s; unscaled
            // time keeps it pulsing when timeScale is zero. A diameter of 2 swings between 1.964
            // and 2.036.
            float pulse = 1f + 0.018f * Mathf.Sin(Time.unscaledTime * 3.2f);
            // Tilts local +Y onto the ground normal, so the flat mesh lies along the slope.
            transform.SetPositionAndRotation(point, Quaternion.FromToRotation(Vector3.up, normal));
            // Y scale stays 1 because the mesh has no height.
            transform.localScale = new Vector3(diameter * pulse, 1f,
                diameter * pulse);
        }

        // Shared immutable mesh: six segments, each an outer band, an inner band and a radial
        // quad. Normal is local +Y; the material is separate.
        public static Mesh SharedMesh()
        {
            // Built once and reused by every ring object.
            if (sharedMesh == null)
            {
                sharedMesh = BuildMesh();
            }
            return sharedMesh;
        }

        /// <summary>
        /// Segment i spans 44 degrees starting at i × 60 + 8, leaving 16-degree gaps; segment 0
        /// covers 8 to 52 and segment 1 covers 68 to 112. The outer radius of 0.5 makes the mesh
        /// one unit across, so localScale equals the diameter. Each segment adds 10 + 8 + 4 = 22
        /// vertices and 16 triangles, giving 132 vertices and 96 triangles in total.
        /// </summary>
        public static Mesh BuildMesh()
        {
            List<Vector3> vertices = new List<Vector3>();
            List<int> triangles = new List<int>();
            for (int i = 0; i < 6; ++i)
            {
                float start = i * 60f + 8f;
                float end = start + 44f;
                AddBand(vertices, triangles, 0.45f, 0.50f, start, end, 4);
                AddBand(vertices, triangles, 0.31f, 0.33f, start, end, 3);
                // The radial runs through the middle of the segment, from the inner band to
                // the outer edge.
                float radialAngle = (start + 22f) * Mathf.Deg2Rad;
                AddQuad(vertices, triangles, radialAngle, 0.33f, 0.50f, 0.012f);
            }
            Mesh mesh = new Mesh { name = "WT Target Ground Ring" };
            mesh.SetVertices(vertices);
            mesh.SetTriangles(triangles, 0);
            mesh.RecalculateNormals();
            mesh.RecalculateBounds();
            return mesh;
        }

        /// <summary>
        /// Adds steps + 1 inner/outer vertex pairs along the arc and two triangles per step.
        /// Example: 4 steps from 8 to 52 degrees place pairs at 8, 19, 30, 41 and 52.
        /// </summary>
        private static void AddBand(List<Vector3> vertices, List<int> triangles,
            float inner, float outer, float startDeg, float endDeg, int steps)
        {
            int first = vertices.Count;
            for (int i = 0; i <= steps; ++i)
            {
                float a = Mathf.Lerp(startDeg, endDeg, (float)i / steps) * Mathf.Deg2Rad;
                float cos = Mathf.Cos(a), sin = Mathf.Sin(a);
                vertices.Add(new Vector3(cos * inner, 0f, sin * inner));
                vertices.Add(new Vector3(cos * outer, 0f, sin * outer));
            }
            for (int i = 0; i < steps; ++i)
            {
                // v and v + 1 are the inner and outer vertices of one pair; v + 2 and v + 3 belong
                // to the next pair.
                int v = first + i * 2;
                triangles.Add(v); triangles.Add(v + 1); triangles.Add(v + 2);
                triangles.Add(v + 1); triangles.Add(v + 3); triangles.Add(v + 2);
            }
        }

        /// <summary>
        /// Adds a thin radial strip; side is perpendicular to dir in the XZ plane, so the strip is
        /// 2 × halfWidth wide, 0.024 for the value used above.
        /// </summary>
        private static void AddQuad(List<Vector3> vertices, List<int> triangles, float angle,
            float inner, float outer, float halfWidth)
        {
            Vector3 dir = new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle));
            Vector3 side = new Vector3(-dir.z, 0f, dir.x) * halfWidth;
            int v = vertices.Count;
            vertices.Add(dir * inner - side);
            vertices.Add(dir * inner + side);
            vertices.Add(dir * outer - side);
            vertices.Add(dir * outer + side);
            triangles.Add(v); triangles.Add(v + 2); triangles.Add(v + 1);
            triangles.Add(v + 1); triangles.Add(v + 2); triangles.Add(v + 3);
        }

        // Translucent orange material shared by the ring, built once and cached.
        public static Material SharedMaterial()
        {
            // Later calls return the cached material, so every ring object shares one instance.
            if (sharedMaterial != null)
            {
                return sharedMaterial;
            }
            // Falls back to Sprites/Default when the URP unlit shader cannot be found.
            Shader shader = Shader.Find("Universal Render Pipeline/Unlit");
            if (shader == null)
            {
                shader = Shader.Find("Sprites/Default");
            }
            sharedMaterial = new Material(shader) { name = "WT Target Ground Ring" };
            // Orange at 78 percent opacity.
            Color material = new Color(1f, 0.38f, 0.16f, 0.78f);
            // URP shaders use _BaseColor and older shaders use _Color; each property is only set
            // if the shader has it.
            if (sharedMaterial.HasProperty("_BaseColor"))
            {
                sharedMaterial.SetColor("_BaseColor", material);
            }
            if (sharedMaterial.HasProperty("_Color"))
            {
                sharedMaterial.SetColor("_Color", material);
            }
            if (sharedMaterial.HasProperty("_Surface"))
            {
                // In URP, a _Surface value of 1 selects the transparent surface type.
                sharedMaterial.SetFloat("_Surface", 1f);
            }
            if (sharedMaterial.HasProperty("_ZWrite"))
            {
                // Depth writes are turned off so the translucent ring does not hide what is drawn
                // after it.
                sharedMaterial.SetFloat("_ZWrite", 0f);
            }
            if (sharedMaterial.HasProperty("_Cull"))
            {
                // A _Cull value of 0 turns culling off, so both faces draw.
                sharedMaterial.SetFloat("_Cull", 0f);
            }
            sharedMaterial.SetOverrideTag("RenderType", "Transparent");
            sharedMaterial.EnableKeyword("_SURFACE_TYPE_TRANSPARENT");
            // Queue 3100 draws after the default Transparent queue of 3000.
            sharedMaterial.renderQueue = 3100;
            return sharedMaterial;
        }
    }

// Presentation scale per effect prefab name; unknown names keep their authored scale.
    public static class WTVfxPresentationScale
    {
        /// <summary>
        /// A null prefab keeps scale 1.
        /// </summary>
        public static float For(GameObject prefab)
        {
            return prefab != null ? For(prefab.name) : 1f;
        }

        public static float For(string prefabName)
        {
            if (string.IsNullOrEmpty(prefabName))
            {
                return 1f;
            }
            // Instantiate appends "(Clone)" to names, so those 7 characters are removed;
            // "WT_Alpha_BloodHit(Clone)" becomes "WT_Alpha_BloodHit" and maps to 0.45. Only one
            // suffix is removed.
            if (prefabName.EndsWith("(Clone)"))
            {
                prefabName = prefabName.Substring(0, prefabName.Length - 7);
            }
            // Named slash, area and projectile-impact scales.
            switch (prefabName)
            {
                case "WT_Alpha_PhysicalSlash": case "WT_Alpha_BloodSlash":
                    return 0.17f;
                case "WT_Alpha_ClawSlash": return 0.16f;
                case "WT_Alpha_HeavyAxeSlash": return 0.21f;
                case "WT_Alpha_ExecutionFinisher": return 0.14f;
                case "WT_Alpha_HammerSlam": return 0.30f;
                case "WT_Alpha_SteelImpact": return 0.28f;
                case "WT_Alpha_BloodHit": return 0.45f;
                case "WT_Alpha_BatchA_BloodHit": case "WT_Alpha_HolySparkProjectileImpact":
                    return 0.35f;
                case "WT_Alpha_HolySmiteProjectileImpact": return 0.55f;
                case "WT_Alpha_LightningImpact":
                case "WT_Alpha_MirrorBurst":
                    return 0.60f;
                case "WT_Alpha_BatchB_ArrowImpact": case "WT_P1_B3_ArrowImpact":
                case "WT_Alpha_BatchB_ShrapnelBolt":
                    return 0.40f;
                case "WT_Alpha_BatchB_TriggerCharge": return 0.45f;
                case "WT_ArcaneSlash_Flame": return 0.17f;
                case "WT_ArcaneSlash_Storm": return 0.20f;
                case "WT_ArcaneSlash_Fallback": return 0.17f;
                case "WT_ArcaneSlash_Frost": return 0.45f;
                case "WT_P1_B3_ArcaneBolt_Impact": return 0.35f;
                case "WT_P1_B3_HolySmite": return 0.50f;
                case "WT_P1_Firebolt2_Impact": case "WT_P1_Frostbolt_Impact":
                case "WT_P1_B3_StormBolt_Impact": return 0.60f;
                case "WT_P1_B3_ExplosiveBoltImpact": return 0.50f;
                case "WT_P1_B3_IcePrison": return 0.70f;
                // Unlisted names, including any still carrying a suffix, keep their authored
                // scale.
                default: return 1f;
            }
        }
    }

// Player setting that shows or hides skill visual effects; defaults to on. Apply is used for
// client-started effects, ApplyLocal for effects presented only locally. Projectiles also hide
// their travel visual.
    public static class WTVisualEffects
    {
        public const string PrefsKey = "WT.VisualEffects";
        public const string NoteSeenKey = "WT.VisualEffectsNoteSeen";

        /// <summary>
        /// A missing key reads as enabled, and any nonzero stored value counts as enabled.
        /// </summary>
        public static bool Enabled { get { return PlayerPrefs.GetInt(PrefsKey, 1) != 0; } }
        public static bool NoteSeen { get { return PlayerPrefs.GetInt(NoteSeenKey, 0) != 0; } }

        /// <summary>
        /// Same subscribe pattern as the ring: remove first so repeated installs stay single.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        private static void Install()
        {
            ProjectileSkillEffect.ClientSpawned -= OnProjectileSpawned;
            ProjectileSkillEffect.ClientSpawned += OnProjectileSpawned;
            SkillEffect.ClientStarted -= OnSkillEffectStarted;
            SkillEffect.ClientStarted += OnSkillEffectStarted;
        }

        /// <summary>
        /// New projectiles get the current setting at spawn, the same way as other skill effects.
        /// </summary>
        private static void OnProjectileSpawned(ProjectileSkillEffect effect)
        {
            if (effect == null)
            {
                return;
            }
            Apply(effect.gameObject);
            WTPriestHostileVfx.HideTravelVisual(effect.gameObject);
        }

        private static void OnSkillEffectStarted(SkillEffect effect)
        {
            if (effect != null)
            {
                Apply(effect.gameObject);
            }
        }

        /// <summary>
        /// Saves the choice, then reapplies it to every active SkillEffect, adding observers where
        /// missing, and to every active observer, including those added through ApplyLocal.
        /// Inactive objects are excluded and keep their previous state; an effect reached by both
        /// passes is handled twice harmlessly because Hide and Show return early when there is
        /// nothing to change.
        /// </summary>
        public static void SetEnabled(bool enabled)
        {
            PlayerPrefs.SetInt(PrefsKey, enabled ? 1 : 0);
            PlayerPrefs.Save();
            SkillEffect[] skillEffects = UnityEngine.Object.FindObjectsByType<SkillEffect>(
                FindObjectsInactive.Exclude, FindObjectsSortMode.None);
            for (int i = 0; i < skillEffects.Length; ++i)
            {
                if (skillEffects[i] != null)
                {
                    Apply(skillEffects[i].gameObject);
                }
            }
            WTVisualEffectVisibility[] observers = UnityEngine.Object.FindObjectsByType<
                WTVisualEffectVisibility>(FindObjectsInactive.Exclude, FindObjectsSortMode.None);
            for (int i = 0; i < observers.Length; ++i)
            {
                if (observers[i] != null)
                {
                    observers[i].Apply(enabled);
                }
            }
        }

        public static void MarkNoteSeen()
        {
            PlayerPrefs.SetInt(NoteSeenKey, 1);
            PlayerPrefs.Save();
        }

        /// <summary>
        /// Reuses the root's observer or adds one, then applies the saved setting.
        /// </summary>
        public static void Apply(GameObject root)
        {
            if (root == null)
            {
                return;
            }
            WTVisualEffectVisibility observer = root.GetComponent<WTVisualEffectVisibility>();
            if (observer == null)
            {
                observer = root.AddComponent<WTVisualEffectVisibility>();
            }
            observer.Apply(Enabled);
        }

        /// <summary>
        /// Same as Apply, but first marks the observer as local presentation, which stays set for
        /// the observer's lifetime.
        /// </summary>
        public static void ApplyLocal(GameObject root)
        {
            if (root == null)
            {
                return;
            }
            WTVisualEffectVisibility observer = root.GetComponent<WTVisualEffectVisibility>();
            if (observer == null)
            {
                observer = root.AddComponent<WTVisualEffectVisibility>();
            }
            observer.ApplyLocal(Enabled);
        }
    }

// Reversible presentation-only suppression: Toggle OFF immediately stops already-cloned local
// and server-spawned effects; Toggle ON restores only what this observer suppressed.
    public sealed class WTVisualEffectVisibility : MonoBehaviour
    {
        /// <summary>
        /// Only renderers and lights this observer turned off are recorded, so Show leaves anything
        /// the effect disabled on its own as it was.
        /// </summary>
        private readonly System.Collections.Generic.List<Renderer> suppressedRenderers =
            new System.Collections.Generic.List<Renderer>();
        private readonly System.Collections.Generic.List<Light> suppressedLights =
            new System.Collections.Generic.List<Light>();
        /// <summary>
        /// Makes Hide and Show no-ops when the state already matches.
        /// </summary>
        private bool hidden;
        /// <summary>
        /// Records whether Hide stopped particle systems, so Show only restarts them in that case.
        /// </summary>
        private bool stoppedParticles;
        private bool localPresentation;

        public void Apply(bool enabled)
        {
            if (enabled) { Show(); } else { Hide(); }
        }

        public void ApplyLocal(bool enabled)
        {
            localPresentation = true;
            Apply(enabled);
        }

        /// <summary>
        /// Searches inactive children too and skips renderers that are already disabled; renderer
        /// types other than the four listed are left untouched.
        /// </summary>
        private void Hide()
        {
            if (hidden)
            {
                return;
            }
            Renderer[] renderers = GetComponentsInChildren<Renderer>(true);
            for (int i = 0; i < renderers.Length; ++i)
            {
                Renderer renderer = renderers[i];
                if (renderer == null || !renderer.enabled)
                {
                    continue;
                }
                // Disable the renderer, not just a material color. This suppresses attack,
                // hit, travel and explosion meshes/trails/line markers uniformly.
                if (renderer is ParticleSystemRenderer || renderer is TrailRenderer
                    || renderer is LineRenderer || renderer is MeshRenderer)
                {
                    renderer.enabled = false;
                    suppressedRenderers.Add(renderer);
                }
            }
            Light[] lights = GetComponentsInChildren<Light>(true);
            for (int i = 0; i < lights.Length; ++i)
            {
                if (lights[i] != null && lights[i].enabled)
                {
                    lights[i].enabled = false;
                    suppressedLights.Add(lights[i]);
                }
            }
            // On a server, network-spawned effects keep simulating their particles; local
            // presentation and clients stop and clear them.
            if (localPresentation || !NetworkServer.active)
            {
                // Stop with true also stops child systems, and StopEmittingAndClear removes
                // particles already alive.
                ParticleSystem[] systems = GetComponentsInChildren<ParticleSystem>(true);
                for (int i = 0; i < systems.Length; ++i)
                {
                    if (systems[i] != null)
                    {
                        systems[i].Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
                    }
                }
                stoppedParticles = true;
            }
            // Set even when nothing was found, so a second Hide does not record again.
            hidden = true;
        }

        /// <summary>
        /// Entries destroyed while the effect was hidden are skipped by the null checks.
        /// </summary>
        private void Show()
        {
            if (!hidden)
            {
                return;
            }
            for (int i = 0; i < suppressedRenderers.Count; ++i)
            {
                if (suppressedRenderers[i] != null)
                {
                    suppressedRenderers[i].enabled = true;
                }
            }
            for (int i = 0; i < suppressedLights.Count; ++i)
            {
                if (suppressedLights[i] != null)
                {
                    suppressedLights[i].enabled = true;
                }
            }
            suppressedRenderers.Clear();
            suppressedLights.Clear();
            hidden = false;
            // On the server path particles were never stopped, so there is nothing to restart.
            if (!stoppedParticles)
            {
                return;
            }
            stoppedParticles = false;
            ParticleSystem[] systems = GetComponentsInChildren<ParticleSystem>(true);
            for (int i = 0; i < systems.Length; ++i)
            {
                if (systems[i] != null)
                {
                    // Play(true) restarts every system in the hierarchy, child systems included.
                    systems[i].Play(true);
                }
            }
        }

    }

// Atmosphere presets: procedural sky values, sun settings, material paths and the region
// scenes they apply to.
    public static class WTAlphaAtmosphere
    {
        /// <summary>
        /// Also the preset MaterialPath falls back to for values it does not list.
        /// </summary>
        public const WTAlphaAtmospherePreset DefaultPreset = WTAlphaAtmospherePreset.Clear;

        public const string ClearMaterialPath = "Assets/_Project/Resources/Sky/WT_Sky_Clear.mat";
        public const string CloudyMaterialPath = "Assets/_Project/Resources/Sky/WT_Sky_Cloudy.mat";
        public const string HazyMaterialPath = "Assets/_Project/Resources/Sky/WT_Sky_Hazy.mat";
        public const string CloudSourceMaterialPath =
            "Assets/_Project/Art/Environment/Sky/WT_Mainland_Skybox.mat";
        /// <summary>
        /// 480 s is an eight-minute cycle.
        /// </summary>
        public const float DriftPeriodSeconds = 480f;
        public const float DriftBlend = 0.4f;
        public const float CloudRotationDegreesPerSecond = 0.25f;
        public const float CloudRotationOrigin = 12f;
        public const string EditorPresetPrefKey = "WT.AlphaAtmosphere.Preset";
        public const string GameplaySunName = "WT_AlphaGameplaySun";

        // Procedural skybox scalar values.
        public struct ProceduralSky
        {
            public float exposure;
            public float atmosphereThickness;
            public float sunSize;
            public Color skyTint;
            public Color groundColor;
        }

        /// <summary>
        /// Warm white sun colour, slightly below full intensity, with half-strength shadows.
        /// </summary>
        public static readonly Color SunColor = new Color(1f, 0.96f, 0.88f, 1f);
        public static readonly Vector3 SunEuler = new Vector3(48f, -35f, 0f);
        public const float SunIntensity = 0.85f;
        public const float SunShadowStrength = 0.5f;

        /// <summary>
        /// Each access returns a new copy, so callers can change their copy without affecting the
        /// preset.
        /// </summary>
        public static ProceduralSky ClearSky
        {
            get
            {
                return new ProceduralSky {
                    exposure = 1.4f,
                    atmosphereThickness = 0.72f,
                    sunSize = 0.045f,
                    skyTint = new Color(0.45f, 0.55f, 0.72f, 1f),
                    groundColor = new Color(0.37f, 0.36f, 0.34f, 1f)
                };
            }
        }

        public static ProceduralSky HazySky
        {
            get
            {
                return new ProceduralSky {
                    exposure = 1.28f,
                    atmosphereThickness = 1.15f,
                    sunSize = 0.032f,
                    skyTint = new Color(0.55f, 0.60f, 0.66f, 1f),
                    groundColor = new Color(0.39f, 0.4f, 0.38f, 1f)
                };
            }
        }

        /// <summary>
        /// Scene names are matched exactly by IsAlphaRegionScene.
        /// </summary>
        public static readonly string[] AlphaRegionSceneNames = new string[] {
            "WT_Region_R1_C1_CityA", "WT_Region_R1_C2", "WT_Region_R2_C1", "WT_Region_R2_C2"
        };

        /// <summary>
        /// Case-sensitive exact match; null or empty names return false.
        /// </summary>
        public static bool IsAlphaRegionScene(string sceneName)
        {
            if (string.IsNullOrEmpty(sceneName))
            {
                return false;
            }
            for (int i = 0; i < AlphaRegionSceneNames.Length; ++i)
            {
                if (AlphaRegionSceneNames[i] == sceneName)
                {
                    return true;
                }
            }
            return false;
        }

        // True when any loaded scene is one of the alpha region scenes.
        public static bool AlphaRegionIsLoaded()
        {
            // sceneCount can include scenes that are still loading, hence the isLoaded check.
            int count = UnityEngine.SceneManagement.SceneManager.sceneCount;
            for (int i = 0; i < count; ++i)
            {
                UnityEngine.SceneManagement.Scene scene =
                    UnityEngine.SceneManagement.SceneManager.GetSceneAt(i);
                if (scene.IsValid() && scene.isLoaded && IsAlphaRegionScene(scene.name))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// All three conditions must hold: for example (false, true, true) gives true, while any
        /// server without a local client gives false.
        /// </summary>
        public static bool ShouldApply(bool serverWithoutLocalClient, bool hasLocalPlayer,
            bool alphaRegionLoaded)
        {
            return !serverWithoutLocalClient && hasLocalPlayer && alphaRegionLoaded;
        }

        // Requires the tagged main camera with solid-color clearing, outside the Frontend scene.
        public static bool ShouldPresentSky(string sceneName, bool taggedMainCamera,
            UnityEngine.CameraClearFlags clearFlags)
        {
            return taggedMainCamera
                && clearFlags == UnityEngine.CameraClearFlags.SolidColor
                && sceneName != "Frontend";
        }

        /// <summary>
        /// t is clamped first, so 1.5 gives the target preset unchanged. Example: ClearSky to
        /// HazySky at 0.5 gives exposure 1.34 and atmosphere thickness 0.935.
        /// </summary>
        public static ProceduralSky Lerp(ProceduralSky from, ProceduralSky to, float t)
        {
            t = Mathf.Clamp01(t);
            return new ProceduralSky {
                exposure = Mathf.Lerp(from.exposure, to.exposure, t),
                atmosphereThickness = Mathf.Lerp(from.atmosphereThickness,
                    to.atmosphereThickness, t),
                sunSize = Mathf.Lerp(from.sunSize, to.sunSize, t),
                skyTint = Color.Lerp(from.skyTint, to.skyTint, t),
                groundColor = Color.Lerp(from.groundColor, to.groundColor, t)
            };
        }

        // Bounded preset sine only. No random, persistence or network synchronization.
        public static float Drift01(float timeSeconds, float periodSeconds)
        {
            if (periodSeconds <= 0.0f)
            {
                return 0f;
            }
            return Mathf.Sin((timeSeconds / periodSeconds) * Mathf.PI * 2.0f) * 0.5f + 0.5f;
        }

        /// <summary>
        /// Clear, and any value not listed, maps to the clear material path.
        /// </summary>
        public static string MaterialPath(WTAlphaAtmospherePreset preset)
        {
            switch (preset)
            {
                case WTAlphaAtmospherePreset.Cloudy:
                    return CloudyMaterialPath;
                case WTAlphaAtmospherePreset.Hazy:
                    return HazyMaterialPath;
                default:
                    return ClearMaterialPath;
            }
        }
    }
}
