namespace quaviNix
{
    /// <summary>
    /// Marker: a training target players may strike (WTTrainingTargetRules.IsAttackableTrainingTarget).
    /// </summary>
    public interface IWTAttackableTrainingTarget
    {
    }
}
