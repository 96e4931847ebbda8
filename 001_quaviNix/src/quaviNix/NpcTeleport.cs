using UnityEngine;

namespace quaviNix
{
    /// <summary>
    /// Adventurers' Guild travel service: carries the player to a fixed destination for a fare.
    /// Stoneborn pay less (Waystone Affinity).
    /// </summary>
    [DisallowMultipleComponent]
    public class NpcTeleport : NpcOffer
    {
        public Transform destination;
        [Tooltip("Fare in bronze before racial adjustments.")]
        public long cost;

        public override bool HasOffer(Player player)
        {
            return destination != null;
        }

        public override string GetOfferName()
        {
            return "Teleport to " + destination.name;
        }

        public override void OnSelect(Player player)
        {
            if (UINpcDialogue.singleton != null) UINpcDialogue.singleton.panel.SetActive(false);
            player.npcTeleport.CmdNpcTeleport();
        }
    }
}
