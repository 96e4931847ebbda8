using Mirror;
using quaviNix;
using UnityEngine;

namespace ElriTec
{
    /// <summary>
    /// The ground marker of a standing area, drawn with one shared shader material
    /// (Resources/WT_AreaGlow, WanderingTales/AreaGlow).
    ///
    /// Every mesh is produced in code and cached: annulus bands (Pulse), sector bands and fills (Cone),
    /// discs (fills), dashed rings (Field's runes) and a sphere (Bubble). The shader's Band/Rim are per-part
    /// floats, set with a MaterialPropertyBlock — never a material per part.
    ///
    /// A pulse grows out and fades, the second ring trailing it; a field holds its size and its runes turn;
    /// the bubble swells, breathes and brightens in a ripple at each absorb. On retire every part fades out
    /// before the server destroys the object. No visuals are built without a graphics device.
    /// </summary>
    public sealed class WTAreaPresentation : NetworkBehaviour
    {
        /// <summary>The Resources material asset this loads.</summary>
        public const string MaterialResource = "WT_AreaGlow";
        /// <summary>Shader name, for the runtime fallback below.</summary>
        public const string ShaderName = "WanderingTales/AreaGlow";

        /// <summary>Which set of meshes this area draws.</summary>
        public WTAreaShape shape;
        [Tooltip("Lowers the visual below a body-centre anchor so it sits on the ground.")]
        public float feetOffset;

        // ---- server lifetime and replicated state ----
        /// <summary>Seconds until the server retires the area; 0 or less = no time limit.</summary>
        [System.NonSerialized] public float serverLifetime;
        /// <summary>When set, the area retires once this entity's health reaches zero.</summary>
        [System.NonSerialized] public Entity serverOwner;
        [SyncVar(hook = nameof(OnRetiringChanged))] private bool retiring;
        [SyncVar(hook = nameof(OnRippleChanged))] private int ripples;
        private float serverBorn;
        public bool Retiring => retiring;
        public int RippleCount => ripples;

        public override void OnStartServer()
        {
            serverBorn = Time.time;
        }

        /// <summary>Server: retires the area once serverLifetime has run out or its owner has died.</summary>
        [ServerCallback]
        private void Update()
        {
            // A retiring area is never re-checked, so Retire runs at most once from here.
            if (retiring) return;
            // A lifetime of zero or less never times out. Such an area ends only by owner death or
            // an explicit Retire.
            if (serverLifetime > 0f && Time.time - serverBorn >= serverLifetime)
            {
                Retire();
                return;
            }
            // An owner with no health component never triggers a death retire.
            if (serverOwner != null && serverOwner.health != null && serverOwner.health.current <= 0)
                Retire();
        }

        /// <summary>
        /// Server: marks the area retiring so every client fades it out, then destroys it once the fade has run.
        /// </summary>
        [Server]
        public void Retire()
        {
            // Guards against a second destroy coroutine when the timer and an explicit Retire
            // overlap.
            if (retiring) return;
            retiring = true;
            StartCoroutine(DestroyAfterFade());
        }

        /// <summary>Server: counts one more absorb; each client's OnRippleChanged hook replays the bubble ripple.</summary>
        [Server]
        public void Ripple()
        {
            // Ripples after a retire are dropped, so a fading bubble never flares. Clients replay
            // the effect on each change of the count, not by its value.
            if (!retiring) ripples = ripples + 1;
        }

        private System.Collections.IEnumerator DestroyAfterFade()
        {
            // The fade plus a small margin, so every client's visuals reach zero first.
            yield return new WaitForSeconds(FadeOutSeconds + 0.05f);
            // this != null covers the object being destroyed elsewhere during the wait.
            // NetworkServer.active covers the server stopping.
            if (this != null && NetworkServer.active) NetworkServer.Destroy(gameObject);
        }

        // =================================================================== client visuals

        public override void OnStartClient()
        {
            born = Time.time;
            // A late joiner that spawns mid-retire starts its fade from arrival, so it still fades
            // the full 0.4 s.
            if (retiring) retireTime = Time.time;
            BuildVisuals();
        }

