using UnityEngine;

namespace quaviNix
{
    /// <summary>Mannequin body sections that use underlayer colour while this model is equipped.</summary>
    [DisallowMultipleComponent]
    public class EquipmentBodyUnderlayerMask : MonoBehaviour
    {
        /// <summary>
        /// These masks are ORed across all shown models, and any overlap with a renderer entry's
        /// section switches it to the underlayer colour.
        /// </summary>
        [Tooltip("Mannequin body sections that use the underlayer colour while this wearable model is equipped.")]
        public BodySectionMask underlayerSections;
    }
}
