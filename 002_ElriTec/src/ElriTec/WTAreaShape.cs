namespace ElriTec
{
    /// <summary>
    /// Which set of meshes a WTAreaPresentation draws.
    /// </summary>
    public enum WTAreaShape
    {
        Pulse,
        Cone,
        Field,
        Bubble
    }
}
