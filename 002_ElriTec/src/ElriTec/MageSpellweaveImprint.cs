namespace ElriTec
{
    /// <summary>
    /// Element a mage spell imprints for the next normal attack. Values match the first four of
    /// ElementalistResidue.
    /// </summary>
    public enum MageSpellweaveImprint
    {
        None,
        Fire,
        Frost,
        Storm
    }
}
