namespace ElriTec.SkillStudio
{
    /// <summary>
    /// Where a skill VFX event is attached. Data only; the code names no value.
    /// </summary>
    public enum WT_SkillAttachment
    {
    }
}
