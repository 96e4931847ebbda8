namespace ElriTec
{
    /// <summary>
    /// Outcome of one WTResourceLoopSimulator run; oomTime is -1 when mana never ran out.
    /// </summary>
    public struct WTResourceSimResult
    {
        public int startMana;
        public float oomTime;
        public bool reachedOom;
        public int endMana;
        public int manaSpent;
        public int manaRestored;
        public int potions;
    }
}
