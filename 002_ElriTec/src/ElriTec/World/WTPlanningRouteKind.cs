namespace ElriTec.World
{
    /// <summary>
    /// Kind of a planning route; Short is drawn in the short colour, as is any other value.
    /// </summary>
    public enum WTPlanningRouteKind
    {
        Short,
        Open,
        Long
    }
}
