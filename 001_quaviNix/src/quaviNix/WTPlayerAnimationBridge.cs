/*
 * Drives a humanoid Animator from the player's health, state, movement, mount and equipped weapon
 * on a network client, and plays attack, skill, hit and stationary-turn animations without writing
 * any gameplay state. Each frame, Update sets the locomotion bools and floats and the overlay
 * layer weights, clears actions on death or stun, and then checks for stationary turns from
 * changes in character yaw. Outside callers pass skills to TryRequestSkillPresentation, which maps
 * known skill names to triggers. One activeAction and activeActionEndTime pair, measured in
 * unscaled time, decides whether a new request may restart the animator. Frontend preview mode
 * parks the animator in Idle, and LateUpdate then holds a hand pose sampled once on entry.
 */
using UnityEngine;

namespace quaviNix
{
    /// <summary>
    /// Adapts the existing Player data/cooldown/network state to the imported
    /// WT humanoid animator without changing authoritative skill execution.
    /// </summary>
    [DisallowMultipleComponent]
    [RequireComponent(typeof(Player))]
    [RequireComponent(typeof(PlayerEquipment))]
    [RequireComponent(typeof(Combat))]
    [RequireComponent(typeof(Animator))]
    public sealed class WTPlayerAnimationBridge : MonoBehaviour
    {
        /// <summary>
        /// Animator parameter names. Only the mounted bool is checked against the controller before
        /// it is written; every other name here is written without a check.
        /// </summary>
        private const string MovingParameter = "WT_Moving";
        private const string MoveXParameter = "WT_MoveX";
        private const string MoveZParameter = "WT_MoveZ";
        private const string AirborneParameter = "WT_Airborne";
        private const string MountedParameter = "WT_Mounted";
        private const string DeadParameter = "WT_Dead";
        private const string AutoAttackSpeedParameter = "WT_AA_SPEED";
        private const string NormalAutoAttackOneTrigger = "WT_NormalAA_A";
        private const string NormalAutoAttackTwoTrigger = "WT_NormalAA_B";
        private const string NormalAutoAttackThreeTrigger = "WT_NormalAA_C";
        private const string HeavyStrikeTrigger = "WT_HeavyStrike";
        private const string CleaveTrigger = "WT_Cleave";
        private const string BraceTrigger = "WT_Brace";
        private const string HitTrigger = "WT_Hit";
        private const string TurnLeft45Trigger = "WT_Turn_L45";
        private const string TurnRight45Trigger = "WT_Turn_R45";
        private const string TurnLeft90Trigger = "WT_Turn_L90";
        private const string TurnRight90Trigger = "WT_Turn_R90";

        [Header("References")]
        [SerializeField] private Player player;
        [SerializeField] private PlayerEquipment equipment;
        [SerializeField] private Combat combat;
        [SerializeField] private Animator animator;

        [Header("Approved WT Clips")]
        [SerializeField] private AnimationClip autoAttackOne;
        [SerializeField] private AnimationClip autoAttackTwo;
        [SerializeField] private AnimationClip autoAttackThree;
        [SerializeField] private AnimationClip heavyStrike;
        [SerializeField] private AnimationClip cleave;
        [SerializeField] private AnimationClip brace;
        [SerializeField] private AnimationClip hit;

        [Header("Weapon Family Presentation")]
        [SerializeField] private WeaponFamilyPresentation[] familyPresentations = new WeaponFamilyPresentation[0];
        [SerializeField] private AnimationClip turnLeft45;
        [SerializeField] private AnimationClip turnRight45;
        [SerializeField] private AnimationClip turnLeft90;
        [SerializeField] private AnimationClip turnRight90;

        [Header("Presentation Safety")]
        [Tooltip("Minimum client-only gap between hit-reaction presentations.")]
        [SerializeField, Min(0)] private float hitReactionCooldown = 0.8f;
        [Tooltip("Client-only visual speed for normal attacks. It deliberately does not follow the weapon's mechanical interval.")]
        [SerializeField, Range(0.5f, 2f)] private float normalAttackPresentationSpeed = 1.15f;
        [Tooltip("Normalized normal-attack portion protected from a later mechanical attack restarting the visual.")]
        [SerializeField, Range(0.1f, 1f)] private float normalAttackProtectedNormalizedTime = 0.82f;

