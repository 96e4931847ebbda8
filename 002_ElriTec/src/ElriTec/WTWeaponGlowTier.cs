namespace ElriTec
{
    // Glow family by enhancement level: +1..3, +4..6, +7..8, +9.
    public enum WTWeaponGlowTier
    {
        None,
        Pearl,
        Sapphire,
        Radiant,
        Prestige
    }
}
