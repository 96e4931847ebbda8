namespace ElriTec.SkillStudio
{
    /// <summary>
    /// Recolour state of a skill VFX event. Data only; the code names no value.
    /// </summary>
    public enum WT_SkillRecolourStatus
    {
    }
}
