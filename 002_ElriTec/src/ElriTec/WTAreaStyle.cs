namespace ElriTec
{
    /// <summary>
    /// Area presentation prefab; the value indexes WTAlphaBuiltVfxCatalog.areaPrefabs, so the order
    /// must match that array.
    /// </summary>
    public enum WTAreaStyle
    {
        PulseGold,
        ConeFire,
        ConeDragon,
        BindDark,
        BubbleStone,
        PulseHoly,
        BubbleArcane,
        FieldFrost,
        BubbleGold,
        AuraGold
    }
}
