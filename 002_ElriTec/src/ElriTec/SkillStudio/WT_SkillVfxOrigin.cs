namespace ElriTec.SkillStudio
{
    /// <summary>
    /// Where a skill VFX event came from: locked to gameplay, or a new sidecar the studio may
    /// remove or replace.
    /// </summary>
    public enum WT_SkillVfxOrigin
    {
        GameplayLocked,
        NewSidecar
    }
}
