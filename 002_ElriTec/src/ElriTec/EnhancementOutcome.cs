namespace ElriTec
{
    // Sent as an int (GeneratedNetworkCode), so the order is part of the wire format.
    public enum EnhancementOutcome
    {
        Success,
        RetainedLevel,
        Downgraded,
        SafeguardedDowngrade,
        ResetToZero,
        Rejected
    }
}
