namespace ElriTec
{
    /// <summary>
    /// Reaction when an element meets the residue of the one before it: Fire then Frost, Frost then
    /// Storm, Storm then Fire.
    /// </summary>
    public enum ElementalistReaction
    {
        None,
        ThermalShock,
        ConductiveMoisture,
        FlashIgnition
    }
}
