/*
 * Computes where to put two tooltip panels side by side next to a cursor, inside a bounding rect
 * given in coordinates where y grows upward. The single method sizes the pair, picks a side,
 * clamps the pair into the bounds, and returns one rect per panel plus whether the order was
 * flipped.
 */
using UnityEngine;
using UnityEngine.EventSystems;

namespace quaviNix
{
    public struct WTTooltipPairPlacement
    {
        public Rect hovered;
        public Rect equipped;
        public bool reversed;
    }

    public static class WTEquipmentTooltipPairLayout
    {
        public static WTTooltipPairPlacement Calculate(
            Rect bounds,
            Vector2 cursor,
            Vector2 hoveredSize,
            Vector2 equippedSize,
            float offset,
            float margin,
            float gap = 8f)
        {
            float pairWidth = hoveredSize.x + gap + equippedSize.x;
            float rightSpace = bounds.xMax - margin - cursor.x - offset;
            float leftSpace = cursor.x - offset - (bounds.xMin + margin);
            // The pair goes right of the cursor unless only the left side fits. If neither side
            // fits, it takes the roomier side. Example: bounds x -400..400, margin 12, offset 18,
            // cursor.x 300, widths 200 and 200 with gap 8 give pairWidth 408, rightSpace 70 and
            // leftSpace 670, so reversed is true.
            bool reversed = leftSpace >= pairWidth && rightSpace < pairWidth;
            if (leftSpace < pairWidth && rightSpace < pairWidth)
                reversed = leftSpace > rightSpace;

            float minX = bounds.xMin + margin;
            // The Max keeps maxX from falling below minX, so a pair wider than the bounds is
            // pinned to the left margin instead of giving Clamp an inverted range.
            float maxX = Mathf.Max(minX, bounds.xMax - margin - pairWidth);
            // In the example above, the reversed x is 300 - 18 - 408 = -126.
            float x = reversed ? cursor.x - offset - pairWidth : cursor.x + offset;
            x = Mathf.Clamp(x, minX, maxX);

            float maxHeight = Mathf.Max(hoveredSize.y, equippedSize.y);
            // The default top edge is just below the cursor. If the taller panel would cross the
            // bottom margin, the pair flips above the cursor.
            float top = cursor.y - offset;
            if (top - maxHeight < bounds.yMin + margin)
                top = cursor.y + offset + maxHeight;
            float minTop = bounds.yMin + margin + maxHeight;
            float maxTop = bounds.yMax - margin;
            // When the bounds are shorter than the taller panel plus both margins, minTop exceeds
            // maxTop, so the pair is aligned to the top margin.
            top = minTop <= maxTop ? Mathf.Clamp(top, minTop, maxTop) : maxTop;

            var placement = new WTTooltipPairPlacement { reversed = reversed };
            // When reversed, the equipped panel sits on the left, so the hovered panel stays the
            // one nearest the cursor. Both panels share the same top edge.
            if (reversed)
            {
                placement.equipped = new Rect(
                    x, top - equippedSize.y, equippedSize.x, equippedSize.y);
                placement.hovered = new Rect(
                    x + equippedSize.x + gap, top - hoveredSize.y,
                    hoveredSize.x, hoveredSize.y);
            }
            else
            {
                placement.hovered = new Rect(
                    x, top - hoveredSize.y, hoveredSize.x, hoveredSize.y);
                placement.equipped = new Rect(
                    x + hoveredSize.x + gap, top - equippedSize.y,
                    equippedSize.x, equippedSize.y);
            }

            return placement;
        }
    }
}
