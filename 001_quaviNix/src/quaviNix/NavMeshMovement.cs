using UnityEngine;
using UnityEngine.AI;

namespace quaviNix
{
    /// <summary>
    /// Movement on the navigation mesh through a NavMeshAgent, at the entity's speed.
    /// </summary>
    [RequireComponent(typeof(NavMeshAgent))]
    public abstract class NavMeshMovement : Movement
    {
        [Header("Components")]
        public Entity entity;
        public NavMeshAgent agent;

        // how far to look around a requested point for the navigation mesh
        const float SampleRadius = 2f;

        public override Vector3 GetVelocity() => agent.velocity;

        public override bool IsMoving()
        {
            return agent.pathPending ||
                   agent.remainingDistance > agent.stoppingDistance ||
                   agent.velocity != Vector3.zero;
        }

        public override void LookAtY(Vector3 position)
        {
            transform.LookAt(new Vector3(position.x, transform.position.y, position.z));
        }

        public override bool CanNavigate() => true;

        public override void Navigate(Vector3 destination, float stoppingDistance)
        {
            if (!agent.isActiveAndEnabled || !agent.isOnNavMesh) return;
            agent.stoppingDistance = stoppingDistance;
            agent.destination = destination;
        }

        public override bool IsValidSpawnPoint(Vector3 position)
        {
            return NavMesh.SamplePosition(position, out NavMeshHit _, 0.1f, NavMesh.AllAreas);
        }

        public override Vector3 NearestValidDestination(Vector3 destination)
        {
            return NavMesh.SamplePosition(destination, out NavMeshHit hit, SampleRadius, NavMesh.AllAreas)
                ? hit.position
                : transform.position;
        }

        public override bool DoCombatLookAt() => true;

        void Update()
        {
            // slows, hastes and death change the entity's speed at any time
            agent.speed = entity.speed;
        }
    }
}