        private void OnRetiringChanged(bool oldValue, bool newValue)
        {
            // Only the first true sets the clock; a repeated hook does not restart the fade.
            if (newValue && retireTime < 0f) retireTime = Time.time;
        }

        private void OnRippleChanged(int oldValue, int newValue)
        {
            // Several absorbs within 0.12 s collapse into one replay, so quick hits do not keep
            // restarting the ripple.
            if (Time.time - rippleTime >= RippleMinGap) rippleTime = Time.time;
        }

        // Colour pair; the defaults are a golden core and an orange edge.
        public Color core = new Color(1.0f, 0.86f, 0.35f, 1f);
        public Color edge = new Color(1.0f, 0.60f, 0.10f, 1f);
        /// <summary>Seconds a pulse ring takes to reach full size and fade.</summary>
        public float duration = 0.8f;
        /// <summary>Overall brightness multiplier.</summary>
        public float peakAlpha = 1f;
        /// <summary>Cone shape only — the wedge's opening, in degrees. SyncVar so a late joiner builds the same wedge.</summary>
        [SyncVar] public float netConeDegrees = 120f;

        // Every part built for the current shape.
        private readonly System.Collections.Generic.List<Part> parts = new System.Collections.Generic.List<Part>(5);
        /// <summary>
        /// The -1 sentinel means "not retiring"; Evaluate checks &gt;= 0.
        /// </summary>
        private float retireTime = -1f;      // client arrival; -1 until a retire has been seen
        /// <summary>
        /// -10 puts the last ripple far enough in the past that the ripple term is 0 at spawn.
        /// </summary>
        private float rippleTime = -10f;     // last local ripple; bubble only
        private bool visible = true;
        /// <summary>
        /// Shared across all instances and never cleared. Keys come from the Cached callers above.
        /// </summary>
        private static readonly System.Collections.Generic.Dictionary<int, Mesh> meshCache = new System.Collections.Generic.Dictionary<int, Mesh>();
        private static readonly int ColorId = Shader.PropertyToID("_Color");
        private static readonly int BandId = Shader.PropertyToID("_Band");
        private static readonly int RimId = Shader.PropertyToID("_Rim");
        // Fade-out: the server destroys the GO after its destroy delay; alpha reaches zero before that.
        private const float FadeOutSeconds = 0.4f;
        // A local ripple plays back over this long; bubble only.
        private const float RippleSeconds = 0.55f;
        // Delay of the trailing pulse ring, and the shortest gap between two replayed ripples.
        private const float RippleMinGap = 0.12f;
        // Segment count for full-circle meshes.
        private const int Segments = 56;

        // ---- meshes ----

        public static Mesh Annulus(float inner, float outer)
        {
            // Cache key packs both radii into one int. For (0.8, 1) it is 1000 + 800*1000 + 100 =
            // 801100. Two bands share a mesh only when both rounded radii match.
            return Cached(1000 + Mathf.RoundToInt(inner * 1000f) * 1000 + Mathf.RoundToInt(outer * 100f),
                () => BuildBand(inner, outer, 0f, 360f, Segments, "WT Area Annulus"));
        }

        /// <summary>Band between inner and outer radius over a sector of degrees centred on +Z (forward).
        /// UV.x runs across the sweep, UV.y from the inner to the outer edge.</summary>
        public static Mesh SectorBand(float inner, float outer, float degrees)
        {
            // Degrees are rounded and clamped to 10..360 before keying, so 119.6 and 120.4 share
            // one mesh and a zero or negative opening still gives a 10° wedge.
            int deg = Mathf.Clamp(Mathf.RoundToInt(degrees), 10, 360);
            // The key holds inner radius and degrees but not outer. The 2000000 base keeps these
            // keys apart from the annulus and disc keys for the openings used here.
            return Cached(2000000 + Mathf.RoundToInt(inner * 100f) * 1000 + deg,
                () => BuildBand(inner, outer, -deg * 0.5f, deg * 0.5f, Mathf.Max(8, deg / 5), "WT Area Sector Band"));
        }

        /// <summary>Flat triangle-fan disc of radius 1; the centre vertex has UV (0.5, 1).</summary>
        public static Mesh Disc()
        {
            return Cached(3, () => BuildFill(0f, 360f, Segments, "WT Area Disc"));
        }

