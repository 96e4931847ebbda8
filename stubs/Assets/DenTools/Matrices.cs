// Stand-in for the terrain graph package's tool library (Den.Tools.Matrices): a float grid over a
// CoordRect, and the same grid placed in world space.
namespace Den.Tools.Matrices
{
    /// <summary>One float per cell of rect, stored row by row along x.</summary>
    public class Matrix
    {
        public CoordRect rect;
        public float[] arr;

        public Matrix(CoordRect rect)
        {
            this.rect = rect;
            arr = new float[rect.size.x * rect.size.z];
        }

        /// <summary>Cell at grid coordinates x,z; they are absolute, not relative to the offset.</summary>
        public float this[int x, int z]
        {
            get => arr[Index(x, z)];
            set => arr[Index(x, z)] = value;
        }

        int Index(int x, int z)
        {
            int localX = x - rect.offset.x;
            int localZ = z - rect.offset.z;
            if (localX < 0 || localX >= rect.size.x || localZ < 0 || localZ >= rect.size.z)
                throw new System.IndexOutOfRangeException("Cell " + x + "," + z + " is outside the matrix.");
            return localZ * rect.size.x + localX;
        }
    }

    /// <summary>
    /// A matrix laid over the world: rect spans worldPos to worldPos + worldSize, values are
    /// heights as fractions of worldHeight.
    /// </summary>
    public class MatrixWorld : Matrix
    {
        public Vector2D worldPos;
        public Vector2D worldSize;
        public float worldHeight;

        public MatrixWorld(CoordRect rect, Vector2D worldPos, Vector2D worldSize, float worldHeight)
            : base(rect)
        {
            this.worldPos = worldPos;
            this.worldSize = worldSize;
            this.worldHeight = worldHeight;
        }
    }
}
