/*
 * Builds a lightning overlay for rare and epic equipment. When a piece is presented, the code
 * removes any earlier overlay, picks a shared material for the grade, gathers anchor points with
 * outward normals from each eligible renderer under the root, and hands them to a
 * WTRarityLightningField on a new child object. Anchors are computed once per mesh and cached by
 * instance id: readable meshes are sampled on a spatial grid, unreadable ones use a baked library
 * entry, and bounds-based points are the last resort. Materials, the shader, the caches and the
 * warning flag are static and shared by every call.
 */
using System;
using System.Collections.Generic;
using Mirror;
using quaviNix;
using UnityEngine;
using UnityEngine.Rendering;

namespace ElriTec
{
    // One custom mesh field per newly equipped blue or purple item. Its arcs
    // travel over the item's skinned surface and bite at its actual outline; the
    // authored intensity of the equipped object remains untouched.
    public static class WTEquipmentRaritySparks
    {
        /// <summary>
        /// Parallel arrays: the point, normal and bone at one index describe one anchor. Bone -1
        /// means the point is in the renderer's own local space rather than in a bone's space.
        /// </summary>
        public struct AnchorSet
        {
            public Vector3[] points;
            public Vector3[] normals;
            public int[] bones;
            /// <summary>
            /// Only points decide the count, so a default set counts as empty; the cache relies on
            /// this to remember meshes that gave no anchors.
            /// </summary>
            public int Count => points == null ? 0 : points.Length;
        }

        public const string ChildName = "WT Rarity Lightning";
        public const string ShaderName = "WanderingTales/EquipmentRarityLightning";
        public const float ArcLift = 0.006f;
        public const float ArcReach = 0.075f;
        public const int OverlayQueue = 3001;
        /// <summary>
        /// BuildAnchors divides the bounding-box surface area by this to size its target. A 0.2 m
        /// cube has area 0.24, giving 0.24 / 0.011 ≈ 21.8, which rounds to 22 anchors and stays
        /// inside 14..150.
        /// </summary>
        public const float AnchorArea = 0.011f;
        public const int MinAnchors = 14;
        public const int MaxAnchors = 150;
        public const float ArcsPerPiece = 8f;
        /// <summary>
        /// Channel values above 1 are passed to the material as they stand; MaterialFor writes them
        /// to _Color once per grade.
        /// </summary>
        public readonly static Color RareColor = new Color(0.45f, 1.15f, 2.2f, 1f);
        public readonly static Color EpicColor = new Color(1.45f, 0.42f, 2.35f, 1f);
        static readonly int ColorId = Shader.PropertyToID("_Color");
        static Material rareMaterial;
        static Material epicMaterial;
        /// <summary>
        /// Keyed by mesh instance id. Empty sets are stored too, so a mesh that failed is not read
        /// again until ResetAnchorCache runs.
        /// </summary>
        static readonly Dictionary<int, AnchorSet> anchorCache =
            new Dictionary<int, AnchorSet>();
        /// <summary>
        /// Names of unreadable meshes already reported, so WarnUnread logs each name once.
        /// </summary>
        static readonly HashSet<string> unreadMeshes = new HashSet<string>();
        /// <summary>
        /// Once set, Warn stays silent for the rest of the session.
        /// </summary>
        static bool warned;
        static Shader shader;
        /// <summary>
        /// Runs inside ApplyEquipped's try block before Apply, so an exception it throws is logged
        /// and Apply is skipped.
        /// </summary>
        internal static Action beforeApply;
        /// <summary>
        /// Counts cache misses that were served from the baked attachment library.
        /// </summary>
        internal static int CachedSurfaceCount;
        /// <summary>
        /// Starting at -10 makes the first play-mode read refresh at once, because now minus -10 is
        /// at least 0.5.
        /// </summary>
        static float effectsCheckedAt = -10f;
        static bool effectsEnabled = true;

        internal static void ResetAnchorCache()
        {
            anchorCache.Clear();
            unreadMeshes.Clear();
        }

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        static void Install()
        {
            // Plain assignment, so this replaces whatever delegate PlayerEquipment held.
            PlayerEquipment.presentEquipmentSparks = ApplyEquipped;
        }

