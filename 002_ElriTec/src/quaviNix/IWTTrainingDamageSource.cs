namespace quaviNix
{
    /// <summary>
    /// Marks a training target that hits back at the players training on it.
    /// </summary>
    public interface IWTTrainingDamageSource
    {
    }
}
