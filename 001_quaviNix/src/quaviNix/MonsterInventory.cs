namespace quaviNix
{
    /// <summary>
    /// A monster's bag. Kill rewards drop as GroundLoot (WTMonsterRewardRules), so this holds only
    /// what is put into it and is emptied when the monster respawns.
    /// </summary>
    public class MonsterInventory : Inventory
    {
    }
}
