namespace ElriTec.SkillStudio
{
    /// <summary>
    /// Kind of a recolourable source on an effect. Data only; the code names no value.
    /// </summary>
    public enum WT_SkillColourSourceType
    {
    }
}
