// Stand-in for the terrain graph package's tool library (Den.Tools): the integer grid coordinate,
// the grid rectangle and the world-space 2D vector that the game's terrain nodes use.
namespace Den.Tools
{
    /// <summary>A cell of the integer grid; z is the second horizontal axis.</summary>
    public struct Coord
    {
        public int x;
        public int z;

        public Coord(int x, int z)
        {
            this.x = x;
            this.z = z;
        }

        public static Coord operator +(Coord a, Coord b) => new Coord(a.x + b.x, a.z + b.z);
    }

    /// <summary>A rectangle of grid cells: offset is its first cell, Max is one past its last.</summary>
    public struct CoordRect
    {
        public Coord offset;
        public Coord size;

        public CoordRect(Coord offset, Coord size)
        {
            this.offset = offset;
            this.size = size;
        }

        public CoordRect(int offsetX, int offsetZ, int sizeX, int sizeZ)
            : this(new Coord(offsetX, offsetZ), new Coord(sizeX, sizeZ)) { }

        public Coord Min => offset;
        public Coord Max => offset + size;
    }

    /// <summary>A position or size in world units on the horizontal plane.</summary>
    public struct Vector2D
    {
        public float x;
        public float z;

        public Vector2D(float x, float z)
        {
            this.x = x;
            this.z = z;
        }
    }
}
