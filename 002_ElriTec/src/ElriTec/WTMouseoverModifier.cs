namespace ElriTec
{
    /// <summary>
    /// Key that must be held for mouse-over casting. Saved as an int from 0 to 3 and cycled in this
    /// order.
    /// </summary>
    public enum WTMouseoverModifier
    {
        None,
        Shift,
        Ctrl,
        Alt
    }
}
