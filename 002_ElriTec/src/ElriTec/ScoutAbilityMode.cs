namespace ElriTec
{
    /// <summary>
    /// Which Scout action a ScoutAbilitySkill asset performs.
    /// </summary>
    public enum ScoutAbilityMode
    {
        AimedShot,
        MultiShot
    }
}
