/*
 * Destroys a preview instance through Unity's deferred Object.Destroy, ignoring null.
 */
using UnityEngine;

namespace quaviNix
{
    public static class WTPreviewDestroy
    {
        public static void DestroyInstance(GameObject instance)
        {
            if (instance == null)
                return;
            Object.Destroy(instance);
        }
    }
}
