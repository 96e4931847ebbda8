using UnityEngine;

namespace ElriTec.World
{
    /// <summary>
    /// Stores the export key and prefab GUID stamped on an exported object.
    /// </summary>
    public sealed class WTAuthoredExportStamp : MonoBehaviour
    {
        /// <summary>
        /// Filled by export code; nothing here reads or checks these fields.
        /// </summary>
        public string exportKey;
        public string prefabGuid;
    }
}
