/*
 * Runs the server-side AI and the client-side animation for a networked monster built on Entity.
 * Each server tick, UpdateServer picks one handler per state string (IDLE, MOVING, CASTING,
 * STUNNED, DEAD). Each handler checks Event* predicates in priority order and returns the next
 * state, and all of them share target, skills.currentSkill and movement. Pursuit goes through
 * NavigateWithoutThrashing, which throttles repeated path requests, and through
 * UpdatePursuitProgress, which samples position once a second so RecoverStalledPursuit can retry
 * the path or give up. Death disables the corpse's enabled colliders and its agent avoidance, and
 * LateUpdate restores them once the state leaves DEAD.
 */
using Mirror;
using UnityEngine;
using UnityEngine.AI;

namespace quaviNix
{
    /// <summary>
    /// Monster entity whose server behaviour is a string-keyed state machine; the required
    /// components supply the inventory, skill list, NavMesh movement and agent sync that the state
    /// handlers call without null checks.
    /// </summary>
    [RequireComponent(typeof(Inventory))]
    [RequireComponent(typeof(MonsterSkills))]
    [RequireComponent(typeof(NavMeshMovement))]
    [RequireComponent(typeof(NetworkNavMeshAgent))]
    public class Monster : Entity
    {
        [Header("Components")]
        public MonsterInventory inventory;

        /// <summary>
        /// Movement tuning read by the state handlers; moveDistance and followDistance are both
        /// measured from startPosition, not from the current position.
        /// </summary>
        [Header("Movement")]
        [Range(0, 1)] public float moveProbability = 0.1f;  // chance per second
        /// <summary>
        /// Radius of the circle around startPosition that a random idle walk picks its destination
        /// from.
        /// </summary>
        public float moveDistance = 10; // in units
        /// <summary>
        /// Once the target's closest bounds point is farther than this from startPosition, the
        /// monster drops the target and walks home.
        /// </summary>
        public float followDistance = 20;
        /// <summary>
        /// Passed with the pursuit skill's cast range to ApproachStoppingDistance, which yields the
        /// stopping distance used while closing in.
        /// </summary>
        [Range(0.1f, 1f)] public float attackToMoveRangeRatio = 0.8f; // in % of range

        // attributes that are set after creation
        [HideInInspector] public double deathTimeEnd;
        /// <summary>
        /// Absolute NetworkTime at which a dead monster revives, set in OnDeath and overwritten by
        /// the safe-zone branches.
        /// </summary>
        [HideInInspector] public double respawnTimeEnd;
        /// <summary>
        /// Captured once in Start; used as the home point for random walks, follow range, returning
        /// home and respawn warps.
        /// </summary>
        [HideInInspector] public Vector3 startPosition;
        /// <summary>
        /// Corpse bookkeeping: the flag makes disable and restore idempotent, and the arrays and
        /// fields hold only what was changed, so that exactly that can be undone.
        /// </summary>
        private bool corpseGameplayCollisionDisabled;
        /// <summary>
        /// Holds only the colliders that were enabled at death, so colliders that were already
        /// disabled stay disabled after revival.
        /// </summary>
        private Collider[] corpseDisabledColliders;
        private NavMeshAgent corpseAgent;
        private ObstacleAvoidanceType corpseAgentAvoidance;
        /// <summary>
        /// Cached in Start; only read to find out whether a path is pending or present before a new
        /// destination is requested.
        /// </summary>
        private NavMeshAgent navigationAgent;
        /// <summary>
        /// Optional component found in Start; when present, it takes over abandoning a stalled
        /// chase and returning home.
        /// </summary>
        private IMonsterAIPursuitHandler pursuitHandler;
        /// <summary>
        /// Record of the last issued path request, compared by ShouldRequestDestination so that an
        /// unchanged or too-frequent request is skipped.
        /// </summary>
        private Vector3 lastNavigationDestination;
        private float lastNavigationStoppingDistance;
        private bool hasNavigationRequest;
        private double nextNavigationRequestAt;
        /// <summary>
        /// Pursuit stall tracking: the target being chased, the position and time of the last
        /// sample, the next sample time, and how many recovery retries have been made.
        /// </summary>
        private Entity pursuitProgressTarget;
        private Vector3 lastPursuitProgressPosition;
        private double nextPursuitProgressSampleAt;
        private double lastPursuitProgressAt;
        private int stalledPursuitRecoveryAttempts;
        /// <summary>
        /// Set when the monster drops its target and heads to startPosition; MOVING uses it to keep
        /// walking home instead of treating the missing target as a reason to stop.
        /// </summary>
        private bool returningToStart;
        /// <summary>
        /// True while a short-range damage cast started during pursuit is running, so CASTING keeps
        /// steering toward the target.
        /// </summary>
        private bool pursuitMeleeCastInMotion;
        /// <summary>
        /// Minimum seconds between two path requests issued through NavigateWithoutThrashing.
        /// </summary>
        private const float PursuitRepathInterval = 0.25f;
        /// <summary>
        /// Upper bound on cast range for a skill to be started mid-pursuit by
        /// TryStartMovingMeleeCast.
        /// </summary>
        const float MovingMeleeMaximumCastRange = 3.5f;

