namespace ElriTec
{
    /// <summary>
    /// Which Dirty Fighter action a DirtyFighterAbilitySkill asset performs.
    /// </summary>
    public enum DirtyFighterAbilityMode
    {
        NormalAttack,
        LowSlash,
        Riposte,
        PowderCharge,
        TriggerCharge,
        BlindingPowder,
        Disarm,
        Sidestep,
        NoRules
    }
}
