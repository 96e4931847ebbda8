using UnityEngine;

namespace ElriTec
{
    /// <summary>
    /// Explicit designer-authored balance role for one monster prefab.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class MonsterBalanceMetadata : MonoBehaviour
    {
        /// <summary>
        /// Only the serialized archetype is stored here; this component holds no logic that reads
        /// or applies it.
        /// </summary>
        [Tooltip("Designer-facing balance role. Explicit prefab values remain authoritative at runtime.")]
        public MonsterArchetype archetype;
    }
}
