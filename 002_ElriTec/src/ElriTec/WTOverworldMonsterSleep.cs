/*
 * Suspends an idle overworld monster while no player is close and brings it back when one
 * approaches. The component registers with WTMonsterSleepScheduler while enabled; ApplyProximity
 * takes the squared distance to the nearest player and the settings, asks the sleep rules whether
 * to sleep, and enters sleep only if the monster's state, target, threat and health allow it.
 * EnterSleep resets movement, stops and disables the NavMeshAgent, clears animator flags, turns
 * the animator off on a headless server, and disables the Monster and threat components.
 * ResumeMovementOnly reverses only the steps recorded in the suspended flags, warping the agent
 * back onto the NavMesh at the saved position.
 */
using Mirror;
using quaviNix;
using UnityEngine;
using UnityEngine.AI;

namespace ElriTec
{
    /// <summary>
    /// Puts an idle overworld monster to sleep when no player is near: stops
    /// its agent, animator and AI callbacks, and restores them on waking.
    /// </summary>
    [DisallowMultipleComponent]
    [RequireComponent(typeof(Monster))]
    public sealed class WTOverworldMonsterSleep : MonoBehaviour, IMonsterAISleep
    {
        private Monster monster;
        private MonsterThreatController threat;
        private Animator animator;
        private NavMeshAgent agent;
        /// <summary>
        /// The suspended flags record which steps EnterSleep actually took, so waking undoes only
        /// those; animatorWasEnabled keeps the animator's prior state rather than forcing it on.
        /// </summary>
        private bool animatorWasEnabled;
        private bool suspendedAnimator;
        private bool suspendedAgent;
        private bool suspendedCallbacks;
        private Vector3 suspendedPosition;
        public bool IsSleeping { get; private set; }
        public bool AiCallbacksSuspended { get { return suspendedCallbacks; } }

        private void Awake()
        {
            CacheParts();
        }

        private void CacheParts()
        {
            // Each part is looked up only while missing; EnterSleep calls this again so components
            // added after Awake are picked up.
            if (monster == null) monster = GetComponent<Monster>();
            if (threat == null) threat = GetComponent<MonsterThreatController>();
            if (animator == null) animator = GetComponentInChildren<Animator>();
            if (agent == null) agent = GetComponent<NavMeshAgent>();
        }

        private void OnEnable()
        {
            WTMonsterSleepScheduler.Register(this);
        }

        private void OnDisable()
        {
            WTMonsterSleepScheduler.Unregister(this);
            // When the whole object is deactivated, activeInHierarchy is false and nothing is
            // restored here.
            if (IsSleeping && gameObject.activeInHierarchy) ResumeMovementOnly();
        }

        public bool BlockServerAi(Monster source)
        {
            // Blocks only this component's own monster, and only while it is alive and not in the
            // "DEAD" state, so a dead monster's AI is never held back.
            return IsSleeping && source == monster && monster.health.current > 0
                && monster.state != "DEAD";
        }

        public void ApplyProximity(float nearestDistanceSquared, WTMonsterSleepSettings settings)
        {
            if (monster == null || settings == null) return;
            // The current sleep state is passed with both distances, so the answer can differ for
            // a sleeping and an awake monster at the same distance.
            if (!WTMonsterSleepRules.WantsSleep(IsSleeping, nearestDistanceSquared,
                settings.wakeDistance, settings.sleepDistance))
            {
                if (IsSleeping) Wake();
                return;
            }
            // An awake monster the rules do not allow to sleep simply stays awake until a later
            // call.
            if (IsSleeping || !CanEnterSleep()) return;
            EnterSleep();
        }

        public void Wake()
        {
            if (!IsSleeping) return;
            IsSleeping = false;
            ResumeMovementOnly();
        }

        private bool CanEnterSleep()
        {
            // Without a health component the monster never sleeps.
            if (monster == null || monster.health == null) return false;
            return WTMonsterSleepRules.MayEnterSleep(monster.state, monster.target != null,
                threat != null && threat.HasThreat,
                threat != null && threat.IsReturningHome, monster.health.current);
        }

