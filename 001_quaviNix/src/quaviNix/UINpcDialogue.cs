/*
 * Each frame, while the dialogue panel is open and the local player targets an Npc within
 * interaction range, it shows that Npc's welcome text and one button per offer the player
 * currently has. In any other case it hides the panel. Show only opens the panel, and Update then
 * keeps it filled or closes it.
 */
using UnityEngine;
using UnityEngine.UI;

namespace quaviNix
{
    public class UINpcDialogue : MonoBehaviour
    {
        /// <summary>
        /// Set by the first instance's constructor and never replaced by later ones.
        /// </summary>
        public static UINpcDialogue singleton;
        public GameObject panel;
        public Text welcomeText;
        public Transform offerPanel;
        public GameObject offerButtonPrefab;

        public UINpcDialogue()
        {
            if (singleton == null) singleton = this;
        }

        void Update()
        {
            Player player = Player.localPlayer;
            if (player != null && panel.activeSelf &&
                player.target != null && player.target is Npc npc &&
                Utils.ClosestDistance(player, player.target) <= player.interactionRange
            )
            {
                welcomeText.text = npc.welcome;

                // balance prefabs
                int availableOffers = 0;
                // Counting uses the same HasOffer test as the fill loop below, so the number of
                // buttons matches the offers that reach GetChild.
                foreach (NpcOffer offer in npc.offers)
                    if (offer.HasOffer(player))
                        ++availableOffers;
                UIUtils.BalancePrefabs(offerButtonPrefab, availableOffers, offerPanel);

                // fill in
                int buttonCounter = 0;
                foreach (NpcOffer offer in npc.offers)
                {
                    if (offer.HasOffer(player))
                    {
                        // buttonCounter only advances on offers that pass, so it indexes the
                        // balanced buttons in order, skipping offers the player lacks.
                        Button entry = offerPanel.GetChild(buttonCounter).GetComponent<Button>();
                        entry.GetComponentInChildren<Text>().text = offer.GetOfferName();
                        // SetListener is used every frame, so the button is rebound to whichever
                        // offer now sits at its position.
                        entry.onClick.SetListener(() => {
                            offer.OnSelect(player);
                        });
                        ++buttonCounter;
                    }
                }
            }
            else panel.SetActive(false);
        }

        public void Show()
        {
            panel.SetActive(true);
        }
    }
}