        // rewards: we can not export monster.level, .exp, etc. so let's at least
        // have the most basic reward as an export
        public new MonsterSkills skills => (MonsterSkills)base.skills;

        // the overworld sleep that freezes this monster's AI on the server, if any
        private ElriTec.WTOverworldMonsterSleep serverSleep;
        /// <summary>
        /// Stores the sleep object that ServerAiSleeping queries; passing null turns the check off.
        /// </summary>
        public void BindServerSleep(ElriTec.WTOverworldMonsterSleep sleep) { serverSleep = sleep; }
        /// <summary>
        /// False when no sleep object is bound, so monsters without one always animate.
        /// </summary>
        private bool ServerAiSleeping() { return serverSleep != null && serverSleep.IsSleeping; }

        /// <summary>
        /// Experience values granted as the kill reward.
        /// </summary>
        [Header("Experience Reward")]
        public long rewardExperience = 10;
        public long rewardSkillExperience = 2;

        /// <summary>
        /// Seconds a corpse stays visible (deathTime) and further seconds until it revives
        /// (respawnTime); with respawn false the object is destroyed instead of hidden.
        /// </summary>
        [Header("Respawn")]
        public float deathTime = 30;
        public bool respawn = true;
        public float respawnTime = 10;

        /// <summary>
        /// Runs base setup first, then records the home position and caches the agent; only the
        /// first MonoBehaviour that implements IMonsterAIPursuitHandler is kept.
        /// </summary>
        protected override void Start()
        {
            base.Start();
            startPosition = transform.position;
            navigationAgent = GetComponent<NavMeshAgent>();
            foreach (MonoBehaviour component in GetComponents<MonoBehaviour>())
            {
                if (component is IMonsterAIPursuitHandler handler)
                {
                    pursuitHandler = handler;
                    break;
                }
            }
        }

        /// <summary>
        /// Client-only animator sync, skipped while the AI sleep is active; corpse collision is
        /// updated on every instance regardless of that check.
        /// </summary>
        void LateUpdate()
        {
            // pass parameters to animation state machine
            if (isClient && !ServerAiSleeping())
            {
                Vector3 velocity = movement != null ? movement.GetVelocity() : Vector3.zero;
                // 0.0025 is 0.05 squared, so any speed above 0.05 units per second counts as
                // moving.
                bool moving = velocity.sqrMagnitude > 0.0025f;
                // MOVING is suppressed in CASTING, STUNNED and DEAD even if the body still has
                // velocity, so those animations take precedence.
                animator.SetBool("MOVING", state != "CASTING" && state != "STUNNED" && state != "DEAD" && moving);
                animator.SetBool("CASTING", state == "CASTING");
                animator.SetBool("STUNNED", state == "STUNNED");
                animator.SetBool("DEAD", state == "DEAD");
                // Each skill whose name matches a bool animator parameter gets that bool set while
                // its cast time is running; skills without a matching parameter are ignored.
                foreach (Skill skill in skills.skills)
                {
                    int hash = Animator.StringToHash(skill.name);
                    foreach (AnimatorControllerParameter parameter in animator.parameters)
                    {
                        if (parameter.type == AnimatorControllerParameterType.Bool && parameter.nameHash == hash)
                        {
                            animator.SetBool(hash, skill.CastTimeRemaining() > 0);
                            break;
                        }
                    }
                }
            }
            // Runs every frame so a corpse is stripped of collision on clients as well, and the
            // collision comes back as soon as state leaves DEAD.
            UpdateCorpseGameplayCollision();
        }

        /// <summary>
        /// Switches between the two corpse methods based only on state; both return early when
        /// nothing needs to change, so calling this every frame is cheap.
        /// </summary>
        private void UpdateCorpseGameplayCollision()
        {
            if (state == "DEAD")
            {
                DisableCorpseGameplayCollision();
                return;
            }
            RestoreCorpseGameplayCollision();
        }

        /// <summary>
        /// Stops movement, remembers the agent's avoidance setting before turning avoidance off,
        /// then disables the colliders in two passes.
        /// </summary>
        private void DisableCorpseGameplayCollision()
        {
            if (corpseGameplayCollisionDisabled)
                return;
            corpseGameplayCollisionDisabled = true;
            if (movement != null)
                movement.Reset();
            corpseAgent = GetComponent<NavMeshAgent>();
            if (corpseAgent != null)
            {
                corpseAgentAvoidance = corpseAgent.obstacleAvoidanceType;
                corpseAgent.ResetMovement();
                corpseAgent.obstacleAvoidanceType = ObstacleAvoidanceType.NoObstacleAvoidance;
            }
            // The first pass counts enabled colliders so the array is exactly that size, for
            // example 3 enabled out of 5 gives length 3; zero enabled leaves the array null.
            Collider[] colliders = GetComponentsInChildren<Collider>(true);
            int enabledCount = 0;
            for (int i = 0; i < colliders.Length; i++)
            {
                if (colliders[i] != null && colliders[i].enabled)
                    enabledCount++;
            }
            corpseDisabledColliders = enabledCount > 0 ? new Collider[enabledCount] : null;
            int index = 0;
            for (int i = 0; i < colliders.Length; i++)
            {
                Collider collider = colliders[i];
                if (collider != null && collider.enabled)
                {
                    collider.enabled = false;
                    corpseDisabledColliders[index++] = collider;
                }
            }
        }

