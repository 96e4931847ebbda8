namespace ElriTec.World
{
    /// <summary>
    /// Category of a terrain material entry. Data only; the code names no value.
    /// </summary>
    public enum WTTerrainSurfaceCategory
    {
    }
}
