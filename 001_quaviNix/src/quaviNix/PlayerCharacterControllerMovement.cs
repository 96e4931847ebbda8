/*
 * Moves the owning player's character controller each frame. Update picks the horizontal velocity
 * from the first that applies: a forced displacement target, then keys, then a walk-to-point
 * target. It then adds jumping or gravity and moves the controller by velocity times frame time.
 * Other copies only estimate velocity from the change in position. After each move, UpdateState
 * picks a MoveState and writes it, with the moving flag, into SyncVars: directly on the host, or
 * through CmdSetState from a client. Navigate and ServerBeginForcedDisplacement only store
 * targets; Update does the travel, and Reset or Warp cancels both.
 */
using System;
using Mirror;
using UnityEngine;
using UnityEngine.AI;

namespace quaviNix
{
    /// <summary>
    /// Keyboard movement of players with a character controller: walk and strafe relative to
    /// the facing, turn, jump, walk up to a clicked point, and short forced displacements
    /// (e.g. Backstep). The owning client moves; the network transform carries the result.
    /// </summary>
    [DisallowMultipleComponent]
    public class PlayerCharacterControllerMovement : Movement
    {
        [Header("Components")]
        public Player player;
        public Controller2k.CharacterController2k controller;
        public NetworkTransformBase networkTransform;

        [Header("Movement")]
        [Tooltip("Backward walking is slower than forward, as a fraction of the speed.")]
        [Range(0, 1)] public float backwardSpeedFactor = 0.6f;
        [Tooltip("Degrees per second for the turn keys.")]
        public float turnSpeed = 180;
        public float jumpSpeed = 7;
        public float gravity = 20;

        [Header("Forced Displacement")]
        [Tooltip("Units per second of server-driven moves such as Backstep.")]
        public float forcedDisplacementSpeed = 14;

        // replicated so the server and other clients see how the owner moves
        [SyncVar] public MoveState state = MoveState.IDLE;
        /// <summary>
        /// Replicated moving flag; IsMoving reads it for non-local copies, which cannot see the
        /// owner's navigating or displacing flags.
        /// </summary>
        [SyncVar] bool moving;

        // Input hooks (keybinding settings replace the default keys while they are active).
        public static Func<Vector2> keyboardMoveOverride;
        public static Func<float> turnAxisOverride;
        public static Func<bool> jumpPressedOverride;
        public static Func<bool> autorunForward;

        /// <summary>
        /// The velocity applied last frame, vertical part included, on the owner; on other copies
        /// it is the estimate from the position change. GetVelocity returns it.
        /// </summary>
        Vector3 velocity;
        /// <summary>
        /// Carried across frames so gravity accumulates while airborne: with gravity 20 it drops by
        /// 20 units per second every second.
        /// </summary>
        float verticalSpeed;
        /// <summary>
        /// Position after the previous frame, the base of the velocity estimate on non-local
        /// copies; Warp sets it so a teleport is not read as a huge speed.
        /// </summary>
        Vector3 lastPosition;
        /// <summary>
        /// Movement input of the current frame, zero while movement is not allowed;
        /// HasIntentionalLocomotionInput reads it.
        /// </summary>
        Vector2 lastInput;

        /// <summary>
        /// Walk-to-point target set by Navigate. It is cleared when within the stopping distance,
        /// when keys are pressed, when movement is not allowed, or by Reset.
        /// </summary>
        bool navigating;
        Vector3 navigationDestination;
        float navigationStoppingDistance;

        /// <summary>
        /// Forced displacement target; it takes precedence over keys and navigation in Update and
        /// ends once the remaining horizontal distance fits into one frame's step.
        /// </summary>
        bool displacing;
        Vector3 displacementDestination;

        // below this horizontal speed the player counts as standing
        const float MovingThreshold = 0.1f;
        /// <summary>
        /// Search radius for NearestValidDestination; a destination with no navmesh point this
        /// close is returned unchanged.
        /// </summary>
        const float SampleRadius = 2f;

        public override Vector3 GetVelocity() => velocity;

        public override bool IsMoving()
        {
            // The owner knows its own flags and velocity; other copies rely on the synced moving
            // flag.
            if (isLocalPlayer) return navigating || displacing || Horizontal(velocity).magnitude > MovingThreshold;
            return moving;
        }

        // the player is steering on purpose (keys, autorun, walking to a point)
        public bool HasIntentionalLocomotionInput()
        {
            // lastInput is zero while movement is not allowed, so only navigation or displacement
            // count as steering then.
            return lastInput != Vector2.zero || navigating || displacing;
        }