        [Header("Stationary Turn Presentation")]
        [Tooltip("Actual character-yaw change required before a stationary turn presentation starts.")]
        [SerializeField, Range(1f, 90f)] private float stationaryTurn45Threshold = 25f;
        [Tooltip("Accumulated actual character-yaw change which selects the 90 degree presentation.")]
        [SerializeField, Range(45f, 180f)] private float stationaryTurn90Threshold = 70f;

        /// <summary>
        /// Only HeavyStrike, Cleave and Brace block other requests through IsExplicitActionActive.
        /// Any value other than None blocks a new normal attack until activeActionEndTime.
        /// </summary>
        private enum PresentedAction
        {
            None,
            AutoAttack,
            HeavyStrike,
            Cleave,
            Brace,
            Hit
        }

        private PresentedAction activeAction = PresentedAction.None;
        /// <summary>
        /// Hashed once for every instance, so parameter lookups compare ints rather than strings.
        /// </summary>
        private static readonly int MountedParameterHash = Animator.StringToHash(MountedParameter);
        /// <summary>
        /// Remembers the controller that mountedParameterAvailable was computed for, so a
        /// controller swap triggers a rescan.
        /// </summary>
        private RuntimeAnimatorController mountedParameterController;
        private bool mountedParameterAvailable;
        /// <summary>
        /// Compared against Time.unscaledTime, so time scaling does not stretch or shrink action
        /// windows.
        /// </summary>
        private float activeActionEndTime;
        /// <summary>
        /// Starts at negative infinity so the very first damage event always passes the hit
        /// cooldown check.
        /// </summary>
        private float lastHitPresentationTime = float.NegativeInfinity;
        private bool wasDead;
        private bool frontendPreviewMode;
        /// <summary>
        /// Bones and the local rotations that LateUpdate reapplies while preview mode is on. Index
        /// i holds HumanBodyBones value 24 + i.
        /// </summary>
        private Transform[] previewFingers;
        private Quaternion[] previewFingerRotations;
        private bool hasLastYaw;
        private float lastYaw;
        /// <summary>
        /// Signed yaw in degrees summed over stationary frames; negative values select the left
        /// turn clips.
        /// </summary>
        private float accumulatedStationaryYaw;
        private float stationaryTurnEndTime;
        /// <summary>
        /// Index 0 to 2 of the next normal-attack slot to try; wraps modulo three.
        /// </summary>
        private int nextNormalAttackPresentation;

        /// <summary>
        /// RequireComponent keeps these components on the object, so GetComponent fills in any
        /// reference left unset in the inspector before the mounted-parameter cache is built.
        /// </summary>
        private void Awake()
        {
            if (player == null) player = GetComponent<Player>();
            if (equipment == null) equipment = GetComponent<PlayerEquipment>();
            if (combat == null) combat = GetComponent<Combat>();
            if (animator == null) animator = GetComponent<Animator>();
            RefreshMountedParameterCache();
        }

        /// <summary>
        /// Awake runs before OnEnable, so combat is already resolved here. Pairing this with
        /// OnDisable means a disabled bridge gets no damage callbacks.
        /// </summary>
        private void OnEnable()
        {
            if (combat != null)
            {
                combat.onClientReceivedDamage.AddListener(OnClientReceivedDamage);
            }
        }

        private void OnDisable()
        {
            if (combat != null)
            {
                combat.onClientReceivedDamage.RemoveListener(OnClientReceivedDamage);
            }
        }