        /// <summary>
        /// Re-enables only the colliders recorded at death and puts back the saved avoidance type,
        /// then clears the records so a later death captures fresh values.
        /// </summary>
        private void RestoreCorpseGameplayCollision()
        {
            if (!corpseGameplayCollisionDisabled)
                return;
            corpseGameplayCollisionDisabled = false;
            if (corpseDisabledColliders != null)
            {
                for (int i = 0; i < corpseDisabledColliders.Length; i++)
                {
                    if (corpseDisabledColliders[i] != null)
                        corpseDisabledColliders[i].enabled = true;
                }
                corpseDisabledColliders = null;
            }
            if (corpseAgent != null)
            {
                corpseAgent.obstacleAvoidanceType = corpseAgentAvoidance;
                corpseAgent = null;
            }
        }

        // finite state machine events - bool return values indicate if the
        // event was actually used
        bool EventDied() { return health.current == 0; }
        /// <summary>
        /// These events read NetworkTime against the absolute end times set by OnDeath or the
        /// safe-zone branches.
        /// </summary>
        bool EventDeathTimeElapsed() { return state == "DEAD" && NetworkTime.time >= deathTimeEnd; }
        bool EventRespawnTimeElapsed() { return state == "DEAD" && respawn && NetworkTime.time >= respawnTimeEnd; }

        /// <summary>
        /// A null target counts as disappeared, so MOVING and CASTING decide from their own context
        /// whether a missing target should end what they are doing.
        /// </summary>
        bool EventTargetDisappeared() { return target == null; }
        bool EventTargetDied() { return target != null && target.health.current == 0; }

        /// <summary>
        /// Returns false when there is no target health or no pursuit skill, which guarantees that
        /// callers getting true can use TryGetPursuitSkill's skill. Otherwise it reports whether
        /// DecideTargetAction chooses Pursue, given alive and stunned status, whether the target is
        /// in follow range and whether CastCheckDistance passes.
        /// </summary>
        bool EventTargetTooFarToAttack()
        {
            if (target == null || target.health == null || !skills.TryGetPursuitSkill(out Skill skill))
                return false;
            return MonsterAIStabilityRules.DecideTargetAction(
                health.current > 0, EventStunned(),
                true, target.health.current > 0, true,
                !EventTargetTooFarToFollow(), true, skills.CastCheckDistance(skill, out Vector3 _)) == MonsterTargetAction.Pursue;
        }

        /// <summary>
        /// Reads the agent's path state only when the agent is active and on the NavMesh, then lets
        /// ShouldRequestDestination compare it with the last request and the throttle time. Only an
        /// accepted request is sent and recorded, and it pushes the next allowed request 0.25
        /// seconds ahead.
        /// </summary>
        private void NavigateWithoutThrashing(Vector3 destination, float stoppingDistance)
        {
            double now = NetworkTime.time;
            bool planning = navigationAgent != null && navigationAgent.isActiveAndEnabled && navigationAgent.isOnNavMesh;
            bool pathPending = planning && navigationAgent.pathPending;
            bool hasPath = planning && navigationAgent.hasPath;
            if (!MonsterAIStabilityRules.ShouldRequestDestination(hasNavigationRequest, pathPending, hasPath, lastNavigationDestination, destination, lastNavigationStoppingDistance, stoppingDistance, now, nextNavigationRequestAt))
                return;
            movement.Navigate(destination, stoppingDistance);
            lastNavigationDestination = destination;
            lastNavigationStoppingDistance = stoppingDistance;
            hasNavigationRequest = true;
            nextNavigationRequestAt = now + PursuitRepathInterval;
        }

        /// <summary>
        /// Clears the request record so the next NavigateWithoutThrashing call is not judged
        /// against an old destination or throttle time.
        /// </summary>
        private void ResetNavigationRequest()
        {
            hasNavigationRequest = false;
            nextNavigationRequestAt = 0;
        }

        /// <summary>
        /// Forgets the pursued target and restarts the stall clock at the current time and
        /// position, so a later chase begins with a clean baseline.
        /// </summary>
        private void ResetPursuitProgress()
        {
            pursuitProgressTarget = null;
            lastPursuitProgressPosition = transform.position;
            nextPursuitProgressSampleAt = 0;
            lastPursuitProgressAt = NetworkTime.time;
            stalledPursuitRecoveryAttempts = 0;
        }

