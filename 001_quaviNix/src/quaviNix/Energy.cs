using Mirror;
using UnityEngine;
using UnityEngine.Events;

namespace quaviNix
{
    /// <summary>
    /// A resource that can run empty and recovers over time on the server: health, mana.
    /// current is always kept within 0..max.
    /// </summary>
    public abstract class Energy : NetworkBehaviour
    {
        [Header("Components")]
        public Entity entity;

        [SyncVar] int _current = 0;
        // Set once anything assigned current (e.g. the database on load), so spawning full does
        // not overwrite a loaded value.
        bool currentAssigned;

        [Header("Spawn")]
        public bool spawnFull = true;

        [Header("Recovery")]
        [Tooltip("Seconds between two recovery ticks.")]
        [Min(0.1f)] public float recoveryInterval = 1;
        double nextRecoveryTime;

        [Header("Events")]
        public UnityEvent onEmpty = new UnityEvent();

        public abstract int max { get; }

        public int current
        {
            get { return Mathf.Min(_current, max); }
            set
            {
                currentAssigned = true;
                bool wasEmpty = _current == 0;
                _current = Mathf.Clamp(value, 0, max);
                // only the change to empty counts, not every write of 0
                if (_current == 0 && !wasEmpty)
                    onEmpty.Invoke();
            }
        }

        // 0..1, e.g. for bars
        public float Percent()
        {
            return (current != 0 && max != 0) ? (float)current / max : 0;
        }

        public override void OnStartServer()
        {
            if (spawnFull && !currentAssigned)
                current = max;
            nextRecoveryTime = NetworkTime.time + recoveryInterval;
        }

        void Update()
        {
            if (!isServer) return;
            // A lower maximum (a buff ran out) takes the excess away for good.
            int maximum = max;
            if (_current > maximum) _current = maximum;

            // Only the server recovers, and never for the dead (revive restores them).
            if (NetworkTime.time < nextRecoveryTime) return;
            nextRecoveryTime = NetworkTime.time + recoveryInterval;
            if (entity.health.current > 0)
                Recover();
        }

        // one recovery tick
        [Server]
        protected abstract void Recover();
    }
}
