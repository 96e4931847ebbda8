namespace ElriTec
{
    /// <summary>
    /// Residue an Elementalist spell leaves on its target. The first four values match
    /// MageSpellweaveImprint, which is cast to and from this enum.
    /// </summary>
    public enum ElementalistResidue
    {
        None,
        Fire,
        Frost,
        Storm,
        Static,
        Pyroburst
    }
}
