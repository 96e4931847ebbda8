namespace ElriTec.World
{
    /// <summary>
    /// Kind of a mainland blockout marker; decides which marker toggle draws it.
    /// </summary>
    public enum WTMainlandMarkerKind
    {
        City,
        MegaDungeon,
        Hunting,
        Poi,
        Pvp,
        Biome,
        Route,
        River,
        Crossing,
        Harbour,
        Cliff,
        Gate,
        Ford
    }
}
