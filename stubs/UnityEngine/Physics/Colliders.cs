// Stand-in for the engine: colliders and rigidbodies. A collider's world bounds (its shape's box around the
// transform) is all the physics queries use.
using System;

namespace UnityEngine
{
    public abstract class Collider : Component
    {
        public bool enabled { get; set; } = true;
        public bool isTrigger { get; set; }

        // The axis-aligned world box around the shape.
        public Bounds bounds
        {
            get
            {
                Bounds local = LocalBounds();
                Bounds world = new Bounds(transform.TransformPoint(local.center), Vector3.zero);
                for (int i = 0; i < 8; i++)
                {
                    Vector3 corner = local.center + Vector3.Scale(local.extents,
                        new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1));
                    world.Encapsulate(transform.TransformPoint(corner));
                }
                return world;
            }
        }

        protected abstract Bounds LocalBounds();

        public Vector3 ClosestPoint(Vector3 position) => bounds.ClosestPoint(position);
        public Vector3 ClosestPointOnBounds(Vector3 position) => bounds.ClosestPoint(position);
    }

    public class BoxCollider : Collider
    {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;
        protected override Bounds LocalBounds() => new Bounds(center, size);
    }

    public class SphereCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;
        protected override Bounds LocalBounds() => new Bounds(center, Vector3.one * (radius * 2f));
    }

    public class CapsuleCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;
        public float height { get; set; } = 2f;
        // The axis the capsule runs along: 0 x, 1 y, 2 z.
        public int direction { get; set; } = 1;

        protected override Bounds LocalBounds()
        {
            Vector3 size = Vector3.one * (radius * 2f);
            size[direction] = Mathf.Max(height, radius * 2f);
            return new Bounds(center, size);
        }
    }

    // By its bounds, terrain is a box as wide as its data, from its origin up to its highest point.
    public class TerrainCollider : Collider
    {
        public TerrainData terrainData { get; set; }

        protected override Bounds LocalBounds()
        {
            if (terrainData == null) return default;
            Vector3 size = terrainData.size;
            float top = terrainData.MaxHeight;
            return new Bounds(new Vector3(size.x * 0.5f, top * 0.5f, size.z * 0.5f), new Vector3(size.x, top, size.z));
        }
    }

    // Not simulated: a body keeps its settings and velocity; its rotation is its transform's.
    public class Rigidbody : Component
    {
        public bool isKinematic { get; set; }
        public bool useGravity { get; set; } = true;
        public Vector3 linearVelocity { get; set; }

        public Quaternion rotation
        {
            get => transform.rotation;
            set => transform.rotation = value;
        }
    }
}
