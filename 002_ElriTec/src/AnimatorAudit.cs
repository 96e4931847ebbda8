using UnityEngine;

// One-shot diagnostic: attach to the ROOT of a character spawn (or any
// GameObject in the hierarchy — it walks the whole child tree at Start)
// and it logs every Animator it finds. This makes the "two animator
// components fighting" class of bug (e.g. the creation-scene crash)
// visible in one line per animator instead of invisible.
public class AnimatorAudit : MonoBehaviour
{
    void Start()
    {
        // Inactive children are skipped, so the count covers only active Animators.
        Animator[] animators = GetComponentsInChildren<Animator>();
        Debug.Log("ANIMATOR AUDIT: " + name + " found " + animators.Length + " active Animator component(s).", this);

        foreach (Animator animator in animators)
        {
            // A missing controller or avatar is logged as NONE instead of throwing.
            string controller = animator.runtimeAnimatorController != null ? animator.runtimeAnimatorController.name : "NONE";
            Debug.Log(
                "ANIMATOR AUDIT: Path=" + GetPath(animator.transform) +
                " | Enabled=" + animator.enabled +
                " | Controller=" + controller +
                " | Avatar=" + (animator.avatar != null ? animator.avatar.name : "NONE"),
                animator);
        }
    }

    /// <summary>
    /// Builds the full scene path from the root, for example "Root/Armature/Hand".
    /// </summary>
    static string GetPath(Transform target)
    {
        string path = target.name;
        while (target.parent != null)
        {
            target = target.parent;
            path = target.name + "/" + path;
        }
        return path;
    }
}
