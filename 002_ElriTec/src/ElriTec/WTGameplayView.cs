using UnityEngine;
using UnityEngine.SceneManagement;

namespace ElriTec
{
    /// <summary>
    /// Removes only local minimap markers from the gameplay camera. Leaf markers
    /// and contained child models share the layer, so each marker returns as one
    /// unit. World guards are deliberately left visible.
    /// </summary>
    public static class WTGameplayView
    {
        public const string MarkerLayer = "MinimapMarker";

        // Must exceed the City A cameras loaded when a normal return arrives:
        // main Camera 3DShow, main minimap, leftover edge Camera 3DShow, and
        // WT_Region_R1E_C5 main and minimap. Capacity overflow cannot restore a
        // camera, so a future fixed cap must be checked against the gameplay
        // hierarchy before adding another Alpha region camera.
        static readonly Camera[] cameras = new Camera[8];
        /// <summary>
        /// masks[i] holds the culling mask of cameras[i] from before markers were removed; count is
        /// the number of live pairs.
        /// </summary>
        static readonly int[] masks = new int[8];
        static int count;

        public static int MarkerBit
        {
            get
            {
                int layer = LayerMask.NameToLayer(MarkerLayer);
                // An undefined layer gives 0, which makes WithoutMarkers return the mask unchanged
                // and ShowsMarkers return false.
                return layer >= 0 ? 1 << layer : 0;
            }
        }

        public static int WithoutMarkers(int mask)
        {
            int markerBit = MarkerBit;
            // Example: marker layer 9 gives a bit of 512, so a mask of 0x3FF becomes 0x1FF.
            return markerBit != 0 ? mask & ~markerBit : mask;
        }

        public static bool ShowsMarkers(int mask)
        {
            int markerBit = MarkerBit;
            return markerBit != 0 && (mask & markerBit) != 0;
        }

        public static bool ShouldHideMarkers(Camera camera)
        {
            // "MainCamera" is normative in WT Alpha visibility policy, not
            // merely untagged provenance.  Guard bundle PreviewCamera and every
            // other non-main camera as one Main-only class.
            return camera != null && camera.CompareTag("MainCamera");
        }

        public static void Apply(Camera camera)
        {
            if (!ShouldHideMarkers(camera)) return;

            int hide = WithoutMarkers(camera.cullingMask);
            // An authored main camera should not already render Alpha's
            // unambiguous marker layer. Recording that mask would make Restore
            // undo later editor credits/folio visibility changes.
            if (!IsRemembered(camera) && hide != camera.cullingMask) Remember(camera);
            if (camera.cullingMask != hide) camera.cullingMask = hide;
        }

        public static void ApplyToLoadedCameras()
        {
            // Inactive cameras are included so a camera enabled later already has its markers
            // hidden.
            Camera[] loaded = Object.FindObjectsByType<Camera>(
                FindObjectsInactive.Include, FindObjectsSortMode.None);
            for (int i = 0; i < loaded.Length; ++i)
                Apply(loaded[i]);
        }

        public static void Restore()
        {
            for (int i = 0; i < count; ++i)
            {
                if (cameras[i] != null)
                    cameras[i].cullingMask = masks[i];
                cameras[i] = null;
            }
            count = 0;
        }

        static void Remember(Camera camera)
        {
            // When the array is full the camera is still changed by Apply but is not recorded, and
            // Restore will not put its mask back.
            if (count >= cameras.Length || IsRemembered(camera)) return;
            cameras[count] = camera;
            masks[count] = camera.cullingMask;
            ++count;
        }

        static bool IsRemembered(Camera camera)
        {
            for (int i = 0; i < count; ++i)
                if (cameras[i] == camera) return true;
            return false;
        }
    }
}