        /// <summary>
        /// Returns true when the chase counts as stalled. A new target resets the baseline and
        /// returns false. After that, the position is sampled at most once a second, and meaningful
        /// movement refreshes lastPursuitProgressAt. For example, a target acquired at t=0 with no
        /// movement is sampled at t=1, 2, 3 and so on, and IsStalled receives the elapsed time
        /// against a threshold of 4.
        /// </summary>
        private bool UpdatePursuitProgress()
        {
            double now = NetworkTime.time;
            if (pursuitProgressTarget != target)
            {
                pursuitProgressTarget = target;
                lastPursuitProgressPosition = transform.position;
                nextPursuitProgressSampleAt = now + 1;
                lastPursuitProgressAt = now;
                stalledPursuitRecoveryAttempts = 0;
                return false;
            }
            if (now < nextPursuitProgressSampleAt)
                return false;
            if (MonsterAIStabilityRules.HasMeaningfulProgress(lastPursuitProgressPosition, transform.position))
            {
                lastPursuitProgressAt = now;
                stalledPursuitRecoveryAttempts = 0;
            }
            lastPursuitProgressPosition = transform.position;
            nextPursuitProgressSampleAt = now + 1;
            return MonsterAIStabilityRules.IsStalled(now, lastPursuitProgressAt, 4);
        }

        /// <summary>
        /// Depending on the attempt count, either resets movement and reissues the path once
        /// (setting the counter to 1 and restarting the stall clock), or gives up. Giving up is
        /// delegated to the pursuit handler when one exists; otherwise the target is dropped and
        /// the monster walks back to startPosition.
        /// </summary>
        private void RecoverStalledPursuit(Vector3 destination, float stoppingDistance)
        {
            if (MonsterAIStabilityRules.DecidePursuitRecovery(true, stalledPursuitRecoveryAttempts) == MonsterPursuitRecoveryAction.RetryPath)
            {
                movement.Reset();
                ResetNavigationRequest();
                stalledPursuitRecoveryAttempts = 1;
                lastPursuitProgressAt = NetworkTime.time;
                nextPursuitProgressSampleAt = NetworkTime.time + 1;
                NavigateWithoutThrashing(destination, stoppingDistance);
                return;
            }
            if (pursuitHandler != null)
            {
                pursuitHandler.AbandonStalledPursuit();
                return;
            }
            target = null;
            skills.CancelCast();
            movement.Reset();
            returningToStart = true;
            ResetNavigationRequest();
            ResetPursuitProgress();
            NavigateWithoutThrashing(startPosition, 0);
        }

        /// <summary>
        /// Starts the next queued skill while still moving, but only for a TargetDamageSkill with
        /// cast range above 0 and at most 3.5 that passes the self, target and distance checks. The
        /// flag it sets makes CASTING keep steering toward the target.
        /// </summary>
        [Server]
        private bool TryStartMovingMeleeCast()
        {
            if (target == null || target.health == null || target.health.current <= 0 || target.inSafeZone)
                return false;
            int skillIndex = skills.NextSkill();
            if (skillIndex < 0 || skillIndex >= skills.skills.Count)
                return false;
            Skill skill = skills.skills[skillIndex];
            if (!(skill.data is TargetDamageSkill) || skill.castRange <= 0 || skill.castRange > MovingMeleeMaximumCastRange ||
                !skills.CastCheckSelf(skill) || !skills.CastCheckTarget(skill) ||
                !skills.CastCheckDistance(skill, out Vector3 _))
                return false;
            skills.currentSkill = skillIndex;
            skills.StartCast(skill);
            pursuitMeleeCastInMotion = true;
            return true;
        }

        /// <summary>
        /// Runs every CASTING tick; it does nothing unless a moving melee cast is active and the
        /// target is alive and outside a safe zone, and otherwise steers to the target's closest
        /// point at the approach distance.
        /// </summary>
        [Server]
        private void RefreshMovingMeleePursuit(Skill skill)
        {
            if (!pursuitMeleeCastInMotion || target == null || target.health == null ||
                target.health.current <= 0 || target.inSafeZone)
                return;
            float range = MonsterAIStabilityRules.ApproachStoppingDistance(skill.castRange, attackToMoveRangeRatio);
            Vector3 position = Utils.ClosestPoint(target, transform.position);
            NavigateWithoutThrashing(position, range);
        }

        /// <summary>
        /// Ends a moving melee cast by stopping movement and clearing the request record; does
        /// nothing for ordinary casts.
        /// </summary>
        [Server]
        private void StopMovingMeleePursuit()
        {
            if (!pursuitMeleeCastInMotion)
                return;
            pursuitMeleeCastInMotion = false;
            movement.Reset();
            ResetNavigationRequest();
        }

        /// <summary>
        /// Measured from the home position, not from the monster, so a chase is limited to
        /// followDistance around startPosition; with the default 20, a target whose nearest bounds
        /// point is 21 units from home counts as too far.
        /// </summary>
        bool EventTargetTooFarToFollow()
        {
            return target != null &&
                   Vector3.Distance(startPosition, target.collider.ClosestPointOnBounds(transform.position)) > followDistance;
        }

