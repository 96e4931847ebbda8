using System;
using quaviNix;

namespace ElriTec
{
    // A struct, so the rules can clamp the amounts on the copy they return without touching the
    // asset's own table.
    [Serializable]
    public struct EnhancementAttemptCost
    {
        // In Bronze.
        public long goldFee;
        public ScriptableItem material;
        public int materialAmount;
    }
}
