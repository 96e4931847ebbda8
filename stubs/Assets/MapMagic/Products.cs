// Stand-in for the terrain graph package (MapMagic.Products): the per-tile data a node reads its
// area from and stores its product in.
using System.Collections.Generic;
using Den.Tools;
using MapMagic.Nodes;

namespace MapMagic.Products
{
    public class TileData
    {
        public Area area;
        public Globals globals = new Globals();

        readonly Dictionary<object, object> products = new Dictionary<object, object>();

        public void StoreProduct<T>(IOutlet<T> outlet, T product) where T : class
        {
            products[outlet] = product;
        }

        /// <summary>The product a node stored for this tile, or null; what downstream nodes read.</summary>
        public T ReadProduct<T>(IOutlet<T> outlet) where T : class
        {
            return products.TryGetValue(outlet, out object product) ? (T)product : null;
        }
    }

    /// <summary>The cells a tile covers, margins included (full), and where they lie in the world.</summary>
    public class Area
    {
        public Dimensions full;

        public Area(Dimensions full)
        {
            this.full = full;
        }

        public class Dimensions
        {
            public CoordRect rect;
            public Vector2D worldPos;
            public Vector2D worldSize;

            public Dimensions(CoordRect rect, Vector2D worldPos, Vector2D worldSize)
            {
                this.rect = rect;
                this.worldPos = worldPos;
                this.worldSize = worldSize;
            }
        }
    }

    /// <summary>Settings shared by every tile of the graph.</summary>
    public class Globals
    {
        /// <summary>Terrain height in world units that a matrix value of 1 stands for.</summary>
        public float height;
    }
}
