namespace ElriTec.SkillStudio
{
    /// <summary>
    /// When a skill VFX event starts in the preview; any other value uses startTime.
    /// </summary>
    public enum WT_SkillTriggerMode
    {
        NormalizedAnimationTime,
        OnPreviewImpact
    }
}
