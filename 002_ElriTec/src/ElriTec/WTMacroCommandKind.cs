namespace ElriTec
{
    /// <summary>
    /// Macro slash command a parsed line runs.
    /// </summary>
    public enum WTMacroCommandKind
    {
        Target,
        TargetParty,
        Focus,
        ClearFocus,
        Assist,
        Cast,
        Use,
        CastSequence
    }
}
