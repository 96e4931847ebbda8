namespace ElriTec
{
    /// <summary>
    /// Options window pages, in sidebar order; ActionBars and UnitFrames sit under Display,
    /// Keybindings and Macros under Controls.
    /// </summary>
    public enum WTOptionsPage
    {
        General,
        Display,
        ActionBars,
        UnitFrames,
        Controls,
        Keybindings,
        Macros,
        Audio,
        Language
    }
}
