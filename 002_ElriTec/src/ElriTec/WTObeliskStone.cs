/*
 * Builds a low-poly pillar mesh from four eight-sided elliptical rings at rising heights, joined
 * into walls, closed by a fan at the base and a raised point at the top, plus two thin quads as
 * grooves. Body triangles go to submesh 0 and grooves to submesh 1, matching the two materials
 * WTObeliskLandmark.EnsureVisual assigns. SharedMesh builds the mesh on first use and caches it in
 * a static field.
 */
using UnityEngine;

namespace ElriTec
{
    /// <summary>
    /// Procedural placeholder stone: a blunt tapering pillar with an
    /// irregular perimeter. The root collider remains the shared
    /// activation area until authored art replaces this visual child.
    /// </summary>
    public static class WTObeliskStone
    {
        const int Sides = 8;
        static Mesh shared;

        // One mesh serves all stones.
        public static Mesh SharedMesh()
        {
            if (shared == null) shared = Build();
            return shared;
        }

        /// <summary>
        /// 4 rings of 8 vertices, 2 cap centres and 2 cracks of 4 give 42 vertices. Walls add 3×8×2
        /// = 48 triangles and caps 16 more, so submesh 0 has 64 triangles and submesh 1 has 4. Each
        /// call returns a new mesh; only SharedMesh caches.
        /// </summary>
        public static Mesh Build()
        {
            System.Collections.Generic.List<Vector3> vertices = new System.Collections.Generic.List<Vector3>();
            System.Collections.Generic.List<Vector2> uvs = new System.Collections.Generic.List<Vector2>();
            System.Collections.Generic.List<int> body = new System.Collections.Generic.List<int>();
            System.Collections.Generic.List<int> grooves = new System.Collections.Generic.List<int>();

            // Asymmetric radii keep it natural rather than turned.
            int baseLoop = AddLoop(vertices, uvs, 0.02f, 0.74f, 0.80f);
            int mid = AddLoop(vertices, uvs, 0.38f, 0.68f, 0.72f);
            int upper = AddLoop(vertices, uvs, 0.48f, 0.42f, 0.40f);
            int tipLoop = AddLoop(vertices, uvs, 2.55f, 0.22f, 0.20f);
            Connect(vertices, body, baseLoop, mid);
            Connect(vertices, body, mid, upper);
            Connect(vertices, body, upper, tipLoop);
            CapDown(vertices, uvs, body, baseLoop, 0.02f);
            CapTip(vertices, uvs, body, tipLoop, 3.15f);

            AddCrack(vertices, uvs, grooves, 0.55f, 2.25f, 0.02f);
            AddCrack(vertices, uvs, grooves, 1.05f, 2.35f, -0.10f);

            Mesh mesh = new Mesh { name = "WT Obelisk Stone" };
            mesh.SetVertices(vertices);
            mesh.SetUVs(0, uvs);
            mesh.subMeshCount = 2;
            mesh.SetTriangles(body, 0);
            mesh.SetTriangles(grooves, 1);
            // Normals are computed after both submeshes are set; ring vertices are shared between
            // walls and caps, so their normals average across those edges.
            mesh.RecalculateNormals();
            mesh.RecalculateBounds();
            return mesh;
        }

        /// <summary>
        /// Appends Sides vertices on an ellipse at height y, starting 0.2 radians past +X; for i =
        /// 2 the angle is π/2 + 0.2. Returns the index of the first vertex, which Connect and the
        /// caps use as the ring's base.
        /// </summary>
        static int AddLoop(System.Collections.Generic.List<Vector3> vertices,
            System.Collections.Generic.List<Vector2> uvs,
            float y, float radiusX, float radiusZ)
        {
            int first = vertices.Count;
            for (int i = 0; i < Sides; ++i)
            {
                float angle = i * Mathf.PI * 2f / Sides + 0.2f;
                vertices.Add(new Vector3(Mathf.Cos(angle) * radiusX, y,
                    Mathf.Sin(angle) * radiusZ));
                // Every ring vertex gets the same UV, so the whole body maps to a single texture
                // coordinate.
                uvs.Add(new Vector2(0.42f, 0.42f));
            }
            return first;
        }

        static void Connect(System.Collections.Generic.List<Vector3> vertices,
            System.Collections.Generic.List<int> triangles, int lower, int upper)
        {
            for (int i = 0; i < Sides; ++i)
            {
                // Wraps the last side back to vertex 0, so side 7 joins vertex 7 to vertex 0.
                int next = (i + 1) % Sides;
                int l0 = lower + i, l1 = lower + next;
                int u0 = upper + next, u1 = upper + i;
                // Two triangles form the quad between side i and side next on the lower and upper
                // rings.
                triangles.Add(l0); triangles.Add(u1); triangles.Add(l1);
                triangles.Add(l1); triangles.Add(u1); triangles.Add(u0);
            }
        }

        static void CapDown(System.Collections.Generic.List<Vector3> vertices,
            System.Collections.Generic.List<Vector2> uvs, System.Collections.Generic.List<int> triangles,
            int loop, float y)
        {
            // Adds a centre vertex at height y and fans one triangle to each ring edge.
            int center = vertices.Count;
            vertices.Add(new Vector3(0f, y, 0f));
            uvs.Add(new Vector2(0.5f, 0.5f));
            for (int i = 0; i < Sides; ++i)
            {
                int next = (i + 1) % Sides;
                triangles.Add(center); triangles.Add(loop + next); triangles.Add(loop + i);
            }
        }

        static void CapTip(System.Collections.Generic.List<Vector3> vertices,
            System.Collections.Generic.List<Vector2> uvs, System.Collections.Generic.List<int> triangles,
            int loop, float tip)
        {
            int center = vertices.Count;
            // The centre sits at the given tip height, above the top ring, so the fan forms a
            // point rather than a flat cap.
            vertices.Add(new Vector3(0f, tip, 0f));
            uvs.Add(new Vector2(0.5f, 0.5f));
            for (int i = 0; i < Sides; ++i)
            {
                int next = (i + 1) % Sides;
                triangles.Add(center); triangles.Add(loop + next); triangles.Add(loop + i);
            }
        }

        static void AddCrack(System.Collections.Generic.List<Vector3> vertices,
            System.Collections.Generic.List<Vector2> uvs, System.Collections.Generic.List<int> triangles,
            float y0, float y1, float x)
        {
            // Each crack is its own four-vertex quad running from y0 to y1 near the +Z face, with
            // x shifting it sideways. Its UVs span almost the full 0 to 1 square, unlike the
            // body's single UV.
            int first = vertices.Count;
            vertices.Add(new Vector3(x, y0, 0.43f));
            vertices.Add(new Vector3(x + 0.045f, y0 + 0.20f, 0.41f));
            vertices.Add(new Vector3(x + 0.015f, y1, 0.24f));
            vertices.Add(new Vector3(x - 0.035f, y1 - 0.25f, 0.26f));
            uvs.Add(new Vector2(0.02f, 0.02f)); uvs.Add(new Vector2(0.98f, 0.02f));
            uvs.Add(new Vector2(0.98f, 0.98f)); uvs.Add(new Vector2(0.02f, 0.98f));
            triangles.Add(first); triangles.Add(first + 1); triangles.Add(first + 2);
            triangles.Add(first); triangles.Add(first + 2); triangles.Add(first + 3);
        }
    }
}
