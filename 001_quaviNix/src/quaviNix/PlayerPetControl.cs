using Mirror;
using UnityEngine;

namespace quaviNix
{
    /// <summary>
    /// The player's active pet: where it appears when summoned and sending it back.
    /// </summary>
    [DisallowMultipleComponent]
    public class PlayerPetControl : NetworkBehaviour
    {
        [Header("Components")]
        public Player player;

        [SyncVar, HideInInspector] public Pet activePet;

        [Header("Summoning")]
        [Tooltip("Distance to the player's left where a summoned pet appears.")]
        public float summonDistance = 1.5f;

        public Pet NetworkactivePet
        {
            get { return activePet; }
            set { activePet = value; }
        }

        void Awake()
        {
            if (player == null) player = GetComponent<Player>();
        }

        public Vector3 petDestination
        {
            get { return transform.position - transform.right * summonDistance; }
        }

        // Neither the player nor the pet may be busy casting, stunned or dead.
        public bool CanUnsummon()
        {
            return activePet != null &&
                   (player.state == "IDLE" || player.state == "MOVING") &&
                   (activePet.state == "IDLE" || activePet.state == "MOVING");
        }

        [Command]
        public void CmdUnsummon()
        {
            if (!CanUnsummon()) return;
            // The item keeps the pet's health, level and experience for the next summon.
            activePet.SyncToOwnerItem();
            NetworkServer.Destroy(activePet.gameObject);
            activePet = null;
        }
    }
}
