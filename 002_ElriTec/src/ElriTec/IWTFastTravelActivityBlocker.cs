namespace ElriTec
{
    /// <summary>
    /// A component on the player whose activity (a trade, a craft) must finish before the player
    /// may fast travel by obelisk or return scroll.
    /// </summary>
    public interface IWTFastTravelActivityBlocker
    {
        bool BlocksFastTravel { get; }
    }
}
