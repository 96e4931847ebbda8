/*
 * Animates short-lived lightning bolts over a fixed set of anchor points, each stored in the local
 * space of an owner transform, and rebuilds one dynamic strip mesh from them. Initialize keeps the
 * anchor arrays and computes world positions. It then builds a nearest-neighbour table and
 * density-based start weights once, and prewarms with Advance. Each LateUpdate moves anchors to
 * world space, ages bolts and spawns new ones from an accumulated credit plus periodic surges.
 * When a rebuild is due, each bolt becomes a world-space polyline that EmitStrip turns into
 * local-space quads. Camera distance culls the effect beyond 45 units and halves the update rate
 * beyond 20.
 */
using System.Collections.Generic;
using UnityEngine;

namespace ElriTec
{
    // Lightning arcs which crawl, jump and escape among the nearest discrete surface
    // anchors. The neighbour topology is built once; each update rebuilds the strip
    // mesh. Fork arcs use a smaller width and intensity.
    [DisallowMultipleComponent]
    public sealed class WTRarityLightningField : MonoBehaviour
    {
        /// <summary>
        /// Kind codes stored in Bolt.kind; MaxNodes sizes each bolt's node array, so a crawl visits
        /// at most eight anchors.
        /// </summary>
        const int Crawl = 0, Jump = 1, Escape = 2, MaxNodes = 8;
        /// <summary>
        /// World-unit distances from the main camera to this transform, compared squared in
        /// LateUpdate.
        /// </summary>
        const float CullDistance = 45f, HalfRateDistance = 20f;
        /// <summary>
        /// Multiplied by activity and distanceScale to give the spawn rate; with activity 1 up
        /// close, credit grows by 3.4 / 0.17 = 20 per second and credit spawns stop at ceil(3.4 *
        /// 2.2) = 8 live bolts.
        /// </summary>
        public const float BaseConcurrency = 3.4f;
        const float ArcLiftMin = 0.006f;
        /// <summary>
        /// Base strip half width; path methods scale it per point and EmitStrip writes it into
        /// uv.z.
        /// </summary>
        public const float CoreHalfWidth = 0.02f;
        /// <summary>
        /// Spawn-rate multiplier for far cameras, also used as a blend weight in EscapePath and
        /// ForkPath.
        /// </summary>
        const float FarArcScale = 0.6f;

        /// <summary>
        /// Anchor i lies in the local space of owners[ownerOf[i]]; the world arrays are recomputed
        /// from these on every Step.
        /// </summary>
        Transform[] owners;
        int[] ownerOf;
        Vector3[] localPoints, localNormals, worldPoints, worldNormals;
        Matrix4x4[] ownerMatrices;
        /// <summary>
        /// Up to six nearest anchors per anchor, measured once at Initialize and not rebuilt when
        /// owners move.
        /// </summary>
        int[][] neighbours;
        /// <summary>
        /// Running sum of per-anchor start weights, so the last entry is the total that
        /// SampleAnchor searches.
        /// </summary>
        float[] startWeights;
        /// <summary>
        /// activity is at least 0.1 after Initialize; spacing is the clamped median nearest-anchor
        /// distance; spawnCredit holds fractional spawns; nextSurge counts down seconds to the next
        /// burst.
        /// </summary>
        float activity = 1f, spacing, spawnCredit, nextSurge;
        /// <summary>
        /// Xorshift state for Next; it must stay nonzero, which Reseed ensures.
        /// </summary>
        uint random = 0x92D68CA2u;
        readonly List<Bolt> bolts = new List<Bolt>();
        /// <summary>
        /// Expired bolts are pushed here and reused by Spawn, so steady-state spawning allocates
        /// nothing.
        /// </summary>
        readonly Stack<Bolt> pool = new Stack<Bolt>();
        /// <summary>
        /// Scratch polyline filled by one path method and consumed by EmitStrip; ForkPath reads the
        /// main path before overwriting it.
        /// </summary>
        readonly List<Vector3> path = new List<Vector3>(32);
        readonly List<float> widths = new List<float>(32);
        readonly List<Vector3> vertices = new List<Vector3>(512), directions = new List<Vector3>(512);
        readonly List<Vector4> uvs = new List<Vector4>(512);
        readonly List<Color> colors = new List<Color>(512);
        readonly List<int> triangles = new List<int>(1024);
        Mesh mesh;
        MeshRenderer meshRenderer;
        /// <summary>
        /// framesSinceBuild counts steps since the last mesh rebuild; frameOffset, taken from the
        /// seed's parity, lets far fields with different seeds update on alternating frames.
        /// </summary>
        int framesSinceBuild, frameOffset;
        float distanceScale = 1f;
        Vector3 eye;
        bool hasEye;
        /// <summary>
        /// Time skipped on half-rate frames, carried forward into the next Step.
        /// </summary>
        float pendingTime;

