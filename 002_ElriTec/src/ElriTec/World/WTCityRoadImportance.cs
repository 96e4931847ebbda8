namespace ElriTec.World
{
    /// <summary>
    /// Importance of a city road root. Data only; the code names no value.
    /// </summary>
    public enum WTCityRoadImportance
    {
    }
}
