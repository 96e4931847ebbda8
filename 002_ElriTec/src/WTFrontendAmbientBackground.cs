/*
 * Replaces two legacy scene renderers with a quad parented to the preview camera that shows a
 * static texture. The texture and the pulse and flicker shader values depend on whether the login
 * panel is active. Awake clones the assigned material, builds the quad, hides the legacy renderers
 * after recording their enabled state, and sizes the quad. LateUpdate re-picks the artwork every
 * frame but resizes only when the texture or screen size changes. OnDestroy restores the legacy
 * renderers and destroys the quad and the material clone.
 */
using UnityEngine;

public sealed class WTFrontendAmbientBackground : MonoBehaviour
{
    [Header("Scene References")]
    [SerializeField] private Camera previewCamera = null;
    [SerializeField] private Renderer legacyBackdropRenderer = null;
    [SerializeField] private Renderer legacyFloorRenderer = null;
    [SerializeField] private GameObject loginPanel = null;
    [SerializeField] private GameObject characterSelectionPanel = null;

    [Header("Static Artwork")]
    [SerializeField] private Texture2D loginArtwork = null;
    [SerializeField] private Texture2D characterSelectionArtwork = null;
    [SerializeField] private Material ambientArtworkMaterial = null;

    [SerializeField] [Min(1f)] private float cameraDistance = 10f;

    [Header("Login Ambient")]
    [SerializeField] [Range(0.1f, 4f)] private float loginPulseSpeed = Mathf.PI * 0.5f;
    [SerializeField] [Range(0f, 3f)] private float loginPulseStrength = 1.25f;
    [SerializeField] [Range(0.5f, 12f)] private float loginFlickerSpeed = 5f;
    [SerializeField] [Range(0f, 1f)] private float loginFlickerStrength;

    [Header("Character Select Ambient")]
    [SerializeField] [Range(0.1f, 1.5f)] private float characterSelectPulseSpeed = 0.45f;
    [SerializeField] [Range(0f, 0.2f)] private float characterSelectPulseStrength = 0.025f;
    [SerializeField] [Range(0.5f, 6f)] private float characterSelectFlickerSpeed = 2f;
    [SerializeField] [Range(0f, 0.08f)] private float characterSelectFlickerStrength = 0.006f;

    /// <summary>
    /// Stays null when Awake returns early, and LateUpdate then does nothing.
    /// </summary>
    private GameObject artworkPlane;
    private Material runtimeMaterial;
    private Texture2D currentArtwork;
    private static readonly int PulseSpeedId = Shader.PropertyToID("_PulseSpeed");
    private static readonly int PulseStrengthId = Shader.PropertyToID("_PulseStrength");
    private static readonly int FlickerSpeedId = Shader.PropertyToID("_FlickerSpeed");
    private static readonly int FlickerStrengthId = Shader.PropertyToID("_FlickerStrength");
    private int lastScreenWidth;
    private int lastScreenHeight;
    /// <summary>
    /// Saved in Awake so that OnDestroy can put each legacy renderer back as it was.
    /// </summary>
    private bool legacyBackdropWasEnabled;
    private bool legacyFloorWasEnabled;

    private void Awake()
    {
        // Nothing is built outside play mode or when the camera or material is missing.
        if (!Application.isPlaying || previewCamera == null || ambientArtworkMaterial == null)
        {
            return;
        }

        // A copy is made so that the per-frame SetTexture and SetFloat calls change only this
        // instance, not the shared material asset.
        runtimeMaterial = new Material(ambientArtworkMaterial)
        {
            name = "WT Frontend Ambient Background (Runtime)"
        };

        artworkPlane = GameObject.CreatePrimitive(PrimitiveType.Quad);
        artworkPlane.name = "WT Static Frontend Artwork";
        // The quad takes the camera's layer, so a culling mask that shows that layer also shows
        // the quad.
        artworkPlane.layer = previewCamera.gameObject.layer;
        // Passing false keeps the local transform, so the quad sits cameraDistance straight ahead
        // of the camera and moves with it.
        artworkPlane.transform.SetParent(previewCamera.transform, false);
        artworkPlane.transform.localPosition = new Vector3(0f, 0f, cameraDistance);
        artworkPlane.transform.localRotation = Quaternion.identity;

        // The primitive comes with a collider, which is removed so the quad takes no part in
        // physics or raycasts.
        Collider collider = artworkPlane.GetComponent<Collider>();
        if (collider != null)
        {
            Destroy(collider);
        }

        MeshRenderer renderer = artworkPlane.GetComponent<MeshRenderer>();
        renderer.sharedMaterial = runtimeMaterial;
        renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        renderer.receiveShadows = false;
        renderer.lightProbeUsage = UnityEngine.Rendering.LightProbeUsage.Off;
        renderer.reflectionProbeUsage = UnityEngine.Rendering.ReflectionProbeUsage.Off;

        if (legacyBackdropRenderer != null)
        {
            legacyBackdropWasEnabled = legacyBackdropRenderer.enabled;
            legacyBackdropRenderer.enabled = false;
        }

        if (legacyFloorRenderer != null)
        {
            legacyFloorWasEnabled = legacyFloorRenderer.enabled;
            legacyFloorRenderer.enabled = false;
        }

        // The artwork must be chosen first because UpdatePlaneSize reads currentArtwork to get the
        // aspect ratio.
        RefreshArtwork();
        UpdatePlaneSize();
        WTFrontendPresentation.Ensure(gameObject);
    }