        public static Mesh SectorFill(float degrees)
        {
            int deg = Mathf.Clamp(Mathf.RoundToInt(degrees), 10, 360);
            // Uses the same clamp and segment rule as SectorBand, so a fill and its band edges
            // line up at the same opening.
            return Cached(4000000 + deg, () => BuildFill(-deg * 0.5f, deg * 0.5f, Mathf.Max(8, deg / 5), "WT Area Sector Fill"));
        }

        /// <summary>Dashed arcs between inner and outer radius; each dash covers RippleSeconds of its slot. UV.x runs along each dash, UV.y radially.</summary>
        public static Mesh DashedRing(float inner, float outer, int dashes)
        {
            // Keyed on dash count and inner radius only. The two rune rings differ in both, so
            // each gets its own mesh.
            return Cached(5000000 + dashes * 1000 + Mathf.RoundToInt(inner * 100f), () =>
            {
                int perDash = 4;
                // With 18 dashes each slot is 20° and each dash spans 20 * 0.55 = 11°, leaving a
                // 9° gap.
                float slot = 360f / dashes;
                float span = slot * RippleSeconds;
                var verts = new System.Collections.Generic.List<Vector3>();
                var uv = new System.Collections.Generic.List<Vector2>();
                var tris = new System.Collections.Generic.List<int>();
                for (int d = 0; d < dashes; d++)
                {
                    float start = d * slot;
                    int b0 = verts.Count;
                    for (int s = 0; s <= perDash; s++)
                    {
                        // The dash starts at its slot and sweeps forward by span. Each dash has
                        // its own vertices so UV.x restarts at 0 on every dash.
                        float a = (start + span * s / perDash) * Mathf.Deg2Rad;
                        var p = new Vector3(Mathf.Sin(a), 0f, Mathf.Cos(a));
                        verts.Add(p * inner); uv.Add(new Vector2((float)s / perDash, 0f));
                        verts.Add(p * outer); uv.Add(new Vector2((float)s / perDash, 1f));
                    }
                    for (int s = 0; s < perDash; s++)
                    {
                        int q = b0 + s * 2;
                        tris.Add(q); tris.Add(q + 1); tris.Add(q + 2);
                        // Same winding as BuildBand, so dashes face up like the other flat parts.
                        tris.Add(q + 1); tris.Add(q + 3); tris.Add(q + 2);
                    }
                }
                return Make("WT Area Dashed Ring", verts, uv, tris, Vector3.up);
            });
        }
        public static Mesh Sphere()
        {
            return Cached(6, () =>
            {
                int stacks = 14, slices = 24;
                var verts = new System.Collections.Generic.List<Vector3>();
                var norms = new System.Collections.Generic.List<Vector3>();
                var uv = new System.Collections.Generic.List<Vector2>();
                var tris = new System.Collections.Generic.List<int>();
                for (int i = 0; i <= stacks; i++)
                {
                    // t runs pole to pole (0..π) and p around the axis. The seam column (j =
                    // slices) is duplicated so UV.x can reach 1 without wrapping.
                    float t = Mathf.PI * i / stacks;
                    for (int j = 0; j <= slices; j++)
                    {
                        float p = 2f * Mathf.PI * j / slices;
                        var n = new Vector3(Mathf.Sin(t) * Mathf.Cos(p), Mathf.Cos(t), Mathf.Sin(t) * Mathf.Sin(p));
                        // On a unit sphere the position doubles as the outward normal.
                        verts.Add(n); norms.Add(n); uv.Add(new Vector2((float)j / slices, (float)i / stacks));
                    }
                }
                for (int i = 0; i < stacks; i++)
                    for (int j = 0; j < slices; j++)
                    {
                        int r = i * (slices + 1) + j;
                        tris.Add(r); tris.Add(r + slices + 1); tris.Add(r + 1);
                        tris.Add(r + 1); tris.Add(r + slices + 1); tris.Add(r + slices + 2);
                    }
                var mesh = new Mesh { name = "WT Area Sphere" };
                mesh.SetVertices(verts);
                mesh.SetNormals(norms);
                mesh.SetUVs(0, uv);
                mesh.SetTriangles(tris, 0);
                mesh.RecalculateBounds();
                return mesh;
            });
        }