        public int AnchorCount => localPoints == null ? 0 : localPoints.Length;
        public int OwnerCount => owners == null ? 0 : owners.Length;
        public int ActiveBolts => bolts.Count;
        internal Transform[] AnchorOwners => owners;
        public int VertexCount => vertices.Count;
        public float Spacing => spacing;
        public Mesh Geometry => mesh;

        /// <summary>
        /// Keeps the arrays by reference, so points, normals and anchorOwnerIndex must share one
        /// length and each owner index must be valid in anchorOwners. A MeshFilter on the same
        /// object is required for the mesh assignment.
        /// </summary>
        public void Initialize(Transform[] anchorOwners, int[] anchorOwnerIndex, Vector3[] points,
            Vector3[] normals, float slotActivity, int seed)
        {
            owners = anchorOwners; ownerOf = anchorOwnerIndex; localPoints = points; localNormals = normals;
            activity = Mathf.Max(0.1f, slotActivity);
            worldPoints = new Vector3[points.Length]; worldNormals = new Vector3[points.Length];
            ownerMatrices = new Matrix4x4[owners.Length];
            frameOffset = seed & 1;
            Reseed(seed);
            mesh = new Mesh { name = "WT Rarity Lightning", hideFlags = HideFlags.HideAndDontSave };
            mesh.MarkDynamic();
            GetComponent<MeshFilter>().sharedMesh = mesh;
            meshRenderer = GetComponent<MeshRenderer>();
            // Anchors must reach world space before BuildNeighbours measures distances. Advance
            // then runs non-building steps and one final building step, so bolts exist on the
            // first frame.
            UpdateAnchors(); BuildNeighbours(); Advance(0.4f);
        }

        public void Reseed(int seed)
        {
            // Wrapping multiply-add spreads nearby seeds apart; zero is replaced because xorshift
            // would stay at zero forever.
            random = unchecked((uint)(seed * -1640531535 + -1640531527));
            if (random == 0) random = 1;
        }

        void LateUpdate()
        {
            if (!Application.isPlaying) return;
            // With effects disabled globally, the mesh is emptied once (vertices.Count guards
            // repeat clears) and no time accumulates.
            if (!WTEquipmentRaritySparks.EffectsEnabled) { if (vertices.Count > 0) { vertices.Clear(); mesh.Clear(); } return; }
            var camera = Camera.main;
            hasEye = camera != null; if (hasEye) eye = camera.transform.position;
            // Without a main camera the distance is 0, so the field is treated as near and never
            // culled.
            float cameraDistance = hasEye ? (eye - transform.position).sqrMagnitude : 0f;
            if (cameraDistance > CullDistance * CullDistance)
            {
                if (vertices.Count > 0) { vertices.Clear(); mesh.Clear(); }
                return;
            }
            pendingTime += Time.deltaTime;
            bool far = cameraDistance > HalfRateDistance * HalfRateDistance;
            distanceScale = far ? FarArcScale : 1f;
            // Far fields skip every other frame; the skipped deltaTime stays in pendingTime and is
            // applied on the next run.
            if (far && ((Time.frameCount + frameOffset) & 1) != 0) return;
            // Geometry is rebuilt when the renderer is visible or absent, or after six steps
            // without a build.
            bool visible = meshRenderer == null || meshRenderer.isVisible || framesSinceBuild >= 6;
            // The 0.1 s cap keeps a long stall from producing a large burst of credit spawns.
            Step(Mathf.Min(pendingTime, 0.1f), visible);
            pendingTime = 0f;
        }

        public void Advance(float seconds)
        {
            // Fixed 1/30 s substeps simulate without building; only the final remainder step
            // builds, with a tiny minimum so dt is never zero.
            while (seconds > 1f / 30f) { Step(1f / 30f, false); seconds -= 1f / 30f; }
            Step(Mathf.Max(seconds, 0.0001f), true);
        }