        bool EventTargetEnteredSafeZone() { return target != null && target.inSafeZone; }
        bool EventAggro() { return target != null && target.health.current > 0; }
        /// <summary>
        /// A valid index in skills.currentSkill means a cast is queued; -1 or any out-of-range
        /// index means none is.
        /// </summary>
        bool EventSkillRequest() { return 0 <= skills.currentSkill && skills.currentSkill < skills.skills.Count; }
        bool EventSkillFinished() { return 0 <= skills.currentSkill && skills.currentSkill < skills.skills.Count && skills.skills[skills.currentSkill].CastTimeRemaining() == 0; }
        bool EventMoveEnd() { return state == "MOVING" && !movement.IsMoving(); }
        /// <summary>
        /// Scales the per-second chance by frame time; at the default 0.1 and 0.02 seconds per
        /// frame the chance is 0.002 per tick, about 0.1 per second.
        /// </summary>
        bool EventMoveRandomly() { return UnityEngine.Random.value <= moveProbability * Time.deltaTime; }
        /// <summary>
        /// Stunned until NetworkTime reaches stunTimeEnd, inclusive.
        /// </summary>
        bool EventStunned() { return NetworkTime.time <= stunTimeEnd; }

        [Server]
        string UpdateServer_IDLE()
        {
            // events sorted by priority (e.g. target, combat, skills first)
            if (EventDied())
                return "DEAD";
            // Stunning clears movement, the path record and pursuit tracking so that nothing
            // carries over once the stun ends.
            if (EventStunned())
            {
                movement.Reset();
                ResetNavigationRequest();
                ResetPursuitProgress();
                return "STUNNED";
            }
            if (EventTargetDied())
            {
                target = null;
                skills.CancelCast();
                return "IDLE";
            }
            // Dropping the target here sets returningToStart, which makes MOVING keep walking home
            // rather than stop when it sees no target.
            if (EventTargetTooFarToFollow())
            {
                target = null;
                skills.CancelCast();
                returningToStart = true;
                ResetPursuitProgress();
                NavigateWithoutThrashing(startPosition, 0);
                return "MOVING";
            }
            // The pursuit skill lookup cannot fail here because EventTargetTooFarToAttack only
            // returned true after it succeeded.
            if (EventTargetTooFarToAttack())
            {
                skills.TryGetPursuitSkill(out Skill pursuitSkill);
                float approachRange = MonsterAIStabilityRules.ApproachStoppingDistance(pursuitSkill.castRange, attackToMoveRangeRatio);
                Vector3 closestPosition = Utils.ClosestPoint(target, transform.position);
                NavigateWithoutThrashing(closestPosition, approachRange);
                return "MOVING";
            }
            // A target in a safe zone makes the monster die on purpose; the respawn time is then
            // set from now, overriding the later time OnDeath set.
            if (EventTargetEnteredSafeZone())
            {
                OnDeath();
                respawnTimeEnd = NetworkTime.time + respawnTime;
                return "DEAD";
            }
            // A queued skill is started only if both self and target checks pass; otherwise the
            // queue is cleared and the target is dropped if it failed the target check.
            if (EventSkillRequest())
            {
                Skill skill = skills.skills[skills.currentSkill];
                // can we still cast it, or did we just die?
                if (skills.CastCheckSelf(skill))
                {
                    // still have a target?
                    if (skills.CastCheckTarget(skill))
                    {
                        skills.StartCast(skill);
                        return "CASTING";
                    }
                    // otherwise stop
                    else
                    {
                        target = null;
                        skills.currentSkill = -1;
                        return "IDLE";
                    }
                }
                // otherwise don't wait until the exact time when the target
                // is dead or unreachable, just reset immediately
                skills.currentSkill = -1;
                return "IDLE";
            }
            // Aggro only queues a skill and stays IDLE; the next tick's skill request branch
            // starts the cast.
            if (EventAggro())
            {
                // if skills is empty, then it will throw an exception
                if (skills.skills.Count > 0)
                {
                    // use n-th skill
                    skills.currentSkill = skills.NextSkill();
                }
                else
                {
                    Debug.LogError(name + " has no skills to attack with.");
                }
                return "IDLE";
            }
            // Random walks bypass NavigateWithoutThrashing, so the request record is cleared to
            // keep it from describing a stale destination.
            if (EventMoveRandomly())
            {
                // run to a random position in movement range
                Vector2 randomCircle = Random.insideUnitCircle * moveDistance; // in XZ
                ResetPursuitProgress();
                ResetNavigationRequest();
                movement.Navigate(startPosition + new Vector3(randomCircle.x, 0, randomCircle.y), 0);
                return "MOVING";
            }
            // events with no return. processing doesn't impact other events.
            EventDeathTimeElapsed();
            EventRespawnTimeElapsed();
            EventMoveEnd();
            EventSkillFinished();
            EventTargetDisappeared();
            return "IDLE"; // nothing interesting happened
        }

