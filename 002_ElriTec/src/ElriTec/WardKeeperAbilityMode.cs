namespace ElriTec
{
    /// <summary>
    /// Which Ward Keeper action a WardKeeperAbilitySkill asset performs.
    /// </summary>
    public enum WardKeeperAbilityMode
    {
        HammerSeal,
        RunicWard,
        WardPulse,
        MirrorBurst,
        Rebuke,
        SigilStep,
        MirrorBastion,
        Sanctuary,
        StrikingReprisal
    }
}