        public static bool TryGetColor(EquipmentGrade grade, out Color color)
        {
            if (grade == EquipmentGrade.Rare)
            {
                color = RareColor;
                return true;
            }
            if (grade == EquipmentGrade.Epic)
            {
                color = EpicColor;
                return true;
            }
            color = Color.clear;
            return false;
        }

        public static float ActivityForSlot(string slot)
        {
            // The slot does not affect the result: 8 × 2.5 / 8.5 ≈ 2.35 for every piece.
            return ArcsPerPiece * 2.5f / 8.5f;
        }

        public static bool EffectsEnabled
        {
            get
            {
                if (!Application.isPlaying)
                {
                    // Outside play mode the setting is not consulted, so edit-time previews always
                    // show.
                    return true;
                }
                float now = Time.unscaledTime;
                // WTVisualEffects.Enabled is read at most every half second of unscaled time. If
                // the clock is below the last check time, the check also refreshes rather than
                // waiting.
                if (now - effectsCheckedAt >= 0.5f || now < effectsCheckedAt)
                {
                    effectsCheckedAt = now;
                    effectsEnabled = WTVisualEffects.Enabled;
                }
                return effectsEnabled;
            }
        }

        public static void ApplyEquipped(GameObject equipmentRoot, EquipmentGrade grade,
                                         int upgradeLevel, bool weapon, string slot)
        {
            // Exceptions are logged here and never reach the PlayerEquipment caller.
            try
            {
                beforeApply?.Invoke();
                Apply(equipmentRoot, grade, upgradeLevel, weapon, slot);
            }
            catch (Exception exception)
            {
                Debug.LogException(exception);
            }
        }

        internal static bool GeneratesForPeers(bool playing, bool serverActive,
                                               bool clientActive)
        {
            // False only when playing with the server active and no client active, i.e. a server
            // with no local client. Hosts, clients and edit mode all generate.
            return !playing || !serverActive || clientActive;
        }

        public static void Apply(GameObject equipmentRoot, EquipmentGrade grade,
                                 int upgradeLevel, bool weapon)
        {
            // Non-weapons get a null slot; the slot only reaches ActivityForSlot.
            Apply(equipmentRoot, grade, upgradeLevel, weapon, weapon ? "Weapon" : null);
        }

        public static void Apply(GameObject equipmentRoot, EquipmentGrade grade,
                                 int upgradeLevel, bool weapon, string slot)
        {
            if (equipmentRoot == null) return;
            if (!GeneratesForPeers(Application.isPlaying, NetworkServer.active, NetworkClient.active))
                return;
            // Runtime refresh removes the old field; it never edits imported
            // PartV3 materials or stops the part's intrinsic emission.
            Clear(equipmentRoot);
            if (!TryGetColor(grade, out Color color)) return;
            Material material = MaterialFor(grade, color);
            // Warn reports only the first problem, so a missing shader shows once.
            if (material == null) { Warn("Rarity lightning shader is missing."); return; }

            var transforms = new List<Transform>();
            var points = new List<Vector3>();
            var normals = new List<Vector3>();
            var owners = new List<int>();
            // Inactive children are included, so hidden pieces contribute anchors too.
            Renderer[] sources = equipmentRoot.GetComponentsInChildren<Renderer>(true);
            for (int i = 0; i < sources.Length; i++)
            {
                if (!IsEquipmentSurface(sources[i])) continue;
                // Each renderer is guarded separately, so one bad mesh costs only its own anchors.
                try { CollectAnchors(sources[i], transforms, points, normals, owners); }
                catch (Exception exception) { Debug.LogException(exception); }
            }
            // With fewer than three anchors no child is made; the old overlay is already gone.
            if (points.Count < 3) return;

            // DontSave keeps the child out of saved scenes; copying the layer lets it render under
            // the same camera masks as the equipment.
            GameObject child = new GameObject(ChildName)
            {
                hideFlags = HideFlags.DontSave,
                layer = equipmentRoot.layer
            };
            child.transform.SetParent(equipmentRoot.transform, false);
            child.AddComponent<MeshFilter>();
            var renderer = child.AddComponent<MeshRenderer>();
            renderer.sharedMaterial = material;
            renderer.shadowCastingMode = ShadowCastingMode.Off;
            renderer.receiveShadows = false;
            renderer.lightProbeUsage = LightProbeUsage.Off;
            renderer.reflectionProbeUsage = ReflectionProbeUsage.Off;
            var field = child.AddComponent<WTRarityLightningField>();
            // owners index into transforms, and each point and normal is in its owner transform's
            // local space.
            field.Initialize(transforms.ToArray(), owners.ToArray(), points.ToArray(),
                             normals.ToArray(), ActivityForSlot(slot),
                             equipmentRoot.GetInstanceID());
        }

