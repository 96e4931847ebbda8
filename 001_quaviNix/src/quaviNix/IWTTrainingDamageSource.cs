namespace quaviNix
{
    /// <summary>
    /// Marker: a training target that deals damage back (WTTrainingTargetRules.IsTrainingDamageSource).
    /// </summary>
    public interface IWTTrainingDamageSource
    {
    }
}
