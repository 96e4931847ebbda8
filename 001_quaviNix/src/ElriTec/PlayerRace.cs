using quaviNix;

namespace ElriTec
{
    /// <summary>
    /// The stored race index (characters.race), with DemonkinAppearanceRules' values.
    /// </summary>
    public enum PlayerRace
    {
        Human = DemonkinAppearanceRules.Human,
        Demonkin = DemonkinAppearanceRules.Demonkin,
        Dragonkin = DemonkinAppearanceRules.Dragonkin,
        Revenant = DemonkinAppearanceRules.Revenant,
        Stoneborn = DemonkinAppearanceRules.Stoneborn
    }
}
