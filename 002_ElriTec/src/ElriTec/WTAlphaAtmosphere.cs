using UnityEngine;
using UnityEngine.SceneManagement;

namespace ElriTec
{
    /// <summary>
    /// Contained Alpha-only replacement for the six-sample procedural sky.
    /// It owns a material instance while active and restores the exact prior
    /// skybox and camera-background state when play leaves the Alpha world.
    /// </summary>
    public static class WTAlphaAtmosphereSession
    {
        // Cover the normal one-main-plus-minimap setup without allocating per
        // camera. Extra cameras remain ordinary and are not changed.
        static readonly Camera[] skyCameras = new Camera[4];
        static readonly CameraClearFlags[] skyCameraFlags = new CameraClearFlags[4];
        static readonly Color[] skyCameraBackgrounds = new Color[4];
        static int skyCameraCount;

        static Material previousSkybox;
        static Material instance;
        static WTAlphaAtmospherePreset activePreset;
        static bool captured;

        static Light previousSun;
        static Light managedSun;
        static bool sunCaptured;
        static bool ownsSun;

        public static bool IsApplied => captured;
        public static bool SunIsApplied => sunCaptured;
        public static int PresentedCameraCount => skyCameraCount;
        public static Material ActiveInstance => instance;
        public static Light GameplaySun => managedSun;

        public static void Apply(WTAlphaAtmospherePreset preset,
                                 float proceduralBlend)
        {
            if (!captured)
            {
                previousSkybox = RenderSettings.skybox;
                captured = true;
            }

            Material source = Load(preset);
            if (source == null) return;

            if (instance == null || activePreset != preset)
            {
                DestroyInstance();
                instance = Object.Instantiate(source);
                instance.name = source.name + " Runtime";
                activePreset = preset;
            }

            if (preset != WTAlphaAtmospherePreset.Cloudy)
            {
                WTAlphaAtmosphere.ProceduralSky sky =
                    WTAlphaAtmosphere.Lerp(WTAlphaAtmosphere.ClearSky,
                                           WTAlphaAtmosphere.HazySky,
                                           preset == WTAlphaAtmospherePreset.Hazy ? 1f : proceduralBlend);
                WriteProcedural(instance, sky);
            }

            if (RenderSettings.skybox != instance)
                RenderSettings.skybox = instance;
        }

        public static void SetCloudRotation(float degrees)
        {
            if (instance != null && instance.HasProperty("_Rotation"))
                instance.SetFloat("_Rotation", degrees);
        }

        /// <summary>
        /// Restores only Alpha cameras that WT actually changed. If this same
        /// driver had already prepared non-Alpha cameras, those remain ordinary.
        /// </summary>
        public static void Restore()
        {
            if (captured)
            {
                RenderSettings.skybox = previousSkybox;
                DestroyInstance();
                previousSkybox = null;
                captured = false;
            }
            RestoreSun();
            RestoreCameras();
            WTGameplayView.Restore();
        }

        public static void PresentGameplayCameras()
        {
            Camera[] cameras = Object.FindObjectsByType<Camera>(FindObjectsSortMode.None);
            for (int i = 0; i < cameras.Length; i++)
            {
                Camera camera = cameras[i];
                if (camera == null) continue;

                if (IsRemembered(camera))
                {
                    camera.clearFlags = CameraClearFlags.Skybox;
                    continue;
                }

                if (WTAlphaAtmosphere.ShouldPresentSky(camera.gameObject.scene.name,
                                                       camera.CompareTag("MainCamera"),
                                                       camera.clearFlags))
                {
                    PresentCamera(camera);
                }
            }
        }

        public static void PresentCamera(Camera camera)
        {
            if (camera == null || IsRemembered(camera))
            {
                if (camera != null)
                    camera.clearFlags = CameraClearFlags.Skybox;
                return;
            }

            if (skyCameraCount >= skyCameras.Length) return;
            skyCameras[skyCameraCount] = camera;
            skyCameraFlags[skyCameraCount] = camera.clearFlags;
            skyCameraBackgrounds[skyCameraCount] = camera.backgroundColor;
            ++skyCameraCount;
            camera.clearFlags = CameraClearFlags.Skybox;
        }

