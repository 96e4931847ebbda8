// Stand-in for the engine: physics queries against the enabled colliders of active objects, by their world
// bounds, with layer masks; trigger enter/exit messages once a frame.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public static class Physics
    {
        public const int IgnoreRaycastLayer = 1 << 2;
        public const int DefaultRaycastLayers = ~IgnoreRaycastLayer;

        static IEnumerable<Collider> Candidates(int layerMask, QueryTriggerInteraction triggers)
        {
            foreach (Collider c in Object.FindObjectsOfType<Collider>())
            {
                if (c == null || !c.enabled || !c.gameObject.activeInHierarchy) continue;
                if ((layerMask & (1 << c.gameObject.layer)) == 0) continue;
                if (c.isTrigger && triggers == QueryTriggerInteraction.Ignore) continue;
                yield return c;
            }
        }

        // Slab test of a ray against a box; a ray that starts inside the box does not hit it, as in the engine.
        static bool Hit(Collider c, Vector3 origin, Vector3 direction, float maxDistance, out RaycastHit hit)
        {
            hit = default;
            // Every collider is tested as its axis-aligned world box, so a sphere, capsule or
            // rotated box is hit on that box's faces and the hit gets an axis-aligned normal,
            // unlike Unity, which tests each collider's own shape.
            Bounds b = c.bounds;
            if (b.Contains(origin)) return false;
            float enter = 0f, exit = maxDistance;
            int axis = -1;
            for (int i = 0; i < 3; i++)
            {
                if (Mathf.Abs(direction[i]) < 1e-8f)
                {
                    if (origin[i] < b.min[i] || origin[i] > b.max[i]) return false;
                    continue;
                }
                float t1 = (b.min[i] - origin[i]) / direction[i];
                float t2 = (b.max[i] - origin[i]) / direction[i];
                if (t1 > t2) { float t = t1; t1 = t2; t2 = t; }
                if (t1 > enter) { enter = t1; axis = i; }
                exit = Mathf.Min(exit, t2);
                if (enter > exit) return false;
            }
            if (axis < 0) return false;
            Vector3 normal = Vector3.zero;
            normal[axis] = direction[axis] > 0f ? -1f : 1f;
            hit = new RaycastHit { point = origin + direction * enter, normal = normal, distance = enter, collider = c };
            return true;
        }

        static List<RaycastHit> CastAll(Vector3 origin, Vector3 direction, float maxDistance, int layerMask, QueryTriggerInteraction triggers)
        {
            var hits = new List<RaycastHit>();
            if (direction == Vector3.zero) return hits;
            direction = direction.normalized;
            foreach (Collider c in Candidates(layerMask, triggers))
                if (Hit(c, origin, direction, maxDistance, out RaycastHit h)) hits.Add(h);
            // Hits come back nearest first here, while Unity leaves the order of RaycastAll and
            // RaycastNonAlloc results undefined.
            hits.Sort((a, b) => a.distance.CompareTo(b.distance));
            return hits;
        }

        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance = Mathf.Infinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            List<RaycastHit> hits = CastAll(origin, direction, maxDistance, layerMask, queryTriggerInteraction);
            hitInfo = hits.Count > 0 ? hits[0] : default;
            return hits.Count > 0;
        }

        public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance = Mathf.Infinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => CastAll(origin, direction, maxDistance, layerMask, queryTriggerInteraction).ToArray();

        public static int RaycastNonAlloc(Ray ray, RaycastHit[] results, float maxDistance = Mathf.Infinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => RaycastNonAlloc(ray.origin, ray.direction, results, maxDistance, layerMask, queryTriggerInteraction);

        public static int RaycastNonAlloc(Vector3 origin, Vector3 direction, RaycastHit[] results, float maxDistance = Mathf.Infinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            List<RaycastHit> hits = CastAll(origin, direction, maxDistance, layerMask, queryTriggerInteraction);
            int n = Math.Min(hits.Count, results.Length);
            for (int i = 0; i < n; i++) results[i] = hits[i];
            return n;
        }

        public static bool Linecast(Vector3 start, Vector3 end, int layerMask = DefaultRaycastLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Linecast(start, end, out _, layerMask, queryTriggerInteraction);

        public static bool Linecast(Vector3 start, Vector3 end, out RaycastHit hitInfo, int layerMask = DefaultRaycastLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Raycast(start, end - start, out hitInfo, (end - start).magnitude, layerMask, queryTriggerInteraction);

        public static Collider[] OverlapSphere(Vector3 position, float radius, int layerMask = DefaultRaycastLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            var found = new List<Collider>();
            foreach (Collider c in Candidates(layerMask, queryTriggerInteraction))
                if (c.bounds.SqrDistance(position) <= radius * radius) found.Add(c);
            return found.ToArray();
        }

        public static int OverlapSphereNonAlloc(Vector3 position, float radius, Collider[] results, int layerMask = DefaultRaycastLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            Collider[] found = OverlapSphere(position, radius, layerMask, queryTriggerInteraction);
            int n = Math.Min(found.Length, results.Length);
            Array.Copy(found, results, n);
            return n;
        }

        // The distance from a box to a segment is convex along the segment, so a ternary search finds its least.
        public static Collider[] OverlapCapsule(Vector3 point0, Vector3 point1, float radius, int layerMask = DefaultRaycastLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            var found = new List<Collider>();
            foreach (Collider c in Candidates(layerMask, queryTriggerInteraction))
            {
                Bounds b = c.bounds;
                float lo = 0f, hi = 1f;
                for (int i = 0; i < 40; i++)
                {
                    float m1 = lo + (hi - lo) / 3f, m2 = hi - (hi - lo) / 3f;
                    if (b.SqrDistance(Vector3.Lerp(point0, point1, m1)) <= b.SqrDistance(Vector3.Lerp(point0, point1, m2))) hi = m2;
                    else lo = m1;
                }
                if (b.SqrDistance(Vector3.Lerp(point0, point1, (lo + hi) * 0.5f)) <= radius * radius) found.Add(c);
            }
            return found.ToArray();
        }

        // Bounds are read from the transforms at each query, so they are always in step.
        public static void SyncTransforms()
        {
        }

        // Trigger pairs that overlapped at the last step.
        static HashSet<(Collider trigger, Collider other)> touching = new HashSet<(Collider, Collider)>();

        // Once a frame: OnTriggerEnter/OnTriggerExit to both sides when a collider's bounds start or stop
        // overlapping an enabled trigger's.
        internal static void StepTriggers()
        {
            // No Rigidbody is needed on either collider here, while Unity sends trigger messages
            // only when at least one collider of the pair has one.
            var live = new List<Collider>(Candidates(~0, QueryTriggerInteraction.Collide));
            var now = new HashSet<(Collider, Collider)>();
            foreach (Collider trigger in live)
            {
                if (!trigger.isTrigger) continue;
                Bounds tb = trigger.bounds;
                foreach (Collider other in live)
                {
                    if (other == trigger || (other.isTrigger && now.Contains((other, trigger)))) continue;
                    if (other.gameObject == trigger.gameObject) continue;
                    if (tb.Intersects(other.bounds)) now.Add((trigger, other));
                }
            }
            foreach (var pair in now)
                if (!touching.Contains(pair)) Send("OnTriggerEnter", pair.Item1, pair.Item2);
            foreach (var pair in touching)
                if (!now.Contains(pair) && pair.Item1 != null && pair.Item2 != null) Send("OnTriggerExit", pair.Item1, pair.Item2);
            touching = now;
        }

        static void Send(string message, Collider trigger, Collider other)
        {
            if (trigger != null && other != null) trigger.gameObject.SendMessage(message, other, SendMessageOptions.DontRequireReceiver);
            if (trigger != null && other != null) other.gameObject.SendMessage(message, trigger, SendMessageOptions.DontRequireReceiver);
        }
    }

    public struct RaycastHit
    {
        public Vector3 point { get; internal set; }
        public Vector3 normal { get; internal set; }
        public float distance { get; internal set; }
        public Collider collider { get; internal set; }
    }

    public enum QueryTriggerInteraction { UseGlobal = 0, Ignore = 1, Collide = 2 }
}
