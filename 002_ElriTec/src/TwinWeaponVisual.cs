/*
 * Gives a weapon held in the right-hand socket a cloned copy in the left-hand socket. On enable it
 * waits one frame, then polls up to 20 frames for both sockets under the transform root before
 * cloning itself. Disabling stops the poll and destroys the clone. The static spawnDepth counter
 * marks the cloning window, so OnEnable and OnDisable calls raised by Instantiate are ignored.
 * Every TwinWeaponVisual copied into the clone is destroyed, so clones never spawn clones. Names
 * containing Dagger or Claw, or a PairedClawPresentation component, opt out entirely.
 */
using System;
using System.Collections;
using UnityEngine;
using quaviNix;

public class TwinWeaponVisual : MonoBehaviour, ITwinOffHandVisual
{
    [Header("Socket Names")]
    [SerializeField] private string mainHandSocketName = "WeaponSocket_R";
    [SerializeField] private string offHandSocketName = "WeaponSocket_L";

    [Header("Off-Hand Mirror")]
    [SerializeField] private bool mirrorOffHandScaleX = true;
    [SerializeField] private Vector3 offHandLocalPosition = Vector3.zero;
    [SerializeField] private Vector3 offHandExtraEuler = Vector3.zero;
    [SerializeField] private Vector3 offHandVisualLocalScale = Vector3.one;
    [Header("Explicit Off-Hand Visual")]
    [Tooltip("When enabled, the cloned Visual uses these exact local values instead of a mirrored copy of the main hand.")]
    [SerializeField] private bool useExplicitOffHandVisual;
    [SerializeField] private Vector3 offHandVisualLocalPosition;
    [SerializeField] private Vector3 offHandVisualLocalEuler;

    /// <summary>
    /// Shared by every instance. It is non-zero while any SpawnOffHand is inside its try block.
    /// </summary>
    private static int spawnDepth;
    private GameObject offHandInstance;
    private Coroutine spawnRoutine;

    public GameObject OffHandInstance => offHandInstance;
    public bool IsSpawning => spawnRoutine != null;
    public Transform OffHandRoot => offHandInstance != null ? offHandInstance.transform : null;
    /// <summary>
    /// Looks only for a direct child named Visual. It is null when there is no clone or no such
    /// child.
    /// </summary>
    public Transform OffHandVisualTransform =>
        offHandInstance != null ? offHandInstance.transform.Find("Visual") : null;
    public bool HasExplicitOffHandVisual => useExplicitOffHandVisual;
    public Vector3 ExplicitOffHandLocalPosition => offHandVisualLocalPosition;
    public Vector3 ExplicitOffHandLocalEuler => offHandVisualLocalEuler;
    public Vector3 ExplicitOffHandLocalScale => offHandVisualLocalScale;


    /// <summary>
    /// Switches to explicit mode, which takes precedence over mirroring in SpawnOffHand. An
    /// existing clone is not touched, so the values apply on the next spawn.
    /// </summary>
    public void SetExplicitOffHandVisual(
        Vector3 localPosition,
        Vector3 localEuler,
        Vector3 localScale)
    {
        useExplicitOffHandVisual = true;
        mirrorOffHandScaleX = false;
        offHandVisualLocalPosition = localPosition;
        offHandVisualLocalEuler = localEuler;
        // A zero scale is treated as unset and replaced by Vector3.one, so the visual is not
        // scaled to nothing.
        offHandVisualLocalScale = localScale == Vector3.zero
            ? Vector3.one
            : localScale;
    }

    public void SpawnOffHandForFitting()
    {
        if (IsDaggerPresentation() || IsClawPresentation())
            return;

        // Searches the whole character hierarchy and spawns only when this weapon sits on or under
        // the main-hand socket.
        Transform offHandSocket = FindChildRecursive(transform.root, offHandSocketName);
        if (offHandSocket != null && IsAttachedToMainHandSocket())
            SpawnOffHand(gameObject, offHandSocket);
    }

