// Stand-in for the engine: navigation without a baked mesh. Everywhere is walkable; agents move in a
// straight line to their destination at their speed, one step each frame.
using System;

namespace UnityEngine.AI
{
    public static class NavMesh
    {
        public const int AllAreas = -1;

        /// <summary>
        /// Stored but never read: a straight-line path takes no search iterations here.
        /// </summary>
        public static int pathfindingIterationsPerFrame { get; set; } = 100;

        // Every point is on the mesh, so the nearest point is the point itself.
        public static bool SamplePosition(Vector3 sourcePosition, out NavMeshHit hit, float maxDistance, int areaMask)
        {
            hit = new NavMeshHit { position = sourcePosition, distance = 0f, hit = true };
            return true;
        }

        // A mesh without edges never blocks the straight line: the ray reaches its target.
        public static bool Raycast(Vector3 sourcePosition, Vector3 targetPosition, out NavMeshHit hit, int areaMask)
        {
            hit = new NavMeshHit { position = targetPosition, distance = Vector3.Distance(sourcePosition, targetPosition), hit = false };
            return false;
        }
    }

    public class NavMeshAgent : Behaviour
    {
        Vector3 target;

        public float speed { get; set; } = 3.5f;
        public float stoppingDistance { get; set; }
        public bool isStopped { get; set; }
        public bool updatePosition { get; set; } = true;
        public bool updateRotation { get; set; } = true;
        /// <summary>
        /// Kept as set; agents here avoid no obstacles and no other agents, whatever the level.
        /// </summary>
        public ObstacleAvoidanceType obstacleAvoidanceType { get; set; } = ObstacleAvoidanceType.HighQualityObstacleAvoidance;
        public bool hasPath { get; private set; }
        public Vector3 velocity { get; set; }
        // Paths are straight lines, found at once.
        public bool pathPending => false;
        public bool isOnNavMesh => isActiveAndEnabled;

        public Vector3 destination
        {
            get => hasPath ? target : transform.position;
            set => SetDestination(value);
        }

        public float remainingDistance => hasPath ? Vector3.Distance(transform.position, target) : 0f;

        public NavMeshPath path
        {
            get
            {
                var p = new NavMeshPath();
                if (hasPath) p.Set(new[] { transform.position, target }, NavMeshPathStatus.PathComplete);
                return p;
            }
        }

        public bool SetDestination(Vector3 target)
        {
            if (!isOnNavMesh) return false;
            this.target = target;
            hasPath = true;
            return true;
        }

        public void ResetPath()
        {
            hasPath = false;
            velocity = Vector3.zero;
        }

        public bool Warp(Vector3 newPosition)
        {
            transform.position = newPosition;
            ResetPath();
            return true;
        }

        void Update()
        {
            if (!hasPath || isStopped)
            {
                velocity = Vector3.zero;
                return;
            }
            Vector3 from = transform.position;
            Vector3 to = target - from;
            float distance = to.magnitude;
            if (distance <= Mathf.Max(stoppingDistance, 1e-4f))
            {
                velocity = Vector3.zero;
                if (distance <= 1e-4f) hasPath = false;
                return;
            }
            // The agent is at full speed from its first step and faces its heading at once; the
            // engine's agent speeds up by its acceleration and turns at its angular speed.
            float step = Mathf.Min(speed * Time.deltaTime, distance);
            Vector3 direction = to / distance;
            velocity = Time.deltaTime > 0f ? direction * (step / Time.deltaTime) : Vector3.zero;
            if (updatePosition) transform.position = from + direction * step;
            Vector3 flat = new Vector3(direction.x, 0f, direction.z);
            if (updateRotation && flat.sqrMagnitude > 1e-6f) transform.rotation = Quaternion.LookRotation(flat);
        }
    }

    public class NavMeshPath
    {
        Vector3[] points = new Vector3[0];

        public Vector3[] corners => (Vector3[])points.Clone();
        public NavMeshPathStatus status { get; private set; } = NavMeshPathStatus.PathInvalid;

        internal void Set(Vector3[] corners, NavMeshPathStatus status)
        {
            points = corners;
            this.status = status;
        }
    }

    public struct NavMeshHit
    {
        public Vector3 position { get; internal set; }
        public float distance { get; internal set; }
        public bool hit { get; internal set; }
    }

    public enum NavMeshPathStatus { PathComplete = 0, PathPartial = 1, PathInvalid = 2 }
    public enum ObstacleAvoidanceType { NoObstacleAvoidance = 0, LowQualityObstacleAvoidance = 1, MedQualityObstacleAvoidance = 2, GoodQualityObstacleAvoidance = 3, HighQualityObstacleAvoidance = 4 }
}