        // Band mesh from fromDeg to toDeg, flat at y = 0 with the vertex normals pointing up.
        private static Mesh BuildBand(float inner, float outer, float fromDeg, float toDeg, int segments, string name)
        {
            var verts = new System.Collections.Generic.List<Vector3>();
            var uv = new System.Collections.Generic.List<Vector2>();
            var tris = new System.Collections.Generic.List<int>();
            for (int i = 0; i <= segments; i++)
            {
                // Angle 0 is +Z, and it increases toward +X because x = sin and z = cos. Sectors
                // are therefore centred on the object's forward.
                float a = Mathf.Lerp(fromDeg, toDeg, (float)i / segments) * Mathf.Deg2Rad;
                var p = new Vector3(Mathf.Sin(a), 0f, Mathf.Cos(a));
                // Vertices alternate inner and outer, so vertex 2i is inner and 2i+1 is outer. The
                // triangle indices below depend on that order.
                verts.Add(p * inner); uv.Add(new Vector2((float)i / segments, 0f));
                verts.Add(p * outer); uv.Add(new Vector2((float)i / segments, 1f));
            }
            for (int i = 0; i < segments; i++)
            {
                int b = i * 2;
                tris.Add(b); tris.Add(b + 1); tris.Add(b + 2);
                tris.Add(b + 1); tris.Add(b + 3); tris.Add(b + 2);
            }
            return Make(name, verts, uv, tris, Vector3.up);
        }

        private static Mesh BuildFill(float fromDeg, float toDeg, int segments, string name)
        {
            var verts = new System.Collections.Generic.List<Vector3> { Vector3.zero };
            // The centre vertex has UV.y = 1 and the rim has 0, so the shader sees the centre at
            // the top of V.
            var uv = new System.Collections.Generic.List<Vector2> { new Vector2(0.5f, 1f) };
            var tris = new System.Collections.Generic.List<int>();
            for (int i = 0; i <= segments; i++)
            {
                float a = Mathf.Lerp(fromDeg, toDeg, (float)i / segments) * Mathf.Deg2Rad;
                verts.Add(new Vector3(Mathf.Sin(a), 0f, Mathf.Cos(a)));
                uv.Add(new Vector2((float)i / segments, 0f));
            }
            for (int i = 0; i < segments; i++)
            {
                // A fan from the centre. segments + 1 rim vertices give exactly segments
                // triangles.
                tris.Add(0); tris.Add(i + 1); tris.Add(i + 2);
            }
            return Make(name, verts, uv, tris, Vector3.up);
        }

        private static Mesh Make(string name, System.Collections.Generic.List<Vector3> v, System.Collections.Generic.List<Vector2> uv,
                                 System.Collections.Generic.List<int> idx, Vector3 normal)
        {
            var n = new System.Collections.Generic.List<Vector3>(v.Count);
            // Every flat part gets the same normal; only the sphere uses per-vertex normals.
            for (int i = 0; i < v.Count; i++) n.Add(normal);
            var mesh = new Mesh { name = name };
            mesh.SetVertices(v);
            mesh.SetNormals(n);
            mesh.SetUVs(0, uv);
            mesh.SetTriangles(idx, 0);
            mesh.RecalculateBounds();
            return mesh;
        }

        // ---- material plumbing ----

        private static Material sharedMaterial;
        private static bool materialSearched;

        /// <summary>
        /// The one shared material, or null when neither the Resources asset nor the shader
        /// resolves — then no visuals are built.
        /// </summary>
        public static Material AreaMaterial()
        {
            if (sharedMaterial != null) return sharedMaterial;
            // A failed search is remembered, so a missing asset costs one lookup and one warning
            // per session rather than one per frame.
            if (materialSearched) return null;
            materialSearched = true;
            // The Resources asset wins. The shader is only used to build a runtime material when
            // the asset is absent.
            sharedMaterial = Resources.Load<Material>(MaterialResource);
            if (sharedMaterial == null)
            {
                Shader shader = Shader.Find(ShaderName);
                if (shader != null)
                    sharedMaterial = new Material(shader) { name = "WT_AreaGlow (runtime)" };
            }
            if (sharedMaterial == null)
                Debug.LogWarning("WTAreaPresentation: material/shader '" + ShaderName + "' not found.");
            return sharedMaterial;
        }

