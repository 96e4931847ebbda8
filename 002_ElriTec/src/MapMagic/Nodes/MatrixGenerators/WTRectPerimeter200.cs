/*
 * Produces a perimeter mask for a rectangle anchored at world origin. Each cell is mapped to world
 * coordinates, its distance to the nearest rectangle side is measured, and the value is 1 inside
 * the band, 0 in the interior, with a smoothstep between.
 */
using System;
using MapMagic.Nodes;
using MapMagic.Products;
using Den.Tools;
using Den.Tools.Matrices;
using UnityEngine;

namespace MapMagic.Nodes.MatrixGenerators
{
    // Rectangle perimeter band: 1 within `bandWidth` units of an edge of the
    // worldSizeX x worldSizeZ rectangle, smooth-falling over `transition` units
    // past that, 0 in the interior.
    [Serializable]
    [GeneratorMenu(menu = "Map/Initial", name = "WT Rect Perimeter", disengageable = true,
        colorType = typeof(MatrixWorld))]
    public class WTRectPerimeter200 : Generator, IOutlet<MatrixWorld>
    {
        public float worldSizeX = 10000f;
        public float worldSizeZ = 4000f;
        public float bandWidth = 400f;
        public float transition = 200f;   // smoothstep falloff over X units past bandWidth

        public override (string, int) GetCodeFileLine () => GetCodeFileLineBase();

        public override void Generate (TileData data, StopToken stop)
        {
            MatrixWorld result = new MatrixWorld(data.area.full.rect, data.area.full.worldPos, data.area.full.worldSize, data.globals.height);

            if (!enabled)
            {
                data.StoreProduct(this, result);
                return;
            }

            // Negative settings are floored: band at 0, fade at 0.001 so the division below cannot
            // hit zero, and sizes at 1.
            float band = Mathf.Max(0f, bandWidth);
            float fade = Mathf.Max(0.001f, transition);
            float sizeX = Mathf.Max(1f, worldSizeX);
            float sizeZ = Mathf.Max(1f, worldSizeZ);

            Coord min = result.rect.Min;
            Coord max = result.rect.Max;

            for (int x = min.x; x < max.x; x++)
            {
                // Cancellation returns without storing a product.
                if (stop != null && stop.stop) return;

                for (int z = min.z; z < max.z; z++)
                {
                    Vector2D normalized = new Vector2D(
                        (x - result.rect.offset.x) / (float)(result.rect.size.x - 1),
                        (z - result.rect.offset.z) / (float)(result.rect.size.z - 1));
                    float wx = normalized.x * result.worldSize.x + result.worldPos.x;
                    float wz = normalized.z * result.worldSize.z + result.worldPos.z;

                    // The rectangle runs from 0 to sizeX and sizeZ regardless of where the tile
                    // sits; points outside it get a negative distance and so a value of 1.
                    float edgeDist = Mathf.Min(Mathf.Min(wx, sizeX - wx), Mathf.Min(wz, sizeZ - wz));

                    float value;
                    // E.g. band 400, fade 200, edgeDist 500: t = 0.5, smoothstep 0.5, value 0.5.
                    if (edgeDist <= band) value = 1f;
                    else if (edgeDist >= band + fade) value = 0f;
                    else
                    {
                        float t = (edgeDist - band) / fade;
                        t = t * t * (3f - 2f * t);   // smoothstep
                        value = 1f - t;
                    }
                    result[x, z] = value;
                }
            }

            data.StoreProduct(this, result);
        }
    }
}