    private void LateUpdate()
    {
        if (artworkPlane == null)
        {
            return;
        }

        // The previous texture is kept so that a change of texture can trigger a resize.
        Texture2D previousArtwork = currentArtwork;
        RefreshArtwork();

        if (currentArtwork != previousArtwork
            || Screen.width != lastScreenWidth
            || Screen.height != lastScreenHeight)
        {
            UpdatePlaneSize();
        }
    }

    private void OnDestroy()
    {
        if (legacyBackdropRenderer != null)
        {
            legacyBackdropRenderer.enabled = legacyBackdropWasEnabled;
        }

        if (legacyFloorRenderer != null)
        {
            legacyFloorRenderer.enabled = legacyFloorWasEnabled;
        }

        if (artworkPlane != null)
        {
            Destroy(artworkPlane);
        }

        if (runtimeMaterial != null)
        {
            Destroy(runtimeMaterial);
        }
    }

    private void RefreshArtwork()
    {
        bool loginVisible = loginPanel != null && loginPanel.activeInHierarchy;
        Texture2D targetArtwork = loginVisible ? loginArtwork : characterSelectionArtwork;
        if (targetArtwork == null)
        {
            // Falls back to whichever texture is assigned, login first. If neither is assigned,
            // the target stays null.
            targetArtwork = loginArtwork != null ? loginArtwork : characterSelectionArtwork;
        }

        if (runtimeMaterial == null)
        {
            return;
        }

        // A null target leaves the last texture on the material. The texture is only set again
        // when it changes.
        if (targetArtwork != null && targetArtwork != currentArtwork)
        {
            runtimeMaterial.SetTexture("_BaseMap", targetArtwork);
            currentArtwork = targetArtwork;
        }

        // The float values are written on every call, so inspector edits take effect during play.
        if (loginVisible)
        {
            runtimeMaterial.SetFloat(PulseSpeedId, loginPulseSpeed);
            runtimeMaterial.SetFloat(PulseStrengthId, loginPulseStrength);
            runtimeMaterial.SetFloat(FlickerSpeedId, loginFlickerSpeed);
            runtimeMaterial.SetFloat(FlickerStrengthId, loginFlickerStrength);
        }
        else
        {
            runtimeMaterial.SetFloat(PulseSpeedId, characterSelectPulseSpeed);
            runtimeMaterial.SetFloat(PulseStrengthId, characterSelectPulseStrength);
            runtimeMaterial.SetFloat(FlickerSpeedId, characterSelectFlickerSpeed);
            runtimeMaterial.SetFloat(FlickerStrengthId, characterSelectFlickerStrength);
        }
    }

    private void UpdatePlaneSize()
    {
        if (previewCamera == null || artworkPlane == null)
        {
            return;
        }

        // A 1920x1080 texture gives 1.778. With no texture the aspect is taken as square.
        float artAspect = currentArtwork != null
            ? (float)currentArtwork.width / currentArtwork.height
            : 1f;

        // This is the height of the view at the quad's distance. For cameraDistance 10 and a 60°
        // field of view, 2*10*tan(30°) = 11.547. At a 16:9 aspect the width is 20.53.
        float verticalFieldSize = 2f * cameraDistance * Mathf.Tan(previewCamera.fieldOfView * 0.5f * Mathf.Deg2Rad);
        float horizontalFieldSize = verticalFieldSize * previewCamera.aspect;
        // Without the login panel the art covers the whole view and the overflow is cropped. With
        // the login panel the whole image is fitted inside the view.
        bool coverScreen = (loginPanel == null || !loginPanel.activeInHierarchy);

        float planeWidth;
        float planeHeight;
        // Here the screen is wider than the art. At camera aspect 2.0 and art aspect 1.778, cover
        // gives width 23.09 and height 12.99, overflowing vertically. Fit gives height 11.547 and
        // width 20.53, leaving gaps at the sides.
        if (previewCamera.aspect > artAspect)
        {
            if (coverScreen)
            {
                planeWidth = horizontalFieldSize;
                planeHeight = planeWidth / artAspect;
            }
            else
            {
                planeHeight = verticalFieldSize;
                planeWidth = planeHeight * artAspect;
            }
        }
        else
        {
            if (coverScreen)
            {
                planeHeight = verticalFieldSize;
                planeWidth = planeHeight * artAspect;
            }
            else
            {
                planeWidth = horizontalFieldSize;
                planeHeight = planeWidth / artAspect;
            }
        }

        // The built-in quad is one unit on each side, so the scale gives its size directly.
        artworkPlane.transform.localScale = new Vector3(planeWidth, planeHeight, 1f);
        // The screen size is recorded so that LateUpdate can detect a resize.
        lastScreenWidth = Screen.width;
        lastScreenHeight = Screen.height;
    }
}
