namespace quaviNix
{
    /// <summary>
    /// Marks an IMaxHealthMultiplier as temporary (e.g. a surge buff). Health leaves such
    /// multipliers out of costBasisMaximum, so percentage costs do not grow while it lasts.
    /// </summary>
    public interface ITemporaryMaxHealthMultiplier
    {
    }
}
