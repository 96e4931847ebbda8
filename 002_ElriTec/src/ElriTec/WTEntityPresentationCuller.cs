/*
 * Switches the animator culling mode of remote players and monsters on the client, using a Unity
 * CullingGroup for camera visibility. Each frame Update syncs the tracked list from Mirror's
 * spawned identities and writes one bounding sphere per entry at the same index. LateUpdate then
 * reads visibility by that index and asks WTEntityPresentationPolicy for a tier and a culling
 * mode. A far, unseen, unselected entity waits SleepGraceSeconds before its animators are culled
 * completely, and an entry is restored to its authored modes before it is dropped.
 */
using Mirror;
using UnityEngine;
using quaviNix;

namespace ElriTec
{
    /// <summary>
    /// Client-side animation LOD for remote players and monsters. Entities far
    /// from the local player that are neither visible nor selected have their
    /// animators culled; everything else keeps its authored culling mode.
    /// </summary>
    public sealed class WTEntityPresentationCuller : MonoBehaviour
    {
        static WTEntityPresentationCuller instance;

        /// <summary>
        /// Runs before any scene loads in each play session, clearing the reference so Install
        /// creates a new instance instead of reusing one from an earlier session.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetStatics() { instance = null; }

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        static void Install()
        {
            if (instance != null) return;
            var singleton = new GameObject("WTEntityPresentationCuller");
            DontDestroyOnLoad(singleton);
            instance = singleton.AddComponent<WTEntityPresentationCuller>();
        }

        /// <summary>
        /// NetId is copied when tracking starts because it is the dictionary key still needed after
        /// the identity is destroyed. Asleep records whether the last tier applied was FarAsleep.
        /// HiddenSince is when the entity first became far, off-screen and unselected, or -1 while
        /// it is not.
        /// </summary>
        sealed class Tracked
        {
            public NetworkIdentity Identity;
            public uint NetId;
            public Entity Entity;
            public AnimatorBinding[] Animators;
            public bool Asleep;
            public float HiddenSince = -1f;
        }

        struct AnimatorBinding
        {
            public Animator Animator;
            public AnimatorCullingMode Authored;
        }

        /// <summary>
        /// Created lazily and disposed in OnDestroy; it holds the spheres array by reference, so a
        /// replaced array must be rebound.
        /// </summary>
        CullingGroup group;
        /// <summary>
        /// byNetId answers whether an id is already tracked, and tracked gives the order that
        /// sphere and visibility indices follow.
        /// </summary>
        readonly System.Collections.Generic.Dictionary<uint, Tracked> byNetId =
            new System.Collections.Generic.Dictionary<uint, Tracked>(128);
        readonly System.Collections.Generic.List<Tracked> tracked =
            new System.Collections.Generic.List<Tracked>(128);
        readonly System.Collections.Generic.List<uint> removeScratch =
            new System.Collections.Generic.List<uint>(32);
        readonly System.Collections.Generic.HashSet<uint> seen =
            new System.Collections.Generic.HashSet<uint>();
        BoundingSphere[] spheres = new BoundingSphere[64];

        void OnDestroy()
        {
            if (group != null)
            {
                group.Dispose();
                group = null;
            }
            if (instance == this) instance = null;
        }

        void Update()
        {
            if (!Prepare(out Player player)) return;
            SyncSpawned(player);
            WriteSpheres();
        }

        void LateUpdate()
        {
            if (!Prepare(out Player player)) return;
            Entity displayed = player.DisplayedTarget;
            Vector3 origin = player.transform.position;
            bool hasCamera = Camera.main != null;
            float now = Time.time;

            // Index i must match sphere i written by WriteSpheres in Update, because IsVisible is
            // queried by that index.
            for (int i = 0; i < tracked.Count; ++i)
            {
                Tracked slot = tracked[i];
                if (slot.Identity == null || slot.Entity == null) continue;
                float dist = WTEntityPresentationPolicy.PlanarDistance(
                    origin,
                    slot.Entity.transform.position);
                // Without a main camera every entry counts as visible, so nothing goes to sleep.
                bool visible = !hasCamera || group.IsVisible(i);
                bool selected = displayed != null && displayed == slot.Entity;
                // Near, visible or selected clears the timer; otherwise the first hidden frame is
                // stamped and later frames keep that stamp.
                if (WTEntityPresentationPolicy.IsNearBubble(dist) || visible || selected)
                    slot.HiddenSince = -1f;
                else if (slot.HiddenSince < 0f)
                    slot.HiddenSince = now;

                // Example: an entity 80 m away, off-screen and unselected since time 10.0 becomes
                // due at 10.25 and turns FarAsleep; until then it stays FarAwake.
                bool sleepDue = slot.HiddenSince >= 0f
                    && now - slot.HiddenSince >= WTEntityPresentationPolicy.SleepGraceSeconds;
                var tier = WTEntityPresentationPolicy.Evaluate(dist, visible, selected, sleepDue);
                // True only on the frame an entity leaves FarAsleep, which makes Apply refresh its
                // pose at once.
                bool wokeFromSleep = slot.Asleep
                    && tier != WTEntityPresentationPolicy.Tier.FarAsleep;
                Apply(slot, tier, wokeFromSleep);
                slot.Asleep = tier == WTEntityPresentationPolicy.Tier.FarAsleep;
            }
        }