        void Step(float dt, bool build)
        {
            // Guards calls made before Initialize.
            if (localPoints == null || mesh == null) return;
            UpdateAnchors(); Simulate(dt);
            // Non-building steps still refresh the bounds because owners may have moved the
            // anchors.
            if (build) { BuildGeometry(); framesSinceBuild = 0; }
            else { framesSinceBuild++; mesh.bounds = LocalBounds(); }
        }

        void UpdateAnchors()
        {
            // A destroyed or missing owner maps to identity, so its anchors are read as world
            // coordinates.
            for (int i = 0; i < owners.Length; i++)
                ownerMatrices[i] = owners[i] == null ? Matrix4x4.identity : owners[i].localToWorldMatrix;
            for (int i = 0; i < localPoints.Length; i++)
            {
                var m = ownerMatrices[ownerOf[i]];
                worldPoints[i] = m.MultiplyPoint3x4(localPoints[i]);
                Vector3 n = m.MultiplyVector(localNormals[i]);
                // Degenerate normals fall back to world up so later cross products stay defined.
                worldNormals[i] = n.sqrMagnitude > 1e-7f ? n.normalized : Vector3.up;
            }
        }

        /// <summary>
        /// Compares every anchor with every other, so cost grows with the square of the anchor
        /// count; it runs only from Initialize.
        /// </summary>
        void BuildNeighbours()
        {
            int count = worldPoints.Length;
            float[] nearest = new float[count];
            var ranked = new List<KeyValuePair<float, int>>(count);
            neighbours = new int[count][];
            for (int i = 0; i < count; i++)
            {
                ranked.Clear();
                for (int j = 0; j < count; j++)
                    if (i != j) ranked.Add(new KeyValuePair<float, int>(
                        (worldPoints[j] - worldPoints[i]).sqrMagnitude, j));
                ranked.Sort((a,b)=>a.Key.CompareTo(b.Key));
                nearest[i] = ranked.Count > 0 ? Mathf.Sqrt(ranked[0].Key) : 0f;
                // With fewer than seven anchors, each list holds all other anchors.
                int usable = Mathf.Min(6, ranked.Count); neighbours[i] = new int[usable];
                for (int j = 0; j < usable; j++) neighbours[i][j] = ranked[j].Value;
            }
            System.Array.Sort(nearest);
            // Median nearest distance, clamped to [0.012, 0.12]; for sorted nearest distances
            // 0.01, 0.02, 0.05 the middle index 1 gives 0.02.
            spacing = Mathf.Clamp(count > 0 ? nearest[count / 2] : 0.04f, 0.012f, 0.12f);
            // Dense facets receive a smoothly declining start chance, making spawns
            // proportional to surface area instead of raw anchor count.
            float startNeighbourhood = spacing * 2.5f, startNeighbourhoodSq = startNeighbourhood * startNeighbourhood;
            startWeights = new float[count];
            float start = 0f;
            for (int i = 0; i < count; i++)
            {
                // Counts the anchor itself plus every other anchor within 2.5 spacings; its weight
                // is 1/kernelCount, so an anchor with three close neighbours weighs 0.25.
                int kernelCount = 1;
                for (int j = 0; j < count; j++)
                    if (i != j && (worldPoints[j] - worldPoints[i]).sqrMagnitude < startNeighbourhoodSq)
                        kernelCount++;
                start += 1f / kernelCount; startWeights[i] = start;
            }
        }

        int SampleAnchor()
        {
            int count = worldPoints.Length;
            // Falls back to a uniform pick when the weights do not match the anchor count.
            if (startWeights == null || startWeights.Length != count) return (int)(Value() * count) % count;
            // Binary search for the first cumulative weight at or above the target; with weights
            // 1, 0.5, 0.5 (sums 1, 1.5, 2), a target of 1.2 picks index 1.
            float target = Value() * startWeights[count - 1];
            int lo = 0, hi = count - 1;
            while (lo < hi)
            {
                int mid = (lo + hi) >> 1;
                if (startWeights[mid] < target) lo = mid + 1; else hi = mid;
            }
            return lo;
        }