        /// <summary>
        /// Turning preview off only drops the captured finger pose; Update resumes driving the
        /// animator parameters on the next client frame.
        /// </summary>
        public void SetFrontendPreviewMode(bool enabled)
        {
            frontendPreviewMode = enabled;
            if (!enabled)
            {
                previewFingers = null;
                previewFingerRotations = null;
            }
            // Entering preview clears every pending trigger and locomotion value, so nothing
            // queued from gameplay fires in the preview.
            if (!enabled || animator == null) return;
            activeAction = PresentedAction.None;
            ResetActionTriggers();
            animator.SetBool(MovingParameter, false);
            animator.SetBool(AirborneParameter, false);
            SetMountedParameter(false);
            animator.SetBool(DeadParameter, false);
            animator.SetFloat(MoveXParameter, 0f);
            animator.SetFloat(MoveZParameter, 0f);
            animator.SetLayerWeight(1, 0f);
            if (animator.layerCount > 2) animator.SetLayerWeight(2, 0f);
            // Restarts Idle on layer 0 and forces an immediate zero-length evaluation, so the
            // hierarchy holds the Idle pose before the hand pose is sampled.
            animator.Play("Idle", 0, 0f);
            animator.Update(0f);
            PrepareFrontendHands();
            ResetStationaryTurnTracking();
            GetComponent<WTWeaponHolsterPresentation>()?.SetFrontendPreviewMode();
        }

        /// <summary>
        /// Samples a hand pose without leaving the model changed. The method snapshots every local
        /// transform, pushes muscle edits through HumanPoseHandler, and reads the resulting bone
        /// rotations. The finally block then restores the snapshot even if posing throws, and
        /// LateUpdate applies the captured rotations later.
        /// </summary>
        private void PrepareFrontendHands()
        {
            if (!animator.isHuman || animator.avatar == null || !animator.avatar.isValid) return;
            Transform[] transforms = new Transform[0];
            Vector3[] positions = new Vector3[0];
            Quaternion[] rotations = new Quaternion[0];
            Transform root = animator.transform;
            // Prefers a child Animator that shares this avatar as the pose root; otherwise it
            // poses this object's own hierarchy.
            foreach (Animator candidate in GetComponentsInChildren<Animator>(true))
            {
                if (candidate != animator && candidate.avatar == animator.avatar)
                {
                    root = candidate.transform;
                    break;
                }
            }
            transforms = root.GetComponentsInChildren<Transform>(true);
            positions = new Vector3[transforms.Length];
            rotations = new Quaternion[transforms.Length];
            for (int index = 0; index < transforms.Length; index++)
            {
                positions[index] = transforms[index].localPosition;
                rotations[index] = transforms[index].localRotation;
            }
            previewFingers = new Transform[30];
            previewFingerRotations = new Quaternion[30];
            try
            {
                using HumanPoseHandler handler = new HumanPoseHandler(animator.avatar, root);
                HumanPose pose = new HumanPose();
                handler.GetHumanPose(ref pose);
                for (int index = 0; index < HumanTrait.MuscleName.Length; index++)
                {
                    string name = HumanTrait.MuscleName[index];
                    // Thumb stretch and spread muscles go to 0.1, other spread muscles to 0.15,
                    // and other stretch muscles to 0.65. Muscles of any other kind keep the
                    // sampled value.
                    if (name.Contains("Stretched") || name.Contains("Spread"))
                    {
                        pose.muscles[index] = name.Contains("Thumb") ? 0.1f : (name.Contains("Spread") ? 0.15f : 0.65f);
                    }
                }
                handler.SetHumanPose(ref pose);
                for (int index = 0; index < previewFingers.Length; index++)
                {
                    // Bones are read from this animator after SetHumanPose, so the captured
                    // rotations are the posed ones, not the restored ones.
                    Transform finger = animator.GetBoneTransform((HumanBodyBones)(24 + index));
                    previewFingers[index] = finger;
                    if (finger != null) previewFingerRotations[index] = finger.localRotation;
                }
            }
            finally
            {
                for (int index = 0; index < transforms.Length; index++)
                {
                    transforms[index].localPosition = positions[index];
                    transforms[index].localRotation = rotations[index];
                }
            }
        }

        /// <summary>
        /// Runs after animator evaluation, so these rotations override whatever the Idle clip wrote
        /// to those bones.
        /// </summary>
        private void LateUpdate()
        {
            if (!frontendPreviewMode || previewFingers == null) return;
            for (int index = 0; index < previewFingers.Length; index++)
            {
                if (previewFingers[index] != null) previewFingers[index].localRotation = previewFingerRotations[index];
            }
        }

