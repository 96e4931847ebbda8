namespace ElriTec.SkillStudio
{
    /// <summary>
    /// Kind of a skill VFX event; projectile events set the preview impact time.
    /// </summary>
    public enum WT_SkillVfxEventType
    {
        Projectile
    }
}