        public override void LookAtY(Vector3 position)
        {
            Vector3 direction = Horizontal(position - transform.position);
            // Near-zero directions are skipped because LookRotation has no usable facing for them;
            // a target straight above leaves the rotation unchanged.
            if (direction.sqrMagnitude > 0.0001f)
                transform.rotation = Quaternion.LookRotation(direction, Vector3.up);
        }

        public override void Reset()
        {
            navigating = false;
            displacing = false;
            // Keeps the vertical component so GetVelocity still reports a fall until the next
            // Update recomputes velocity.
            velocity = new Vector3(0, velocity.y, 0);
        }

        public override void Warp(Vector3 destination)
        {
            Reset();
            // Sets the transform directly; lastPosition follows so the next velocity estimate does
            // not count the jump.
            transform.position = destination;
            lastPosition = destination;
        }

        public override bool CanNavigate() => true;

        public override void Navigate(Vector3 destination, float stoppingDistance)
        {
            navigating = true;
            navigationDestination = destination;
            navigationStoppingDistance = stoppingDistance;
        }

        public override bool IsValidSpawnPoint(Vector3 position)
        {
            // A spawn point must lie within 0.1 units of the navmesh, far tighter than the search
            // radius for destinations.
            return NavMesh.SamplePosition(position, out NavMeshHit _, 0.1f, NavMesh.AllAreas);
        }

        public override Vector3 NearestValidDestination(Vector3 destination)
        {
            return NavMesh.SamplePosition(destination, out NavMeshHit hit, SampleRadius, NavMesh.AllAreas)
                ? hit.position
                : destination;
        }

        // While steering, the player keeps their own facing during casts.
        public override bool DoCombatLookAt() => !HasIntentionalLocomotionInput();

        /// <summary>
        /// Moves the player to the destination over a short time, e.g. a backward leap. The
        /// owning client performs it, as it owns the movement.
        /// </summary>
        [Server]
        public void ServerBeginForcedDisplacement(Vector3 destination)
        {
            // With a client connection, the owning client runs the move, since that client owns
            // movement; without one, the server applies it here.
            if (connectionToClient != null) TargetBeginForcedDisplacement(destination);
            else BeginForcedDisplacement(destination);
        }

        [TargetRpc]
        void TargetBeginForcedDisplacement(Vector3 destination)
        {
            BeginForcedDisplacement(destination);
        }

        void BeginForcedDisplacement(Vector3 destination)
        {
            // Displacement cancels walking to a point, so the old target does not resume after the
            // displacement ends.
            navigating = false;
            displacing = true;
            displacementDestination = destination;
        }

        /// <summary>
        /// A dash shifts the visual model; the child camera is moved by the same amount so it
        /// keeps following the model rather than the collider.
        /// </summary>
        public void ApplyHellstepCameraOffsetDelta(Vector3 delta)
        {
            // Only the first camera found among the children is moved; without one, nothing
            // happens.
            Camera childCamera = GetComponentInChildren<Camera>();
            if (childCamera != null)
                childCamera.transform.position += delta;
        }

        static Vector3 Horizontal(Vector3 vector) => new Vector3(vector.x, 0, vector.z);

        Vector2 ReadMoveInput()
        {
            // Raw axes give -1, 0 or 1 with no smoothing. Autorun fills forward only when no
            // forward or backward input exists, so pressing back still overrides it.
            Vector2 input = keyboardMoveOverride != null
                ? keyboardMoveOverride()
                : new Vector2(Input.GetAxisRaw("Horizontal"), Input.GetAxisRaw("Vertical"));
            if (input.y == 0 && autorunForward != null && autorunForward())
                input.y = 1;
            // Clamping stops diagonals from being faster: (1, 1) becomes about (0.707, 0.707),
            // with magnitude 1.
            return Vector2.ClampMagnitude(input, 1);
        }

        float ReadTurnAxis()
        {
            if (turnAxisOverride != null) return turnAxisOverride();
            // E gives +1 and Q gives -1; holding both cancels to zero.
            return (Input.GetKey(KeyCode.E) ? 1 : 0) - (Input.GetKey(KeyCode.Q) ? 1 : 0);
        }

        bool ReadJump()
        {
            return jumpPressedOverride != null ? jumpPressedOverride() : Input.GetKeyDown(KeyCode.Space);
        }

