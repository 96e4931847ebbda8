namespace ElriTec
{
    /// <summary>
    /// A player component whose activity forbids the Return Scroll and obelisk travel while
    /// BlocksFastTravel is true.
    /// </summary>
    public interface IWTFastTravelActivityBlocker
    {
        bool BlocksFastTravel { get; }
    }
}
