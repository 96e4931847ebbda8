namespace quaviNix
{
    /// <summary>
    /// Visual state of an equipment roster row. Data only; the code names no value.
    /// </summary>
    public enum WTEquipmentVisualStatus
    {
    }
}
