using UnityEngine;
using UnityEngine.UI;

namespace quaviNix
{
    /// <summary>
    /// Four thin edges around a map tile highlight, so the hovered zone reads as a framed tile and
    /// not only a tint. The edges follow the highlight's size through their anchors.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class WTMapTileBorder : MonoBehaviour
    {
        public float thickness = 2f;
        public Color color = new Color(0.95f, 0.82f, 0.45f, 0.95f);

        static readonly string[] EdgeNames = { "Border Top", "Border Bottom", "Border Left", "Border Right" };

        // Builds the edges once; later calls only restyle them.
        public void EnsureBuilt()
        {
            for (int i = 0; i < EdgeNames.Length; ++i)
            {
                Transform existing = transform.Find(EdgeNames[i]);
                GameObject edge = existing != null ? existing.gameObject
                    : new GameObject(EdgeNames[i], typeof(RectTransform), typeof(CanvasRenderer), typeof(Image));
                edge.layer = gameObject.layer;
                RectTransform rect = edge.GetComponent<RectTransform>();
                rect.SetParent(transform, false);
                switch (i)
                {
                    case 0: Place(rect, new Vector2(0f, 1f), new Vector2(1f, 1f), new Vector2(0.5f, 1f), new Vector2(0f, thickness)); break;
                    case 1: Place(rect, new Vector2(0f, 0f), new Vector2(1f, 0f), new Vector2(0.5f, 0f), new Vector2(0f, thickness)); break;
                    case 2: Place(rect, new Vector2(0f, 0f), new Vector2(0f, 1f), new Vector2(0f, 0.5f), new Vector2(thickness, 0f)); break;
                    default: Place(rect, new Vector2(1f, 0f), new Vector2(1f, 1f), new Vector2(1f, 0.5f), new Vector2(thickness, 0f)); break;
                }
                Image image = edge.GetComponent<Image>();
                image.color = color;
                image.raycastTarget = false;
            }
        }

        static void Place(RectTransform rect, Vector2 anchorMin, Vector2 anchorMax, Vector2 pivot, Vector2 size)
        {
            rect.anchorMin = anchorMin;
            rect.anchorMax = anchorMax;
            rect.pivot = pivot;
            rect.anchoredPosition = Vector2.zero;
            rect.sizeDelta = size;
        }
    }
}
