// Stand-in for the engine: UI graphics (Graphic, Text, Image, RawImage) kept as plain state; nothing is drawn.
using System;
using System.Collections.Generic;
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    [RequireComponent(typeof(RectTransform))]
    public abstract class Graphic : UIBehaviour
    {
        public virtual Color color { get; set; } = Color.white;
        public virtual bool raycastTarget { get; set; } = true;
        public virtual Material material { get; set; }
        public RectTransform rectTransform => transform as RectTransform;

        /// <summary>
        /// Returns the rect unchanged; Unity's Graphic snaps it to whole pixels when its canvas is
        /// pixel perfect.
        /// </summary>
        public Rect GetPixelAdjustedRect() => rectTransform != null ? rectTransform.rect : default;

        // The engine fills the mesh when it draws; the stand-in draws nothing, so this only runs when
        // a caller asks for the vertices.
        protected virtual void OnPopulateMesh(VertexHelper vh)
        {
            // Leaves the helper empty, where Unity's Graphic adds a quad of four vertices and two
            // triangles over the pixel-adjusted rect in the graphic's color.
            vh.Clear();
        }
    }

    public abstract class MaskableGraphic : Graphic
    {
    }

    public class Text : MaskableGraphic
    {
        public virtual string text { get; set; } = "";
        public Font font { get; set; }
        public int fontSize { get; set; } = 14;
        public FontStyle fontStyle { get; set; }
        public TextAnchor alignment { get; set; }
        public float lineSpacing { get; set; } = 1f;
        public bool supportRichText { get; set; } = true;
        public HorizontalWrapMode horizontalOverflow { get; set; }
        public VerticalWrapMode verticalOverflow { get; set; }
        public bool resizeTextForBestFit { get; set; }
        public int resizeTextMinSize { get; set; } = 10;
        public int resizeTextMaxSize { get; set; } = 40;
        /// <summary>
        /// Fixed at 1 in this stub; Unity's Text derives it from its canvas's scale factor.
        /// </summary>
        public float pixelsPerUnit => 1f;

        // No font rendering: a line is fontSize * lineSpacing high and text wraps at the rect's width.
        public float preferredHeight
        {
            get
            {
                TextGenerationSettings s = GetGenerationSettings(rectTransform != null ? rectTransform.rect.size : Vector2.zero);
                return TextGenerator.Lines(text, s) * fontSize * lineSpacing;
            }
        }

        public TextGenerationSettings GetGenerationSettings(Vector2 extents)
        {
            return new TextGenerationSettings
            {
                font = font,
                fontSize = fontSize,
                fontStyle = fontStyle,
                lineSpacing = lineSpacing,
                richText = supportRichText,
                generationExtents = extents,
                horizontalOverflow = horizontalOverflow,
                verticalOverflow = verticalOverflow
            };
        }
    }

    public class Image : MaskableGraphic
    {
        public enum Type { Simple, Sliced, Tiled, Filled }
        public enum FillMethod { Horizontal, Vertical, Radial90, Radial180, Radial360 }
        public enum OriginHorizontal { Left, Right }

        public Sprite sprite { get; set; }
        public Type type { get; set; }
        public FillMethod fillMethod { get; set; } = FillMethod.Radial360;
        public int fillOrigin { get; set; }
        public bool fillCenter { get; set; } = true;
        public bool preserveAspect { get; set; }
        public float pixelsPerUnitMultiplier { get; set; } = 1f;

        float fill = 1f;
        public float fillAmount
        {
            get => fill;
            set => fill = Mathf.Clamp01(value);
        }
    }

    public class RawImage : MaskableGraphic
    {
        public Texture texture { get; set; }
        public Rect uvRect { get; set; } = new Rect(0f, 0f, 1f, 1f);
    }

    // The vertices a graphic would draw, kept as lists.
    public class VertexHelper
    {
        readonly List<UIVertex> vertices = new List<UIVertex>();
        readonly List<int> indices = new List<int>();

        public int currentVertCount => vertices.Count;

        public void Clear()
        {
            vertices.Clear();
            indices.Clear();
        }

        public void AddVert(UIVertex v) => vertices.Add(v);

        public void AddTriangle(int idx0, int idx1, int idx2)
        {
            indices.Add(idx0);
            indices.Add(idx1);
            indices.Add(idx2);
        }
    }
}

namespace UnityEngine
{
    public class Font : Object
    {
    }

    public class CanvasRenderer : Component
    {
    }

    /// <summary>
    /// Holds only a position and a color, where Unity's UIVertex also carries a normal, a tangent
    /// and texture coordinates, which Unity's simpleVert sets too.
    /// </summary>
    public struct UIVertex
    {
        public Vector3 position;
        public Color32 color;

        public static UIVertex simpleVert => new UIVertex { position = Vector3.zero, color = new Color32(255, 255, 255, 255) };
    }

    public struct TextGenerationSettings
    {
        public Font font;
        public int fontSize;
        public FontStyle fontStyle;
        public float lineSpacing;
        public bool richText;
        public Vector2 generationExtents;
        public HorizontalWrapMode horizontalOverflow;
        public VerticalWrapMode verticalOverflow;
    }

    // Text measure without fonts: every character is half the font size wide.
    public class TextGenerator
    {
        public float GetPreferredWidth(string str, TextGenerationSettings settings)
        {
            return (str ?? "").Length * settings.fontSize * 0.5f;
        }

        internal static int Lines(string str, TextGenerationSettings settings)
        {
            if (string.IsNullOrEmpty(str)) return 0;
            int lines = 0;
            float charWidth = settings.fontSize * 0.5f;
            foreach (string line in str.Split('\n'))
            {
                float width = line.Length * charWidth;
                if (settings.horizontalOverflow == HorizontalWrapMode.Wrap && settings.generationExtents.x > 0f && width > 0f)
                    lines += Mathf.CeilToInt(width / settings.generationExtents.x);
                else
                    lines++;
            }
            return Mathf.Max(1, lines);
        }
    }

    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }
    public enum FontStyle { Normal, Bold, Italic, BoldAndItalic }
    public enum HorizontalWrapMode { Wrap, Overflow }
    public enum VerticalWrapMode { Truncate, Overflow }
}
