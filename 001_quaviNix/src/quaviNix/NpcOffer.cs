using Mirror;

namespace quaviNix
{
    /// <summary>
    /// One service an Npc offers in its dialogue. Every offer component on the Npc becomes a
    /// button while HasOffer is true for the player; choosing it calls OnSelect on the client.
    /// </summary>
    public abstract class NpcOffer : NetworkBehaviour
    {
        public abstract bool HasOffer(Player player);

        public abstract string GetOfferName();

        public abstract void OnSelect(Player player);
    }
}
