namespace ElriTec
{
    /// <summary>
    /// Which Guardian action a GuardianAbilitySkill asset performs.
    /// </summary>
    public enum GuardianAbilityMode
    {
        ShieldCrush,
        SweepingGuard,
        Counterstrike,
        ShieldToss,
        Provoke,
        Groundbreaker,
        ChallengingShout,
        Cover
    }
}
