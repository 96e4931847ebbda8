namespace ElriTec
{
    /// <summary>
    /// How a unit frame writes a health or resource value. Saved with the frame settings;
    /// CurrentAndMax is the default and the cycle runs in this order.
    /// </summary>
    public enum WTUnitFrameValueDisplayMode
    {
        CurrentAndMax,
        Percent,
        Current,
        PercentAndCurrentMax,
        Hidden
    }
}
