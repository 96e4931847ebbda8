// Stand-in for the engine: UI layout, scrolling, masks, effects and canvases, kept as plain data
// (there is no screen to lay out).
using System;
using System.Collections.Generic;
using UnityEngine.Events;
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    [RequireComponent(typeof(RectTransform))]
    public abstract class LayoutGroup : UIBehaviour
    {
        public RectOffset padding { get; set; } = new RectOffset();
        public TextAnchor childAlignment { get; set; }
    }

    public abstract class HorizontalOrVerticalLayoutGroup : LayoutGroup
    {
        public float spacing { get; set; }
        public bool childControlWidth { get; set; } = true;
        public bool childControlHeight { get; set; } = true;
        public bool childForceExpandWidth { get; set; } = true;
        public bool childForceExpandHeight { get; set; } = true;
    }

    public class HorizontalLayoutGroup : HorizontalOrVerticalLayoutGroup
    {
    }

    public class VerticalLayoutGroup : HorizontalOrVerticalLayoutGroup
    {
    }

    public class GridLayoutGroup : LayoutGroup
    {
        public enum Corner { UpperLeft, UpperRight, LowerLeft, LowerRight }
        public enum Axis { Horizontal, Vertical }
        public enum Constraint { Flexible, FixedColumnCount, FixedRowCount }

        public Vector2 cellSize { get; set; } = new Vector2(100f, 100f);
        public Vector2 spacing { get; set; }
        public Corner startCorner { get; set; }
        public Axis startAxis { get; set; }
        public Constraint constraint { get; set; }
        public int constraintCount { get; set; } = 2;
    }

    [RequireComponent(typeof(RectTransform))]
    public class LayoutElement : UIBehaviour
    {
        public bool ignoreLayout { get; set; }
        public float minWidth { get; set; } = -1f;
        public float minHeight { get; set; } = -1f;
        public float preferredWidth { get; set; } = -1f;
        public float preferredHeight { get; set; } = -1f;
        public float flexibleWidth { get; set; } = -1f;
        public float flexibleHeight { get; set; } = -1f;
    }

    [RequireComponent(typeof(RectTransform))]
    public class ContentSizeFitter : UIBehaviour
    {
        public enum FitMode { Unconstrained, MinSize, PreferredSize }

        public FitMode horizontalFit { get; set; }
        public FitMode verticalFit { get; set; }
    }

    public static class LayoutRebuilder
    {
        // Nothing is laid out without a screen; the rects keep the sizes the code gave them.
        public static void ForceRebuildLayoutImmediate(RectTransform layoutRoot)
        {
        }
    }

    public static class LayoutUtility
    {
        // A layout element's own preferred width, else a text's measured width, else the rect's width.
        public static float GetPreferredWidth(RectTransform rect)
        {
            if (rect == null) return 0f;
            LayoutElement element = rect.GetComponent<LayoutElement>();
            // Takes the first LayoutElement's preferred width as it stands; Unity takes the larger
            // of the minimum and preferred widths over all layout components, the highest
            // layoutPriority winning.
            if (element != null && element.enabled && element.preferredWidth >= 0f) return element.preferredWidth;
            Text text = rect.GetComponent<Text>();
            if (text != null)
            {
                float widest = 0f;
                TextGenerationSettings s = text.GetGenerationSettings(Vector2.zero);
                foreach (string line in text.text.Split('\n'))
                    widest = Mathf.Max(widest, new TextGenerator().GetPreferredWidth(line, s));
                return widest;
            }
            // Unity gives 0 when no component reports a width; this stub falls back to the rect's
            // own width.
            return rect.rect.width;
        }
    }

    [RequireComponent(typeof(RectTransform))]
    public class ScrollRect : UIBehaviour
    {
        public enum MovementType { Unrestricted, Elastic, Clamped }
        public enum ScrollbarVisibility { Permanent, AutoHide, AutoHideAndExpandViewport }

        public RectTransform content { get; set; }
        public RectTransform viewport { get; set; }
        public bool horizontal { get; set; } = true;
        public bool vertical { get; set; } = true;
        public bool inertia { get; set; } = true;
        public MovementType movementType { get; set; } = MovementType.Elastic;
        public float scrollSensitivity { get; set; } = 1f;
        public Scrollbar verticalScrollbar { get; set; }
        public ScrollbarVisibility verticalScrollbarVisibility { get; set; }

        float vertical01;
        public float verticalNormalizedPosition
        {
            get => vertical01;
            // Only stores the value; Unity's ScrollRect moves the content to match and reads the
            // position back from the content and viewport bounds.
            set => vertical01 = Mathf.Clamp01(value);
        }
    }

    [RequireComponent(typeof(RectTransform))]
    public class Mask : UIBehaviour
    {
        public bool showMaskGraphic { get; set; } = true;
    }

    [RequireComponent(typeof(RectTransform))]
    public class RectMask2D : UIBehaviour
    {
    }

    public abstract class BaseMeshEffect : UIBehaviour
    {
    }

    public class Shadow : BaseMeshEffect
    {
        public Color effectColor { get; set; } = new Color(0f, 0f, 0f, 0.5f);
        public Vector2 effectDistance { get; set; } = new Vector2(1f, -1f);
        public bool useGraphicAlpha { get; set; } = true;
    }

    public class Outline : Shadow
    {
    }

    [RequireComponent(typeof(Canvas))]
    public class GraphicRaycaster : BaseRaycaster
    {
    }
}

