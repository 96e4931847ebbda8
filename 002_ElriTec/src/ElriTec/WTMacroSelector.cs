namespace ElriTec
{
    /// <summary>
    /// Unit a macro condition block points at; Default is the current target rules.
    /// </summary>
    public enum WTMacroSelector
    {
        Default,
        Target,
        Focus,
        TargetTarget
    }
}