        void Simulate(float dt)
        {
            // Iterating backwards lets RemoveAt drop expired bolts without skipping the next one.
            for (int i = bolts.Count - 1; i >= 0; i--)
            {
                Bolt bolt = bolts[i]; bolt.age += dt;
                if (bolt.age >= bolt.life) { bolts.RemoveAt(i); pool.Push(bolt); continue; }
                // Every 25 to 55 ms the bolt gets a new wiggle seed, and 14% of the time a dim
                // flicker of 0.08 to 0.25 instead of 0.6 to 1.
                if (bolt.age >= bolt.nextShape)
                {
                    bolt.shape = Next(); bolt.nextShape = bolt.age + Range(0.025f, 0.055f);
                    bolt.flicker = Value() < 0.14f ? Range(0.08f, 0.25f) : Range(0.6f, 1f);
                }
            }
            float rate = BaseConcurrency * activity * distanceScale;
            spawnCredit += dt * rate / 0.17f;
            nextSurge -= dt;
            if (nextSurge <= 0f)
            {
                nextSurge = Range(0.45f, 1.4f);
                // With activity 1, Value() * 2.2 truncates to 0, 1 or 2, giving one to three surge
                // bolts, which ignore the live-bolt cap.
                int surge = 1 + (int)(Value() * 2.2f * activity);
                for (int i = 0; i < surge; i++) Spawn(true);
            }
            // At most 16 credit spawns per step; credit is spent even when the cap blocks a spawn,
            // so the excess is dropped.
            int guard = 0;
            while (spawnCredit >= 1f && guard++ < 16)
            {
                spawnCredit -= 1f;
                if (bolts.Count < Mathf.CeilToInt(rate * 2.2f)) Spawn(false);
            }
        }

        void Spawn(bool surge)
        {
            // A jump needs a second anchor, and the pick helpers need at least one.
            if (worldPoints.Length < 2) return;
            Bolt bolt = pool.Count > 0 ? pool.Pop() : new Bolt();
            bolt.age = 0f; bolt.shape = Next(); bolt.nextShape = Range(0.02f, 0.05f);
            bolt.flicker = 1f; bolt.fork = Value() < 0.55f;
            bolt.lean = new Vector3(Range(-1f, 1f), Range(-1f, 1f), Range(-1f, 1f));
            float v = Value(); if (surge) v *= 0.8f;
            // Ordinary spawns split 36% crawl, 38% jump and 26% escape; scaling v by 0.8 makes
            // surge spawns 45% crawl, 47.5% jump and 7.5% escape.
            int type = v < 0.36f ? Crawl : v < 0.74f ? Jump : Escape;
            // Escape starts prefer anchors seen edge-on (rim) rather than facing the camera.
            int start = PickStart(type == Escape);
            if (type == Crawl)
            {
                bolt.kind = Crawl; bolt.nodeCount = 0; bolt.nodes[bolt.nodeCount++] = start;
                // A crawl takes three to six steps, stopping early at MaxNodes or when no
                // neighbour qualifies.
                int steps = 3 + (int)(Value() * 4f); Vector3 heading = Vector3.zero;
                for (int i = 0; i < steps && bolt.nodeCount < MaxNodes; i++)
                {
                    int current = bolt.nodes[bolt.nodeCount - 1];
                    int next = PickNeighbour(current, bolt, heading); if (next < 0) break;
                    heading = (worldPoints[next] - worldPoints[current]).normalized;
                    bolt.nodes[bolt.nodeCount++] = next;
                }
                // A crawl that never left its start turns into an escape from that anchor.
                if (bolt.nodeCount < 2) type = Escape;
                else { bolt.life = Range(0.12f, 0.32f); bolt.peak = Range(0.75f, 1f); bolt.lift = Range(ArcLiftMin, 0.0156f); }
            }
            else if (type == Jump)
            {
                int target = PickJumpTarget(start);
                // Without a usable target, the jump also falls through to the escape branch below.
                if (target < 0) type = Escape;
                else
                {
                    bolt.kind = Jump; bolt.nodeCount = 2;
                    bolt.nodes[0] = start; bolt.nodes[1] = target;
                    bolt.life = Range(0.07f, 0.2f); bolt.peak = Range(1.1f, 1.5f); bolt.lift = Range(ArcLiftMin, 0.012f);
                }
            }
            if (type == Escape)
            {
                bolt.kind = Escape; bolt.nodeCount = 1; bolt.nodes[0] = start;
                bolt.life = Range(0.05f, 0.14f); bolt.peak = Range(0.9f, 1.3f); bolt.lift = ArcLiftMin;
                // Escape length scales with spacing but stays within [0.045, 0.12].
                bolt.length = Mathf.Clamp(spacing * Range(1.4f, 3f), 0.045f, 0.12f);
            }
            if (surge) bolt.peak *= 1.2f;
            bolts.Add(bolt);
        }