        private void Update()
        {
            if (player == null || animator == null) return;
            if (frontendPreviewMode) return;
            // Runs only while a Mirror client is active; without one, the animator parameters are
            // not updated here.
            if (!Mirror.NetworkClient.active) return;
            // A missing health component counts as dead, as does health at or below zero or the
            // DEAD state.
            bool dead = player.health == null || player.health.current <= 0 || player.state == "DEAD";
            PlayerCharacterControllerMovement movement = player.movement as PlayerCharacterControllerMovement;
            Vector3 localVelocity = movement != null
                ? transform.InverseTransformDirection(movement.GetVelocity())
                : Vector3.zero;
            // Vertical velocity is dropped so MoveX and MoveZ describe planar direction only.
            // Damping of 0.05 seconds smooths the blend-tree inputs.
            localVelocity.y = 0f;
            bool mounted = player.mountControl != null && player.mountControl.IsMounted();
            bool moving = !dead && !mounted && IsLocomotionMoving(player, movement, localVelocity);
            bool airborne = movement != null && movement.state == MoveState.AIRBORNE && !mounted;
            animator.SetBool(DeadParameter, dead);
            animator.SetBool(MovingParameter, moving);
            animator.SetBool(AirborneParameter, !dead && airborne);
            SetMountedParameter(!dead && mounted);
            if (moving)
            {
                // With near-zero planar velocity but moving input, such as a local player pressing
                // into a wall, the forward blend is used.
                Vector3 direction = localVelocity.sqrMagnitude > 0.0001f ? localVelocity.normalized : Vector3.forward;
                animator.SetFloat(MoveXParameter, direction.x, 0.05f, Time.deltaTime);
                animator.SetFloat(MoveZParameter, direction.z, 0.05f, Time.deltaTime);
            }
            else
            {
                animator.SetFloat(MoveXParameter, 0f);
                animator.SetFloat(MoveZParameter, 0f);
            }
            bool stunned = player.state == "STUNNED";
            // Layer 1 is forced off while dead or stunned. Otherwise its weight is 1 unless it
            // sits in, or is heading to, its Neutral state; layer 2 works the same way against
            // HitEmpty.
            animator.SetLayerWeight(1, OverlayWeight(1, dead || stunned, "Neutral"));
            if (animator.layerCount > 2)
                animator.SetLayerWeight(2, OverlayWeight(2, dead, "HitEmpty"));
            // Clearing triggers and turn tracking here stops a queued attack or turn from firing
            // once the player is alive or free again.
            if (dead)
            {
                activeAction = PresentedAction.None;
                wasDead = true;
                ResetActionTriggers();
                ResetStationaryTurnTracking();
                return;
            }
            if (stunned)
            {
                activeAction = PresentedAction.None;
                ResetActionTriggers();
                ResetStationaryTurnTracking();
                return;
            }
            if (wasDead)
            {
                wasDead = false;
            }
            // Expiry only clears the action; the animator keeps playing the clip.
            if (Time.unscaledTime >= activeActionEndTime)
                activeAction = PresentedAction.None;
            UpdateStationaryTurnPresentation(moving, airborne, mounted);
        }

        /// <summary>
        /// Remote players count as moving at 0.35 units per second of planar speed or more. A
        /// remote player drifting at 0.3 in a non-running, non-swimming state therefore shows as
        /// idle.
        /// </summary>
        public static bool IsLocomotionMoving(
            Player owner,
            PlayerCharacterControllerMovement movement,
            Vector3 planarLocalVelocity)
        {
            if (movement == null) return false;

            // The local player uses its own locomotion input; remote players
            // fall back to the replicated movement state and velocity.
            if (owner != null && owner.isLocalPlayer)
                return movement.HasIntentionalLocomotionInput();

            return movement.state == MoveState.RUNNING
                || movement.state == MoveState.SWIMMING
                || planarLocalVelocity.magnitude >= 0.35f;
        }

