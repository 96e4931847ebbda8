namespace ElriTec
{
    /// <summary>
    /// Sky preset; Clear is the default and the fallback material.
    /// </summary>
    public enum WTAlphaAtmospherePreset
    {
        Clear,
        Cloudy,
        Hazy
    }
}
