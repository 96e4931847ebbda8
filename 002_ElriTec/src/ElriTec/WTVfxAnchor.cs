namespace ElriTec
{
    /// <summary>
    /// Point of a body an effect is placed on.
    /// </summary>
    public enum WTVfxAnchor
    {
        BodyCenter,
        Feet
    }
}
