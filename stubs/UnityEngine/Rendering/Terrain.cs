// Stand-in for the engine: terrain as plain data; heights are sampled from a height array (flat until set).
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public class Terrain : Behaviour
    {
        static readonly List<Terrain> active = new List<Terrain>();

        public static Terrain[] activeTerrains => active.ToArray();

        public TerrainData terrainData { get; set; }
        public bool ignoreQualitySettings { get; set; }
        public float treeBillboardDistance { get; set; } = 50f;
        public float treeCrossFadeLength { get; set; } = 5f;
        public int treeMaximumFullLODCount { get; set; } = 50;

        public Vector3 GetPosition() => transform.position;

        // Height above the terrain's own origin at a world position's x and z.
        public float SampleHeight(Vector3 worldPosition)
        {
            if (terrainData == null) return 0f;
            Vector3 local = worldPosition - transform.position;
            Vector3 size = terrainData.size;
            float u = size.x > 0f ? Mathf.Clamp01(local.x / size.x) : 0f;
            float v = size.z > 0f ? Mathf.Clamp01(local.z / size.z) : 0f;
            return terrainData.GetInterpolatedHeight(u, v);
        }

        void OnEnable()
        {
            if (!active.Contains(this)) active.Add(this);
        }

        void OnDisable()
        {
            active.Remove(this);
        }
    }

    public class TerrainData : Object
    {
        // Normalised heights (0..1 of size.y), rows along z.
        float[,] heights = new float[2, 2];

        public Vector3 size { get; set; } = new Vector3(1000f, 600f, 1000f);
        public TerrainLayer[] terrainLayers { get; set; } = new TerrainLayer[0];
        /// <summary>
        /// Fixed at 16 by 16 in this stub. In Unity these give the alphamap resolution stored in
        /// the terrain data.
        /// </summary>
        public int alphamapWidth => 16;
        public int alphamapHeight => 16;
        public int alphamapLayers => terrainLayers.Length;
        // No holes are cut in terrain made here.
        public int holesResolution => heights.GetLength(1) - 1;
        public bool IsHole(int x, int y) => false;

        internal float MaxHeight
        {
            get
            {
                float max = 0f;
                foreach (float h in heights) max = Mathf.Max(max, h);
                return max * size.y;
            }
        }

        public void SetHeights(int xBase, int yBase, float[,] values)
        {
            int rows = Math.Max(heights.GetLength(0), yBase + values.GetLength(0));
            int cols = Math.Max(heights.GetLength(1), xBase + values.GetLength(1));
            if (rows != heights.GetLength(0) || cols != heights.GetLength(1))
            {
                var grown = new float[rows, cols];
                for (int r = 0; r < heights.GetLength(0); r++)
                    for (int c = 0; c < heights.GetLength(1); c++) grown[r, c] = heights[r, c];
                heights = grown;
            }
            for (int r = 0; r < values.GetLength(0); r++)
                for (int c = 0; c < values.GetLength(1); c++) heights[yBase + r, xBase + c] = values[r, c];
        }

        // Bilinear between the four nearest samples; x and y are normalised (0..1).
        public float GetInterpolatedHeight(float x, float y)
        {
            int cols = heights.GetLength(1), rows = heights.GetLength(0);
            float fx = Mathf.Clamp01(x) * (cols - 1), fy = Mathf.Clamp01(y) * (rows - 1);
            int x0 = Mathf.Min((int)fx, cols - 2), y0 = Mathf.Min((int)fy, rows - 2);
            float tx = fx - x0, ty = fy - y0;
            float bottom = Mathf.Lerp(heights[y0, x0], heights[y0, x0 + 1], tx);
            float top = Mathf.Lerp(heights[y0 + 1, x0], heights[y0 + 1, x0 + 1], tx);
            return Mathf.Lerp(bottom, top, ty) * size.y;
        }

        public Vector3 GetInterpolatedNormal(float x, float y)
        {
            float du = 1f / Mathf.Max(1, heights.GetLength(1) - 1), dv = 1f / Mathf.Max(1, heights.GetLength(0) - 1);
            float dx = GetInterpolatedHeight(x + du, y) - GetInterpolatedHeight(x - du, y);
            float dz = GetInterpolatedHeight(x, y + dv) - GetInterpolatedHeight(x, y - dv);
            return new Vector3(-dx / (2f * du * size.x), 1f, -dz / (2f * dv * size.z)).normalized;
        }

        // Splat weights: the first layer covers everything.
        public float[,,] GetAlphamaps(int x, int y, int width, int height)
        {
            // The x and y offsets are ignored and no stored weights exist. Unity returns the
            // painted weights read from that offset.
            var map = new float[height, width, alphamapLayers];
            if (alphamapLayers > 0)
                for (int r = 0; r < height; r++)
                    for (int c = 0; c < width; c++) map[r, c, 0] = 1f;
            return map;
        }
    }

    public class TerrainLayer : Object
    {
    }
}
