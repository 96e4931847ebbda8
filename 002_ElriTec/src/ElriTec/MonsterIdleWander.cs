using UnityEngine;
using Mirror;
using quaviNix;

namespace ElriTec
{
    // Idle behaviour: while a monster has no target, it wanders a few steps
    // around home, pauses, and wanders again.
    [DisallowMultipleComponent]
    [RequireComponent(typeof(Monster))]
    public sealed class MonsterIdleWander : MonoBehaviour
    {
        public bool wanderEnabled = true;
        [Min(0)] public float wanderRadius = 3f;   // metres a monster may idle-wander from home
        [Min(0)] public float idlePauseMin = 2f;   // seconds standing still between wanders
        [Min(0)] public float idlePauseMax = 5f;

        private double nextWanderAt;
        private bool hadPath;

        // Abandon the current idle path immediately so the monster turns toward
        // whatever the caller is about to make it do.
        public void Stop(Monster monster)
        {
            // The agent is only reset when this component started the path, so paths set elsewhere
            // are left alone.
            if (hadPath && monster != null && monster.movement != null) monster.movement.Reset();
            hadPath = false;
            // A fresh pause follows, so wandering does not resume the moment the caller finishes.
            nextWanderAt = NetworkTime.time + RollPause();
        }

        public void ResetSchedule()
        {
            hadPath = false;
            nextWanderAt = NetworkTime.time + RollPause();
        }

        [Server]
        public void UpdateIdle(Monster monster, UnityEngine.Vector3 home)
        {
            if (!NetworkServer.active)
            {
                Debug.LogWarning("[Server] function 'System.Void ElriTec.MonsterIdleWander::UpdateIdle(quaviNix.Monster,UnityEngine.Vector3)' called when server was not active");
                return;
            }
            // Any target suspends wandering; a zero radius turns it off.
            if (!wanderEnabled || wanderRadius <= 0f || monster == null
                || monster.health == null || monster.health.current <= 0
                || monster.target != null)
                return;

            // Only wander with an active agent that is on the navmesh.
            UnityEngine.AI.NavMeshAgent agent = monster.movement != null ? monster.movement.GetComponent<UnityEngine.AI.NavMeshAgent>() : null;
            if (agent == null || !agent.isActiveAndEnabled || !agent.isOnNavMesh) return;

            // Mid-wander: watch for arrival, then start the pause timer.
            if (agent.pathPending || agent.remainingDistance > agent.stoppingDistance + 0.05f)
            {
                hadPath = true;
                return;
            }
            // The pause timer starts at arrival, not when the wander began.
            if (hadPath)
            {
                hadPath = false;
                nextWanderAt = NetworkTime.time + RollPause();
            }

            if (NetworkTime.time < nextWanderAt) return;

            // Up to 8 random points are tried; if none lands on the navmesh within the radius, the
            // whole pause is waited again.
            for (int i = 0; i < 8; ++i)
            {
                UnityEngine.Vector2 offset = Random.insideUnitCircle * wanderRadius;
                if (!UnityEngine.AI.NavMesh.SamplePosition(home + new UnityEngine.Vector3(offset.x, 0f, offset.y),
                        out UnityEngine.AI.NavMeshHit hit, 1f, UnityEngine.AI.NavMesh.AllAreas))
                    continue;
                // Snapping to the navmesh can move the point up to 1 unit, so the result is
                // checked against the radius again.
                if (UnityEngine.Vector3.Distance(home, hit.position) > wanderRadius + 0.05f) continue;
                monster.movement.Navigate(hit.position, 0f);
                hadPath = true;
                return;
            }
            nextWanderAt = NetworkTime.time + RollPause();
        }

        private float RollPause()
        {
            // Swapped or negative pause bounds are normalised, e.g. min 5 and max 2 roll between 2
            // and 5.
            float lower = Mathf.Max(0f, Mathf.Min(idlePauseMin, idlePauseMax));
            float upper = Mathf.Max(lower, Mathf.Max(idlePauseMin, idlePauseMax));
            return Random.Range(lower, upper);
        }
    }
}