        void Update()
        {
            // Only the owning client simulates movement; other copies just follow the transform
            // that the network transform sets.
            if (!isLocalPlayer)
            {
                // others only see the result: estimate the velocity from the position change
                if (Time.deltaTime > 0)
                    velocity = (transform.position - lastPosition) / Time.deltaTime;
                lastPosition = transform.position;
                return;
            }

            float deltaTime = Time.deltaTime;
            // A dead player reads no input but still falls and reports state, so DEAD is sent from
            // this path.
            bool alive = player.health.current > 0;
            bool allowed = alive && player.IsMovementAllowed();
            Vector2 input = allowed ? ReadMoveInput() : Vector2.zero;
            bool jump = allowed && ReadJump();
            lastInput = input;
            player.NoteRestMoveIntent(input, jump);

            float turn = allowed ? ReadTurnAxis() : 0;
            if (turn != 0)
                transform.rotation = transform.rotation * Quaternion.Euler(0, turn * turnSpeed * deltaTime, 0);

            Vector3 horizontal = Vector3.zero;
            if (displacing)
            {
                Vector3 toGoal = Horizontal(displacementDestination - transform.position);
                // At speed 14 and a deltaTime of 0.016, one frame covers 0.224 units.
                float step = forcedDisplacementSpeed * deltaTime;
                // The last step covers exactly the remaining distance: 0.1 units left at a
                // deltaTime of 0.016 gives 6.25 units per second, so controller.Move travels 0.1.
                if (toGoal.magnitude <= step)
                {
                    displacing = false;
                    horizontal = deltaTime > 0 ? toGoal / deltaTime : Vector3.zero;
                }
                else horizontal = toGoal.normalized * forcedDisplacementSpeed;
            }
            else if (input != Vector2.zero)
            {
                // keys take over from walking to a point
                navigating = false;
                // The factor depends only on the sign of the forward input, so back plus strafe
                // still uses 0.6; for example, speed 5 becomes 3.
                float speed = player.speed * (input.y < 0 ? backwardSpeedFactor : 1);
                // The direction is normalized and then scaled by the input magnitude, so partial
                // axis values from an override move the player more slowly.
                horizontal = (transform.forward * input.y + transform.right * input.x).normalized * speed * input.magnitude;
            }
            else if (navigating && allowed)
            {
                Vector3 toGoal = Horizontal(navigationDestination - transform.position);
                // The stopping distance is at least MovingThreshold, so a stopping distance of
                // zero still ends navigation.
                float stop = Mathf.Max(navigationStoppingDistance, MovingThreshold);
                if (toGoal.magnitude <= stop) navigating = false;
                else
                {
                    LookAtY(navigationDestination);
                    // Speed is capped so that no frame passes the stopping circle: 1 unit beyond
                    // it at a deltaTime of 0.02 allows 50 units per second. The Max guard avoids
                    // dividing by zero.
                    horizontal = toGoal.normalized * Mathf.Min(player.speed, (toGoal.magnitude - stop) / Mathf.Max(deltaTime, 0.0001f));
                }
            }
            else navigating = false;

            // Jumps start only from the ground, and gravity accumulates in the air: jumpSpeed 7
            // with gravity 20 peaks after 0.35 seconds.
            if (controller.isGrounded)
                verticalSpeed = jump ? jumpSpeed : -1;   // a little down force keeps it grounded
            else
                verticalSpeed -= gravity * deltaTime;

            velocity = horizontal + Vector3.up * verticalSpeed;
            controller.Move(velocity * deltaTime);
            lastPosition = transform.position;

            UpdateState(alive);
        }

        void UpdateState(bool alive)
        {
            // The state is chosen in priority order: dead, then airborne, then mounted, then
            // running or idle. A mounted player in the air gets MOUNTED_AIRBORNE.
            bool mounted = player.mountControl != null && player.mountControl.IsMounted();
            bool walking = Horizontal(velocity).magnitude > MovingThreshold;
            MoveState next;
            if (!alive) next = MoveState.DEAD;
            else if (!controller.isGrounded) next = mounted ? MoveState.MOUNTED_AIRBORNE : MoveState.AIRBORNE;
            else if (mounted) next = MoveState.MOUNTED;
            else next = walking ? MoveState.RUNNING : MoveState.IDLE;

            bool nowMoving = navigating || displacing || walking;
            // Sends only on a change, so an unchanged state costs no command per frame.
            if (next != state || nowMoving != moving)
            {
                // A host calls SetState directly because it already is the server.
                if (isServer) SetState(next, nowMoving);
                else CmdSetState(next, nowMoving);
            }
        }

        [Command]
        void CmdSetState(MoveState next, bool nowMoving)
        {
            // The server stores the owner's reported values in the SyncVars, which then replicate
            // to other clients.
            SetState(next, nowMoving);
        }

        void SetState(MoveState next, bool nowMoving)
        {
            state = next;
            moving = nowMoving;
        }
    }
}