namespace UnityEngine
{
    [RequireComponent(typeof(RectTransform))]
    public class Canvas : Behaviour
    {
        RenderMode mode;
        float scale = 1f;

        public RenderMode renderMode
        {
            get => mode;
            set { mode = value; FitScreen(); }
        }
        public float scaleFactor
        {
            get => scale;
            set { scale = value; FitScreen(); }
        }
        public int sortingOrder { get; set; }
        public bool overrideSorting { get; set; }
        public Camera worldCamera { get; set; }

        // A root screen-space canvas covers the screen: centred on it, its size the screen's over the scale.
        void FitScreen()
        {
            if (mode == RenderMode.WorldSpace || scale <= 0f || !(transform is RectTransform rt)) return;
            for (Transform t = transform.parent; t != null; t = t.parent)
                if (t.GetComponent<Canvas>() != null) return;
            // A ScreenSpaceCamera canvas is placed like an overlay here; Unity, when such a canvas
            // has a world camera, sets it at the camera's plane distance, sized to the camera's
            // view.
            rt.sizeDelta = new Vector2(Screen.width, Screen.height) / scale;
            rt.localScale = Vector3.one * scale;
            rt.position = new Vector3(Screen.width * 0.5f, Screen.height * 0.5f, 0f);
        }

        void OnEnable()
        {
            FitScreen();
        }

        // The outermost canvas above this one (itself when it has none).
        public Canvas rootCanvas
        {
            get
            {
                Canvas root = this;
                for (Transform t = transform.parent; t != null; t = t.parent)
                {
                    Canvas c = t.GetComponent<Canvas>();
                    if (c != null) root = c;
                }
                return root;
            }
        }

        // A screen-space canvas covers the screen.
        public Rect pixelRect => renderMode == RenderMode.WorldSpace
            ? (transform is RectTransform rt ? rt.rect : default)
            : new Rect(0f, 0f, Screen.width, Screen.height);

        // Layout is not computed, so there is nothing to bring up to date.
        public static void ForceUpdateCanvases()
        {
        }
    }

    public class CanvasGroup : Behaviour
    {
        public float alpha { get; set; } = 1f;
        public bool interactable { get; set; } = true;
        public bool blocksRaycasts { get; set; } = true;
    }

    [Serializable]
    public class RectOffset
    {
        public int left { get; set; }
        public int right { get; set; }
        public int top { get; set; }
        public int bottom { get; set; }

        public RectOffset() { }
        public RectOffset(int left, int right, int top, int bottom)
        {
            this.left = left;
            this.right = right;
            this.top = top;
            this.bottom = bottom;
        }
    }

    public enum RenderMode { ScreenSpaceOverlay, ScreenSpaceCamera, WorldSpace }

    // Screen and canvas space are the same on the console device: an overlay rect's world position is its
    // screen position; a camera projects world-space rects.
    public static class RectTransformUtility
    {
        public static bool ScreenPointToLocalPointInRectangle(RectTransform rect, Vector2 screenPoint, Camera cam, out Vector2 localPoint)
        {
            localPoint = Vector2.zero;
            if (!ScreenPointToWorldPointInRectangle(rect, screenPoint, cam, out Vector3 world)) return false;
            localPoint = rect.InverseTransformPoint(world);
            return true;
        }

        public static bool ScreenPointToWorldPointInRectangle(RectTransform rect, Vector2 screenPoint, Camera cam, out Vector3 worldPoint)
        {
            // With no camera the point keeps z = 0 whatever plane the rect lies in; Unity casts a
            // forward ray from the screen point onto the rect's plane.
            worldPoint = screenPoint;
            if (cam == null) return true;
            Ray ray = cam.ScreenPointToRay(screenPoint);
            Plane plane = new Plane(rect.rotation * Vector3.back, rect.position);
            if (!plane.Raycast(ray, out float distance)) return false;
            worldPoint = ray.GetPoint(distance);
            return true;
        }

        public static bool RectangleContainsScreenPoint(RectTransform rect, Vector2 screenPoint, Camera cam)
        {
            return ScreenPointToLocalPointInRectangle(rect, screenPoint, cam, out Vector2 local) && rect.rect.Contains(local);
        }

        public static Vector2 WorldToScreenPoint(Camera cam, Vector3 worldPoint)
        {
            return cam == null ? (Vector2)worldPoint : (Vector2)cam.WorldToScreenPoint(worldPoint);
        }

        public static Bounds CalculateRelativeRectTransformBounds(Transform root, Transform child)
        {
            // Bounds cover only this rect's corners; Unity's version also takes in every active
            // RectTransform below it.
            RectTransform rect = child as RectTransform;
            if (rect == null) return new Bounds(root.InverseTransformPoint(child.position), Vector3.zero);
            Vector3[] corners = new Vector3[4];
            rect.GetWorldCorners(corners);
            Bounds b = new Bounds(root.InverseTransformPoint(corners[0]), Vector3.zero);
            for (int i = 1; i < 4; i++) b.Encapsulate(root.InverseTransformPoint(corners[i]));
            return b;
        }
    }
}
