namespace ElriTec
{
    /// <summary>
    /// Who may cast a MageElementalSpellSkill.
    /// </summary>
    public enum MageElementalSpellAccess
    {
        MageOnly,
        ElementalistOnly
    }
}
