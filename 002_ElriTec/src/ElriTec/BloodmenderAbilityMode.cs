namespace ElriTec
{
    /// <summary>
    /// Which Bloodmender action a BloodmenderAbilitySkill asset performs.
    /// </summary>
    public enum BloodmenderAbilityMode
    {
        Single,
        EssencePurge,
        BloodLink,
        Lifebloom,
        BloodWard,
        Interrupt,
        Step,
        SelfPreservation
    }
}
