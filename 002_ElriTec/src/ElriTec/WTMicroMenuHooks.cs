/*
 * Before the first scene loads, routes the UI world-map and game-menu shortcuts here; the map
 * shortcut toggles the first minimap controller found, inactive ones included, else does nothing.
 */
using UnityEngine;
using quaviNix;

namespace ElriTec
{
    public static class WTMicroMenuHooks
    {
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        static void Install()
        {
            UIShortcuts.OpenWorldMap = OpenWorldMap;
            UIShortcuts.OpenGameMenu = WTEscShell.OpenFromShortcut;
        }

        static void OpenWorldMap()
        {
            WTMinimapRuntimeController minimap = Object.FindAnyObjectByType<WTMinimapRuntimeController>(FindObjectsInactive.Include);
            if (minimap != null)
                minimap.ToggleWorldMap();
        }
    }
}
