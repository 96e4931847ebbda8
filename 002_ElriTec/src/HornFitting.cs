using System;
using UnityEngine;

/// <summary>
/// Horn fitting registry: per gender, one transform pose per horn design and
/// layout. An unset design reads as the identity pose.
/// </summary>
[CreateAssetMenu(menuName = "Wandering Tales/Horn Fitting",
    fileName = "HornFitting")]
public sealed class HornFittingAsset : ScriptableObject
{
    /// <summary>
    /// A null gender entry is created and stored on the asset. Ensure then sizes its arrays and
    /// seeds its sockets.
    /// </summary>
    public GenderHornFit ForGender(bool femaleBody)
    {
        GenderHornFit fit = femaleBody ? female : male;
        if (fit == null)
        {
            fit = new GenderHornFit();
            if (femaleBody)
            {
                female = fit;
            }
            else
            {
                male = fit;
            }
        }
        fit.Ensure();
        return fit;
    }
    /// <summary>
    /// Design indices run from 0 to 6. Attach clamps styles into this range, and EnsurePoses sizes
    /// every layout array to it.
    /// </summary>
    public const int DesignCount = 7;
    public const string ResourcePath = "Characters/Demonkin/HornFitting";

    public GenderHornFit male = new GenderHornFit();
    public GenderHornFit female = new GenderHornFit();

    public GenderHornFit Copy(bool femaleBody)
    {
        // Pose arrays are cloned and poses are structs, so edits to the copy do not reach the
        // asset.
        return ForGender(femaleBody).Clone();
    }
}

/// <summary>
/// A horn pose. Socket poses carry identity scale; horn poses carry their
/// own scale.
/// </summary>
[Serializable]
public struct HornPose
{
    public Vector3 position;
    public Vector3 euler;
    public Vector3 scale;

    public static HornPose Identity
    {
        // Zero position and rotation with unit scale; the unit scale keeps it from reading as
        // unset.
        get { return new HornPose { scale = Vector3.one }; }
    }

    public bool IsUnset
    {
        get { return scale == Vector3.zero; }
    }

    public void ApplySocket(Transform socket)
    {
        socket.localPosition = position;
        socket.localRotation = Quaternion.Euler(euler);
        // Sockets always get unit scale, so a stored socket scale has no effect.
        socket.localScale = Vector3.one;
    }

    public void ApplyHorn(Transform horn)
    {
        horn.localPosition = position;
        horn.localRotation = Quaternion.Euler(euler);
        horn.localScale = IsUnset ? Vector3.one : scale;
    }

    public static HornPose FromSocket(Transform socket)
    {
        return new HornPose
        {
            position = socket.localPosition,
            euler = socket.localEulerAngles,
            scale = Vector3.one
        };
    }

    public static HornPose FromHorn(Transform horn)
    {
        return new HornPose
        {
            position = horn.localPosition,
            euler = horn.localEulerAngles,
            scale = horn.localScale
        };
    }
}

/// <summary>
/// One gender's tuning state: the three head-local socket poses and the
/// designs for each layout.
/// </summary>
[Serializable]
public sealed class GenderHornFit
{
    public bool socketsSeeded;
    public int socketSeedVersion;
    public HornPose socketLeft;
    public HornPose socketCentre;
    public HornPose socketRight;

    public HornPose[] left = new HornPose[HornFittingAsset.DesignCount];
    public HornPose[] right = new HornPose[HornFittingAsset.DesignCount];
    public HornPose[] centre = new HornPose[HornFittingAsset.DesignCount];

    public void Ensure()
    {
        left = EnsurePoses(left);
        right = EnsurePoses(right);
        centre = EnsurePoses(centre);
        // Default sockets are seeded only when all three are unset; a partly set group is left
        // unchanged.
        if (socketLeft.IsUnset && socketCentre.IsUnset && socketRight.IsUnset)
        {
            // Default socket positions when none are set.
            socketLeft = new HornPose { position = new Vector3(-0.040f, 0.120f, 0.060f), scale = Vector3.one };
            socketCentre = new HornPose { position = new Vector3(0f, 0.130f, 0.070f), scale = Vector3.one };
            socketRight = new HornPose { position = new Vector3(0.040f, 0.120f, 0.060f), scale = Vector3.one };
        }
    }

    public GenderHornFit Clone()
    {
        // Ensure first, so the arrays being cloned exist and have DesignCount entries.
        Ensure();
        return new GenderHornFit
        {
            socketsSeeded = socketsSeeded,
            socketSeedVersion = socketSeedVersion,
            socketLeft = socketLeft,
            socketCentre = socketCentre,
            socketRight = socketRight,
            left = (HornPose[])left.Clone(),
            right = (HornPose[])right.Clone(),
            centre = (HornPose[])centre.Clone()
        };
    }

    private static HornPose[] EnsurePoses(HornPose[] source)
    {
        // Always returns a new array of DesignCount entries. It truncates longer sources and fills
        // missing or unset entries with Identity.
        HornPose[] result = new HornPose[HornFittingAsset.DesignCount];
        for (int i = 0; i < result.Length; i++)
        {
            result[i] = source != null && i < source.Length && !source[i].IsUnset
                ? source[i] : HornPose.Identity;
        }
        return result;
    }
}

/// <summary>
/// Runtime access to the horn fittings: lazy asset loading plus the socket
/// construction and attach step.
/// </summary>
public static class HornFittingLibrary
{
    public const string SocketLeft = "HornSocket_L";
    public const string SocketCentre = "HornSocket_C";
    public const string SocketRight = "HornSocket_R";

