namespace ElriTec
{
    /// <summary>
    /// Which offensive Bloodmender action a BloodmenderOffensiveSkill asset performs.
    /// </summary>
    public enum BloodmenderOffensiveMode
    {
        Damage,
        Bloodburst,
        SanguineBrand
    }
}
