namespace ElriTec
{
    /// <summary>
    /// Element of an Elementalist burst area: Fire leaves the Pyroburst residue, any other value the
    /// Static residue.
    /// </summary>
    public enum ElementalistBurstElement
    {
        Fire
    }
}