    private static HornFittingAsset asset;

    public static HornFittingAsset Asset
    {
        get
        {
            if (asset == null)
            {
                asset = Resources.Load<HornFittingAsset>(HornFittingAsset.ResourcePath);
            }
            return asset;
        }
    }

    public static void ClearCachedAsset()
    {
        asset = null;
    }

    /// <summary>
    /// Ensures a named socket transform under the head bone and applies the
    /// socket pose to it (unit scale). Horns are spawned in the socket's
    /// local frame.
    /// </summary>
    public static Transform EnsureSocket(Transform head, string socketName, HornPose pose)
    {
        // Find checks direct children by name, so a second call reuses the socket and only applies
        // the pose again.
        Transform socket = head.Find(socketName);
        if (socket == null)
        {
            var socketObject = new GameObject(socketName);
            socket = socketObject.transform;
            socket.SetParent(head, false);
        }
        pose.ApplySocket(socket);
        return socket;
    }

    /// <summary>
    /// Spawns the horn(s) under the sockets for the chosen layout
    /// (1=left only, 2=right only, 3=centre, anything else=both), appending
    /// every spawned object to the spawned list.
    /// </summary>
    public static void Attach(Transform head, GenderHornFit gender, int style, int layout,
        DemonkinHornFit prefab, System.Collections.Generic.List<GameObject> spawned)
    {
        if (head == null || gender == null || prefab == null)
        {
            return;
        }
        // All three sockets are created and posed whatever the layout is.
        gender.Ensure();
        style = Mathf.Clamp(style, 0, HornFittingAsset.DesignCount - 1);
        // Ensure has to run before indexing the pose arrays, and spawned must not be null.
        Transform left = EnsureSocket(head, SocketLeft, gender.socketLeft);
        Transform centre = EnsureSocket(head, SocketCentre, gender.socketCentre);
        Transform right = EnsureSocket(head, SocketRight, gender.socketRight);
        if (layout == 3)
        {
            spawned.Add(Spawn(prefab, centre, gender.centre[style]));
            return;
        }
        if (layout == 1)
        {
            spawned.Add(Spawn(prefab, left, gender.left[style]));
            return;
        }
        if (layout == 2)
        {
            spawned.Add(Spawn(prefab, right, gender.right[style]));
            return;
        }
        // Every other layout value, including 0, spawns a pair. Spawned objects are appended,
        // never cleared, so their removal is the caller's job.
        spawned.Add(Spawn(prefab, left, gender.left[style]));
        spawned.Add(Spawn(prefab, right, gender.right[style]));
    }

    /// <summary>
    /// Derives the right horn pose from the tuned left one: mirrors position
    /// and the forward/up axes across the head's YZ plane, then re-expresses
    /// the result against the right socket; scale magnitude copies across
    /// unsigned.
    /// </summary>
    public static HornPose MirrorLeftToRight(Transform head, Transform leftSocket,
        HornPose leftPose, Transform rightSocket)
    {
        // The mirror works in world space via the head, so the two sockets may have different
        // poses.
        Vector3 world = leftSocket.TransformPoint(leftPose.position);
        Quaternion worldRotation = leftSocket.rotation * Quaternion.Euler(leftPose.euler);

        Vector3 headLocal = head.InverseTransformPoint(world);
        // Mirrors across the head's YZ plane. Example: head-local (-0.04, 0.12, 0.06) becomes
        // (0.04, 0.12, 0.06).
        headLocal.x = -headLocal.x;
        Vector3 mirroredWorld = head.TransformPoint(headLocal);

        Quaternion headRelative = Quaternion.Inverse(head.rotation) * worldRotation;
        Vector3 forward = headRelative * Vector3.forward;
        Vector3 up = headRelative * Vector3.up;
        // Building from mirrored forward and up vectors gives a proper rotation, unlike negating a
        // scale axis.
        forward.x = -forward.x;
        up.x = -up.x;
        if (forward.sqrMagnitude < 0.0001f)
        {
            forward = Vector3.forward;
        }
        // LookRotation needs an up vector that is not parallel to forward, so a near-parallel pair
        // (|dot| > 0.99) falls back to up.
        if (up.sqrMagnitude < 0.0001f || Mathf.Abs(Vector3.Dot(forward.normalized, up.normalized)) > 0.99f)
        {
            up = Vector3.up;
        }
        Quaternion mirroredWorldRotation = head.rotation
            * Quaternion.LookRotation(forward.normalized, up.normalized);

        Vector3 scale = leftPose.IsUnset ? Vector3.one : leftPose.scale;
        // Negative components are made positive, so the mirror never relies on a negative scale.
        scale = new Vector3(
            Mathf.Abs(scale.x),
            Mathf.Abs(scale.y),
            Mathf.Abs(scale.z));
        return new HornPose
        {
            position = rightSocket.InverseTransformPoint(mirroredWorld),
            euler = (Quaternion.Inverse(rightSocket.rotation) * mirroredWorldRotation).eulerAngles,
            scale = scale
        };
    }

    private static GameObject Spawn(DemonkinHornFit prefab, Transform socket, HornPose pose)
    {
        // The object spawns in the socket's local frame, and ApplyHorn then overwrites its local
        // pose.
        var wearable = UnityEngine.Object.Instantiate(prefab, socket, false);
        pose.ApplyHorn(wearable.transform);
        return wearable.gameObject;
    }
}