        public static void Clear(GameObject equipmentRoot)
        {
            if (equipmentRoot == null) return;
            // Allocated only when something is found, so the common no-overlay case allocates
            // nothing.
            List<GameObject> stale = null;
            WTRarityLightningField[] fields =
                equipmentRoot.GetComponentsInChildren<WTRarityLightningField>(true);
            for (int i = 0; i < fields.Length; i++)
            {
                if (fields[i] == null)
                {
                    continue;
                }
                stale ??= new List<GameObject>();
                stale.Add(fields[i].gameObject);
            }
            // A second pass also catches children named ChildName that have no field component;
            // Contains prevents adding the same object twice.
            Transform[] transforms = equipmentRoot.GetComponentsInChildren<Transform>(true);
            for (int i = 0; i < transforms.Length; i++)
            {
                if (transforms[i] == null || transforms[i].name != ChildName)
                {
                    continue;
                }
                stale ??= new List<GameObject>();
                if (!stale.Contains(transforms[i].gameObject))
                {
                    stale.Add(transforms[i].gameObject);
                }
            }
            if (stale == null)
            {
                return;
            }
            for (int index = 0; index < stale.Count; index++)
            {
                if (stale[index] == null)
                {
                    continue;
                }
                if (Application.isPlaying)
                {
                    // Destroy is deferred to the end of the frame; deactivating first stops
                    // rendering now and makes FieldOf and OverlayCount, which check activeSelf,
                    // skip it immediately.
                    stale[index].SetActive(false);
                    UnityEngine.Object.Destroy(stale[index]);
                }
                else
                {
                    // Deferred Destroy is not allowed outside play mode, so edit mode removes the
                    // object at once.
                    UnityEngine.Object.DestroyImmediate(stale[index]);
                }
            }
        }

        public static void SetPhase(GameObject equipmentRoot, float phase)
        {
            WTRarityLightningField field = FieldOf(equipmentRoot);
            if (field == null) return;
            // Phase is scaled into an integer seed: 0.5 gives 498.5, which Mathf.RoundToInt rounds
            // to the even 498.
            field.Reseed(Mathf.RoundToInt(phase * 997f));
            field.Advance(0.35f);
        }

        public static WTRarityLightningField FieldOf(GameObject equipmentRoot)
        {
            if (equipmentRoot == null) return null;
            WTRarityLightningField[] fields = equipmentRoot.GetComponentsInChildren<WTRarityLightningField>(true);
            for (int i = 0; i < fields.Length; i++)
                if (fields[i] != null && fields[i].gameObject.activeSelf) return fields[i];
            return null;
        }

        public static int OverlayCount(GameObject equipmentRoot)
        {
            if (equipmentRoot == null) return 0;
            int count = 0;
            WTRarityLightningField[] fields = equipmentRoot.GetComponentsInChildren<WTRarityLightningField>(true);
            for (int i = 0; i < fields.Length; i++)
                if (fields[i] != null && fields[i].gameObject.activeSelf) count++;
            return count;
        }

        public static float SurfaceMap(Mesh mesh)
        {
            Vector3 extents = mesh.bounds.extents;
            // Returns 3, 2 or 1 for whichever of x, y or z has the smallest extent; ties favour x,
            // then y. Extents (0.1, 0.5, 0.5) give 3.
            if (extents.x <= extents.y && extents.x <= extents.z) return 3f;
            if (extents.y <= extents.x && extents.y <= extents.z) return 2f;
            return 1f;
        }

