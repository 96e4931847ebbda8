namespace quaviNix
{
    /// <summary>
    /// Marks a training target that players may strike wherever the training rules allow it.
    /// </summary>
    public interface IWTAttackableTrainingTarget
    {
    }
}
