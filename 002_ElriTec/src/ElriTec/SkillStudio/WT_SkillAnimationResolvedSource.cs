namespace ElriTec.SkillStudio
{
    /// <summary>
    /// Where a presentation's runtime animation was resolved from. Data only; the code names no
    /// value.
    /// </summary>
    public enum WT_SkillAnimationResolvedSource
    {
    }
}