        static void CollectAnchors(Renderer source,
                                   List<Transform> transforms,
                                   List<Vector3> points,
                                   List<Vector3> normals,
                                   List<int> owners)
        {
            SkinnedMeshRenderer skin = source as SkinnedMeshRenderer;
            Mesh mesh = null;
            // Renderers other than skinned and plain mesh renderers end with a null mesh and add
            // nothing.
            if (skin != null) mesh = skin.sharedMesh;
            else if (source is MeshRenderer)
            {
                MeshFilter filter = source.GetComponent<MeshFilter>();
                mesh = filter != null ? filter.sharedMesh : null;
            }
            if (mesh == null || mesh.vertexCount < 3) return;

            // The bounds fallback in TryGetAnchors is allowed only for unskinned meshes; skinned
            // pieces take CollectSkinnedFallback, which re-expresses bounds points relative to a
            // bone.
            if (!TryGetAnchors(mesh, skin == null, out AnchorSet set) || set.Count == 0)
            {
                // A skinned piece without anchors can still hang a bounds-based
                // surface from its owning bone.
                if (skin != null)
                {
                    CollectSkinnedFallback(skin, mesh, transforms, points, normals, owners);
                }
                return;
            }

            Transform[] bones = skin != null ? skin.bones : null;
            // Looked up before the loop, so the renderer's transform is added to transforms even
            // when every anchor has a bone.
            int fallbackOwner = IndexOf(transforms, source.transform);
            for (int i = 0; i < set.Count; i++)
            {
                int boneIndex = set.bones != null && i < set.bones.Length ? set.bones[i] : -1;
                int owner;
                // A valid bone index makes that bone the owner, matching BuildAnchors, which moved
                // the point into the bone's bind space.
                if (boneIndex >= 0 && bones != null && boneIndex < bones.Length && bones[boneIndex] != null)
                {
                    owner = IndexOf(transforms, bones[boneIndex]);
                }
                else if (boneIndex < 0)
                {
                    if (fallbackOwner < 0) fallbackOwner = IndexOf(transforms, source.transform);
                    owner = fallbackOwner;
                }
                else
                {
                    // A bone index that is out of range or points to a null bone drops the anchor,
                    // since its point is in that bone's space.
                    continue;
                }
                points.Add(set.points[i]);
                // Anchors without a normal get up so normals stays the same length as points.
                normals.Add(set.normals != null && i < set.normals.Length ? set.normals[i] : Vector3.up);
                owners.Add(owner);
            }
        }

        static void CollectSkinnedFallback(SkinnedMeshRenderer skin,
                                           Mesh mesh,
                                           List<Transform> transforms,
                                           List<Vector3> points,
                                           List<Vector3> normals,
                                           List<int> owners)
        {
            // Uses the root bone, else the first non-null entry in bones; with no bone at all the
            // piece gets no anchors.
            Transform anchor = skin.rootBone;
            if (anchor == null && skin.bones != null)
                for (int i = 0; i < skin.bones.Length && anchor == null; i++)
                    anchor = skin.bones[i];
            if (anchor == null) return;
            AnchorSet setFallback = BoundsAnchors(mesh.bounds);
            int owner = IndexOf(transforms, anchor);
            Transform local = skin.transform;
            for (int i = 0; i < setFallback.Count; i++)
            {
                // Bounds points are in the mesh's local space. They go through the skin transform
                // to world space and then into the anchor bone's local space, using the pose at
                // the time of this call.
                points.Add(anchor.InverseTransformPoint(local.TransformPoint(setFallback.points[i])));
                // Renormalized because the transform chain can scale directions.
                normals.Add(anchor.InverseTransformDirection(local.TransformDirection(setFallback.normals[i])).normalized);
                owners.Add(owner);
            }
        }