        public static void RestoreCameras()
        {
            for (int i = 0; i < skyCameraCount; ++i)
            {
                Camera camera = skyCameras[i];
                if (camera != null)
                {
                    camera.clearFlags = skyCameraFlags[i];
                    camera.backgroundColor = skyCameraBackgrounds[i];
                }
                skyCameras[i] = null;
            }
            skyCameraCount = 0;
        }

        static bool IsRemembered(Camera camera)
        {
            for (int i = 0; i < skyCameraCount; ++i)
                if (skyCameras[i] == camera) return true;
            return false;
        }

        public static void EnsureGameplaySun()
        {
            if (!sunCaptured)
            {
                previousSun = RenderSettings.sun;
                sunCaptured = true;
            }

            Light regionSun = FindRegionDirectional();
            Light recordedSun = managedSun != null && ownsSun ? managedSun : FindManagedSun();

            if (regionSun != null)
            {
                if (recordedSun != null) DestroySunObject(recordedSun);
                managedSun = regionSun;
                ownsSun = false;
            }
            else
            {
                if (recordedSun == null)
                    recordedSun = CreateManagedSun();
                managedSun = recordedSun;
                ownsSun = true;
            }

            RenderSettings.sun = managedSun;
        }

        public static void RestoreSun()
        {
            if (!sunCaptured) return;

            if (ownsSun)
                DestroySunObject(managedSun);
            RenderSettings.sun = previousSun;
            managedSun = null;
            previousSun = null;
            ownsSun = false;
            sunCaptured = false;
        }

        static Light CreateManagedSun()
        {
            var go = new GameObject("WT_AlphaGameplaySun");
            go.hideFlags = HideFlags.HideAndDontSave;
            if (Application.isPlaying)
                Object.DontDestroyOnLoad(go);

            var sun = go.AddComponent<Light>();
            sun.type = LightType.Directional;
            sun.color = WTAlphaAtmosphere.SunColor;
            sun.intensity = 0.85f;
            sun.shadows = LightShadows.Hard;
            sun.shadowStrength = 0.5f;
            sun.shadowBias = 0.05f;
            go.transform.rotation = Quaternion.Euler(WTAlphaAtmosphere.SunEuler);
            return sun;
        }

        static Light FindManagedSun()
        {
            Light match = null;
            Light[] lights = Resources.FindObjectsOfTypeAll<Light>();
            for (int i = 0; i < lights.Length; ++i)
            {
                Light candidate = lights[i];
                if (candidate == null) continue;
                if (candidate.type != LightType.Directional) continue;
                if (candidate.gameObject.name != "WT_AlphaGameplaySun") continue;
                if (match == null)
                    match = candidate;
                else
                    DestroySunObject(candidate);
            }
            return match;
        }

        static Light FindRegionDirectional()
        {
            return FindDirectional(null, true);
        }

        static Light FindDirectional(string requiredName, bool alphaRegionOnly)
        {
            Light[] lights = Object.FindObjectsByType<Light>(
                FindObjectsInactive.Include, FindObjectsSortMode.None);
            for (int i = 0; i < lights.Length; ++i)
            {
                Light candidate = lights[i];
                if (candidate == null) continue;
                if (candidate.type != LightType.Directional) continue;
                if (requiredName != null &&
                    candidate.gameObject.name != requiredName) continue;
                if (alphaRegionOnly)
                {
                    if (candidate.gameObject.name == "WT_AlphaGameplaySun") continue;
                    if (!WTAlphaAtmosphere.IsAlphaRegionScene(candidate.gameObject.scene.name))
                        continue;
                }
                return candidate;
            }
            return null;
        }

        static void DestroySunObject(Light light)
        {
            if (light == null) return;
            GameObject host = light.gameObject;
            if (Application.isPlaying)
                Object.Destroy(host);
            else
                Object.DestroyImmediate(host);
        }

