/*
 * Holds a level number as a Mirror SyncVar, so the server's value reaches clients. max only bounds
 * current when the editor validates the component.
 */
using Mirror;
using UnityEngine;

namespace quaviNix
{
    [DisallowMultipleComponent]
    public class Level : NetworkBehaviour
    {
        [SyncVar] public int current = 1;
        public int max = 1;
        public int Networkcurrent { get => current; set => current = value; }

        public void Setcurrent(int value)
        {
            current = value;
        }

        // Server-only: sets the current level, at least 1.
        [Server]
        public void WTSetCurrentForSpawn(int value)
        {
            current = value < 1 ? 1 : value;
        }

        protected override void OnValidate()
        {
            base.OnValidate();
            // With the default max of 1, any current typed in the inspector, such as 5, snaps back
            // to 1.
            current = Mathf.Clamp(current, 1, max);
        }
    }
}