        /// <summary>
        /// Keeps the best of four weighted samples, scored by how much the normal faces the camera
        /// (or, for rim, how close to edge-on) plus up to 0.5 random jitter; without a camera the
        /// first sample is returned unscored.
        /// </summary>
        int PickStart(bool rim)
        {
            int best = SampleAnchor(); if (!hasEye) return best;
            float bestScore = float.NegativeInfinity;
            for (int i = 0; i < 4; i++)
            {
                int candidate = i == 0 ? best : SampleAnchor();
                Vector3 toEye = eye - worldPoints[candidate];
                float facing = Vector3.Dot(worldNormals[candidate], toEye.normalized);
                float score = rim ? 1f - Mathf.Abs(facing) : facing;
                score += Value() * 0.5f;
                if (score > bestScore) { bestScore = score; best = candidate; }
            }
            return best;
        }

        int PickNeighbour(int current, Bolt bolt, Vector3 heading)
        {
            var list = neighbours[current];
            if (list == null || list.Length == 0) return -1;
            int best = -1; float bestScore = float.NegativeInfinity;
            for (int i = 0; i < list.Length; i++)
            {
                int candidate = list[i]; bool used = false;
                for (int j = 0; j < bolt.nodeCount; j++)
                    if (bolt.nodes[j] == candidate) { used = true; break; }
                // Rejects anchors already on the bolt, so a crawl never loops, and neighbours more
                // than 3.2 spacings away.
                if (used || (worldPoints[candidate] - worldPoints[current]).magnitude > spacing * 3.2f) continue;
                float score = Value();
                // After the first step, candidates aligned with the previous heading gain up to
                // 0.8, so crawls tend to run straight.
                if (heading != Vector3.zero)
                    score += Vector3.Dot(heading, (worldPoints[candidate]-worldPoints[current]).normalized) * 0.8f;
                if (score > bestScore) { bestScore = score; best = candidate; }
            }
            return best;
        }

        int PickJumpTarget(int start)
        {
            int count = worldPoints.Length;
            // With spacing 0.04 a target must lie between 0.088 and 0.28 units away.
            float minDistance = spacing * 2.2f, maxDistance = Mathf.Min(spacing * 7f, 0.36f);
            for (int attempt = 0; attempt < 12; attempt++)
            {
                int candidate = ((int)(Value() * count)) % count;
                if (candidate == start) continue;
                float d = (worldPoints[candidate] - worldPoints[start]).magnitude;
                if (d < minDistance || d > maxDistance) continue;
                // The first seven attempts reject targets whose normal points away from the
                // camera; the last five accept them.
                if (hasEye && attempt < 7 &&
                    Vector3.Dot(worldNormals[candidate], (eye - worldPoints[candidate]).normalized) < -0.2f)
                    continue;
                return candidate;
            }
            // Falls back to the farthest of the start's stored neighbours, needing at least two of
            // them.
            var list = neighbours[start];
            return list != null && list.Length > 1 ? list[list.Length - 1] : -1;
        }

        void BuildGeometry()
        {
            vertices.Clear(); directions.Clear(); uvs.Clear(); colors.Clear(); triangles.Clear();
            Matrix4x4 toLocal = transform.worldToLocalMatrix;
            for (int b = 0; b < bolts.Count; b++)
            {
                Bolt bolt = bolts[b];
                float t = bolt.age / bolt.life;
                // Fades in linearly over the first 12% of life, holds until half, then smoothly
                // fades out; t = 0.06 gives 0.5, and t = 0.75 gives 1 - SmoothStep(0.5) = 0.5.
                float envelope = t < 0.12f ? t / 0.12f : 1f - Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(0.5f, 1f, t));
                float intensity = bolt.peak * envelope * bolt.flicker;
                if (intensity <= 0.01f) continue;
                // Paths consume a copy, so each rebuild redraws the same wiggle until Simulate
                // assigns a new shape.
                uint shape = bolt.shape;
                if (bolt.kind == Crawl) CrawlPath(bolt, ref shape);
                else if (bolt.kind == Jump) JumpPath(bolt, ref shape);
                else EscapePath(bolt, ref shape);
                // Hash gives a per-shape phase in [0, 1], written into the vertex colour's blue
                // channel.
                EmitStrip(toLocal, intensity, Hash(bolt.shape));
                // Escape bolts never fork, nor do two-node crawls, whose paths have only four
                // points; longer crawls and all jumps can.
                if (bolt.fork && bolt.kind != Escape && path.Count > 4)
                {
                    // ForkPath replaces the main path, so it must run after the main strip has
                    // been emitted.
                    ForkPath(bolt, ref shape);
                    EmitStrip(toLocal, intensity * 0.8f, Hash(bolt.shape + 7u));
                }
            }
            mesh.Clear();
            if (vertices.Count > 0)
            {
                mesh.SetVertices(vertices); mesh.SetNormals(directions); mesh.SetUVs(0, uvs);
                // Bounds are not computed here because they are assigned from the anchors just
                // below.
                mesh.SetColors(colors); mesh.SetTriangles(triangles, 0, false);
            }
            mesh.bounds = LocalBounds();
        }

