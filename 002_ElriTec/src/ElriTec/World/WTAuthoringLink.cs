using UnityEngine;

namespace ElriTec.World
{
    /// <summary>
    /// Round-trip identity for one exported root child.
    /// </summary>
    public sealed class WTAuthoringLink : MonoBehaviour
    {
        /// <summary>
        /// Plain data holder; the flags take effect only in code that reads them.
        /// </summary>
        public string sourceHierarchyPath;
        public bool ownedByAuthoredContainer;
        public bool writeTransformBack;
    }
}
