namespace ElriTec
{
    /// <summary>
    /// Footprint of a no-spawn zone: ellipses and rectangles are local to the zone, corridors are a
    /// rounded-cap road along corridorPoints.
    /// </summary>
    public enum WTMonsterNoSpawnShape
    {
        Ellipse,
        Rectangle,
        RoadCorridor
    }
}