    /// <summary>
    /// The caller chooses the socket, so the main-hand attachment check is skipped.
    /// </summary>
    public void SpawnOffHandForFitting(Transform socket)
    {
        if (IsDaggerPresentation() || IsClawPresentation() || socket == null)
            return;

        SpawnOffHand(gameObject, socket);
    }

    private void OnEnable()
    {
        if (!ShouldSpawnOffHand())
            return;

        // The handle also backs IsSpawning and lets CleanupOffHand stop the poll.
        spawnRoutine = StartCoroutine(SpawnOffHandWhenReady());
    }

    private void OnDisable()
    {
        if (spawnDepth > 0)
            return; // Ignore disables caused by prefab cloning.

        CleanupOffHand();
    }

    private bool ShouldSpawnOffHand()
    {
        if (IsDaggerPresentation())
            return false; // Daggers intentionally have a single instrument half.

        if (IsClawPresentation())
            return false; // Claw pairs are supplied by PairedClawPresentation.

        if (spawnDepth > 0)
            return false; // Ignore enables caused by prefab cloning.

        // Catches the suffix SpawnOffHand gives its clones, as a further guard alongside component
        // stripping.
        if (name.EndsWith("_OffHand", StringComparison.Ordinal))
            return false; // Never spawn an offhand from an existing offhand.

        return true;
    }

    private IEnumerator SpawnOffHandWhenReady()
    {
        // Let the character appearance assign sockets after this component enables.
        yield return null;

        // Sockets get about 20 frames to appear. If they never do, the routine ends without a
        // clone.
        for (int attempt = 0; attempt < 20; attempt++)
        {
            if (!ShouldSpawnOffHand())
            {
                spawnRoutine = null;
                yield break;
            }

            Transform offHandSocket = FindChildRecursive(transform.root, offHandSocketName);
            if (transform.parent != null && offHandSocket != null && IsAttachedToMainHandSocket())
            {
                SpawnOffHand(gameObject, offHandSocket);
                spawnRoutine = null;
                yield break;
            }

            yield return null;
        }

        spawnRoutine = null;
    }

    private void SpawnOffHand(GameObject template, Transform socket)
    {
        if (template == null || socket == null)
            return;

        if (IsDaggerPresentation() || IsClawPresentation())
            return;

        if (spawnDepth > 0)
            return;

        // Raised before Instantiate so the clone's callbacks see a non-zero depth. The finally
        // block restores it even if cloning throws.
        spawnDepth++;
        try
        {
            if (offHandInstance != null)
                DestroyOffHand(offHandInstance);

            bool templateWasActive = template.activeSelf;
            // With the template inactive, the clone is created inactive, so its copied scripts
            // cannot run OnEnable before StripTwinWeaponVisuals removes them. The template's own
            // state is restored straight after.
            template.SetActive(false);
            offHandInstance = Instantiate(template, socket, false);
            template.SetActive(templateWasActive);
            StripTwinWeaponVisuals(offHandInstance);

            // Example: "Sword(Clone)" becomes "Sword_OffHand", which ShouldSpawnOffHand then
            // recognizes.
            offHandInstance.name = CleanBaseName(name) + "_OffHand";
            offHandInstance.transform.localPosition = offHandLocalPosition;
            offHandInstance.transform.localRotation = template.transform.localRotation * Quaternion.Euler(offHandExtraEuler);
            // Scale and rotation follow the main hand, but position comes from
            // offHandLocalPosition.
            offHandInstance.transform.localScale = template.transform.localScale;

            Transform offHandVisual = offHandInstance.transform.Find("Visual");
            if (offHandVisual == null)
                offHandVisual = offHandInstance.transform;

            if (useExplicitOffHandVisual)
            {
                offHandVisual.localPosition = offHandVisualLocalPosition;
                offHandVisual.localEulerAngles = offHandVisualLocalEuler;
                offHandVisual.localScale = offHandVisualLocalScale;
            }
            else if (mirrorOffHandScaleX)
            {
                Vector3 offHandScale = offHandVisual.localScale;
                // Forces a negative X: 2 and -2 both become -2, and a zero X becomes -1.
                offHandScale.x = -Mathf.Abs(offHandScale.x == 0 ? 1f : offHandScale.x);
                offHandVisual.localScale = offHandScale;
            }

            offHandInstance.SetActive(true);
        }
        finally
        {
            spawnDepth--;
        }
    }

