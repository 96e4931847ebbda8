using UnityEngine;

namespace ElriTec
{
    /// <summary>
    /// Keeps display name and bubble overlays aligned to the camera's
    /// forward axis.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class WTNpcOverlayFaceCamera : MonoBehaviour
    {
        Camera targetCamera;

        void LateUpdate()
        {
            // The camera is looked up again only when it is lost or disabled, so the search does
            // not run every frame.
            if (targetCamera == null || !targetCamera.isActiveAndEnabled)
                targetCamera = Camera.main != null ? Camera.main : FindAnyObjectByType<Camera>();
            if (targetCamera == null) return;

            // Copies the camera's forward direction rather than pointing at the camera position,
            // so every overlay stays parallel to the screen.
            transform.forward = targetCamera.transform.forward;
        }
    }
}
