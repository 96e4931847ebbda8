namespace ElriTec
{
    /// <summary>
    /// What Esc does on an options page.
    /// </summary>
    public enum WTOptionsEscape
    {
        CloseOptions,
        ClearFocus
    }
}