    private static void StripTwinWeaponVisuals(GameObject clone)
    {
        if (clone == null) return;
        // DESTROY IMMEDIATELY, not just disable. The off-hand clone is
        // Instantiated from inside OnEnable on a component that is already
        // in its active enable pass — with `enabled = false` that clone is
        // then activated either in this same OnEnable or in the very next
        // enable pass, and every cloned TwinWeaponVisual comes up armed,
        // spawns its own offhand clone one frame later... the runaway
        // weapon-in-weapon loop. `enabled = false` does not reliably stick
        // when the owning activation happens after our mutation, so
        // DestroyImmediate is the only guarantee; the prefab's own script
        // instance is never touched.
        foreach (TwinWeaponVisual twinWeapon in clone.GetComponentsInChildren<TwinWeaponVisual>(true))
        {
            if (twinWeapon == null) continue;
            twinWeapon.enabled = false;
            UnityEngine.Object.DestroyImmediate(twinWeapon);
        }
    }

    private bool IsAttachedToMainHandSocket()
    {
        Transform mainHandSocket = FindChildRecursive(transform.root, mainHandSocketName);
        // True when this object is the socket itself or any descendant of it.
        return mainHandSocket != null && (transform == mainHandSocket || transform.IsChildOf(mainHandSocket));
    }

    private void CleanupOffHand()
    {
        if (spawnRoutine != null)
        {
            StopCoroutine(spawnRoutine);
            spawnRoutine = null;
        }

        if (offHandInstance != null)
        {
            DestroyOffHand(offHandInstance);
            offHandInstance = null;
        }
    }

    private bool IsDaggerPresentation()
    {
        // Example: "Steel Dagger (Clone)" matches case-insensitively, so no clone is spawned.
        return CleanBaseName(name).IndexOf("Dagger", StringComparison.OrdinalIgnoreCase) >= 0;
    }

    private bool IsClawPresentation()
    {
        // The visible claw itself must never receive this mirror guard.
        // The paired presentation/runtime logic is the sole source of the
        // left-hand clone and its nail visual.
        return GetComponent<PairedClawPresentation>() != null
            || CleanBaseName(name).IndexOf("Claw", StringComparison.OrdinalIgnoreCase) >= 0;
    }

    private static string CleanBaseName(string objectName)
    {
        if (string.IsNullOrEmpty(objectName))
            return "Weapon";

        // Removes only the first "(Clone)" and then trims spaces. Null or empty names become
        // "Weapon".
        int cloneIndex = objectName.IndexOf("(Clone)", StringComparison.Ordinal);
        if (cloneIndex >= 0)
            objectName = objectName.Remove(cloneIndex, "(Clone)".Length);

        return objectName.Trim();
    }

    private static void DestroyOffHand(GameObject instance)
    {
        if (instance == null)
            return;

        // Immediate destruction means the old clone is gone before SpawnOffHand instantiates its
        // replacement.
        UnityEngine.Object.DestroyImmediate(instance);
    }

    /// <summary>
    /// Depth-first search that returns the first exact name match, checking each child before
    /// descending into it.
    /// </summary>
    private static Transform FindChildRecursive(Transform parent, string childName)
    {
        if (parent == null)
            return null;

        foreach (Transform child in parent)
        {
            if (child.name == childName)
                return child;

            Transform found = FindChildRecursive(child, childName);
            if (found != null)
                return found;
        }

        return null;
    }
}