        private static Mesh Cached(int key, System.Func<Mesh> build)
        {
            // The found != null check rebuilds an entry whose mesh Unity has destroyed, such as
            // after a scene unload.
            if (meshCache.TryGetValue(key, out Mesh found) && found != null) return found;
            var mesh = build();
            // HideAndDontSave keeps cached meshes out of the scene and alive across scene loads,
            // since the cache is static and shared by every instance.
            mesh.hideFlags = HideFlags.HideAndDontSave;
            meshCache[key] = mesh;
            return mesh;
        }

        // ---- phase controller ----
        //
        // Parts are built once per client; band and rim are per-part shader floats.

        private void BuildVisuals()
        {
            // Headless builds (server, batch mode) have a Null device and never build parts.
            // Without built set, LateUpdate does nothing on them.
            if (built || SystemInfo.graphicsDeviceType == UnityEngine.Rendering.GraphicsDeviceType.Null) return;
            Material material = AreaMaterial();
            // built stays false, so a later call will try again; AreaMaterial only returns null
            // after its one search.
            if (material == null) return;
            built = true;
            // All parts hang under this container so Evaluate can lift or lower them in one place
            // without touching the networked transform.
            container = new GameObject("WT Area Visual").transform;
            container.SetParent(transform, false);
            switch (shape)
            {
                case WTAreaShape.Pulse:
                    ringA   = AddPart(Annulus(0.8f, 1f), material, 1f, 0f);
                    ringB   = AddPart(Annulus(0.9f, 1f), material, 1f, 0f);
                    fill    = AddPart(Disc(),            material, 0f, 0f);
                    break;
                case WTAreaShape.Cone:
                    // Reads netConeDegrees once at build time. A change after OnStartClient does
                    // not reshape the wedge.
                    ringA   = AddPart(SectorBand(0.8f, 1f, netConeDegrees),
                                      material, 1f, 0f);
                    ringB   = AddPart(SectorBand(0.9f, 1f, netConeDegrees),
                                      material, 1f, 0f);
                    fill    = AddPart(SectorFill(netConeDegrees), material, 0f, 0f);
                    break;
                case WTAreaShape.Field:
                    ringA   = AddPart(Annulus(0.94f, 1f), material, 1f, 0f);   // the outer edge
                    runes   = AddPart(DashedRing(0.8f, 0.9f, 18), material, 1f, 0f);   // the outer runes
                    innerRunes = AddPart(DashedRing(0.52f, 0.6f, 10), material, 1f, 0f); // the inner runes
                    fill    = AddPart(Disc(),            material, 0f, 0f);
                    break;
                case WTAreaShape.Bubble:
                    // The bubble's only part uses rim 1 and band 0, while flat parts use band 1 or
                    // 0 with rim 0.
                    shell   = AddPart(Sphere(),          material, 0f, 1f);
                    break;
            }
            ApplyVisibility(true);
            Evaluate();
        }

        private Part AddPart(Mesh mesh, Material material, float band, float rim)
        {
            var go = new GameObject("part");
            go.transform.SetParent(container, false);
            // Parts inherit the root's layer so camera culling and layer masks treat them like the
            // area itself.
            go.layer = gameObject.layer;
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            var renderer = go.AddComponent<MeshRenderer>();
            renderer.sharedMaterial = material;
            // Shadows and probes are off because the marker is a flat glow that should not darken
            // or pick up scene lighting.
            renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            renderer.receiveShadows = false;
            renderer.lightProbeUsage = UnityEngine.Rendering.LightProbeUsage.Off;
            renderer.reflectionProbeUsage = UnityEngine.Rendering.ReflectionProbeUsage.Off;
            var part = new Part { transform = go.transform, renderer = renderer, band = band, rim = rim };
            parts.Add(part);
            return part;
        }

        private void ApplyVisibility(bool on)
        {
            visible = on;
            // Turns every renderer on, but Show later switches off any part whose alpha is at or
            // below 0.004.
            for (int i = 0; i < parts.Count; i++) parts[i].renderer.enabled = on;
        }