        /// <summary>
        /// Keeps transforms free of duplicates: a linear search returns the existing index,
        /// otherwise the transform is appended and its new index returned.
        /// </summary>
        static int IndexOf(List<Transform> transforms, Transform value)
        {
            int index = transforms.IndexOf(value);
            if (index >= 0) return index;
            transforms.Add(value);
            return transforms.Count - 1;
        }

        static bool TryGetAnchors(Mesh mesh, bool allowBoundsFallback, out AnchorSet set)
        {
            int id = mesh.GetInstanceID();
            // A cached empty set returns false without rereading the mesh.
            if (anchorCache.TryGetValue(id, out set))
                return set.Count > 0;
            set = default;

            if (mesh.isReadable)
            {
                if (TryReadMesh(mesh, out Vector3[] positions, out Vector3[] normals))
                {
                    // Unskinned meshes have no bindposes, so they skip bone weights and every
                    // anchor gets bone -1.
                    Matrix4x4[] bindposes = ReadBindposes(mesh);
                    // Influences are sorted per vertex, so index zero is the
                    // dominant influence.
                    int[] dominant = bindposes.Length != 0 ? DominantBones(mesh) : null;
                    BuildAnchors(positions, normals, dominant, bindposes, out set);
                }
            }
            else if (WTRarityArcAttachmentLibrary.TryGet(mesh, out WTRarityArcAttachmentLibrary.Entry cached) &&
                     cached.points != null && cached.points.Length != 0)
            {
                set = new AnchorSet { points = cached.points, normals = cached.normals, bones = cached.bones };
                CachedSurfaceCount++;
            }
            else
            {
                WarnUnread(mesh.name);
                // Skinned meshes get nothing here and fall through to CollectSkinnedFallback in
                // CollectAnchors.
                if (allowBoundsFallback) set = BoundsAnchors(mesh.bounds);
            }
            anchorCache[id] = set;
            return set.Count > 0;
        }