        private void EnterSleep()
        {
            CacheParts();
            IsSleeping = true;
            if (monster != null && monster.movement != null) monster.movement.Reset();
            // isStopped and ResetPath are only valid on an enabled agent placed on the NavMesh.
            if (agent != null && agent.isActiveAndEnabled && agent.isOnNavMesh)
            {
                agent.isStopped = true;
                agent.ResetPath();
            }
            if (animator != null && animator.isActiveAndEnabled)
            {
                animator.SetBool("MOVING", false);
                animator.SetBool("CASTING", false);
                animator.SetBool("STUNNED", false);
            }
            // Saved before the agent is disabled; PlaceAgent uses it on wake.
            suspendedPosition = transform.position;
            if (agent != null && agent.enabled)
            {
                agent.enabled = false;
                suspendedAgent = true;
            }
            // The animator is switched off only on a headless server.
            if (animator != null && NetworkServerActiveHeadless())
            {
                animatorWasEnabled = animator.enabled;
                animator.enabled = false;
                suspendedAnimator = true;
            }
            SuspendAiCallbacks();
        }

        private void SuspendAiCallbacks()
        {
            if (threat == null) threat = GetComponent<MonsterThreatController>();
            // Disabling the Monster and threat components stops their Unity update callbacks until
            // RestoreAiCallbacks.
            if (monster != null) monster.enabled = false;
            if (threat != null) threat.enabled = false;
            suspendedCallbacks = true;
        }

        private void RestoreAiCallbacks()
        {
            if (threat == null) threat = GetComponent<MonsterThreatController>();
            if (threat != null) threat.enabled = true;
            if (monster != null) monster.enabled = true;
            suspendedCallbacks = false;
        }

        private void ResumeMovementOnly()
        {
            if (suspendedAgent && agent != null)
            {
                // The agent must be enabled before TryWarp, which rejects an inactive agent.
                agent.enabled = true;
                suspendedAgent = false;
                // A failed placement only logs; the agent stays enabled and is unstopped only if
                // it is on the NavMesh.
                if (!PlaceAgent(suspendedPosition))
                    Debug.LogWarning("WT sleep could not reattach the NavMeshAgent at " + suspendedPosition + ".", this);
                if (agent.isOnNavMesh) agent.isStopped = false;
            }
            else if (agent != null && agent.isActiveAndEnabled && agent.isOnNavMesh)
            {
                // The agent was not disabled by EnterSleep, so it only needs unstopping.
                agent.isStopped = false;
            }
            if (suspendedAnimator && animator != null)
            {
                animator.enabled = animatorWasEnabled;
                suspendedAnimator = false;
            }
            if (suspendedCallbacks) RestoreAiCallbacks();
        }

        // Tries a 0.5 m sample first, then 2 m; success means the agent ended up on the NavMesh.
        private bool PlaceAgent(Vector3 position)
        {
            // Example: a saved point 1 m off the NavMesh fails the 0.5 m sample and succeeds with
            // 2 m.
            if (TryWarp(position, 0.5f)) return true;
            return TryWarp(position, 2f);
        }

        private bool TryWarp(Vector3 position, float radius)
        {
            if (agent == null || !agent.isActiveAndEnabled) return false;
            NavMeshHit hit;
            if (!NavMesh.SamplePosition(position, out hit, radius, NavMesh.AllAreas)) return false;
            if (!agent.Warp(hit.position)) return false;
            // The monster's movement component is moved to the same point so it agrees with the
            // agent.
            if (monster != null && monster.movement != null) monster.movement.Warp(hit.position);
            return agent.isOnNavMesh;
        }

        private static bool NetworkServerActiveHeadless()
        {
            // Headless here means a server with no local client running.
            return NetworkServer.active && !NetworkClient.active;
        }

        /// <summary>
        /// Enters sleep directly, skipping the distance rules and CanEnterSleep.
        /// </summary>
        internal void EnterSleepForTests()
        {
            EnterSleep();
        }
    }
}
