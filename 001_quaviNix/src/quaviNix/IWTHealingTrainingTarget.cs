namespace quaviNix
{
    /// <summary>
    /// Marker: a training target players may heal (WTTrainingTargetRules.IsHealingTrainingTarget).
    /// </summary>
    public interface IWTHealingTrainingTarget
    {
    }
}
