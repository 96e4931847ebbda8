namespace ElriTec
{
    /// <summary>
    /// Which base Bloodbound action a BloodboundBaseAbilitySkill asset performs.
    /// </summary>
    public enum BloodboundBaseAbilityMode
    {
        Slash,
        Sweep,
        Mend,
        Ward,
        Rebuke,
        Rush
    }
}
