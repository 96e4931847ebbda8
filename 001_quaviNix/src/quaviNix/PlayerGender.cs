namespace quaviNix
{
    /// <summary>
    /// The stored gender index (characters.gender); the values are PlayerAppearanceDefaults'
    /// MaleGender and FemaleGender.
    /// </summary>
    public enum PlayerGender
    {
        Male = PlayerAppearanceDefaults.MaleGender,
        Female = PlayerAppearanceDefaults.FemaleGender
    }
}
