using System;

namespace ElriTec
{
    // The costs of one item division; index 0 of costsByTarget is the attempt from +0 to +1.
    [Serializable]
    public struct EnhancementDivisionCostTable
    {
        public int division;
        public EnhancementAttemptCost[] costsByTarget;
    }
}
