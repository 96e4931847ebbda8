using TMPro;
using UnityEngine;

namespace quaviNix
{
    /// <summary>
    /// A non-combat character that offers services. Clicking it in range opens a direct service
    /// window when one is attached and willing, otherwise the dialogue with all its offers. It
    /// never fights and stays where it was placed.
    /// </summary>
    public class Npc : Entity
    {
        [Header("Components")]
        public NpcQuests quests;
        public NpcTrading trading;

        [Header("Dialogue")]
        [TextArea(1, 30)] public string welcome;

        [Header("Text Meshes")]
        public TextMeshPro nameOverlay;
        [Tooltip("Shows the guild marker: ! for something to take, ? for something to hand in.")]
        public TextMeshPro questOverlay;

        // Every offer on this object, in component order; the dialogue lists them in that order.
        [HideInInspector] public NpcOffer[] offers = new NpcOffer[0];

        protected override void Start()
        {
            base.Start();
            if (quests == null) quests = GetComponent<NpcQuests>();
            if (trading == null) trading = GetComponent<NpcTrading>();
            offers = GetComponents<NpcOffer>();
        }

        // An Npc has no behaviour beyond standing still; death is never dealt to it.
        [Mirror.Server]
        protected override string UpdateServer()
        {
            return "IDLE";
        }

        // Nothing to present on clients: an Npc neither moves nor casts, so its synced IDLE state
        // needs no client-side work.
        [Mirror.Client]
        protected override void UpdateClient()
        {
        }

        public override bool CanAttack(Entity entity)
        {
            return false;
        }

        protected override void UpdateOverlays()
        {
            base.UpdateOverlays();
            Player player = Player.localPlayer;
            if (questOverlay == null || player == null || player.quests == null) return;

            // Registrar mark for non-members, then ? for a contract or quest to hand in, then ! for
            // one to take. The server checks everything again on accept and turn-in.
            NpcAdventurerGuildBoard board = GetComponent<NpcAdventurerGuildBoard>();
            NpcAdventurerGuildReception reception = GetComponent<NpcAdventurerGuildReception>();
            bool isRegistrar = GetComponent<NpcAdventurerGuildRegistration>() != null;
            bool canAccept = board != null && board.HasAcceptableOffer(player.quests);
            bool canTurnIn = reception != null && reception.HasCompletableContract(player.quests);
            if (quests != null)
            {
                foreach (ScriptableQuest quest in quests.quests)
                {
                    if (quest == null) continue;
                    if (player.quests.CanAccept(quest)) canAccept = true;
                    if (player.quests.CanComplete(quest.StableId)) canTurnIn = true;
                }
            }

            WTGuildOverheadKind kind = WTGuildGuidance.ChooseOverhead(isRegistrar, player.associationMember, canAccept, canTurnIn);
            questOverlay.text = WTGuildGuidance.OverheadSymbol(kind);
            if (nameOverlay != null)
                WTGuildRegistrarMark.SetVisible(nameOverlay, kind == WTGuildOverheadKind.Registrar);
        }

        // Called on the local client when the player interacts with the selected Npc.
        protected override void OnInteract()
        {
            Player player = Player.localPlayer;
            if (player == null) return;

            if (Utils.ClosestDistance(player, this) <= player.interactionRange)
            {
                // A direct service skips the dialogue when it can serve the player.
                if (GetComponent(typeof(INpcDirectInteraction)) is INpcDirectInteraction direct &&
                    direct.TryOpenDirectly(player, this))
                    return;
                if (UINpcDialogue.singleton != null) UINpcDialogue.singleton.Show();
            }
            else
            {
                // walk up to it first
                Vector3 destination = Utils.ClosestPoint(this, player.transform.position);
                player.movement.Navigate(destination, player.interactionRange);
            }
        }
    }
}
