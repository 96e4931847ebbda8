/*
 * Offers registration only to players who are not yet association members; selecting it calls
 * CmdRegisterAdventurer on the player's quests component and then closes the dialogue panel.
 */
using ElriTec;

namespace quaviNix
{
    public class NpcAdventurerGuildRegistration : NpcOffer
    {
        public override bool HasOffer(Player player)
        {
            return player != null && !player.associationMember;
        }

        public override string GetOfferName()
        {
            return WTLocalization.Get("ui.register_adventurer");
        }

        public override void OnSelect(Player player)
        {
            if (player != null && player.quests != null)
            {
                player.quests.CmdRegisterAdventurer();
            }

            if (UINpcDialogue.singleton != null)
            {
                UINpcDialogue.singleton.panel.SetActive(false);
            }
        }
    }
}
