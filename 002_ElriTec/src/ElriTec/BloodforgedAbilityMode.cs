namespace ElriTec
{
    /// <summary>
    /// Which Bloodforged action a BloodforgedAbilitySkill asset performs.
    /// </summary>
    public enum BloodforgedAbilityMode
    {
        CleavingStrike,
        BloodPlague,
        SanguineGround,
        Bloodmark,
        CrimsonMend,
        Defensive,
        Interrupt,
        SanguineRush
    }
}
