namespace quaviNix
{
    /// <summary>
    /// Vendor tab: All, one per base class, then the armour weights.
    /// </summary>
    public enum WTVendorUiCategory
    {
        All,
        Warrior,
        Rogue,
        Scout,
        Mage,
        Acolyte,
        Bloodbound,
        Light,
        Medium,
        Heavy
    }
}
