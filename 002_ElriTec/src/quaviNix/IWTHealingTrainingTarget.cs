namespace quaviNix
{
    /// <summary>
    /// Marks a training target meant for healing practice; it can never be attacked.
    /// </summary>
    public interface IWTHealingTrainingTarget
    {
    }
}
