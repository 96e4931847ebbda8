/*
 * Parents a hair wearable under a named bone of a character and poses it there, preferring the
 * female-hair fitting matched by the object's name over this component's own serialized pose.
 */
using System;
using UnityEngine;

public sealed class CanonicalHairAttachment : MonoBehaviour
{
    [SerializeField] private string targetBoneName = "Head";
    [SerializeField] private Vector3 fittedLocalPosition;
    [SerializeField] private Vector3 fittedLocalScale;

    public string TargetBoneName => targetBoneName;

    public bool AttachTo(Transform characterRoot)
    {
        if (characterRoot == null) return false;
        Transform bone = Array.Find(characterRoot.GetComponentsInChildren<Transform>(true), transform => transform.name == targetBoneName);
        if (bone == null) return false;

        base.transform.SetParent(bone, false);
        if (FemaleHairFittingLibrary.TryApply(name, base.transform)) return true;

        base.transform.localPosition = fittedLocalPosition;
        base.transform.localRotation = Quaternion.identity;
        // A zero scale, the unset default, falls back to unit scale so the wearable does not
        // vanish.
        base.transform.localScale = fittedLocalScale == Vector3.zero ? Vector3.one : fittedLocalScale;
        return true;
    }
}
