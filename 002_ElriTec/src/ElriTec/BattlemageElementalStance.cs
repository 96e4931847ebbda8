namespace ElriTec
{
    /// <summary>
    /// Stance a Battlemage holds; None until one is activated.
    /// </summary>
    public enum BattlemageElementalStance
    {
        None,
        Flame,
        Frost,
        Storm
    }
}
