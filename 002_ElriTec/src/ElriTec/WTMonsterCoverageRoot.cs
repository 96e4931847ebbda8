using UnityEngine;

namespace ElriTec
{
    /// <summary>
    /// Optional owner of exactly one outward-world monster-coverage block.
    /// This component is inert at runtime.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class WTMonsterCoverageRoot : MonoBehaviour
    {
        /// <summary>
        /// Nothing reads these fields at runtime. They hold authoring data only.
        /// </summary>
        public bool roadAndSafeAreaReviewComplete;
        public string regionLabel;
        [Min(0)] public int suggestedPopulationBudget = 100;
    }
}