        public static void WriteProcedural(Material material,
            WTAlphaAtmosphere.ProceduralSky sky)
        {
            if (material == null) return;
            if (material.HasProperty("_Exposure"))
                material.SetFloat("_Exposure", sky.exposure);
            if (material.HasProperty("_AtmosphereThickness"))
                material.SetFloat("_AtmosphereThickness", sky.atmosphereThickness);
            if (material.HasProperty("_SunSize"))
                material.SetFloat("_SunSize", sky.sunSize);
            // A direct sample is not a normalized convergence percentage.  The
            // same authored sky with convergence normally maps the value through
            // pow(0.05, convergence + 1), which reproduces that sample once.
            if (material.HasProperty("_SunSizeConvergence"))
                material.SetFloat("_SunSizeConvergence", 5f);
            if (material.HasProperty("_SunDisk"))
                material.SetFloat("_SunDisk", 1f);
            if (material.HasProperty("_SkyTint"))
                material.SetColor("_SkyTint", sky.skyTint);
            if (material.HasProperty("_GroundColor"))
                material.SetColor("_GroundColor", sky.groundColor);
            material.DisableKeyword("_SUNDISK_NONE");
            material.DisableKeyword("_SUNDISK_HIGH_QUALITY");
            material.EnableKeyword("_SUNDISK_SIMPLE");
        }

        static Material Load(WTAlphaAtmospherePreset preset)
        {
            return Resources.Load<Material>(ResourceName(preset));
        }

        static string ResourceName(WTAlphaAtmospherePreset preset)
        {
            switch (preset)
            {
                case WTAlphaAtmospherePreset.Cloudy: return "Sky/WT_Sky_Cloudy";
                case WTAlphaAtmospherePreset.Hazy:   return "Sky/WT_Sky_Hazy";
                default:                             return "Sky/WT_Sky_Clear";
            }
        }

        static void DestroyInstance()
        {
            if (instance == null) return;
            if (Application.isPlaying) Object.Destroy(instance);
            else Object.DestroyImmediate(instance);
            instance = null;
        }
    }

    /// <summary>
    /// Keeps the clock and selected branch out of UI code. Editor cycling uses
    /// local Alpha time; the committed default remains deterministic clear.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class WTAlphaAtmosphereDriver : MonoBehaviour
    {
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        static void Boot()
        {
#if !UNITY_EDITOR
            if (Application.isBatchMode) return;
#endif
            if (FindAnyObjectByType<WTAlphaAtmosphereDriver>() != null) return;
            var go = new GameObject("WT_AlphaAtmosphere");
            go.hideFlags = HideFlags.HideAndDontSave;
            DontDestroyOnLoad(go);
            go.AddComponent<WTAlphaAtmosphereDriver>();
        }

        void OnDestroy()
        {
            // Scene unload or domain reload also removes this driver component.
            // The static session is the source of truth for restoration.
            WTAlphaAtmosphereSession.Restore();
        }

        void Update()
        {
            bool apply = WTAlphaAtmosphere.ShouldApply(
                WTHudBootstrap.ServerWithoutLocalClient(),
                quaviNix.Player.localPlayer != null,
                WTAlphaAtmosphere.AlphaRegionIsLoaded());

            if (!apply)
            {
                WTAlphaAtmosphereSession.Restore();
                return;
            }

            WTAlphaAtmospherePreset preset = SelectedPreset();
            float drift01 = preset == WTAlphaAtmospherePreset.Clear
                ? WTAlphaAtmosphere.Drift01(Time.unscaledTime, 480f) * 0.4f
                : 0f;
            WTAlphaAtmosphereSession.Apply(preset, drift01);
            WTAlphaAtmosphereSession.EnsureGameplaySun();
            WTAlphaAtmosphereSession.PresentGameplayCameras();
            WTGameplayView.ApplyToLoadedCameras();

            if (preset == WTAlphaAtmospherePreset.Cloudy)
                WTAlphaAtmosphereSession.SetCloudRotation(12f + Time.unscaledTime * 0.25f);
        }

        static WTAlphaAtmospherePreset SelectedPreset()
        {
#if UNITY_EDITOR
            return WTDevWeatherSettings.Preset;
#else
            return WTAlphaAtmospherePreset.Clear;
#endif
        }
    }
}