        /// <summary>
        /// On the first call after a reset, the method only records the yaw. Later frames add
        /// Mathf.DeltaAngle steps, each between -180 and 180, so crossing 0/360 does not jump.
        /// Example with defaults 25 and 70: steps of -10, -10 and -10 reach -30, which is past 25
        /// but under 70, so TurnLeft45 fires and the sum resets. A single +80 step fires
        /// TurnRight90.
        /// </summary>
        private void UpdateStationaryTurnPresentation(bool moving, bool airborne, bool mounted)
        {
            float yaw = transform.eulerAngles.y;
            if (!hasLastYaw)
            {
                hasLastYaw = true;
                lastYaw = yaw;
                return;
            }

            float deltaYaw = Mathf.DeltaAngle(lastYaw, yaw);
            lastYaw = yaw;

            // Yaw change while a turn clip is still playing is discarded rather than carried into
            // the next turn.
            if (moving || airborne || mounted || Time.unscaledTime < stationaryTurnEndTime)
            {
                accumulatedStationaryYaw = 0f;
                if (moving || airborne || mounted)
                {
                    // Moving on the ground during a turn clip cuts it short with a fast crossfade
                    // into layer 0 locomotion.
                    if (moving && !airborne && !mounted && Time.unscaledTime < stationaryTurnEndTime)
                        animator.CrossFade("Directional Locomotion", 0.05f, 0);
                    stationaryTurnEndTime = 0f;
                    ResetStationaryTurnTriggers();
                }
                return;
            }

            accumulatedStationaryYaw += deltaYaw;
            float turnMagnitude = Mathf.Abs(accumulatedStationaryYaw);
            if (turnMagnitude < stationaryTurn45Threshold)
                return;

            bool use90Degrees = turnMagnitude >= stationaryTurn90Threshold;
            AnimationClip turnClip;
            string trigger;
            if (accumulatedStationaryYaw < 0f)
            {
                turnClip = use90Degrees ? turnLeft90 : turnLeft45;
                trigger = use90Degrees ? TurnLeft90Trigger : TurnLeft45Trigger;
            }
            else
            {
                turnClip = use90Degrees ? turnRight90 : turnRight45;
                trigger = use90Degrees ? TurnRight90Trigger : TurnRight45Trigger;
            }

            // A missing clip fires no trigger, but the sum is still cleared, so the same yaw is
            // not counted again.
            if (turnClip != null)
            {
                animator.SetTrigger(trigger);
                stationaryTurnEndTime = Time.unscaledTime + turnClip.length;
            }
            accumulatedStationaryYaw = 0f;
        }

        private void ResetStationaryTurnTracking()
        {
            hasLastYaw = false;
            accumulatedStationaryYaw = 0f;
            stationaryTurnEndTime = 0f;
        }

        /// <summary>
        /// A new controller may add or drop the mounted bool and the trigger states, so the cache,
        /// the action lock and the attack rotation all restart.
        /// </summary>
        public void NotifyWeaponControllerChanged()
        {
            if (animator == null) return;
            RefreshMountedParameterCache();
            activeAction = PresentedAction.None;
            nextNormalAttackPresentation = 0;
            ResetActionTriggers();
        }

        private void SetMountedParameter(bool value)
        {
            if (animator == null || !HasMountedParameter()) return;
            animator.SetBool(MountedParameterHash, value);
        }

        private bool HasMountedParameter()
        {
            // The check compares the animator's current controller with the cached one, so setting
            // runtimeAnimatorController elsewhere is picked up without a notification.
            if ((animator != null ? animator.runtimeAnimatorController : null) != mountedParameterController)
                RefreshMountedParameterCache();
            return mountedParameterAvailable;
        }

        private void RefreshMountedParameterCache()
        {
            mountedParameterController = animator != null ? animator.runtimeAnimatorController : null;
            mountedParameterAvailable = false;
            if (mountedParameterController == null || animator == null) return;
            AnimatorControllerParameter[] parameters = animator.parameters;
            for (int index = 0; index < parameters.Length; index++)
            {
                AnimatorControllerParameter parameter = parameters[index];
                // A parameter with the right name but a non-bool type does not count, so SetBool
                // is never sent to it.
                if (parameter.nameHash == MountedParameterHash &&
                    parameter.type == AnimatorControllerParameterType.Bool)
                {
                    mountedParameterAvailable = true;
                    return;
                }
            }
        }

