/*
 * Keeps a bounded, time-ordered history of top/bottom point pairs in a ring buffer and turns it
 * into a quad strip drawn that frame. Add appends a sample, restarting on a gap or jump, skipping
 * near-duplicates and evicting the oldest when full. Prune ages samples out, and Build
 * spline-interpolates them into the preallocated vertex, color and UV arrays and sets VertexCount.
 * Draw uploads just that range to a lazily created dynamic mesh, so callers run Add, Prune, Build,
 * then Draw each frame.
 */
using UnityEngine;

namespace quaviNix
{
    // One swing's ribbon: pure data + mesh math with NO Unity lifecycle, shared by
    // main/off-hand. Samples live in a ring buffer; vertex arrays are allocated once per ribbon.
    public sealed class WTWeaponTrailRibbon
    {
        public const int MaxSamples = 28;
        public const int Subdivisions = 4;      // spline segments inserted between real samples
        /// <summary>
        /// 28 samples give 27 segments of 4 points each, plus the final endpoint (27 * 4 + 1),
        /// which is the most points Build can emit.
        /// </summary>
        const int MaxPoints = (MaxSamples - 1) * Subdivisions + 1;   // 109
        const int MaxVertices = MaxPoints * 2;                        // 218

        static readonly int[] Triangles = BuildTriangles();
        /// <summary>
        /// Every adjacent point pair i, i+1 becomes two triangles over vertices 2i, 2i+1, 2i+2 and
        /// 2i+1, 2i+3, 2i+2; for i = 0 that is (0,1,2) and (1,3,2). Draw uses only the prefix
        /// needed for the current vertex count.
        /// </summary>
        static int[] BuildTriangles()
        {
            var tris = new int[(MaxPoints - 1) * 6];
            for (int i = 0; i < MaxPoints - 1; i++)
            {
                int b = i * 2, t = i * 6;
                tris[t] = b; tris[t + 1] = b + 1; tris[t + 2] = b + 2;
                tris[t + 3] = b + 1; tris[t + 4] = b + 3; tris[t + 5] = b + 2;
            }
            return tris;
        }

        public int SampleCount { get { return count; } }
        public int VertexCount { get; private set; }
        /// <summary>
        /// Logical index count - 1 is always the newest sample; an empty buffer reports negative
        /// infinity and a zero top.
        /// </summary>
        public float NewestTime { get { return count > 0 ? times[Index(count - 1)] : float.NegativeInfinity; } }
        public Vector3 NewestTop { get { return count > 0 ? tops[Index(count - 1)] : Vector3.zero; } }

        float[] times = new float[MaxSamples];
        Vector3[] tops = new Vector3[MaxSamples];
        Vector3[] bottoms = new Vector3[MaxSamples];
        /// <summary>
        /// head is the physical slot of the oldest live sample and count is how many follow it,
        /// wrapping at MaxSamples.
        /// </summary>
        int head, count;

        Vector3[] vertices = new Vector3[MaxVertices];
        Color32[] colors = new Color32[MaxVertices];
        Vector2[] uvs = new Vector2[MaxVertices];
        Mesh mesh;

        /// <summary>
        /// Maps a logical age order to a slot: with head 25, logical 5 lands in (25 + 5) % 28 = 2.
        /// </summary>
        int Index(int logical) { return (head + logical) % MaxSamples; }

        /// <summary>
        /// Only the counters reset; stale array contents are never read, because reads are bounded
        /// by count and VertexCount.
        /// </summary>
        public void Clear()
        {
            head = 0;
            count = 0;
            VertexCount = 0;
        }

        // A time gap or a teleport-scale jump restarts the ribbon; when the buffer is full the
        // oldest sample falls off. Returns false only for a near-duplicate sample, which is
        // not stored.
        public bool Add(float time, Vector3 top, Vector3 bottom, float breakGap, float breakDistance, float minStep)
        {
            if (count > 0)
            {
                int n = Index(count - 1);
                // Example: with breakGap 0.07 and the last sample at t = 1.00, a sample at t =
                // 1.10 wipes the history and becomes the first sample of a new ribbon.
                if (time - times[n] > breakGap || (top - tops[n]).sqrMagnitude > breakDistance * breakDistance)
                {
                    Clear();
                }
                else if ((top - tops[n]).sqrMagnitude < minStep * minStep
                    && (bottom - bottoms[n]).sqrMagnitude < minStep * minStep)
                {
                    // A sample counts as a duplicate only when both its top and bottom moved less
                    // than minStep.
                    return false; // dedupe duplicate frames; do not waste retained history
                }
            }
            // When full, the head advances to drop the oldest sample, so Index(count) then points
            // back at the slot it freed: head h, count 28 becomes head h+1, count 27, and (h+1+27)
            // % 28 = h.
            if (count == MaxSamples)
            {
                head = (head + 1) % MaxSamples;
                count--;
            }
            int i = Index(count);
            times[i] = time; tops[i] = top; bottoms[i] = bottom;
            count++;
            return true;
        }

        // Ages out samples past the lifetime; true when any remain.
        public bool Prune(float now, float lifetime)
        {
            // Samples are appended in time order, so the expired ones are always at the head, and
            // the loop stops at the first one still alive. Zeroing VertexCount keeps Draw from
            // showing an empty ribbon.
            while (count > 0 && now - times[head] > lifetime) { head = (head + 1) % MaxSamples; count--; }
            if (count == 0) VertexCount = 0;
            return count > 0;
        }

