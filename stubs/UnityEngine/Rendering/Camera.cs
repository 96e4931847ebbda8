// Stand-in for the engine: camera, lights, screen, cursor and global render settings as plain data.
// Cameras project by a simple pinhole model onto the console's fixed screen.
using System;
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public class Camera : Behaviour
    {
        // The first enabled camera tagged MainCamera, as the engine finds it.
        public static Camera main
        {
            get
            {
                foreach (GameObject go in GameObject.FindGameObjectsWithTag("MainCamera"))
                {
                    Camera c = go.GetComponent<Camera>();
                    if (c != null && c.isActiveAndEnabled) return c;
                }
                return null;
            }
        }

        // Only set while a camera renders; nothing renders here.
        public static Camera current => null;

        public float fieldOfView { get; set; } = 60f;
        public float aspect => (float)Screen.width / Screen.height;
        public Color backgroundColor { get; set; } = new Color(0.19f, 0.3f, 0.47f, 0f);
        public CameraClearFlags clearFlags { get; set; } = CameraClearFlags.Skybox;
        public int cullingMask { get; set; } = -1;

        // Pixels per unit at distance 1 along the view axis.
        float Focal => Screen.height * 0.5f / Mathf.Tan(fieldOfView * 0.5f * Mathf.Deg2Rad);

        public Vector3 WorldToScreenPoint(Vector3 position)
        {
            Vector3 local = transform.InverseTransformPoint(position);
            float z = Mathf.Abs(local.z) < 1e-6f ? 1e-6f : local.z;
            return new Vector3(Screen.width * 0.5f + local.x * Focal / z, Screen.height * 0.5f + local.y * Focal / z, local.z);
        }

        public Ray ScreenPointToRay(Vector3 pos)
        {
            Vector3 local = new Vector3((pos.x - Screen.width * 0.5f) / Focal, (pos.y - Screen.height * 0.5f) / Focal, 1f);
            return new Ray(transform.position, transform.TransformDirection(local));
        }
    }

    public class Light : Behaviour
    {
        public LightType type { get; set; } = LightType.Point;
        public Color color { get; set; } = Color.white;
        public float intensity { get; set; } = 1f;
        public LightShadows shadows { get; set; }
        public float shadowStrength { get; set; } = 1f;
        public float shadowBias { get; set; } = 0.05f;
    }

    // Tells which of its spheres a camera sees (in front of it and on the screen, give or take the radius).
    public class CullingGroup : IDisposable
    {
        BoundingSphere[] spheres = new BoundingSphere[0];
        int count;
        Vector3 reference;

        public Camera targetCamera { get; set; }

        public void SetBoundingSpheres(BoundingSphere[] array) => spheres = array ?? new BoundingSphere[0];
        public void SetBoundingSphereCount(int count) => this.count = Mathf.Clamp(count, 0, spheres.Length);
        public void SetDistanceReferencePoint(Vector3 point) => reference = point;

        public bool IsVisible(int index)
        {
            if (index < 0 || index >= count) return false;
            if (targetCamera == null) return false;
            BoundingSphere s = spheres[index];
            Vector3 p = targetCamera.WorldToScreenPoint(s.position);
            if (p.z < -s.radius) return false;
            // The sphere's radius in pixels at its depth widens the screen.
            float margin = p.z > 0.01f ? s.radius * Screen.height / p.z : float.MaxValue;
            return p.x >= -margin && p.x <= Screen.width + margin && p.y >= -margin && p.y <= Screen.height + margin;
        }

        public void Dispose()
        {
            spheres = new BoundingSphere[0];
            count = 0;
        }
    }

    public struct BoundingSphere
    {
        public Vector3 position;
        public float radius;

        public BoundingSphere(Vector3 pos, float rad)
        {
            position = pos;
            radius = rad;
        }
    }

    public static class RenderSettings
    {
        public static bool fog { get; set; }
        public static Color fogColor { get; set; } = new Color(0.5f, 0.5f, 0.5f, 1f);
        public static FogMode fogMode { get; set; } = FogMode.ExponentialSquared;
        public static float fogStartDistance { get; set; }
        public static float fogEndDistance { get; set; } = 300f;
        public static Material skybox { get; set; }
        public static Light sun { get; set; }
    }

    public static class QualitySettings
    {
        // One quality level: the console draws nothing.
        public static string[] names { get; } = { "Console" };
        public static int GetQualityLevel() => 0;
    }

    // The console device's screen: a fixed size, so layout maths and projections repeat exactly.
    public static class Screen
    {
        public static int width => 1920;
        public static int height => 1080;
        public static FullScreenMode fullScreenMode { get; set; } = FullScreenMode.Windowed;
    }

    public static class Cursor
    {
        public static bool visible { get; set; } = true;
        public static CursorLockMode lockState { get; set; }
    }

    public static class SystemInfo
    {
        // No graphics device: the game takes its headless paths.
        public static GraphicsDeviceType graphicsDeviceType => GraphicsDeviceType.Null;
    }

    public static class Graphics
    {
        // Nothing is drawn.
        public static void DrawMesh(Mesh mesh, Matrix4x4 matrix, Material material, int layer, Camera camera, int submeshIndex,
            MaterialPropertyBlock properties, ShadowCastingMode castShadows, bool receiveShadows)
        {
        }
    }

    // Immediate-mode GUI: the console device runs OnGUI passes for `show` (what is drawn is written down) and
    // for a `click` on a GUI button's label (that button answers true once).
    public static class GUI
    {
        // The lines drawn in the current pass; null outside a pass.
        internal static List<string> drawn;
        // The label of the button the current pass presses.
        internal static string pressed;

        public static void Box(Rect position, string text) => drawn?.Add("box: \"" + text + "\"");
        public static void Label(Rect position, string text) => drawn?.Add("\"" + text + "\"");

        public static bool Button(Rect position, string text)
        {
            drawn?.Add("button: [" + text + "]");
            if (pressed == null || text != pressed) return false;
            pressed = null;
            return true;
        }
    }

    public static class GUIUtility
    {
        public static string systemCopyBuffer { get; set; } = "";
    }

    public enum CameraClearFlags { Skybox = 1, SolidColor = 2, Depth = 3, Nothing = 4 }
    public enum LightType { Spot = 0, Directional = 1, Point = 2 }
    public enum LightShadows { None = 0, Hard = 1, Soft = 2 }
    public enum FogMode { Linear = 1, Exponential = 2, ExponentialSquared = 3 }
    public enum CursorLockMode { None = 0, Locked = 1, Confined = 2 }
    public enum FullScreenMode { ExclusiveFullScreen = 0, FullScreenWindow = 1, MaximizedWindow = 2, Windowed = 3 }
    public enum LineAlignment { View = 0, TransformZ = 1 }
    public enum LineTextureMode { Stretch = 0, Tile = 1 }
}

namespace UnityEngine.Rendering
{
    public enum GraphicsDeviceType { Null = 4 }
}