        Bounds LocalBounds()
        {
            Matrix4x4 toLocal = transform.worldToLocalMatrix;
            // Bounds cover all anchors plus 0.25 units, enough for lift, arcs and escape lengths;
            // with no anchors they sit at the local origin.
            if (worldPoints.Length == 0) return new Bounds(Vector3.zero, Vector3.one * 0.25f);
            // Starting from the first point instead of an empty Bounds keeps the local origin out
            // of the box.
            Bounds bounds = new Bounds(toLocal.MultiplyPoint3x4(worldPoints[0]), Vector3.zero);
            for (int i = 1; i < worldPoints.Length; i++) bounds.Encapsulate(toLocal.MultiplyPoint3x4(worldPoints[i]));
            bounds.Expand(0.25f); return bounds;
        }

        void CrawlPath(Bolt bolt, ref uint shape)
        {
            path.Clear(); widths.Clear();
            // Each span is sampled at u = 0, 1/3 and 2/3, and the last span also at u = 1, so n
            // nodes give 3(n - 1) + 1 points without duplicated joints.
            int segments = (bolt.nodeCount - 1) * 3; int pointIndex = 0;
            for (int node = 0; node < bolt.nodeCount - 1; node++)
            {
                int a = bolt.nodes[node], b = bolt.nodes[node + 1];
                Vector3 pa = worldPoints[a], pb = worldPoints[b];
                float length = (pb - pa).magnitude; Vector3 dir = length > 1e-5f ? (pb-pa)/length : Vector3.up;
                int maxStep = node == bolt.nodeCount - 2 ? 3 : 2;
                for (int step = 0; step <= maxStep; step++)
                {
                    float u = step / 3f;
                    Vector3 normal = Vector3.Lerp(worldNormals[a], worldNormals[b], u);
                    normal = normal.sqrMagnitude > 1e-6f ? normal.normalized : Vector3.up;
                    Vector3 side = Vector3.Cross(dir, normal); side = side.sqrMagnitude > 1e-6f ? side.normalized : Perpendicular(dir);
                    // Drift drops to 25% at the nodes, keeping the bolt pinned near its anchors.
                    float endRatio = step == 0 || step == 3 ? 0.25f : 1f;
                    float drift = length * 0.32f * endRatio;
                    // Adds a sine bump of 14% of the span length, peaking mid-span.
                    float arc = Mathf.Sin(u*Mathf.PI) * length * 0.14f;
                    Vector3 point = Vector3.Lerp(pa, pb, u) + normal * (bolt.lift + arc + Signed(ref shape)*drift*0.35f)
                        + side * (Signed(ref shape) * drift);
                    path.Add(point);
                    // The bolt is thinnest at its ends and strongest near its middle.
                    float tapered = (pointIndex / (float)Mathf.Max(1, segments));
                    widths.Add(CoreHalfWidth * (0.55f + 0.45f * Mathf.Sin(tapered * Mathf.PI)));
                    pointIndex++;
                }
            }
        }

