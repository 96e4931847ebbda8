namespace ElriTec
{
    /// <summary>
    /// Which Boltmaster action a BoltmasterAbilitySkill asset performs.
    /// </summary>
    public enum BoltmasterAbilityMode
    {
        TripleBolt,
        ExplosiveBolt,
        ShrapnelBolt,
        HeavyBolt,
        ExecutionBolt,
        BallistaBarrage
    }
}