        public static bool BuildAnchors(Vector3[] positions, Vector3[] normals,
                                        int[] dominantBones, Matrix4x4[] bindposes,
                                        out AnchorSet set)
        {
            set = default;
            if (positions == null || positions.Length < 3) return false;
            Bounds bounds = new Bounds(positions[0], Vector3.zero);
            for (int i = 1; i < positions.Length; i++) bounds.Encapsulate(positions[i]);
            Vector3 size = bounds.size;
            // Surface area of the axis-aligned bounding box, not of the mesh itself.
            float area = 2f * (size.x * size.y + size.y * size.z + size.z * size.x);
            float diagonal = Mathf.Max(size.magnitude, 0.0001f);
            int target = Mathf.Clamp(Mathf.RoundToInt(area / AnchorArea), MinAnchors, MaxAnchors);
            // Capped at the vertex count because each anchor is a distinct vertex.
            target = Mathf.Min(target, positions.Length);
            // Large meshes are subsampled to about 12,000 vertices: 50,000 vertices give a step of
            // 4 and 12,500 samples.
            int step = positions.Length > 24000 ? positions.Length / 12000 : 1;
            // The search spans cell sizes from diagonal / 600 up to the full diagonal, starting
            // where target cubic cells of that size would be expected.
            float low = diagonal / 600f;
            float high = diagonal;
            float cell = diagonal / Mathf.Sqrt(target);
            // Binary-search mesh-spatial cell size; count cells not vertices.
            var occupied = new Dictionary<long, int>();
            for (int iteration = 0; iteration < 14; iteration++)
            {
                int count = CountCells(positions, step, bounds.min, cell, occupied);
                // Too many occupied cells means cells are too small, so the lower bound rises; too
                // few lowers the upper bound. A target of 50 accepts 44 to 56 cells.
                if (count > target * 1.12f) low = cell;
                else if (count < target * 0.88f) high = cell;
                else break;
                // The geometric mean splits the range evenly on a log scale, which suits sizes
                // spanning a factor of 600.
                cell = Mathf.Sqrt(low * high);
            }
            // Recounting matches occupied to the final cell size, which was changed after the last
            // count when all 14 iterations ran without a break.
            CountCells(positions, step, bounds.min, cell, occupied);

            var choice = new Dictionary<long, int>(occupied.Count);
            var score = new Dictionary<long, float>(occupied.Count);
            Vector3 center = bounds.center;
            // Each cell keeps the vertex whose normal best faces away from the bounds centre.
            // Vertices with no usable normal, or sitting at the centre, score -2, below any real
            // dot product of -1 or more, so they win only in cells with nothing better.
            for (int i = 0; i < positions.Length; i += step)
            {
                long key = CellKey(positions[i], bounds.min, cell);
                Vector3 normal = normals != null && i < normals.Length ? normals[i] : Vector3.zero;
                Vector3 direction = positions[i] - center;
                float s = normal.sqrMagnitude > 0.0001f && direction.sqrMagnitude > 0.0000001f
                    ? Vector3.Dot(normal.normalized, direction.normalized)
                    : -2f;
                if (!score.TryGetValue(key, out float oldScore) || s > oldScore)
                {
                    score[key] = s;
                    choice[key] = i;
                }
            }

            // One candidate per occupied cell.
            var picked = new List<int>(choice.Values);
            var exposed = new List<int>(picked.Count);
            // Cover radius for IsExposed is 0.35 of a cell, kept within 0.012..0.035: a 0.05 cell
            // gives 0.0175.
            float rejectDistance = Mathf.Clamp(cell * 0.35f, 0.012f, 0.035f);
            for (int i = 0; i < picked.Count; i++)
                if (IsExposed(positions, normals, step, picked[i], rejectDistance))
                    exposed.Add(picked[i]);
            // The exposure filter is used only if it keeps at least min(14, candidates) vertices;
            // otherwise every candidate stays.
            if (exposed.Count >= Mathf.Min(MinAnchors, picked.Count)) picked = exposed;

            var points = new List<Vector3>(picked.Count);
            var outwardNormals = new List<Vector3>(picked.Count);
            var boneIndices = new List<int>(picked.Count);
            foreach (int vertex in picked)
            {
                Vector3 point = positions[vertex];
                // Outward direction falls back from the vertex normal to the direction from the
                // centre, then to up.
                Vector3 outward = normals != null && vertex < normals.Length && normals[vertex].sqrMagnitude > 0.0001f
                    ? normals[vertex].normalized
                    : (point - center).sqrMagnitude > 0.0000001f ? (point - center).normalized : Vector3.up;
                int bone = dominantBones != null && vertex < dominantBones.Length ? dominantBones[vertex] : -1;
                // A bindpose maps mesh space into its bone's local space, so the point and normal
                // end up where the owning bone will carry them. Without a valid bone, the anchor
                // stays mesh-local with bone -1.
                if (bone >= 0 && bindposes != null && bone < bindposes.Length)
                {
                    point = bindposes[bone].MultiplyPoint3x4(point);
                    Vector3 rotated = bindposes[bone].MultiplyVector(outward);
                    outward = rotated.normalized;
                }
                else bone = -1;
                points.Add(point); outwardNormals.Add(outward); boneIndices.Add(bone);
            }
            set = new AnchorSet { points = points.ToArray(), normals = outwardNormals.ToArray(),
                                  bones = boneIndices.ToArray() };
            return set.Count > 0;
        }

        static bool IsExposed(Vector3[] positions, Vector3[] normals, int step,
                              int vertex, float cover)
        {
            // With no usable normal there is no facing to test, so the vertex counts as exposed;
            // TryReadMesh leaves zero normals when the mesh has none.
            if (normals == null || vertex >= normals.Length || normals[vertex].sqrMagnitude < 0.0001f)
                return true;
            Vector3 origin = positions[vertex], outward = normals[vertex].normalized;
            float r2 = cover * cover;
            // Scans the sampled vertices for geometry in front of this one. A vertex counts as
            // covering it if it lies 0.004 to 0.090 along the normal and inside the cover radius
            // sideways.
            for (int i = 0; i < positions.Length; i += step)
            {
                Vector3 d = positions[i] - origin;
                float along = Vector3.Dot(d, outward);
                if (along < 0.004f || along > 0.090f) continue;
                float lateral = (d - outward * along).sqrMagnitude;
                // lateral is squared, so the second test means lateral distance < along / 0.6.
                // Along 0.01 with lateral 0.015: 0.0001 > 0.000081, so the vertex is covered.
                if (lateral < r2 && along * along > lateral * 0.36f) return false;
            }
            return true;
        }

