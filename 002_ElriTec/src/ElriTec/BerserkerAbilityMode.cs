namespace ElriTec
{
    /// <summary>
    /// Which Berserker action a BerserkerAbilitySkill asset performs.
    /// </summary>
    public enum BerserkerAbilityMode
    {
        OverheadSmash,
        CrescentCleave,
        BloodRush,
        Shockwave,
        IntimidatingRoar,
        Execution
    }
}