        /// <summary>
        /// Handles chasing, returning home and random walking; any non-null target cancels a home
        /// return first.
        /// </summary>
        [Server]
        string UpdateServer_MOVING()
        {
            // events sorted by priority (e.g. target, combat, skills first)
            if (EventDied())
            {
                // we died, no matter what we were doing before
                movement.Reset();
                return "DEAD";
            }
            if (EventStunned())
            {
                movement.Reset();
                ResetNavigationRequest();
                ResetPursuitProgress();
                return "STUNNED";
            }
            if (target != null)
                returningToStart = false;
            if (EventTargetDied())
            {
                target = null;
                skills.CancelCast();
                movement.Reset();
                ResetNavigationRequest();
                ResetPursuitProgress();
                return "IDLE";
            }
            // A missing target only matters here when a chase was being tracked or the monster is
            // heading home; a plain random walk with no target falls through to the later checks.
            if (EventTargetDisappeared())
            {
                // releasing a target means the monster walks back to the start.
                // in that state it must not resume pursuing, attacking early,
                // or replacing home-return with skill movement.
                if (pursuitProgressTarget != null || returningToStart)
                {
                    // While heading home, the monster keeps MOVING until the move ends, then
                    // clears the request record and goes IDLE.
                    if (returningToStart)
                    {
                        if (EventMoveEnd())
                        {
                            returningToStart = false;
                            ResetNavigationRequest();
                            return "IDLE";
                        }
                        return "MOVING";
                    }
                    // a pursuit handler owns its own return home. Other
                    // monster variants still use the local home-return path.
                    if (pursuitHandler != null && pursuitHandler.IsReturningHome)
                        return "IDLE";
                    skills.CancelCast();
                    movement.Reset();
                    ResetNavigationRequest();
                    ResetPursuitProgress();
                    return "IDLE";
                }
            }
            if (EventTargetTooFarToFollow())
            {
                target = null;
                skills.CancelCast();

                returningToStart = true;
                ResetPursuitProgress();
                NavigateWithoutThrashing(startPosition, 0);
                return "MOVING";
            }
            // Each chase tick samples progress; when the chase is stalled and
            // ShouldAbandonStalledPursuit agrees, recovery runs. The result is MOVING when the
            // local home return or retry path applies, or IDLE when a pursuit handler took over.
            if (EventTargetTooFarToAttack())
            {
                skills.TryGetPursuitSkill(out Skill pursuitSkill);
                float approachRange = MonsterAIStabilityRules.ApproachStoppingDistance(pursuitSkill.castRange, attackToMoveRangeRatio);

                Vector3 closestPosition = Utils.ClosestPoint(target, transform.position);
                if (UpdatePursuitProgress() && MonsterAIStabilityRules.ShouldAbandonStalledPursuit(health.current > 0, EventStunned(), target != null && target.health.current > 0, true, !EventTargetTooFarToFollow(), NetworkTime.time, lastPursuitProgressAt))
                {
                    RecoverStalledPursuit(closestPosition, approachRange);
                    return pursuitHandler == null ? "MOVING" : "IDLE";
                }
                NavigateWithoutThrashing(closestPosition, approachRange);
                return "MOVING";
            }
            if (EventTargetEnteredSafeZone())
            {
                OnDeath();
                respawnTimeEnd = NetworkTime.time + respawnTime;
                return "DEAD";
            }
            // Target in reach: first try a cast that keeps moving; otherwise queue the next skill,
            // stop, and let IDLE start the cast. A negative NextSkill result means no skill is
            // ready, so the chase continues.
            if (EventAggro())
            {
                // A slow demon may release its chase range while committed to
                // a melee animation; keep that attack on its owned target.
                if (TryStartMovingMeleeCast())
                    return "CASTING";

                // if skills is empty, then it will throw an exception
                if (skills.skills.Count > 0)
                {
                    // use n-th skill
                    int skillIndex = skills.NextSkill();
                    if (skillIndex < 0) return "MOVING";
                    skills.currentSkill = skillIndex;
                }
                else
                {
                    Debug.LogError(name + " has no skills to attack with.");
                }
                movement.Reset();
                ResetNavigationRequest();
                ResetPursuitProgress();
                return "IDLE";
            }
            // The request record is cleared so a later path to the same point is not skipped.
            if (EventMoveEnd())
            {
                // we reached the dest but found no target by then.
                // just go back to idle, that's smoother than waiting for
                // next random move event.
                ResetNavigationRequest();
                return "IDLE";
            }
            // events with no return. processing an event (e.g. OnDeath or
            // EndStun) doesn't mean that we can't move anymore.
            EventDeathTimeElapsed();
            EventRespawnTimeElapsed();
            EventSkillFinished();
            EventTargetDisappeared();
            EventSkillRequest();
            EventMoveRandomly();
            return "MOVING"; // nothing interesting happened
        }