        static int CountCells(Vector3[] positions, int step, Vector3 min, float cell,
                              Dictionary<long, int> occupied)
        {
            // Clearing lets one dictionary be reused across all search iterations. Stored values
            // are never read; only the key count matters.
            occupied.Clear();
            for (int i = 0; i < positions.Length; i += step)
                occupied[CellKey(positions[i], min, cell)] = i;
            return occupied.Count;
        }

        static long CellKey(Vector3 point, Vector3 min, float cell)
        {
            // Each axis gets 21 bits, clamped to 0..2,097,151. Cell (3, 1, 0) packs to 3 | 1 << 21
            // = 2,097,155.
            const long mask = (1L << 21) - 1L;
            long x = Mathf.Clamp(Mathf.FloorToInt((point.x - min.x) / cell), 0, (int)mask);
            long y = Mathf.Clamp(Mathf.FloorToInt((point.y - min.y) / cell), 0, (int)mask);
            long z = Mathf.Clamp(Mathf.FloorToInt((point.z - min.z) / cell), 0, (int)mask);
            return x | (y << 21) | (z << 42);
        }

        static AnchorSet BoundsAnchors(Bounds bounds)
        {
            // Fixed 24 points on a golden-angle spiral over a unit sphere, squashed onto an
            // ellipsoid at 85 % of the extents.
            const int count = 24;
            var points = new Vector3[count];
            var normals = new Vector3[count];
            var bones = new int[count];
            // A minimum extent of 0.005 keeps the normal division finite for flat bounds.
            Vector3 extents = Vector3.Max(bounds.extents, Vector3.one * 0.005f);
            float golden = Mathf.PI * (3f - Mathf.Sqrt(5f));
            for (int i = 0; i < count; i++)
            {
                float y = 1f - ((i + 0.5f) / count) * 2f;
                float ring = Mathf.Sqrt(1f - y * y);
                float angle = golden * i;
                Vector3 normal = new Vector3(Mathf.Cos(angle) * ring, y, Mathf.Sin(angle) * ring);
                points[i] = bounds.center + Vector3.Scale(normal, extents * 0.85f);
                // Dividing by the extents gives the ellipsoid's surface normal rather than the
                // radial sphere direction.
                normals[i] = new Vector3(normal.x / extents.x, normal.y / extents.y, normal.z / extents.z).normalized;
                bones[i] = -1;
            }
            return new AnchorSet { points = points, normals = normals, bones = bones };
        }

        static Matrix4x4[] ReadBindposes(Mesh mesh)
        {
            // Never returns null, so callers can test Length directly.
            try { return mesh.bindposes ?? Array.Empty<Matrix4x4>(); }
            catch (Exception) { return Array.Empty<Matrix4x4>(); }
        }

        /// <summary>
        /// Builds the dominant bone for each vertex, or null when weights are missing or do not
        /// match the vertex count.
        /// </summary>
        static int[] DominantBones(Mesh mesh)
        {
            if (mesh == null || !mesh.isReadable) return null;
            Unity.Collections.NativeArray<byte> counts = default;
            Unity.Collections.NativeArray<BoneWeight1> weights = default;
            try
            {
                counts = mesh.GetBonesPerVertex();
                weights = mesh.GetAllBoneWeights();
                if (!counts.IsCreated || counts.Length != mesh.vertexCount || !weights.IsCreated || weights.Length == 0)
                    return null;
                int[] dominant = new int[mesh.vertexCount];
                int cursor = 0;
                // Weights are stored flat in vertex order, so cursor advances by each vertex's
                // influence count. A vertex with none gets -1.
                for (int vertex = 0; vertex < counts.Length; vertex++)
                {
                    dominant[vertex] = counts[vertex] > 0 ? weights[cursor].boneIndex : -1;
                    cursor += counts[vertex];
                }
                return dominant;
            }
            catch (Exception exception)
            {
                Warn("Rarity lightning could not read bones on " + mesh.name + ": " + exception.Message);
                return null;
            }
            finally
            {
                if (counts.IsCreated) counts.Dispose();
                if (weights.IsCreated) weights.Dispose();
            }
        }