        void JumpPath(Bolt bolt, ref uint shape)
        {
            path.Clear(); widths.Clear();
            Vector3 a = worldPoints[bolt.nodes[0]], b = worldPoints[bolt.nodes[1]];
            // Averages both normals; if they nearly cancel (squared length under 0.01), the start
            // normal is used.
            Vector3 normal = worldNormals[bolt.nodes[0]] + worldNormals[bolt.nodes[1]];
            normal = normal.sqrMagnitude > 1e-2f ? normal.normalized : worldNormals[bolt.nodes[0]];
            float length = (b-a).magnitude;
            Vector3 dir = length > 1e-5f ? (b-a)/length : Vector3.up;
            Vector3 side = Vector3.Cross(dir,normal); side = side.sqrMagnitude > 1e-6f ? side.normalized : Perpendicular(dir);
            // A 0.2-unit jump rises 0.2 * 0.22 + 0.012 = 0.056 units; height never exceeds 0.075.
            float arcHeight = Mathf.Min(length*0.22f+0.012f, 0.075f);
            for (int i = 0; i <= 9; i++)
            {
                float u = i / 9f;
                float archLift = Mathf.Max(0f, Mathf.Sin(u*Mathf.PI));
                // Drift follows the square root of the arch, so both ends stay on their anchors
                // while the middle wanders.
                float drift = Mathf.Sqrt(archLift)*length*0.16f;
                Vector3 point = Vector3.Lerp(a,b,u) + normal*(bolt.lift + archLift*arcHeight + Signed(ref shape)*drift*0.4f)
                    + side * (Signed(ref shape)*drift) + dir * (Signed(ref shape)*length*0.025f*archLift);
                path.Add(point); widths.Add(CoreHalfWidth*(0.7f+0.5f*archLift));
            }
        }

        void EscapePath(Bolt bolt, ref uint shape)
        {
            path.Clear(); widths.Clear();
            int anchor = bolt.nodes[0]; Vector3 point = worldPoints[anchor], normal = worldNormals[anchor];
            // Projects the random lean onto the surface plane so it tilts the arc without pushing
            // it into the surface.
            Vector3 lean = bolt.lean - normal*Vector3.Dot(bolt.lean,normal);
            Vector3 direction = (normal + lean*0.75f).normalized;
            Vector3 side = Vector3.Cross(direction,normal); side = side.sqrMagnitude > 1e-6f ? side.normalized : Perpendicular(direction);
            // side and binormal form a basis around the travel direction for the wander offsets.
            Vector3 binormal = Vector3.Cross(side,direction);
            Vector3 current = point + normal*bolt.lift;
            path.Add(current); widths.Add(0.019f);
            // The arc is seven points: the lifted anchor plus six equal steps covering
            // bolt.length.
            float step = bolt.length/6f;
            for (int i = 1; i <= 6; i++)
            {
                float u = i/6f;
                Vector3 wander = side*Signed(ref shape) + binormal*Signed(ref shape);
                direction = (direction + wander*0.55f).normalized;
                // Keep every escape arc leaning away from the surface.
                if (Vector3.Dot(direction,normal) < 0.15f)
                    direction = (direction + normal * FarArcScale).normalized;
                current += direction*step; path.Add(current);
                // Width tapers from 0.95 to 0.15 of CoreHalfWidth toward the free tip.
                widths.Add(CoreHalfWidth*Mathf.Lerp(0.95f,0.15f,u));
            }
        }

        void ForkPath(Bolt bolt, ref uint shape)
        {
            // Picks an interior point, so path[index - 1] and path[index + 1] both exist for the
            // tangent.
            int index = 1 + (int)(Hash(bolt.shape+3u)*(path.Count-2));
            index = Mathf.Clamp(index,1,path.Count-2);
            Vector3 origin = path[index]; Vector3 main = (path[index+1]-path[index-1]).normalized;
            // Maps the path index proportionally to a node for its surface normal; a three-node
            // crawl with seven points at index 4 maps to node 4 * 3 / 7 = 1.
            int nearestNode = bolt.nodes[Mathf.Min(bolt.nodeCount-1,index*bolt.nodeCount/Mathf.Max(1,path.Count))];
            Vector3 surface = worldNormals[nearestNode];
            Vector3 side = Vector3.Cross(main,surface); side = side.sqrMagnitude > 1e-6f ? side.normalized : Perpendicular(main);
            float sign = Hash(bolt.shape+11u) > 0.5f ? 1f : -1f;
            Vector3 branch = (main*0.45f + side*sign*0.75f + surface*0.5f).normalized;
            // The branch spans 0.7 to 1.4 spacings, kept within [CoreHalfWidth, 0.07].
            float segment = Mathf.Clamp(spacing*Range(0.7f,1.4f),CoreHalfWidth,0.07f);
            // Read before the lists are cleared, since the fork starts at the main bolt's local
            // width.
            float forkWidth = widths[index] * FarArcScale;
            path.Clear(); widths.Clear(); path.Add(origin); widths.Add(forkWidth);
            Vector3 p = origin;
            for (int i = 1; i <= 4; i++)
            {
                float u = i/4f;
                branch = (branch + side*Signed(ref shape)*FarArcScale + surface*Signed(ref shape)*0.3f).normalized;
                // Five fork points, each narrowing until the tip is 15% of the starting width.
                p += branch * (segment/4f); path.Add(p); widths.Add(forkWidth*(1f-u*0.85f));
            }
        }

