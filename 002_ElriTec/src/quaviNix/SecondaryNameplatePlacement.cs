namespace quaviNix
{
    /// <summary>
    /// Where the secondary nameplate line sits relative to the name.
    /// </summary>
    public enum SecondaryNameplatePlacement
    {
        BelowName
    }
}
