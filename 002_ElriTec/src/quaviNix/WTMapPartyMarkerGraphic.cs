using UnityEngine;
using UnityEngine.UI;

namespace quaviNix
{
    /// <summary>
    /// A party member on the map: a small diamond while the member is on the map, an arrow at the
    /// map's edge pointing toward a member beyond it (the marker's rotation gives the direction).
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class WTMapPartyMarkerGraphic : MaskableGraphic
    {
        bool offscreen;

        public bool Offscreen => offscreen;

        public void SetOffscreen(bool value)
        {
            offscreen = value;
        }

        protected override void OnPopulateMesh(VertexHelper vh)
        {
            vh.Clear();
            Rect rect = GetPixelAdjustedRect();
            Vector2 c = rect.center;
            UIVertex v = UIVertex.simpleVert;
            v.color = color;
            if (offscreen)
            {
                // Upward arrow: tip at the top edge, base corners low and wide.
                v.position = c + new Vector2(0f, rect.height * 0.5f); vh.AddVert(v);
                v.position = c + new Vector2(rect.width * 0.4f, -rect.height * 0.4f); vh.AddVert(v);
                v.position = c + new Vector2(-rect.width * 0.4f, -rect.height * 0.4f); vh.AddVert(v);
                vh.AddTriangle(0, 1, 2);
            }
            else
            {
                // Diamond filling the rect.
                v.position = c + new Vector2(0f, rect.height * 0.5f); vh.AddVert(v);
                v.position = c + new Vector2(rect.width * 0.5f, 0f); vh.AddVert(v);
                v.position = c + new Vector2(0f, -rect.height * 0.5f); vh.AddVert(v);
                v.position = c + new Vector2(-rect.width * 0.5f, 0f); vh.AddVert(v);
                vh.AddTriangle(0, 1, 2);
                vh.AddTriangle(2, 3, 0);
            }
        }
    }
}
