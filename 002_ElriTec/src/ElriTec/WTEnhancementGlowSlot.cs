namespace ElriTec
{
    // Which equipment slot a glow is scaled for.
    public enum WTEnhancementGlowSlot
    {
        Weapon,
        Shield,
        Armour
    }
}
