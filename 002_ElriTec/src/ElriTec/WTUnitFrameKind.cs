namespace ElriTec
{
    /// <summary>
    /// Which unit frame a view, layout or menu belongs to.
    /// </summary>
    public enum WTUnitFrameKind
    {
        Player,
        Target,
        Focus
    }
}
