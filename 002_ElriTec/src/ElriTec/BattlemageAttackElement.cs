namespace ElriTec
{
    /// <summary>
    /// Element of a Battlemage attack; Arcane when no stance is held.
    /// </summary>
    public enum BattlemageAttackElement
    {
        Arcane,
        Fire,
        Frost,
        Storm
    }
}
