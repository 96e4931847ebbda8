namespace ElriTec
{
    /// <summary>
    /// Which Rogue action a RogueAbilitySkill asset performs.
    /// </summary>
    public enum RogueAbilityMode
    {
        Basic,
        RakingSweep,
        DustToss,
        Caltrops
    }
}