        /// <summary>
        /// Faces the target every tick, then cancels on death, stun or a lost skill index; a
        /// missing, dead or safe-zone target ends the cast only for skills flagged
        /// cancelCastIfTargetDied.
        /// </summary>
        [Server]
        string UpdateServer_CASTING()
        {
            if (target)
                movement.LookAtY(target.transform.position);
            // events sorted by priority (e.g. target, death, skill, aggro, ...)
            if (EventDied())
            {
                StopMovingMeleePursuit();
                return "DEAD";
            }
            if (EventStunned())
            {
                StopMovingMeleePursuit();
                skills.CancelCast();
                movement.Reset();
                ResetNavigationRequest();
                ResetPursuitProgress();
                return "STUNNED";
            }
            // try to cancel if possible
            if (skills.currentSkill < 0 || skills.currentSkill >= skills.skills.Count)
            {
                StopMovingMeleePursuit();
                skills.currentSkill = -1;
                target = null;
                return "IDLE";
            }
            // for skills with cast time, we may stop during cast, e.g. if
            // target died, wants to move, is attacked, etc.
            if (EventTargetDisappeared())
            {
                Skill skill = skills.skills[skills.currentSkill];
                if (skill.cancelCastIfTargetDied)
                {
                    StopMovingMeleePursuit();
                    skills.CancelCast();
                    target = null;
                    return "IDLE";
                }
            }
            if (EventTargetDied())
            {
                Skill skill = skills.skills[skills.currentSkill];
                if (skill.cancelCastIfTargetDied)
                {
                    StopMovingMeleePursuit();
                    skills.CancelCast();
                    target = null;
                    return "IDLE";
                }
            }
            if (EventTargetEnteredSafeZone())
            {
                Skill skill = skills.skills[skills.currentSkill];
                if (skill.cancelCastIfTargetDied)
                {
                    StopMovingMeleePursuit();
                    OnDeath();
                    respawnTimeEnd = NetworkTime.time + respawnTime;
                    return "DEAD";
                }
            }
            // Steers toward the target before the finish check, so a moving melee cast follows its
            // target on every tick it runs.
            RefreshMovingMeleePursuit(skills.skills[skills.currentSkill]);
            // Finishing applies the skill, drops a target it killed, and moves the index to
            // lastSkill so that the next aggro picks from there.
            if (EventSkillFinished())
            {
                pursuitMeleeCastInMotion = false;
                skills.FinishCast(skills.skills[skills.currentSkill]);
                if (target != null && target.health.current == 0)
                {
                    target = null;
                    movement.Reset();
                    ResetNavigationRequest();
                }
                skills.lastSkill = skills.currentSkill;
                skills.currentSkill = -1;
                return "IDLE";
            }
            // events with no return. event processing doesn't mean we can't
            // move anymore, so casting state must always be returned below.
            EventDeathTimeElapsed();
            EventRespawnTimeElapsed();
            EventMoveEnd();
            EventTargetTooFarToAttack();
            EventTargetTooFarToFollow();
            EventAggro();
            EventSkillRequest();
            EventMoveRandomly();
            return "CASTING";
        }

        /// <summary>
        /// Entering STUNNED already cleared movement and pursuit, so the only exit is to IDLE once
        /// the stun time passes, unless death comes first.
        /// </summary>
        [Server]
        string UpdateServer_STUNNED()
        {
            // events sorted by priority (e.g. target, combat, skills first)
            if (EventDied())
                return "DEAD";
            if (EventStunned())
                return "STUNNED";

            return "IDLE";
        }

        /// <summary>
        /// Respawn is checked before the death timer. With defaults, a death at t=0 gives
        /// deathTimeEnd 30 and respawnTimeEnd 40: from 30 the corpse is hidden or destroyed, and at
        /// 40 it revives at startPosition with empty gold and inventory.
        /// </summary>
        [Server]
        string UpdateServer_DEAD()
        {
            // respawn after a given time if we died before
            //   (using a separate variable instead of updating respawn=0
            //    because we need the original respawn=time in OnAggro etc.)
            // we need to create it or load it
            if (EventRespawnTimeElapsed())
            {
                // reset inventory
                gold = 0;
                // The inventory is emptied before Show and Revive, so a revived monster starts
                // without the previous life's loot.
                inventory.slots.Clear();
                // restore
                Show();
                movement.Warp(startPosition);
                Revive();

                return "IDLE";
            }
            else if (EventDeathTimeElapsed())
            {
                // When respawn is off, the networked object is destroyed for all clients, and the
                // handler never runs again for it.
                if (respawn) Hide();
                else NetworkServer.Destroy(gameObject);
                return "DEAD";
            }

            // events with no return. event processing doesn't mean we can't
            // move anymore, so casting state must always be returend below.
            EventSkillRequest();
            EventSkillFinished();
            EventMoveEnd();
            EventTargetDisappeared();
            EventTargetDied();
            EventTargetTooFarToFollow();
            EventTargetTooFarToAttack();
            EventTargetEnteredSafeZone();
            EventAggro();
            EventMoveRandomly();
            EventStunned();
            EventDied();
            return "DEAD"; // nothing interesting happened
        }

