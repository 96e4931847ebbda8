using UnityEngine;

namespace quaviNix
{
    /// <summary>Mannequin sections hidden by a wearable model.</summary>
    [DisallowMultipleComponent]
    public class EquipmentBodyHideMask : MonoBehaviour
    {
        /// <summary>
        /// Flags combine with bitwise OR, so one model can hide several sections.
        /// </summary>
        [Tooltip("Mannequin body sections hidden while this wearable model is equipped.")]
        public BodySectionMask hiddenBodySections;
    }
}