        /// <summary>
        /// Each path point becomes two vertices at the same position, told apart by uv.y = -1 or
        /// +1, with half width in uv.z, local tangent in the normal slot and intensity and phase in
        /// colour. Indices are offset by the existing vertex count so strips append into one mesh.
        /// </summary>
        void EmitStrip(Matrix4x4 toLocal,float intensity,float phase)
        {
            int count = path.Count; if (count < 2) return;
            int start = vertices.Count;
            for (int i = 0; i < count; i++)
            {
                // End points use a one-sided difference for their tangent.
                Vector3 prev = path[Mathf.Max(0,i-1)], next = path[Mathf.Min(count-1,i+1)];
                Vector3 localPoint = toLocal.MultiplyPoint3x4(path[i]);
                Vector3 localDirection = toLocal.MultiplyVector(next-prev);
                float u = i/(float)(count-1);
                float halfWidth = widths[i];
                var color = new Color(intensity,1f,phase,0f);
                vertices.Add(localPoint); directions.Add(localDirection); uvs.Add(new Vector4(u,-1f,halfWidth,0f)); colors.Add(color);
                vertices.Add(localPoint); directions.Add(localDirection); uvs.Add(new Vector4(u,1f,halfWidth,0f)); colors.Add(color);
            }
            for (int i = 0; i < count-1; i++)
            {
                int v = start+i*2;
                triangles.Add(v); triangles.Add(v+2); triangles.Add(v+1);
                triangles.Add(v+1); triangles.Add(v+2); triangles.Add(v+3);
            }
        }

        static Vector3 Perpendicular(Vector3 value)
        {
            // Falls back to world right when the value is nearly parallel to world up.
            Vector3 side = Vector3.Cross(value, Vector3.up); if (side.sqrMagnitude < 1e-4f) side = Vector3.Cross(value, Vector3.right);
            return side.normalized;
        }
        /// <summary>
        /// Xorshift with shifts 13, 17 and 5; a nonzero state never becomes zero.
        /// </summary>
        uint Next() { random^=random<<13; random^=random>>17; random^=random<<5; return random; }
        /// <summary>
        /// Keeps the low 24 bits and maps them into [0, 1).
        /// </summary>
        float Value() => (Next()&0xFFFFFF)/16777216f;
        float Range(float min,float max)=>min+(max-min)*Value();
        /// <summary>
        /// Same xorshift on a caller-owned state, mapped to [-1, 1), so paths reproduce from a
        /// bolt's shape without touching the main generator.
        /// </summary>
        static float Signed(ref uint state) { state^=state<<13; state^=state>>17; state^=state<<5; return (state&0xFFFFFF)/8388608f-1f; }
        /// <summary>
        /// Stateless integer hash that maps a value to [0, 1], inclusive at both ends.
        /// </summary>
        static float Hash(uint value)
        {
            uint x = value*747796405u+2891336453u; uint word=((x>>((int)(x>>28)+4))^x)*277803737u;
            word=(word>>22)^word; return (word&0xFFFFFF)/16777215f;
        }
        void OnDestroy()
        {
            if (mesh == null) return;
            // Destroy is deferred and only valid in play mode; in the editor the mesh must go
            // immediately.
            if (Application.isPlaying) Destroy(mesh); else DestroyImmediate(mesh);
        }

        /// <summary>
        /// Per-bolt state; one instance is reused through the pool, so Spawn must reset every field
        /// it relies on.
        /// </summary>
        sealed class Bolt
        {
            public readonly int[] nodes = new int[MaxNodes];
            public int kind, nodeCount;
            public float age, life, peak, flicker, nextShape;
            public uint shape;
            public float lift, length;
            public Vector3 lean;
            public bool fork;
        }
    }
}
