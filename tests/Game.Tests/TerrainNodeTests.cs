using Den.Tools;
using Den.Tools.Matrices;
using MapMagic.Nodes.MatrixGenerators;
using MapMagic.Products;
using Xunit;

namespace Game.Tests
{
    // The terrain graph's part: give a node one tile, run its Generate, read the matrix it stored.
    public class TerrainNodeTests
    {
        // A 3 x 3 tile at grid offset (100, 200); its cells lie at world x 0, 6120, 12240 and
        // z 0, 2280, 4560, so the middle cell is city C of the mainland frame.
        static TileData Tile()
        {
            var full = new Area.Dimensions(new CoordRect(100, 200, 3, 3),
                new Vector2D(0f, 0f), new Vector2D(12240f, 4560f));
            return new TileData { area = new Area(full) };
        }

        [Fact]
        public void MainlandEnclosureRisesAtTheFrameAndIsFlatInsideCityC()
        {
            var node = new WTMainlandMacro200 { field = WTMainlandMacro200.Field.MountainEnclosure };
            TileData data = Tile();

            node.Generate(data, new StopToken());
            MatrixWorld heights = data.ReadProduct(node);

            // The edge ring gives at least 0.95 on and beyond the frame; the city basin removes
            // all range mass, and the city lies far from every edge.
            Assert.InRange(heights[100, 200], 0.95f, 1f);
            Assert.InRange(heights[102, 202], 0.95f, 1f);
            Assert.Equal(0f, heights[101, 201]);
        }

        [Fact]
        public void RectPerimeterIsOneOnTheBandZeroInsideAndHalfwayAlongTheFade()
        {
            // Band 400 and fade 200: a cell 500 units from the nearest edge sits at the
            // smoothstep's midpoint.
            var node = new WTRectPerimeter200 { worldSizeX = 10000f, worldSizeZ = 4000f, bandWidth = 400f, transition = 200f };
            var full = new Area.Dimensions(new CoordRect(0, 0, 21, 21),
                new Vector2D(0f, 0f), new Vector2D(10000f, 4000f));
            var data = new TileData { area = new Area(full) };

            node.Generate(data, new StopToken());
            MatrixWorld band = data.ReadProduct(node);

            Assert.Equal(1f, band[0, 0]);
            Assert.Equal(0f, band[10, 10]);
            Assert.Equal(0.5f, band[1, 10], 5);

            // A disengaged node still stores a product, all zero.
            node.enabled = false;
            node.Generate(data, new StopToken());
            Assert.Equal(0f, data.ReadProduct(node)[0, 0]);
        }
    }
}
