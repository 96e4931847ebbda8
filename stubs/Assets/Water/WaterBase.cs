// Stand-in for the standard-assets water base that WaterTile reports to: it only keeps the tile
// and camera of the last render.
using UnityEngine;

namespace WaterFromStandardAssets
{
    public class WaterBase : MonoBehaviour
    {
        public Transform lastRenderedTile;
        public Camera lastRenderingCamera;

        public void WaterTileBeingRendered(Transform tile, Camera currentCamera)
        {
            lastRenderedTile = tile;
            lastRenderingCamera = currentCamera;
        }
    }
}