        /// <summary>
        /// Returns true for every recognised skill name, even when the request below plays nothing
        /// because a clip is missing or an action is locked. It returns false for unknown names and
        /// while inactive, previewing or dead.
        /// </summary>
        public bool TryRequestSkillPresentation(
            ScriptableSkill skill,
            string legacyParameter,
            float legacyMinimumDuration)
        {
            if (!isActiveAndEnabled || frontendPreviewMode || skill == null || player == null ||
                player.health == null || player.health.current <= 0)
                return false;

            switch (skill.name)
            {
                case "Normal Attack (Warrior)":
                case "Normal Attack (Rogue)":
                case "Normal Attack (Mage)":
                case "Normal Attack (Acolyte)":
                case "Normal Attack (Bloodbound)":
                case "Normal Attack (Bloodmender)":
                case "Normal Attack (Scout)":
                case "Quick Shot":
                    RequestNormalAttack(skill.name);
                    return true;
                case "Heavy Strike":
                    RequestExplicitAction(PresentedAction.HeavyStrike, HeavyStrikeTrigger, heavyStrike);
                    return true;
                case "Cleave":
                    RequestExplicitAction(PresentedAction.Cleave, CleaveTrigger, cleave);
                    return true;
                // Sweeping Strike shares the Cleave trigger, clip and action slot.
                case "Sweeping Strike":
                    RequestExplicitAction(PresentedAction.Cleave, CleaveTrigger, cleave);
                    return true;
                case "Brace":
                    RequestExplicitAction(PresentedAction.Brace, BraceTrigger, brace);
                    return true;
                default:
                    return false;
            }
        }

        private void RequestNormalAttack(string skillName)
        {
            if (IsExplicitActionActive()) return;
            // Any action still inside its window, including an earlier normal attack's protected
            // portion, blocks the new one. The later mechanical attack is then shown without
            // restarting the clip.
            if (activeAction != PresentedAction.None && Time.unscaledTime < activeActionEndTime) return;

            if (!TryGetNextNormalAttackPresentation(out string trigger, out AnimationClip clip)) return;

            float playbackSpeed = GetNormalAttackPlaybackSpeed(clip);
            animator.SetFloat(AutoAttackSpeedParameter, playbackSpeed);
            animator.SetTrigger(trigger);
            WTArcherNormalAttackArrowTiming.NoteBowRelease(player, clip, playbackSpeed);
            GetComponent<WTWeaponHolsterPresentation>()?.CompleteDrawForAttack(skillName);
            activeAction = PresentedAction.AutoAttack;
            // Example: a 1.0 s clip with the default 0.82 and speed 1.15 locks for 0.82 / 1.15,
            // about 0.71 s. For ranged weapons the speed is length / interval, so the lock works
            // out to 0.82 times the weapon interval.
            activeActionEndTime = Time.unscaledTime
                + clip.length * normalAttackProtectedNormalizedTime / playbackSpeed;
        }

        private void RequestExplicitAction(
            PresentedAction requestedAction,
            string trigger,
            AnimationClip clip)
        {
            // Explicit actions only wait for other explicit actions; they can start over a normal
            // attack's protected window.
            if (clip == null || IsExplicitActionActive()) return;

            animator.SetTrigger(trigger);
            activeAction = requestedAction;
            // The lock lasts the whole clip at normal speed; no speed parameter is set for these
            // triggers.
            activeActionEndTime = Time.unscaledTime + clip.length;
            // Brace maps to no name here, so it neither completes a holster draw nor drives a
            // weapon trail.
            string presentationSkillName = requestedAction == PresentedAction.Cleave
                ? "Cleave"
                : requestedAction == PresentedAction.HeavyStrike
                    ? "Heavy Strike"
                    : null;
            if (presentationSkillName != null)
            {
                GetComponent<WTWeaponHolsterPresentation>()?.CompleteDrawForAttack(presentationSkillName);
            }
            string trailSkillName = requestedAction == PresentedAction.Cleave
                ? "Cleave"
                : requestedAction == PresentedAction.HeavyStrike
                    ? "Heavy Strike"
                    : null;
            if (trailSkillName != null)
                WTWeaponTrailDriver.NotifySkill(player, trailSkillName, clip.length);
        }

