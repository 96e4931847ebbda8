using Mirror;
using quaviNix;
using UnityEngine;

namespace ElriTec
{
    /// <summary>
    /// DESIGN-QA-1 test component. It disables itself on wake and performs no grant.
    /// </summary>
    [DisallowMultipleComponent]
    [RequireComponent(typeof(PlayerInventory))]
    public sealed class StarterCombatTestPotionGrant : NetworkBehaviour
    {
        private void Awake()
        {
            // Disabling in Awake keeps Unity from calling any update callbacks, so attaching this
            // component grants nothing.
            enabled = false;
        }
    }
}