        /// <summary>
        /// A sleep component blocks AI only while the monster is alive, so a sleeping monster that
        /// dies still runs DEAD for its despawn and respawn timers. A blocked tick returns the
        /// current state unchanged.
        /// </summary>
        [Server]
        protected override string UpdateServer()
        {
            if (GetComponent(typeof(IMonsterAISleep)) is IMonsterAISleep sleep &&
                health.current > 0 && sleep.BlockServerAi(this))
                return state;

            if (state == "IDLE") return UpdateServer_IDLE();
            if (state == "MOVING") return UpdateServer_MOVING();
            if (state == "CASTING") return UpdateServer_CASTING();
            if (state == "STUNNED") return UpdateServer_STUNNED();
            if (state == "DEAD") return UpdateServer_DEAD();
            // An unknown state is logged and replaced with IDLE, so the state machine recovers on
            // the next tick.
            Debug.LogError("invalid state:" + state);
            return "IDLE";
        }

        /// <summary>
        /// Clients repeat the server's facing while a cast is running, so the turn toward the
        /// target shows locally.
        /// </summary>
        [Client]
        protected override void UpdateClient()
        {
            // look at target while casting
            if (state == "CASTING" && target )
                movement.LookAtY(target.transform.position);
        }

        /// <summary>
        /// Editor view of the yellow random-walk radius and gray follow radius; during play they
        /// are drawn around startPosition because the monster may have wandered away.
        /// </summary>
        public void OnDrawGizmos()
        {
            // use start position if playing, otherwise current position
            Vector3 pos = Application.isPlaying ? startPosition : transform.position;

            // movement radius
            Gizmos.color = Color.yellow;
            Gizmos.DrawWireSphere(pos, moveDistance);

            // follow radius
            Gizmos.color = Color.gray;
            Gizmos.DrawWireSphere(pos, followDistance);
        }

        /// <summary>
        /// Runs base aggro handling first; an IMonsterAggroHandler that returns true replaces the
        /// default target choice entirely.
        /// </summary>
        [ServerCallback]
        public override void OnAggro(Entity entity)
        {
            base.OnAggro(entity);
            if (GetComponent(typeof(IMonsterAggroHandler)) is IMonsterAggroHandler handler &&
                handler.HandleAggro(this, entity))
                return;
            if (CanAttack(entity))
            {
                if (target == null)
                {
                    // simply set it whenever we have no target yet
                    target = entity;
                }
                // otherwise prefer closer one if not casting yet
                // ignore self because unity's distance function uses capsule
                // colliders so it won't be correct since our position is the
                // center of the capsule where the distance is 0.
                // can happen when spawning a monster on top of a player, or when
                // stepping on top of it looking up.
                else if (entity != target)
                {
                    // Distances between transform positions, so an attacker standing on this
                    // monster is compared by centres.
                    float oldDistance = Vector3.Distance(transform.position, target.transform.position);
                    float newDistance = Vector3.Distance(transform.position, entity.transform.position);
                    // Switches only when the new entity is under 80% of the current distance; with
                    // the current target 10 units away, a newcomer must be closer than 8.
                    if (newDistance < oldDistance * 0.8f) // only if convincingly closer
                        target = entity;
                }
            }
        }

        /// <summary>
        /// Sets both timers from the death moment (respawn comes respawnTime after the corpse
        /// timer) and removes corpse collision right away on the server, without waiting for
        /// LateUpdate.
        /// </summary>
        [Server]
        public override void OnDeath()
        {
            base.OnDeath();
            deathTimeEnd = NetworkTime.time + deathTime;
            respawnTimeEnd = deathTimeEnd + respawnTime;
            DisableCorpseGameplayCollision();
        }

        /// <summary>
        /// Training demons may strike players that WTTrainingTargetRules allows regardless of the
        /// base filter; otherwise the base check must pass and the target must be a Player, Pet or
        /// Mount.
        /// </summary>
        public override bool CanAttack(Entity entity)
        {
            // training demons are environment monsters: their contact checks
            // ignore normal non-combat target filters, but still require the
            // same server-verified regional hostile/PvP authority.
            if (WTTrainingTargetRules.IsTrainingDamageSource(this) &&
                entity is Player &&
                WTTrainingTargetRules.CanStrikeTrainingTarget(this, entity))
                return true;
            return base.CanAttack(entity) &&
                   (entity is Player || entity is Pet || entity is Mount);
        }

        /// <summary>
        /// Runs for the local player clicking this monster: skill 0 is used when the player can
        /// attack and has skills, otherwise the player walks to the monster's closest point within
        /// interaction range.
        /// </summary>
        protected override void OnInteract()
        {
            Player player = Player.localPlayer;
            if (player.CanAttack(this) && player.skills.skills.Count > 0)
            {
                // use default attack skill
                player.skills.TryUse(0);
            }
            else
            {
                // otherwise navigate to the target
                Vector3 bestDestination = Utils.ClosestPoint(this, player.transform.position);
                player.movement.Navigate(bestDestination, player.interactionRange);
            }
        }
    }
}
