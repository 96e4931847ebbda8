namespace ElriTec
{
    // One step up the material ladder each: sliver, minor shard, major shard, monster core.
    public enum EnhancementRefiningRecipe
    {
        SliverToMinorShard,
        MinorToMajorShard,
        MajorShardToMonsterCore
    }
}