        // ---- lifetime ----

        // Parent of every part, placed just above the ground.
        private Transform container;
        private Part ringA, ringB, fill, runes, innerRunes, shell;
        private float born;
        private float nextVisibilityCheck;
        private bool built;

        private void LateUpdate()
        {
            // Visual effects can be toggled at any time, so poll the setting about once a second.
            if (!built) return;
            if (Time.time >= nextVisibilityCheck)
            {
                // Polls at most once a second, so toggling the setting takes effect within about a
                // second.
                nextVisibilityCheck = Time.time + 1f;
                bool on = WTVisualEffects.Enabled;
                if (on != visible) ApplyVisibility(on);
            }
            if (!visible) return;
            Evaluate();
        }
        public void PreviewAt(float coneDegrees, float age, float retireAge = -1f, float rippleAge = -1f)
        {
            // Sets the SyncVar locally for preview. This must happen before BuildVisuals because a
            // cone reads the opening only while building.
            netConeDegrees = coneDegrees;
            BuildVisuals();
            born = Time.time - age;
            // A negative age means "not happened", matching the -1 and -10 sentinels the clocks
            // use.
            retireTime = retireAge >= 0f ? Time.time - retireAge : -1f;
            rippleTime = rippleAge >= 0f ? Time.time - rippleAge : -10f;
            if (built) Evaluate();
        }

        /// <summary>Recompute every part from the clock; no allocation, safe to call every frame.</summary>
        public void Evaluate()
        {
            float age = Time.time - born;
            // Fade goes from 1 to 0 over 0.4 s after the retire was seen. The server destroys at
            // 0.45 s, so clients reach zero first.
            float fadeOut = retireTime >= 0f ? Mathf.Clamp01(1f - (Time.time - retireTime) / FadeOutSeconds) : 1f;
            // feetOffset is in world units and is divided by the lossy Y scale because the
            // container sits in scaled local space. With radius 3 and feetOffset 0.9 the drop is
            // 0.3 local units. The 0.01 floor avoids a divide by zero on a flattened object.
            container.localPosition = new Vector3(0f, 0.04f - feetOffset / Mathf.Max(0.01f, transform.lossyScale.y), 0f); // just above the ground, lowered by feetOffset in local units
            switch (shape)
            {
                case WTAreaShape.Pulse:
                case WTAreaShape.Cone:
                    EvaluatePulse(age, fadeOut);
                    break;
                case WTAreaShape.Field:
                    EvaluateField(age, fadeOut);
                    break;
                case WTAreaShape.Bubble:
                    EvaluateBubble(age, fadeOut);
                    break;
            }
        }

        private void EvaluatePulse(float age, float fadeOut)
        {
            // The 0.05 s floor keeps age / assetLife finite when duration is zero or negative.
            float assetLife = Mathf.Max(0.05f, duration);
            float t = Mathf.Clamp01(age / assetLife);
            bool expired = age >= duration;
            // easeOutCubic growth; ring A fades as it grows.
            float ease = 1f - (1f - t) * (1f - t) * (1f - t);
            // The exponent 1.25 makes ring A fade a little faster than linear. At t = 0.5 its
            // alpha is about 0.42.
            float alphaA = Mathf.Pow(1f - t, 1.25f) * fadeOut * peakAlpha;
            Show(ringA, !expired, ease, ease, Lerp(edge, core, 1f - t), alphaA, 1f);
            // The second ring trails the first by RippleMinGap, at 92% of its size.
            float u = Mathf.Clamp01((age - RippleMinGap) / assetLife);
            float e2 = 1f - (1f - u) * (1f - u) * (1f - u);
            float alphaB = Mathf.Pow(1f - u, 1.25f) * 0.7f * fadeOut * peakAlpha;
            // age > RippleMinGap keeps ring B hidden before its start, when u would be stuck at 0
            // and show it at full size and alpha.
            Show(ringB, !expired && age > RippleMinGap, e2 * 0.92f, e2 * 0.92f, core, alphaB, 1f);
            // The glow under both fades as the pulse ends.
            float alphaF = Mathf.Pow(1f - t, 2f) * 0.32f * fadeOut * peakAlpha;
            Show(fill, !expired, ease, ease, edge, alphaF, 1f);
        }

