namespace ElriTec
{
    /// <summary>
    /// Designer-facing balance role of a monster. The code names no role; assets store the role as
    /// its saved integer and match it against MonsterArchetypeDefinition.archetype.
    /// </summary>
    public enum MonsterArchetype
    {
    }
}