        static float Smooth(float x)
        {
            // Smoothstep easing: 0.5 stays 0.5 and 0.25 becomes 0.15625, so fading is gentle at
            // both ends.
            x = Mathf.Clamp01(x);
            return x * x * (3f - 2f * x);
        }

        // Catmull-Rom, endpoints interpolate: p1 at t=0, p2 at t=1.
        public static Vector3 CatmullRom(Vector3 p0, Vector3 p1, Vector3 p2, Vector3 p3, float t)
        {
            float t2 = t * t, t3 = t2 * t;
            return 0.5f * (2f * p1 + (p2 - p0) * t
                + (2f * p0 - 5f * p1 + 4f * p2 - p3) * t2
                + (3f * p1 - 3f * p2 + p3 - p0) * t3);
        }

        // Rebuilds the ribbon from the retained samples: positions tapered and colors alpha-faded
        // by sample age. UV0 = (normalized position along the ribbon, across-width).
        // Returns false when there are fewer than two samples.
        public bool Build(float now, float lifetime, Color tipColor, Color baseColor, float taperMin)
        {
            VertexCount = 0;
            // The lifetime guard protects the age division below.
            if (count < 2 || lifetime <= 0.0001f) return false;

            int v = 0;
            int segCount = count - 1;
            for (int i = 0; i < segCount; i++)
            {
                int a0 = Index(i), a1 = Index(i + 1);
                // At the ends the neighbour index is clamped to the endpoint itself, so the curve
                // still passes through the first and last samples.
                int before = Index(i > 0 ? i - 1 : 0);
                int after = Index(i + 2 < count ? i + 2 : count - 1);
                // Example: with 3 samples there are 2 segments giving 4 + 5 = 9 points, which is
                // (3 - 1) * 4 + 1.
                int steps = (i == segCount - 1) ? Subdivisions + 1 : Subdivisions; // keep final endpoint
                for (int s = 0; s < steps; s++)
                {
                    float t = s / (float)Subdivisions;
                    var topPoint = CatmullRom(tops[before], tops[a0], tops[a1], tops[after], t);
                    var bottomPoint = CatmullRom(bottoms[before], bottoms[a0], bottoms[a1], bottoms[after], t);
                    float sampleTime = Mathf.Lerp(times[a0], times[a1], t);
                    // A point of age 0 has fade 1 and one at or past lifetime has fade 0. For
                    // lifetime 0.14 and age 0.07, 1 - 0.5 = 0.5 gives fade 0.5.
                    float fade = Smooth(1f - Mathf.Clamp01((now - sampleTime) / lifetime));
                    var center = (topPoint + bottomPoint) * 0.5f;
                    // The width scales from taperMin for the oldest points up to full for new
                    // ones; taperMin 0.35 at fade 0.5 gives 0.675.
                    var half = (topPoint - bottomPoint) * 0.5f * Mathf.Lerp(taperMin, 1f, fade);
                    int o = v * 2;
                    // Even vertices are the top edge and odd ones the bottom, matching the
                    // triangle pattern.
                    vertices[o] = center + half;
                    vertices[o + 1] = center - half;
                    var tip = tipColor; tip.a *= fade;
                    var b = baseColor; b.a *= fade;
                    colors[o] = tip;
                    colors[o + 1] = b;
                    v++;
                }
            }
            // Example: 9 points give a step of 1/8, so u runs from 0 to 1; Max avoids division by
            // zero.
            float width = 1f / Mathf.Max(1, v - 1);
            for (int i = 0; i < v; i++)
            {
                uvs[i * 2] = new Vector2(i * width, 1f);
                uvs[i * 2 + 1] = new Vector2(i * width, 0f);
            }
            VertexCount = v * 2;
            return true;
        }

        public void Draw(Material material, int layer, Camera camera = null)
        {
            // Fewer than 4 vertices is less than one quad.
            if (VertexCount < 4 || material == null) return;
            if (mesh == null)
            {
                mesh = new Mesh { name = "WT Weapon Trail" };
                mesh.MarkDynamic();
            }
            // Bounds cover only the used vertex range.
            var lo = vertices[0]; var hi = vertices[0];
            for (int i = 1; i < VertexCount; i++) { lo = Vector3.Min(lo, vertices[i]); hi = Vector3.Max(hi, vertices[i]); }
            mesh.Clear();
            mesh.SetVertices(vertices, 0, VertexCount);
            mesh.SetColors(colors, 0, VertexCount);
            mesh.SetUVs(0, uvs, 0, VertexCount);
            // Index count follows the point count: 18 vertices are 9 points, giving 8 quads and 48
            // indices. Bounds are not recalculated here because they are assigned just below,
            // padded by 0.1.
            mesh.SetTriangles(Triangles, 0, (VertexCount / 2 - 1) * 6, 0, false);
            var b = new Bounds((lo + hi) * 0.5f, (hi - lo) + Vector3.one * 0.1f);
            mesh.bounds = b;
            // The identity matrix is used because the sampler stores world-space points from
            // TransformPoint. Shadows are neither cast nor received.
            Graphics.DrawMesh(mesh, Matrix4x4.identity, material, layer, camera, 0, null,
                UnityEngine.Rendering.ShadowCastingMode.Off, false);
        }

        // Test seams.
        public Vector3 DebugVertex(int index) { return vertices[index]; }
        public Color32 DebugColor(int index) { return colors[index]; }

        public void Dispose()
        {
            // Destroys only the mesh this ribbon created, then resets the counters.
            if (mesh != null) Object.Destroy(mesh);
            mesh = null;
            Clear();
        }
    }
}