        // Field: full size from birth with one short fade-in; its runes (outer turning one way, inner the other)
        // carry the motion, never scale.
        private void EvaluateField(float age, float fadeOut)
        {
            const float formSeconds = 0.3f;       // a field is formed, not swollen
            // Alpha rises over 0.3 s. Then fadeOut and peakAlpha scale every part.
            float life = Mathf.Clamp01(age / formSeconds) * fadeOut * peakAlpha;
            // The breathe value runs 0..1 with a period of about 2.6 s. The outer runes brighten
            // as the inner runes dim.
            float breathe = 0.5f + 0.5f * Mathf.Sin(age * 2.4f);
            Show(ringA, true, 1f, 1f, core, life * 0.75f, 1f);
            // At 22°/s a full turn takes about 16.4 s. The inner runes turn the other way at
            // 34°/s, about 10.6 s a turn.
            if (runes != null) runes.transform.localRotation = Quaternion.Euler(0f, age * 22f, 0f); // ~16 s a turn
            Show(runes, true, 1f, 1f, edge, life * (0.45f + 0.2f * breathe), 1f);
            if (innerRunes != null) innerRunes.transform.localRotation = Quaternion.Euler(0f, -age * 34f, 0f);
            Show(innerRunes, true, 1f, 1f, core, life * (0.35f + 0.2f * (1f - breathe)), 1f);
            Show(fill, true, 1f, 1f, edge, life * (0.1f + 0.06f * breathe), 1f);
        }

        // A bubble: swells into place, breathes, and swells and brightens briefly at every absorb.
        private void EvaluateBubble(float age, float fadeOut)
        {
            // seat reaches 1 after 0.25 s; it drives both the swell from 85% size and the fade-in.
            float seat = Mathf.Clamp01(age / 0.25f);
            // rippleTime starts at -10, so no ripple shows at spawn. Squaring makes the ripple
            // drop fast after it begins.
            float ripple = Mathf.Clamp01(1f - (Time.time - rippleTime) / RippleSeconds);
            ripple *= ripple;
            float breathe = 0.5f + 0.5f * Mathf.Sin(age * 2f);
            // A full ripple adds 7% to the size. The same value drives the Y scale, so the sphere
            // grows evenly.
            float size = Mathf.Lerp(0.85f, 1f, 1f - (1f - seat) * (1f - seat)) * (1f + 0.07f * ripple);
            // Alpha can exceed 1 during a ripple (0.55 + 0.12 + 0.9). Show clamps the colour alpha
            // to 1.
            float alpha = (0.55f + 0.12f * breathe + 0.9f * ripple) * seat * fadeOut * peakAlpha;
            Show(shell, true, size, size, Lerp(edge, core, ripple), alpha, size);
        }

        private void Show(Part part, bool on, float scaleX, float scaleZ, Color color, float alpha, float scaleY = 1f)
        {
            if (part == null) return;
            // A part counts as visible only when it is asked to show and its alpha is above 0.004.
            // The enabled flag is written only when it changes.
            if (part.renderer.enabled != (on && alpha > 0.004f)) part.renderer.enabled = on && alpha > 0.004f;
            if (!part.renderer.enabled) return;
            part.transform.localScale = new Vector3(scaleX, scaleY, scaleZ);
            color.a = Mathf.Clamp01(alpha);
            part.block.SetColor(ColorId, color);
            // Band and Rim are rewritten with the colour because SetPropertyBlock replaces the
            // renderer's whole block.
            part.block.SetFloat(BandId, part.band);
            part.block.SetFloat(RimId, part.rim);
            part.renderer.SetPropertyBlock(part.block);
        }

        private static Color Lerp(Color a, Color b, float t)
        {
            return Color.Lerp(a, b, Mathf.Clamp01(t));
        }

        // ---- teardown ----

        private void OnDestroy()
        {
            parts.Clear();
        }

        // =================================================================== parts

        private sealed class Part
        {
            public Transform transform;
            public MeshRenderer renderer;
            public Color color;
            public float band;
            public float rim;
            public readonly MaterialPropertyBlock block = new MaterialPropertyBlock();
        }
    }
}
