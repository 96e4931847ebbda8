using Mirror;
using UnityEngine;

namespace quaviNix
{
    /// <summary>
    /// Adjusts only the Scout's spine, chest, and upper chest after the Animator has
    /// sampled. This keeps locomotion stable while letting a pure-ranged character face
    /// an attack-intent target in a smooth, low-speed aiming direction.
    /// </summary>
    [DefaultExecutionOrder(1000)]
    public class ScoutUpperBodyAim : MonoBehaviour
    {
        [Header("Bow Animation Direction")]
        [Tooltip("Direction the bow animation naturally shoots relative to the character. -90 means left, 90 means right.")]
        public float animationAimYaw = -90f;
        [Range(0f, 140f)] public float maximumCorrection = 120f;
        [Min(1f)] public float rotationSpeed = 720f;

        [Header("Bone Distribution")]
        [Range(0f, 1f)] public float spineWeight = 0.25f;
        [Range(0f, 1f)] public float chestWeight = 0.35f;
        [Range(0f, 1f)] public float upperChestWeight = 0.40f;

        Player player;
        PlayerSkills playerSkills;
        Animator animator;
        Transform spine;
        Transform chest;
        Transform upperChest;
        float currentCorrection;

        void Awake()
        {
            player = GetComponent<Player>();
            playerSkills = GetComponent<PlayerSkills>();
            animator = GetComponent<Animator>();
            if (animator == null || !animator.isHuman) return;
            spine = animator.GetBoneTransform(HumanBodyBones.Spine);
            chest = animator.GetBoneTransform(HumanBodyBones.Chest);
            upperChest = animator.GetBoneTransform(HumanBodyBones.UpperChest);
        }

        void LateUpdate()
        {
            // Runs only on clients, after the Animator has posed the bones this frame.
            if (player == null || playerSkills == null || animator == null || !player.isClient) return;

            float desiredCorrection = 0f;
            // Aim while the auto-attack intent is held against a living target.
            if (playerSkills != null && playerSkills.autoAttackIntent && player.target != null && player.target.health.current > 0)
            {
                Vector3 direction = player.target.transform.position - transform.position;
                direction.y = 0f;
                // Ignores targets nearly on top of the character, where the horizontal direction
                // is undefined.
                if (direction.sqrMagnitude > 0.001f)
                {
                    // Correct the delta between the bow animation's natural direction and
                    // the desired direction. A zero animationAimYaw restores default aiming.
                    desiredCorrection = Vector3.SignedAngle(transform.forward, direction.normalized, transform.up) - animationAimYaw;
                    // Wraps the angle into -180..180 so the turn takes the short way before
                    // clamping.
                    desiredCorrection = Mathf.DeltaAngle(0f, desiredCorrection);
                    desiredCorrection = Mathf.Clamp(desiredCorrection, -maximumCorrection, maximumCorrection);
                }
            }

            // Eases toward the target even when the intent ends, so the body returns to zero
            // smoothly rather than snapping.
            currentCorrection = Mathf.MoveTowardsAngle(currentCorrection, desiredCorrection, rotationSpeed * Time.deltaTime);
            ApplyRotation(spine, currentCorrection * spineWeight);
            ApplyRotation(chest, currentCorrection * chestWeight);
            // With default weights summing to 1, the three bones together turn by the whole
            // correction.
            ApplyRotation(upperChest, currentCorrection * upperChestWeight);
        }

        void ApplyRotation(Transform bone, float yaw)
        {
            if (bone == null) return;
            // Rotation is about the character's up axis and stacks on the animated pose, which the
            // Animator rewrites every frame.
            bone.rotation = Quaternion.AngleAxis(yaw, transform.up) * bone.rotation;
        }

    }
}