        private void OnClientReceivedDamage(int amount, DamageType damageType)
        {
            // The bridge enforces its own client-only cooldown and never
            // changes the authoritative target's current health.
            if (!isActiveAndEnabled || amount <= 0 || player == null || player.health == null ||
                player.health.current <= 0 || hit == null || player.state == "DEAD" ||
                Time.unscaledTime - lastHitPresentationTime < hitReactionCooldown)
                return;

            // The hit trigger does not touch activeAction, so it neither blocks nor is blocked by
            // attacks and skills.
            animator.SetTrigger(HitTrigger);
            lastHitPresentationTime = Time.unscaledTime;
        }

        private bool IsExplicitActionActive()
        {
            return (activeAction == PresentedAction.HeavyStrike ||
                    activeAction == PresentedAction.Cleave ||
                    activeAction == PresentedAction.Brace) &&
                Time.unscaledTime < activeActionEndTime;
        }

        /// <summary>
        /// Only a non-empty category that contains neither Bow nor Crossbow enables slots two and
        /// three. Ranged or empty categories rotate through slot one alone. The search starts at
        /// nextNormalAttackPresentation and skips empty slots. Example with a melee weapon missing
        /// clip two: A, then C, then A. With a bow: always A.
        /// </summary>
        private bool TryGetNextNormalAttackPresentation(
            out string trigger,
            out AnimationClip clip)
        {
            bool hasFamilyClips = TryGetFamilyAttackClips(
                out AnimationClip familyOne,
                out AnimationClip familyTwo,
                out AnimationClip familyThree);
            // Family clips replace all three defaults as a set, so a family entry with empty
            // second or third slots leaves those slots empty even when defaults exist.
            AnimationClip one = hasFamilyClips ? familyOne : autoAttackOne;
            AnimationClip two = hasFamilyClips ? familyTwo : autoAttackTwo;
            AnimationClip three = hasFamilyClips ? familyThree : autoAttackThree;
            string equippedWeaponCategory = equipment != null
                ? equipment.GetEquippedWeaponCategory()
                : string.Empty;
            bool crossbowWeapon = equippedWeaponCategory.IndexOf("Crossbow", System.StringComparison.OrdinalIgnoreCase) >= 0;
            // The Crossbow check comes first because "Crossbow" also contains "Bow".
            bool bowWeapon = equippedWeaponCategory.IndexOf("Bow", System.StringComparison.OrdinalIgnoreCase) >= 0 && !crossbowWeapon;
            bool meleeWeapon = !string.IsNullOrEmpty(equippedWeaponCategory) && !crossbowWeapon && !bowWeapon;

            AnimationClip[] candidates = new AnimationClip[]
            {
                one,
                meleeWeapon ? two : null,
                meleeWeapon ? three : null
            };
            string[] triggers = new string[]
            {
                NormalAutoAttackOneTrigger,
                NormalAutoAttackTwoTrigger,
                NormalAutoAttackThreeTrigger
            };

            for (int offset = 0; offset < candidates.Length; offset++)
            {
                int candidateIndex = (nextNormalAttackPresentation + offset) % candidates.Length;
                if (candidates[candidateIndex] == null) continue;
                nextNormalAttackPresentation = (candidateIndex + 1) % candidates.Length;
                trigger = triggers[candidateIndex];
                clip = candidates[candidateIndex];
                return true;
            }

            trigger = null;
            clip = null;
            return false;
        }

        /// <summary>
        /// The first prefix match, compared case-insensitively after mapping, ends the search. It
        /// reports success only when its first clip is set; otherwise the caller falls back to the
        /// default clips.
        /// </summary>
        private bool TryGetFamilyAttackClips(
            out AnimationClip one,
            out AnimationClip two,
            out AnimationClip three)
        {
            one = null;
            two = null;
            three = null;
            if (equipment == null || familyPresentations == null) return false;

            string equippedWeaponCategory = GetPresentationWeaponCategory(
                equipment.GetEquippedWeaponCategory());
            if (string.IsNullOrWhiteSpace(equippedWeaponCategory)) return false;

            for (int index = 0; index < familyPresentations.Length; index++)
            {
                WeaponFamilyPresentation presentation = familyPresentations[index];
                if (string.IsNullOrWhiteSpace(presentation.categoryPrefix) ||
                    !equippedWeaponCategory.StartsWith(
                        presentation.categoryPrefix,
                        System.StringComparison.OrdinalIgnoreCase))
                    continue;

                one = presentation.autoAttackOne;
                two = presentation.autoAttackTwo;
                three = presentation.autoAttackThree;
                return one != null;
            }

            return false;
        }