        /// <summary>
        /// Does nothing while the client is inactive or has no local player; otherwise rebinds the
        /// camera each frame, since Camera.main can change.
        /// </summary>
        bool Prepare(out Player player)
        {
            player = null;
            if (!NetworkClient.active) return false;
            player = Player.localPlayer;
            if (player == null) return false;
            EnsureGroup();
            group.targetCamera = Camera.main;
            group.SetDistanceReferencePoint(player.transform.position);
            return true;
        }

        void EnsureGroup()
        {
            if (group != null) return;
            group = new CullingGroup();
            group.SetBoundingSpheres(spheres);
            group.SetBoundingSphereCount(0);
        }

        void SyncSpawned(Player localPlayer)
        {
            seen.Clear();
            // First pass records every managed id now spawned and starts tracking new ones,
            // capturing their animators once.
            foreach (var kvp in NetworkClient.spawned)
            {
                var identity = kvp.Value;
                if (identity == null) continue;
                var entity = identity.GetComponent<Entity>();
                // Only remote players and monsters are managed.
                if (entity == null || entity == localPlayer || identity.isLocalPlayer) continue;
                if (!(entity is Player || entity is Monster)) continue;
                seen.Add(identity.netId);
                if (byNetId.ContainsKey(identity.netId)) continue;
                var slot = new Tracked
                {
                    Identity = identity,
                    NetId = identity.netId,
                    Entity = entity,
                    Animators = Capture(identity)
                };
                byNetId.Add(identity.netId, slot);
                tracked.Add(slot);
            }

            removeScratch.Clear();
            // Second pass only queues ids whose identity is destroyed or no longer spawned, so
            // tracked is not changed while it is being iterated.
            for (int i = 0; i < tracked.Count; ++i)
            {
                var slot = tracked[i];
                // A destroyed identity has no usable netId, so the id recorded when it was tracked is queued.
                uint netId = slot.NetId;
                if (slot.Identity == null || !seen.Contains(netId))
                    removeScratch.Add(netId);
            }
            for (int i = 0; i < removeScratch.Count; ++i)
            {
                uint netId = removeScratch[i];
                // If the id is not in the dictionary, every slot with a destroyed identity is
                // dropped without restoring its animators.
                if (!byNetId.TryGetValue(netId, out Tracked slot))
                {
                    tracked.RemoveAll(candidate => candidate.Identity == null);
                    continue;
                }
                // Authored modes come back before the slot is forgotten, so a removed entity is
                // not left culled.
                Restore(slot);
                byNetId.Remove(netId);
                tracked.Remove(slot);
            }
        }

        void WriteSpheres()
        {
            if (spheres.Length < tracked.Count)
            {
                // Example: 65 tracked entries grow the array to 128, and the group keeps reading
                // the old array until it is rebound.
                spheres = new BoundingSphere[Mathf.NextPowerOfTwo(tracked.Count)];
                group.SetBoundingSpheres(spheres);
            }
            for (int i = 0; i < tracked.Count; ++i)
            {
                var t = tracked[i].Entity.transform;
                spheres[i] = new BoundingSphere(
                    t.position + Vector3.up * WTEntityPresentationPolicy.BoundsHeight,
                    WTEntityPresentationPolicy.BoundsRadius);
            }
            group.SetBoundingSphereCount(tracked.Count);
        }

        static AnimatorBinding[] Capture(NetworkIdentity identity)
        {
            // Includes inactive children, and each authored mode is read at this moment.
            var animators = identity.GetComponentsInChildren<Animator>(true);
            var bindings = new AnimatorBinding[animators.Length];
            for (int i = 0; i < animators.Length; ++i)
            {
                bindings[i] = new AnimatorBinding
                {
                    Animator = animators[i],
                    Authored = animators[i] != null
                        ? animators[i].cullingMode
                        : AnimatorCullingMode.CullUpdateTransforms
                };
            }
            return bindings;
        }

        static void Apply(Tracked slot, WTEntityPresentationPolicy.Tier tier, bool woke)
        {
            var bindings = slot.Animators;
            for (int i = 0; i < bindings.Length; ++i)
            {
                var animator = bindings[i].Animator;
                if (animator == null || !animator.enabled || !animator.gameObject.activeInHierarchy)
                    continue;
                var mode = WTEntityPresentationPolicy.ModeFor(tier, bindings[i].Authored);
                if (animator.cullingMode != mode)
                {
                    animator.cullingMode = mode;
                    if (woke && mode != AnimatorCullingMode.CullCompletely
                        && animator.isInitialized)
                    {
                        // A zero-time update evaluates the pose immediately after waking, so the
                        // stale pose from while it was culled is not shown.
                        animator.Update(0f);
                    }
                }
            }
        }

        /// <summary>
        /// The Near tier maps every binding back to its authored mode; passing Asleep gives a
        /// sleeping entity the zero-time update as well.
        /// </summary>
        static void Restore(Tracked slot)
        {
            Apply(slot, WTEntityPresentationPolicy.Tier.Near, slot.Asleep);
            slot.Asleep = false;
            slot.HiddenSince = -1f;
        }
    }
}
