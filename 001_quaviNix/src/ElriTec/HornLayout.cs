using quaviNix;

namespace ElriTec
{
    /// <summary>
    /// The stored horn layout index (characters.hornLayout), with DemonkinAppearanceRules' values.
    /// </summary>
    public enum HornLayout
    {
        Double = DemonkinAppearanceRules.LayoutDouble,
        Left = DemonkinAppearanceRules.LayoutLeft,
        Right = DemonkinAppearanceRules.LayoutRight,
        Centered = DemonkinAppearanceRules.LayoutCentre
    }
}
