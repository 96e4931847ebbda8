namespace quaviNix
{
    /// <summary>
    /// Category of an equipment roster row. Data only; the code names no value.
    /// </summary>
    public enum WTEquipmentDatabaseCategory
    {
    }
}
