using Mirror;
using UnityEngine;

namespace quaviNix
{
    // enemy that stands still and doesn't aggro nor move
    [RequireComponent(typeof(Monster))]
    [RequireComponent(typeof(Movement))]
    [RequireComponent(typeof(Skills))]
    [DisallowMultipleComponent]
    public class TrainingDummy : NetworkBehaviour
    {
        // components
        Monster monster;
        Movement movement;
        Skills skills;

        /// <summary>
        /// Setup runs only on the server, where KeepPassive runs.
        /// </summary>
        public override void OnStartServer()
        {
            base.OnStartServer();

            // components
            monster = GetComponent<Monster>();
            movement = GetComponent<Movement>();
            skills = GetComponent<Skills>();

            // disable aggro area to really not aggro anyone
            AggroArea aggro = GetComponentInChildren<AggroArea>();
            if (aggro != null)
            {
                aggro.enabled = false;
                // Unity still delivers trigger messages to a disabled script, so the collider is
                // switched off as well.
                Collider aggroCollider = aggro.GetComponent<Collider>();
                if (aggroCollider != null) aggroCollider.enabled = false;
            }

            // keep passive to clear EVERY target that comes along or is set.
            InvokeRepeating(nameof(KeepPassive), 0, 0.1f);
        }

        public override void OnStopServer()
        {
            // Stops the repeat so KeepPassive does not run after the server stops.
            CancelInvoke(nameof(KeepPassive));
            base.OnStopServer();
        }

        // make sure EVERY target is cleared, so recheck periodically.
        [Server]
        void KeepPassive()
        {
            monster.SetTarget(null);
            movement.Reset();
        }
    }
}
