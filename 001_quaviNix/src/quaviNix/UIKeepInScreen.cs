/*
 * Each frame, moves the object so its rect's transformed corners stay within the screen, keeping
 * the pivot's offset from the corner.
 */
using UnityEngine;

namespace quaviNix
{
    public class UIKeepInScreen : MonoBehaviour
    {
        [Header("Components")]
        public RectTransform rectTransform;

        void Update()
        {
            Rect rect = rectTransform.rect;
            Vector2 min = transform.TransformPoint(rect.min);
            Vector2 max = transform.TransformPoint(rect.max);
            Vector2 size = max - min;
            // For example, a 1920-wide screen and a 300-wide rect give max.x 1620, so the left
            // edge is clamped to 0..1620.
            max = new Vector2(Screen.width, Screen.height) - size;
            float x = Mathf.Clamp(min.x, 0, max.x);
            float y = Mathf.Clamp(min.y, 0, max.y);
            Vector2 offset = (Vector2)transform.position - min;
            transform.position = new Vector2(x, y) + offset;
        }
    }
}
