namespace ElriTec
{
    /// <summary>
    /// Spawn area of a hunting spot: an ellipse or a rectangle of areaSize.
    /// </summary>
    public enum HuntingSpotShape
    {
        Ellipse,
        Rectangle
    }
}