        /// <summary>
        /// Reads the first mesh data entry into managed arrays. Without a normal attribute, normals
        /// stays all zero vectors, which the anchor code treats as missing.
        /// </summary>
        static bool TryReadMesh(Mesh mesh, out Vector3[] positions, out Vector3[] normals)
        {
            positions = null;
            normals = null;
            if (mesh == null || !mesh.isReadable) return false;
            Mesh.MeshDataArray meshData = default;
            bool acquired = false;
            try
            {
                meshData = Mesh.AcquireReadOnlyMeshData(mesh);
                acquired = true;
                // The finally block still disposes meshData on this early return because acquired
                // is already true.
                if (meshData.Length == 0) return false;
                Mesh.MeshData data = meshData[0];
                positions = new Vector3[data.vertexCount];
                normals = new Vector3[data.vertexCount];
                using (var v = new Unity.Collections.NativeArray<Vector3>(data.vertexCount, Unity.Collections.Allocator.Temp, Unity.Collections.NativeArrayOptions.ClearMemory))
                {
                    data.GetVertices(v); v.CopyTo(positions);
                }
                if (data.HasVertexAttribute(UnityEngine.Rendering.VertexAttribute.Normal))
                {
                    using (var n = new Unity.Collections.NativeArray<Vector3>(data.vertexCount, Unity.Collections.Allocator.Temp, Unity.Collections.NativeArrayOptions.ClearMemory))
                    {
                        data.GetNormals(n); n.CopyTo(normals);
                    }
                }
                return positions.Length >= 3;
            }
            catch (Exception exception)
            {
                Warn("Rarity lightning could not read " + mesh.name + ": " + exception.Message);
                // Outputs are reset so a partial read is never used.
                positions = null; normals = null;
                return false;
            }
            finally { if (acquired) meshData.Dispose(); }
        }

        static Material MaterialFor(EquipmentGrade grade, Color color)
        {
            // One material per grade, created lazily and shared by all equipment. The colour is
            // written only on creation, so later colour arguments are ignored; any grade other
            // than epic uses the rare slot.
            Material cached = grade == EquipmentGrade.Epic ? epicMaterial : rareMaterial;
            if (cached != null) return cached;
            Shader mat = Shader;
            if (mat == null) return null;
            Material created = new Material(mat)
            {
                name = "WT Rarity Lightning " + grade.ToString(),
                hideFlags = HideFlags.HideAndDontSave,
                renderQueue = OverlayQueue
            };
            created.SetColor(ColorId, color);
            if (grade == EquipmentGrade.Epic) epicMaterial = created;
            else rareMaterial = created;
            return created;
        }

        static void WarnUnread(string meshName)
        {
            // Empty names are never reported, and each other name is reported only once.
            if (string.IsNullOrEmpty(meshName) || !unreadMeshes.Add(meshName)) return;
            Debug.LogWarning("Rarity lightning has no baked anchors for unreadable mesh '" + meshName +
                             "'. Run Tools/Wandering Tales/Equipment/Rebuild Rarity Arc Attachments.");
        }

        static bool IsEquipmentSurface(Renderer source)
        {
            if (source == null) return false;
            string name = source.gameObject.name;
            // Excludes this overlay's own child and two other effect objects by name, so their
            // renderers never become anchor sources.
            return name != ChildName && name != "WT Enhancement Glow" && name != "WT Rarity Sparks";
        }

        static Shader Shader
        {
            // While the shader is missing, Shader.Find runs again on every access.
            get { if (shader == null) shader = Shader.Find(ShaderName); return shader; }
        }

        static void Warn(string message)
        {
            if (warned) return;
            warned = true;
            Debug.LogWarning(message);
        }
    }
}
