using UnityEngine;

namespace quaviNix
{
    /// <summary>
    /// Placed in a gameplay scene to list the region scenes that are loaded additively with it.
    /// GameplayWorldTransition loads each listed path in order and counts the world as ready only
    /// when every one of them is loaded.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class WTRegionWorldSet : MonoBehaviour
    {
        public string[] additiveScenePaths = new string[0];
    }
}