        /// <summary>
        /// Maps four specific categories onto Warrior-prefixed names so they match the same family
        /// entries. Any other value, including null, is returned unchanged.
        /// </summary>
        private static string GetPresentationWeaponCategory(string equippedCategory)
        {
            switch (equippedCategory)
            {
                case "WeaponAcolyteHolyStaff":
                    return "WeaponWarriorHolyStaff";
                case "WeaponMageStaff":
                    return "WeaponWarriorMageStaff";
                case "WeaponScoutBow":
                    return "WeaponWarriorBow";
                case "WeaponScoutCrossbow":
                    return "WeaponWarriorCrossbow";
                default:
                    return equippedCategory;
            }
        }

        /// <summary>
        /// Animator triggers stay set until a transition consumes them, so a stale trigger could
        /// otherwise fire later when its state becomes reachable.
        /// </summary>
        private void ResetActionTriggers()
        {
            animator.ResetTrigger(NormalAutoAttackOneTrigger);
            animator.ResetTrigger(NormalAutoAttackTwoTrigger);
            animator.ResetTrigger(NormalAutoAttackThreeTrigger);
            animator.ResetTrigger(HeavyStrikeTrigger);
            animator.ResetTrigger(CleaveTrigger);
            animator.ResetTrigger(BraceTrigger);
            animator.ResetTrigger(HitTrigger);
            ResetStationaryTurnTriggers();
        }

        private void ResetStationaryTurnTriggers()
        {
            animator.ResetTrigger(TurnLeft45Trigger);
            animator.ResetTrigger(TurnRight45Trigger);
            animator.ResetTrigger(TurnLeft90Trigger);
            animator.ResetTrigger(TurnRight90Trigger);
        }

        /// <summary>
        /// Returns only 0 or 1, with no fade. During a transition the destination state decides, so
        /// the weight drops to zero as soon as the layer heads back to its idle state.
        /// </summary>
        private float OverlayWeight(int layer, bool forceOff, string idleStateName)
        {
            if (forceOff) return 0f;

            AnimatorStateInfo current = animator.GetCurrentAnimatorStateInfo(layer);
            if (animator.IsInTransition(layer))
            {
                return animator.GetNextAnimatorStateInfo(layer).IsName(idleStateName)
                    ? 0f
                    : 1f;
            }
            return current.IsName(idleStateName) ? 0f : 1f;
        }

        private float GetNormalAttackPlaybackSpeed(AnimationClip clip)
        {
            string equippedWeaponCategory = equipment != null
                ? equipment.GetEquippedWeaponCategory()
                : string.Empty;
            bool rangedWeapon = !string.IsNullOrEmpty(equippedWeaponCategory) &&
                (equippedWeaponCategory.IndexOf("Bow", System.StringComparison.OrdinalIgnoreCase) >= 0 ||
                 equippedWeaponCategory.IndexOf("Crossbow", System.StringComparison.OrdinalIgnoreCase) >= 0);
            float gameplayInterval = equipment != null
                ? equipment.GetEquippedWeaponAttackInterval()
                : 0f;
            // Example: a 1.2 s clip with a 1.5 s weapon interval plays at 0.8, so one shot spans
            // the full interval. Very short clips, intervals of 0.05 s or less, and melee weapons
            // use the fixed presentation speed instead.
            if (rangedWeapon && clip != null && clip.length > 0.01f && gameplayInterval > 0.05f)
            {
                // One loop is one complete shot. Keep its nock and full-draw
                // pose inside the server-accepted mechanical interval instead
                // of cutting the second phase off at a shorter protected time.
                return clip.length / gameplayInterval;
            }

            // The 0.01 floor keeps the caller's divide by playback speed finite.
            return Mathf.Max(0.01f, normalAttackPresentationSpeed);
        }
    }
}
